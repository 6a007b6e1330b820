using System;
using System.Collections.Generic;
using System.Linq;

using Synevan.Data;
using Synevan.Localize;
using Synevan.Numeric;

namespace Telmeza.Fem
{
    /// <summary>
    /// Defines the Yield criterion for a category of the FE material
    /// </summary>
    /// <remarks>
    /// In addition to <see cref="Typ"/> there are the <see cref="Par.Mat"/> field and the <see cref="Par.Par"/>
    /// dictionary.
    /// <para>The <see cref="Par.Mat"/> field is non-null if the object is connected to a <see cref="Data.Material"/>
    /// (when that Material is set). In that case, the <see cref="Par.Par"/> dictionary is a reference to/shares instances 
    /// with the Material's <see cref="Data.Material.Parm">Parm</see> field.
    /// </para>
    /// </remarks>
    #region Doc
    /// 
    /// <csSummary type="class" ptr="P_Telmeza_Fem_Console_Yield">
    /// Define the failure criterion, i.e. yield criterion, that indicates when failure of a finite element node is triggered.
    /// </csSummary>
    /// 
    #endregion
    public class Yield
    {
        /// <summary>
        /// Yield criterion for the object: "Mohr-Coulomb", "Drucker-Prager", "Tresca", "AUS", "Modified Cam Clay", "HMC", "Rigid"
        /// </summary>
        /// <remarks>See also <see cref="Par"/> for the possible keys for the Yield parameter dictionary.</remarks>
        #region Doc
        /// 
        /// <csSummary type="parameter" ptr="P_Telmeza_Fem_Console_Yield_typ">
        /// Defines the yield criterion:  "Mohr-Coulomb", "Drucker-Prager", "Free" &lt;!--, "Tresca", "AUS", "Hoek-Brown", "GSK", "Bolton",
        /// "Modified Cam Clay", "HMC", "Rigid", "Plate", "Pile", "Nail", "Geogrid", "Connector", "Hinge" --&gt;
        /// </csSummary>
        /// 
        #endregion
        public string Typ;

        /// <summary>
        /// Material associated with the yield object. 
        /// </summary>
        public Material Mat;

        /// <summary>
        /// Dictionary with parameters for the yield zone. For a list of parameters, refer to <see cref="Par"/>".
        /// </summary>
        public Dictionary<string, double> Par;

        /// <summary>
        /// Constructor: creates the object; the Par dictionary is initialized empty.
        /// </summary>
        #region Doc
        /// 
        /// <csSummary type="constructor" ptr="M_Telmeza_Fem_Console_Yield__ctor">
        /// Instantiates a Yield object.
        /// </csSummary>
        /// 
        #endregion
        public Yield(Material mat = null, string typ = "")
        {
            Mat = mat;
            // When a material is given, Typ comes from its type name and the typ argument is
            // ignored.
            Typ = mat == null ? typ : Mat.MaterialTypeName.Name;
            // Criteria read Par through the indexer, so a missing key throws KeyNotFoundException
            // when a check runs, not here.
            Par = new Dictionary<string, double>();
        }

        /// <summary>
        /// Returns the value of the yield zone (the object), a scalar value; the stress and other deformation state variables vector is passed as a parameter.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where stresVec is defined. If not the same as the Stress Vector (for instance, for     <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true).</param>
        /// <param name="anlPhs">Analysis phase.</param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <param name="correct">Activates corrections for open corners if <paramref name="original">orignal</paramref> is true.</param>
        /// <returns>Returns the value of the yield surface at the specified stress state.</returns>
        #region Doc
        /// 
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetValue">
        /// Evaluates the yield (failure) criterion for scpecific stress or deformation (strain rate) state.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where stresVec is defined. If not the same as the Stress Vector (for instance, for     <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true).</csParam>
        /// <csParam name="prbPhs">Analysis phase.</csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csParam name="correct">Activates corrections for open corners if <paramref name="original">orignal</paramref> is true.</csParam>
        /// <csReturns type="double">Returns the value of the yield surface at the specified stress state.</csReturns>
        /// 
        #endregion
        public double GetValue(double[] stsVec, EDimensionality prbSts, EAnalysisPhase anlPhs, bool original = false, bool correct = false)
        {
            // A null vector and any Typ not listed both return double.MinValue. Larger values lie
            // further outside a surface. Extra surfaces are merged with Math.Max, so the most
            // violated one decides.
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            // Typ is matched as an exact, case-sensitive string. The same strings drive
            // GetDynamicMC, GetSlope, GetCurvature, GetDistantSig and the cross-axis methods. Each
            // of those returns null, 0 or 2·sig for types it does not handle.
            switch (Typ)
            {
                case "Mohr-Coulomb":
                    value = Mohr_Coulomb(stsVec, prbSts, original, correct);
                    break;
                case "Drucker-Prager":
                    value = Drucker_Prager(stsVec, prbSts);
                    break;
                case "Tresca":
                    value = Tresca(stsVec, prbSts, original);
                    break;
                case "AUS":
                    value = AUS(stsVec, prbSts, original);
                    break;
                case "Hoek-Brown":
                    value = Hoek_Brown(stsVec, prbSts);
                    break;
                case "GSK":
                    value = GSK(stsVec, prbSts);
                    break;
                case "Bolton":
                    value = Bolton(stsVec, prbSts);
                    break;
                case "Modified Cam Clay":
                    // Key order decides the criterion: "DP" wins over "α", and Cam Clay applies
                    // only when neither key is present.
                    if (Par.ContainsKey("DP"))
                        value = Drucker_Prager(stsVec, prbSts);
                    else
                        if (Par.ContainsKey("α"))
                            value = Tresca(stsVec, prbSts, original);
                        else
                            value = CamClay(stsVec, prbSts);
                    break;
                case "HMC":
                    switch (anlPhs)
                    {
                        // In the shrinkage-cracking phases, HMC materials are checked with
                        // Mohr-Coulomb and correct set to true. That correction acts, and writes
                        // into stsVec, only when original is also true.
                        case EAnalysisPhase.ShrinkageCrackingPorePressureSolidConstant:
                        case EAnalysisPhase.ShrinkageCrackingPorePressureSolidIncreasing:
                        case EAnalysisPhase.ShrinkageCrackingPorePressureSolidDecreasing:
                            value = Mohr_Coulomb(stsVec, prbSts, original, true);
                            break;
                        default:
                            value = HMC(stsVec, prbSts);
                            break;
                    }
                    break;
                case "Fluid":
                    value = Mohr_Coulomb(stsVec, prbSts, original, false);
                    break;
                case "Linear Elastic":
                case "Rigid Plate":
                case "Rigid":
                case "Free":
                case "EPWP":
                case "Pile":
                case "Nail":
                    value = Rigid(stsVec, prbSts);
                    break;
                case "Plate":
                    value = Plate(stsVec, prbSts);
                    break;
                case "Geogrid":
                    value = Geogrid(stsVec, prbSts);
                    break;
                case "Connector":
                    value = Connector(stsVec, prbSts);
                    break;
                case "Hinge":
                    value = Hinge(stsVec, prbSts);
                    break;
            }
            return value;
        }
        /// <summary>
        /// Returns dynamic Mohr-Coulomb parameter for Hoek-Brown and GSK surface (dictionary with relevant parameters for the associated surface, where the keys indicating the type of parameter include "φ", "c", "σᵗ", "maxσc". "σmin", "σmax").
        /// </summary>
        /// <param name="accuracy">Indicates measure for accuracy.</param>
        /// <param name="numMC">Number of Mohr-Coulomb envelopes considered.</param>
        /// <param name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</param>
        /// <remarks>If the material parameters of the Yield object are valid for Geo-Con (Up), reasonable value pairs (sigmaT, sigmaC) can be adopted.</remarks>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #region Doc
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetDynamicMC">
        /// Retrieves the dynamic Mohr-Coulomb parameter for  Hoek-Brown and GSK surface.
        /// </csSummary>
        /// <csParam name="accuracy">Indicates measure for accuracy.</csParam>
        /// <csParam name="numMC">Number of Mohr-Coulomb envelopes considered.</csParam>
        /// <csParam name="tangent">If true (default) the Mohr-Coulomb will be fitted through a line over the expected average stress range; otherwise through end points.</csParam>
        /// <csReturns type="Dictionary&lt;string, double&gt;">Returns a dictionary of relevant parameters for the associated surface.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetDynamicMC(double accuracy, int numMC = 3, bool tangent = true)
        {
            // Only these three types have dynamic fits; any other Typ returns null.
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetDynamicMCforHB(accuracy, numMC, tangent);
                case "GSK":
                    return GetDynamicMCforGSK(accuracy, numMC, tangent);
                case "Bolton":
                    return GetDynamicMCforBolton(accuracy, numMC, tangent);
            }
            return null;
        }

        /// <summary>
        /// Retrieves the slope for a given stress state.
        /// </summary>
        /// <param name="sig">Minimum principle stress.</param>
        /// <returns></returns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #region Doc
        /// 
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetSlope">
        /// Retrieves the slope for a given stress state.
        /// </csSummary>
        /// <csParam name="sig">Minimum principal stress.</csParam>
        /// <csReturns type="double">Returns a <see cref="double">scalar value</see> for the slope.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double GetSlope(double sig)
        {
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetSlopeHB(sig);
                case "GSK":
                    return GetSlopeGSK(sig);
                case "Bolton":
                    return GetSlopeBolton(sig);
            }
            return 0;
        }

        /// <summary>
        /// Retrieves the second derivative of the slope for a given stress state.
        /// </summary>
        /// <param name="slope">Slope for given state.</param>
        /// <param name="sig">Minimum principal stress.</param>
        /// <returns></returns>
        #region Doc 
        /// 
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetCurvature">
        /// Retrieves the curvature for a given stress state.
        /// </csSummary>
        /// <csParam name="slope">Slope for given state.</csParam>
        /// <csParam name="sig">Minimum principal stress.</csParam>
        /// <csReturns type="double">Returns a <see cref="double">scalar value</see> for the curvature.</csReturns>
        /// 
        #endregion
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        public double GetCurvature(double slope, double sig)
        {
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetCurvatureHB(slope, sig);
                case "GSK":
                    return GetCurvatureGSK(slope, sig);
                case "Bolton":
                    return GetCurvatureBolton(slope, sig);
            }  return 0;
        }

        /// <summary>
        /// Retrieves the distant point of a minimum principal stress.
        /// </summary>
        /// <param name="sig">Minimum principal stress.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetDistantSig">
        /// Retrieves the distant point of a minimum principal stress.
        /// </csSummary>
        /// <csParam name="sig">Minimum principal stress.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">scalar value</see> for distant principal stress.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetDistantSig(double sig)
        {
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetDistantSigHB(sig);
                case "Bolton":
                    return GetDistantSigBolton(sig);
                default:
                    // The default is twice sig, further from zero on the same side.
                    return sig*2;
            }
        }

        /// <summary>
        /// Retrieves the cross axis one.
        /// </summary>
        /// <returns></returns>
        #region Doc
        /// 
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetCrossAxisOne">
        /// Calculates the cross axis one for  Hoek-Brown and GSK surfaces.
        /// </csSummary>
        /// <csReturns type="double">Returns the <see cref="double">scalar value</see> for the cross axis one.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double GetCrossAxisOne()
        {
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetCrossAxisOneHB();
                case "GSK":
                    return GetCrossAxisOneGSK();
            }
            return 0;
        }

        /// <summary>
        /// Retrieves the cross axis two.
        /// </summary>
        /// <returns></returns>
        #region Doc
        /// 
        /// <csSummary type="method" ptr="M_Telmeza_Fem_Console_Yield_GetCrossAxisTwo">
        /// Calculates the cross axis one for  Hoek-Brown and GSK surfaces.
        /// </csSummary>
        /// <csReturns type="double">Returns the <see cref="double">scalar value</see> for the cross axis two.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double GetCrossAxisTwo()
        {
            switch (Typ)
            {
                case "Hoek-Brown":
                    return GetCrossAxisTwoHB();
                case "GSK":
                    return GetCrossAxisTwoGSK();
            }
            return 0;
        }

        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns the value of the <see cref="double">value</see> fitting to <i>Mohr-Coulombs’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double Mohr_Coulomb(double[] stsVec, EDimensionality prbSts, bool original = false, bool correct = false )
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            // When plane is true, the invariants are requested as Axisymmetric, which
            // GetStressInvariants leaves unreduced, so Sig1 and Sig3 are the 3D principal
            // stresses. Otherwise plane strain and plane stress get the in-plane centre in I1 and
            // the radius in J2.
            bool plane = original || prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Water3d;
            Stress.GetStressInvariants(stsVec, plane ? EDimensionality.Axisymmetric : prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // Key precedence is "su" (|Sig1 − Sig3| ≤ 2su), then "α" with "k", then c and φ. A
            // present "su" hides any c and φ also in Par.
            if (Par.ContainsKey("su"))
                value = Math.Abs(Sig1 - Sig3) - 2 * Par["su"];
            else if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            else
            {
                // φ is read in radians. Both branches test the same Coulomb line, but the plane
                // form is exactly twice the in-plane form (|Sig1 − Sig3| = 2·radius, Sig1 + Sig3 =
                // 2·centre), so tolerances on the value compare on different scales. Example: c =
                // 10, φ = 30°, centre −20, radius 5 gives −10 + 5 − 8.66 = −13.66 in-plane and
                // −27.32 in plane form.
                double c = Par["c"],
                    sinPhi = Math.Sin(Par["φ"]),
                    CcosPhi = c * Math.Cos(Par["φ"]);
                value = plane ? Math.Abs(Sig1 - Sig3) + (Sig1 + Sig3)*sinPhi - 2 * CcosPhi
                              : I1 * sinPhi + J2 - CcosPhi;
                // This runs only for plane strain with original and correct both set, and only
                // once the point is already outside the surface. When zz matches Sig3 or Sig1
                // within 1e-8, it overwrites stsVec[2] in the caller's array with the larger of
                // the two values solved from the Coulomb line for the other principal stress.
                if (value > 1e-6 && original && correct && prbSts == EDimensionality.Plane_Strain)
                {
                    double rs = 1 + sinPhi, rm = 1 - sinPhi, r = 2 * CcosPhi;
                    if (Math.Abs(stsVec[2] - Sig3) < 1E-8)
                        stsVec[2] = Math.Max((rs * Sig1 - r) / rm, (rm * Sig1 + r) / rs);
                    else
                        if (Math.Abs(stsVec[2] - Sig1) < 1E-8)
                            stsVec[2] = Math.Max((rs * Sig3 - r) / rm, (rm * Sig3 + r) / rs);
                    value = original ? Math.Abs(Sig1 - Sig3) + (Sig1 + Sig3)*sinPhi - 2 * CcosPhi
                                     : I1 * sinPhi + J2 - CcosPhi;
                }
            }
            // The extra surfaces can only raise the value. kᵗ also needs φᵗ, and kᶜ needs φᶜ.
            if (Par.ContainsKey("kᵗ"))
                value = Math.Max(value, plane ? TensionCutOffMC(Sig1, Sig3) : TensionCutOffMCplane(I1, J2));
            if (Par.ContainsKey("kᶜ"))
                value = Math.Max(value, plane ? CompressionCapMC(Sig1, Sig3) : CompressionCapMCplane(I1, J2));
            // The weak plane's angle "α (F1)" becomes a direction vector, and the check is Coulomb
            // on that plane, |τ| + σn·tanφ − c. It needs "φ (F1)" and "α (F1)" next to "c (F1)".
            // The split uses the stsVec as passed, with the original prbSts.
            if (Par.ContainsKey("c (F1)"))
            {
                double tanPhi1 = Math.Tan(Par["φ (F1)"]);
                double[] SN = Stress.ToShearNormal2D(stsVec, Par["α (F1)"].DirVector(default(System.Windows.Vector)).ToArray(null), prbSts);
                double shear = SN[0], normal = SN[1];
                value = Math.Max(value, Math.Abs(shear) + normal * tanPhi1 - Par["c (F1)"]);
                // This becomes positive once the plane's normal stress drops below −kᵗ(F1).
                if (Par.ContainsKey("kᵗ(F1)"))
                    value = Math.Max(value, -normal - Par["kᵗ(F1)"]);
            }
            // The second weak plane follows the same rules with the F2 keys.
            if (Par.ContainsKey("c (F2)"))
            {
                double tanPhi2 = Math.Tan(Par["φ (F2)"]);
                double[] SN = Stress.ToShearNormal2D(stsVec, Par["α (F2)"].DirVector(default(System.Windows.Vector)).ToArray(null), prbSts);
                double shear = SN[0], normal = SN[1];
                value = Math.Max(value, Math.Abs(shear) + normal * tanPhi2 - Par["c (F2)"]);
                if (Par.ContainsKey("kᵗ(F2)"))
                    value = Math.Max(value, -normal - Par["kᵗ(F2)"]);
            }
            // Caps I1 at kᵇ. When plane is true, I1 is the centre of the Sig1–Sig3 circle;
            // otherwise it is the in-plane centre.
            if (Par.ContainsKey("kᵇ"))
                value = Math.Max(value, I1 - Par["kᵇ"]);
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Drucker-Prager (DP) criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Drucker-Prager (DP) criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined.</csParam>
        /// <csReturns type="double">Returns the value of the <see cref="double">value</see> fitting to <i>Drucker-Prager’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double Drucker_Prager(double[] stsVec, EDimensionality prbSts)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            // Invariants always use the given prbSts, so for plane strain and plane stress Sig1
            // and Sig3 here are the in-plane values.
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            else
                value = Par["M"] * p + q - Par["k"];
            if (Par.ContainsKey("Mᵗ"))
                value = Math.Max(value, TensionCutOffDP(p, q));
            // φᵗ switches on a Coulomb tension cut-off, which also needs kᵗ.
            if (Par.ContainsKey("φᵗ"))
                value = Math.Max(value, TensionCutOffMC(Sig1, Sig3));
            if (Par.ContainsKey("kᶜ"))
                value = Math.Max(value, CompressionCapDP(p, q));
            if (Par.ContainsKey("kᵇ"))
                value = Math.Max(value, I1 - Par["kᵇ"]);
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Tresca criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Tresca criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"> stress vectors</paramref> are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns the value of the <see cref="double">value</see> fitting to <i>Tresca’s</i>  criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Tresca(double[] stsVec, EDimensionality prbSts, bool original = false)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;

            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            bool plane = original || prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Water3d;
            Stress.GetStressInvariants(stsVec, plane ? EDimensionality.Axisymmetric : prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // With neither "su" nor "α", value stays double.MinValue unless kᵗ is set. In the
            // non-plane branch J2 is the in-plane radius, so J2 − su is the |Sig1 − Sig3| − 2su
            // limit at half scale.
            if (Par.ContainsKey("su"))
                value = plane ? Math.Abs(Sig1 - Sig3) - 2 * Par["su"] : J2 - Par["su"];
            else if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            if (Par.ContainsKey("kᵗ"))
                value = Math.Max(value, plane ? TensionCutOffMC(Sig1, Sig3) : TensionCutOffMCplane(I1, J2));
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the AUS criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the AUS criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns a value fitting to the <i>AUS</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double AUS(double[] stsVec, EDimensionality prbSts, bool original = false)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;

            double[] n = new double[6];
            // The offset is n = (c, −2c, c, 0, 0, 0) with c = a·su/2. It sums to zero, so it moves
            // only the deviator. For example, a = 2, su = 10 gives n = (10, −20, 10). Needs "a",
            // "su" and "k".
            double c = 0.5 * Par["a"] * Par["su"];
            n[0] = c;
            n[1] = -2 * c;
            n[2] = c;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            bool plane = original || prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Water3d;
            // The offset reaches q through J2, while p is unaffected.
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, n);
            // For example, k = 30 and q = 25 give −5.
            value = q - Par["k"];
            if (Par.ContainsKey("kᵗ"))
                value = Math.Max(value, plane ? TensionCutOffMC(Sig1, Sig3) : TensionCutOffMCplane(I1, J2));
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Hoek-Brown criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <see cref="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Hoek-Brown criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns a <see cref="double">value</see> fitting to <i>Hoek-Brown’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        /// 
        #endregion
        public double Hoek_Brown(double[] stsVec, EDimensionality prbSts, bool original = false)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // Precedence is "su", then "α", then σᵗ, σᶜᵢ, mb, s and a. Below σᵗ the curved
            // envelope is tested; at or above it the check becomes Sig3 − σᵗ. Math.Pow gives NaN
            // if the base −Sig3·mb/σᶜᵢ + s is negative and a is fractional, and Math.Max passes
            // NaN on.
            if (Par.ContainsKey("su"))
                value = Math.Abs(Sig1 - Sig3) - 2 * Par["su"];
            else if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            else
                value = Sig3 - Par["σᵗ"] < -1E-12
                      ? Sig3 - Sig1 - Par["σᶜᵢ"] * Math.Pow(-(Sig3 * Par["mb"] / Par["σᶜᵢ"]) + Par["s"], Par["a"])
                      : Sig3 - Par["σᵗ"];
            // The cap uses the in-plane formula with whichever I1 and J2 the given prbSts
            // produced.
            if (Par.ContainsKey("kᶜ"))
                value = Math.Max(value, CompressionCapMCplane(I1, J2));
            if (Par.ContainsKey("kᵇ"))
                value = Math.Max(value, I1 - Par["kᵇ"]);
            return value;
        }
        /// <summary>
        /// Compares the stress vector with the GSK criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the GSK criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to <i>GSK’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GSK(double[] stsVec, EDimensionality prbSts, bool original = false)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // Precedence is as in Hoek_Brown. Otherwise the value is the GSK curve at Sig3 minus
            // Sig1, which needs σᵗ, a1, a2 and k2.
            if (Par.ContainsKey("su"))
                value = Math.Abs(Sig1 - Sig3) - 2 * Par["su"];
            else if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            else
                value = GetYGSK(Sig3, Par["σᵗ"], Par["a1"], Par["a2"], Par["k2"]) - Sig1;
            if (Par.ContainsKey("kᶜ"))
                value = Math.Max(value, CompressionCapMCplane(I1, J2));
            if (Par.ContainsKey("kᵇ"))
                value = Math.Max(value, I1 - Par["kᵇ"]);
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Bolton criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <param name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Bolton criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csParam name="original">If true, the initial dimensionality is used when the yield zone is evaluated. (If false, the reduced dimensionality is used when the previous was <see cref="EDimensionality.Plane_Strain"/> or <see cref="EDimensionality.Plane_Stress"/>.) </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to <i>Bolton’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Bolton(double[] stsVec, EDimensionality prbSts, bool original = false)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // The Bolton line has no cohesion term and is zero where |Sig1 − Sig3| = −(Sig1 +
            // Sig3)·sinφ. For example, φ = 30°, Sig1 = −30, Sig3 = −10 gives 20 − 20 = 0.
            if (Par.ContainsKey("su"))
                value = Math.Abs(Sig1 - Sig3) - 2 * Par["su"];
            else if (Par.ContainsKey("α"))
                value = Math.Abs(Sig1 - Sig3) + Par["α"] * (Sig3 - Sig2) - Par["k"];
            else value = Math.Abs(Sig1 - Sig3) + (Sig1 + Sig3) * Math.Sin(Par["φ"]);
            if (Par.ContainsKey("kᶜ"))
                value = Math.Max(value, CompressionCapMCplane(I1, J2));
            if (Par.ContainsKey("kᵇ"))
                value = Math.Max(value, I1 - Par["kᵇ"]);
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Modified Cam Clay criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Modified Cam Clay criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to <i>Modified Cam Clay’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double CamClay(double[] stsVec, EDimensionality prbSts)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // Pc is read from stsVec at the hardening-parameter slot of this material's layout.
            // Mat must therefore be set, and stsVec must carry the internal variables.
            double Pc = stsVec[FENode.MatDof[Mat][EFEDofType.PlasticInternalUnknown][EFEDof.HardeningParameter]];
            double M = Par["M"];
            // sinPhi holds tan φ here. pt is the mean stress with sign reversed and shifted by
            // c/tanφ; the shift is dropped when tan φ is within 1e-16 of zero.
            double sinPhi = Math.Tan(Par["φ"]);
            double pt = -p + (Math.Abs(sinPhi) > 1E-16 ? Par["c"] / sinPhi : 0D);
            // This is the ellipse q² = M²·pt·(Pc − pt). For example, M = 1, pt = 1, Pc = 10 and q
            // = 3 give 9 − 9 = 0. The signed square root below keeps the sign and returns the
            // value to stress units.
            value = q * q - M * M * pt * (Pc - pt);
            value = Math.Sqrt(Math.Abs(value)) * Math.Sign(value);
            // The tension cut-off also needs φᵗ.
            if (Par.ContainsKey("kᵗ"))
                value = Math.Max(value, TensionCutOffMC(Sig1, Sig3));
            return value;
        }

        /// <summary>
        /// Compares the stress vector with the Hyperbolic Mohr-Coulomb (HMC) criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Hyperbolic Mohr-Coulomb (HMC) criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where stresVec is defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> original in <see cref="Telmeza.Fem.Yield.GetValue"/> should be true).</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to <i>Hyperbolic Mohr-Coulomb’s</i> criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double HMC(double[] stsVec, EDimensionality prbSts)
        {
            double value = double.MinValue;
            if (stsVec == null)
                return value;
            double I1 = 0, J2 = 0, p = 0, q = 0, L = 0, Sig1 = 0, Sig2 = 0, Sig3 = 0;
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref p, ref q, ref L, ref Sig1, ref Sig2, ref Sig3, null);
            // Pc comes from the HMC hardening slot, so Mat must be set.
            double c = Par["c"], phi = Par["φ"], Pc = stsVec[FENode.MatDof[Mat][EFEDofType.PlasticInternalUnknown][EFEDof.HMCHardeningParameter]];
            double sinPhi = Math.Tan(Par["φ"]);
            // The value is linear in the shifted mean, with the same tanφ shift as Cam Clay. For
            // example, Pc = 1.2 and pt = 10 put yielding at q = 12.
            value = q - Pc * (-p + (Math.Abs(sinPhi) > 1E-16 ? c / sinPhi : 0D));
            if (Par.ContainsKey("kᵗ")) value = Math.Max(value, TensionCutOffMC(Sig1, Sig3));
            return value;
        }

        /// <summary>
        /// Returns the value of the Rigid yield zone.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Returns the value of the Rigid yield zone.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> for the rigid yield zone.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Rigid(double[] stsVec, EDimensionality prbSts)
        {
            // Always 0, whatever the stress or dimensionality.
            return 0;
        }

        /// <summary>
        /// Returns the value of the Shell yield zone.
        /// </summary>
        /// <param name="stsPlt">Stress (state) vector for the plate at point/node to check.</param>
        /// <param name="stsMbr">Stress (state) vector for the membrane at the point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Returns the value of the Shell yield zone
        /// </csSummary>
        /// <csParam name="stsPlt">Stress (state) vector for the plate at point/node to check.</csParam>
        /// <csParam name="stsMbr">Stress (state) vector for the membrane at the point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns the<see cref="double">value</see> for the shell yield zone.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Shell(double[] stsPlt, double[] stsMbr, EDimensionality prbSts)
        {
            // Plate values are measured against "m0" and membrane values against "σ0", and the
            // larger result governs.
            return Math.Max(HHM(stsPlt, Par["m0"]), HHM(stsMbr, Par["σ0"]));
        }

        /// <summary>
        /// Returns the value of the plate yield zone.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the plate at point/node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Returns the value of the plate yield zone.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the plate at point/node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns the<see cref="double">value</see> for the plate yield zone.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Plate(double[] stsVec, EDimensionality prbSts)
        {
            // Zero on the diamond |m/m0| + |n/n0| = 1, for example at m = m0/2 and n = n0/2.
            return Math.Abs(stsVec[0] / Par["m0"]) + Math.Abs(stsVec[1] / Par["n0"]) - 1.0;
        }

        /// <summary>
        /// Compares the stress vector with the homogenous isotropic elastic model criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="m0">Cohesion resistance coefficient.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the homogenous isotropic elastic model criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="m0">Cohesion resistance coefficient.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> for the homogenous isotropic elastic model's yield criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double HHM(double[] stsVec, double m0)
        {
            // This is the plane von Mises form. Uniaxial (m0, 0, 0) gives 0, and pure shear m0/√3
            // also gives 0.
            return Math.Sqrt((stsVec[0] * stsVec[0]) + (stsVec[1] * stsVec[1]) - (stsVec[0] * stsVec[1]) + 3 * (stsVec[2] * stsVec[2])) - m0;
        }

        /// <summary>
        /// Compares the stress vector with the Johansen criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="n0t">Bending moment resistance coefficient.</param>
        /// <param name="n0c">Cohesion resistance coefficient.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Johansen criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the point/node to check.</csParam>
        /// <csParam name="n0t">Bending moment resistance coefficient.</csParam>
        /// <csParam name="n0c">Cohesion resistance coefficient.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Johansen's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Johansen(double[] stsVec, double n0t, double n0c)
        {
            // The result is the larger of two interaction terms, one about n0t and one about −n0c.
            // With stsVec[2] = 0 the first is zero at stsVec[0] = n0t or stsVec[1] = n0t.
            return Math.Max(-(stsVec[0] - n0t) * (stsVec[1] - n0t) + (stsVec[2] * stsVec[2]), -(stsVec[0] + n0c) * (stsVec[1] + n0c) + (stsVec[2] * stsVec[2]));
        }

        /// <summary>
        /// Compares the stress vector with the Nielsen membrane criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the membrane at the point/node to check.</param>
        /// <param name="n0tx">Bending moment resistance coefficient in x-direction.</param>
        /// <param name="n0ty">Bending moment resistance coefficient in y-direction.</param>
        /// <param name="n0c">Cohesion resistance coefficient.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Nielsen membrane criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the membrane at the point/node to check.</csParam>
        /// <csParam name="n0tx">Bending moment resistance coefficient in x-direction.</csParam>
        /// <csParam name="n0ty">Bending moment resistance coefficient in y-direction.</csParam>
        /// <csParam name="n0c">Cohesion resistance coefficient.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Nielsen membrane's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double NielsenMembrane(double[] stsVec, double n0tx, double n0ty, double n0c)
        {
            // Same form as Johansen, with separate x and y capacities on the first term.
            return Math.Max(-(stsVec[0] - n0tx) * (stsVec[1] - n0ty) + (stsVec[2] * stsVec[2]), -(stsVec[0] + n0c) * (stsVec[1] + n0c) + (stsVec[2] * stsVec[2]));
        }

        /// <summary>
        /// Compares the stress vector with the Nielsen plate criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the plate at the point/node to check.</param>
        /// <param name="mpx_plus">Bending moment resistance coefficient in positive x-direction.</param>
        /// <param name="mpx_minus">Bending moment resistance coefficient in negative x-direction.</param>
        /// <param name="mpy_plus">Bending moment resistance coefficient in positive y-direction.</param>
        /// <param name="mpy_minus">Bending moment resistance coefficient in negative y-direction.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Nielsen plate criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the plate at the point/node to check.</csParam>
        /// <csParam name="mpx_plus">Bending moment resistance coefficient in positive x-direction.</csParam>
        /// <csParam name="mpx_minus">Bending moment resistance coefficient in negative x-direction.</csParam>
        /// <csParam name="mpy_plus">Bending moment resistance coefficient in positive y-direction.</csParam>
        /// <csParam name="mpy_minus">Bending moment resistance coefficient in negative y-direction.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Nielsen plate's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double NielsenPlate(double[] stsVec, double mpx_plus, double mpx_minus, double mpy_plus, double mpy_minus)
        {
            // Same form again, with separate positive and negative capacities in each direction.
            return Math.Max(-(stsVec[0] - mpx_plus) * (stsVec[1] - mpy_plus) + (stsVec[2] * stsVec[2]), -(stsVec[0] + mpx_minus) * (stsVec[1] + mpy_minus) + (stsVec[2] * stsVec[2]));
        }

        /// <summary>
        /// Compares the stress vector with the geo-grid criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the geo-grid criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Geo-Grid's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Geogrid(double[] stsVec, EDimensionality prbSts)
        {
            // Both capacities are applied to |stsVec[0]| without regard to sign, so the smaller of
            // n0− and n0+ governs in either direction.
            return Math.Max(Math.Abs(stsVec[0] / Par["n0-"]) - 1.0, Math.Abs(stsVec[0] / Par["n0+"]) - 1.0);
        }

        /// <summary>
        /// Compares the stress vector with the connector criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the connector criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the connector's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Connector(double[] stsVec, EDimensionality prbSts)
        {
            return Math.Abs(stsVec[0] / Par["n0"]) - 1.0;
        }

        /// <summary>
        /// Compares the stress vector with the truss criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the truss criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the truss's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Truss(double[] stsVec, EDimensionality prbSts)
        {
            return Math.Abs(stsVec[0] / Par["n0"]) - 1.0;
        }

        /// <summary>
        /// Compares the stress vector with the hinge criterion.
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the node to check.</param>
        /// <param name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the hinge criterion.
        /// </csSummary>
        /// <csParam name="stsVec">Stress (state) vector for the node to check.</csParam>
        /// <csParam name="prbSts">Problem dimensionality where <paramref name="stsVec"/> stress vectors are defined. If not the same as the Stress Vector (for instance, for       <see cref="EDimensionality.Plane_Strain"/> and <see cref="EDimensionality.Plane_Stress"/> <paramref name="original"/>should be true). </csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the hinge's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double Hinge(double[] stsVec, EDimensionality prbSts)
        {
            return Math.Abs(stsVec[0]) - Par["m0"];
        }

        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion by returning the greater value with respect to fixed stese
        /// </summary>
        /// <param name="stsVec">Stress (state) vector for the point/node to check.</param>
        /// <param name="I1">First invariant for the stress state.</param>
        /// <param name="J2">Second invariant for the stress state.</param>
        /// <param name="C">Cohesion.</param>
        /// <param name="sinPhi">Sine value of the friction angle.</param>
        /// <param name="cosPhi">Cosine value of the friction angle</param>
        /// <returns></returns>
        public double AxiSymmetryMC(double[] stsVec, double I1,  double J2, double C, double sinPhi, double cosPhi)
        {
            // stsVec[2] is the fixed principal stress. With J2 the in-plane radius and I1 the
            // centre, J2 + I1 is the largest in-plane principal stress and I1 − J2 the smallest.
            // Each is tested against stsVec[2] on a Coulomb line. sinPhi must not be ±1.
            double one_minus_sinPhi = 1.0 - sinPhi, one_plus_sinPhi = 1 + sinPhi;
            double valueShear = (J2 + I1) - stsVec[2] * one_minus_sinPhi / one_plus_sinPhi - 2.0 * C * cosPhi / one_plus_sinPhi;
            double valueNormal = (J2 - I1) + stsVec[2] * one_plus_sinPhi / one_minus_sinPhi - 2.0 * C * cosPhi / one_minus_sinPhi;
            return Math.Max(valueShear, valueNormal);
        }
 
        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </summary>
        /// <param name="I1">First invariant for the stress state.</param>
        /// <param name="J2">Second invariant for the stress state.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </csSummary>
        /// <csParam name="I1">First invariant for the stress state.</csParam>
        /// <csParam name="J2">Second invariant for the stress state.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Mohr-Coulomb's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double TensionCutOffMCplane(double I1, double J2)
        {
            double k = Par["kᵗ"];
            double sinPhi = Math.Sin(Par["φᵗ"]);
            // The apex sits at I1 = kᵗ. For example, φᵗ = 30°, kᵗ = 5, I1 = 5 and J2 = 0 give 0.
            return  I1 * sinPhi + J2 - k * sinPhi;
        }

        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </summary>
        /// <param name="Sig1">First principal stress.</param>
        /// <param name="Sig3">Third principal stress.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion.
        /// </csSummary>
        /// <csParam name="Sig1">First principal stress.</csParam>
        /// <csParam name="Sig3">Third principal stress.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Mohr-Coulomb's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double TensionCutOffMC(double Sig1, double Sig3)
        {
            double k = Par["kᵗ"];
            double sinPhi = Math.Sin(Par["φᵗ"]);
            // This is the principal-stress form at twice the in-plane scale, with its apex at Sig1
            // = Sig3 = kᵗ.
            return Math.Abs(Sig1 - Sig3) + (Sig1 + Sig3) * sinPhi - 2 * k * sinPhi;
        }

        /// <summary>
        /// Compares the stress vector with the Drucker-Prager (DP) criterion.
        /// </summary>
        /// <param name="p">Mean effective principal stress.</param>
        /// <param name="q">Von Mises equivalent stress.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Drucker-Prager (DP) criterion.
        /// </csSummary>
        /// <csParam name="p">Mean effective principal stress.</csParam>
        /// <csParam name="q">Von Mises equivalent stress.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Drucker Prager's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double TensionCutOffDP(double p, double q)
        {
            double k = Par["kᵗ"];
            double M = Par["Mᵗ"];
            // The apex sits at p = kᵗ with q = 0.
            return M * p + q - k * M;
        }

        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion for compression cap.
        /// </summary>
        /// <param name="I1">First invariant for the stress state.</param>
        /// <param name="J2">Second invariant for the stress state.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion for compression cap.
        /// </csSummary>
        /// <csParam name="I1">First invariant for the stress state.</csParam>
        /// <csParam name="J2">Second invariant for the stress state.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Worst case compression cap's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double CompressionCapMCplane(double I1, double J2)
        {
            double k = Par["kᶜ"];
            double sinPhi = Math.Sin(Par["φᶜ"]);
            // The I1 term has the opposite sign to the tension cut-off, putting the apex at I1 =
            // −kᶜ.
            return -I1 * sinPhi + J2 - k * sinPhi;
        }

        /// <summary>
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion for compression cap.
        /// </summary>
        /// <param name="Sig1">First principal stress.</param>
        /// <param name="Sig3">Third principal stress.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Mohr-Coulomb (MC) criterion for compression cap.
        /// </csSummary>
        /// <csParam name="Sig1">First principal stress.</csParam>
        /// <csParam name="Sig3">Third principal stress.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Worst case compression cap's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double CompressionCapMC(double Sig1, double Sig3)
        {
            double k = Par["kᶜ"];
            double sinPhi = Math.Sin(Par["φᶜ"]);
            return Math.Abs(Sig1 - Sig3) + (Sig1 + Sig3) * sinPhi - 2 * k * sinPhi;
        }

        /// <summary>
        /// Compares the stress vector with the Drucker-Prager (DP) criterion for compression cap.
        /// </summary>
        /// <param name="p">Mean effective principal stress.</param>
        /// <param name="q">Von Mises equivalent stress.</param>
        /// <returns></returns>
        #region Doc
        /// <csSummary type="method">
        /// Compares the stress vector with the Drucker-Prager (DP) criterion for compression cap.
        /// </csSummary>
        /// <csParam name="p">Mean effective principal stress.</csParam>
        /// <csParam name="q">Von Mises equivalent stress.</csParam>
        /// <csReturns type="double">Returns a<see cref="double">value</see> fitting to the Drucker-Prager's criterion.</csReturns>
        /// <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double CompressionCapDP(double p, double q)
        {
            double k = Par["kᶜ"];
            double M = Par["Mᶜ"];
            // The apex sits at p = −kᶜ with q = 0.
            return -M * p + q - k * M;
        }

        /// <summary>
        /// Calculates a dynamic parameter.
        /// </summary>
        /// <param name="accuracy">Indicates measure for accuracy.</param>
        /// <param name="numMC">Number of Mohr-Coulomb envelopes.</param>
        /// <param name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</param>
        /// <returns>Returns a dictionary for the Hoek-Brown parameter.</returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Calculates a dynamic parameter.
        ///  </csSummary>
        ///  <csParam name="accuracy">Indicates measure for accuracy.</csParam>
        ///  <csParam name="numMC">Number of Mohr-Coulomb envelopes.</csParam>
        ///  <csParam name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a dictionary for the Hoek-Brown parameter</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetDynamicMCforHB(double accuracy, int numMC = 3, bool tangent = true)
        {
            // Sorted by σ3, so the loop below names the fits from the most negative σ3 upward:
            // "φ"/"c", then "φ1"/"c1", then "φ2"/"c2". A repeated σ3 overwrites its entry and
            // leaves fewer fits.
            SortedDictionary<double, double> Sig1s = new SortedDictionary<double, double>();

            double der1, sinPhi;
            // Par itself is modified and returned. A numMC other than 1 or 3 leaves it unchanged.
            switch (numMC)
            {
                case 1:
                    if (tangent)
                    {
                        // The slope N = dσ1/dσ3 becomes a friction angle through sinφ = (N − 1)/(N
                        // + 1). For example, N = 3 gives sinφ = 0.5 and φ = 30°. The cap N ≤ 100
                        // limits sinφ to 99/101 ≈ 0.980, about 78.6°.
                        der1 = Math.Min(GetSlope(Par["σ3"]), 100D);
                        sinPhi = (der1 - 1D) / (1D + der1);
                        Par["φ"] = Math.Asin(sinPhi);
                    }
                    else
                        Par["φ"] = Math.Asin((Par["σ1"] - Par["σ3"] + Par["σᵗ"]) / (Par["σ1"] + Par["σ3"] - Par["σᵗ"]));
                    // This is the cohesion of the line through (σ3, σ1) with this φ, floored at "c
                    // min". For example, σ3 = −10, σ1 = −30 and φ = 30° give 0.5·(20 − 20)/0.866 =
                    // 0. Needs "σ1", "σ3" and "c min".
                    Par["c"] = Math.Max(Par["c min"], 0.5 * (Par["σ3"] - Par["σ1"] + (Par["σ1"] + Par["σ3"]) * Math.Sin(Par["φ"])) / Math.Cos(Par["φ"]));
                    Par["numMC"] = 1D;
                    break;
                case 3:
                    // The uncapped slope feeds the curvature and range estimate.
                    der1 = GetSlope(Par["σ3"]);
                    double der2 = GetCurvature(der1, Par["σ3"]);
                    // R is the radius of curvature at σ3. maxDel, the half-width of the σ3 range
                    // the fits cover, grows with R and is capped at 1000. A curvature of zero
                    // makes R infinite, which then settles at the cap.
                    double R = 1 / der2;
                    double maxDel = Math.Min(Math.Max(accuracy * R, Math.Sin(Math.Acos(1.0 - accuracy)) * R / der1), 1000D);
                    // The first sample lies on the σ1 = σ3 diagonal just below σᵗ.
                    Sig1s[Par["σᵗ"] - 1E-12] = Par["σᵗ"] - 1E-12;
                    double sig = Par["σ3"];
                    // A working σ3 closer to σᵗ than 1% of max(σᵗ, −σᶜ) is replaced by σᵗ/2. This
                    // needs a "σᶜ" key.
                    if (sig - Par["σᵗ"] < -0.01 * Math.Max(Par["σᵗ"], -Par["σᶜ"]))
                        Sig1s[sig] = GetYHB(sig, Par["σᵗ"], Par["σᶜᵢ"], Par["mb"], Par["s"], Par["a"]);
                    else
                    {
                        sig = Par["σᵗ"] / 2;
                        Sig1s[sig] = GetYHB(sig, Par["σᵗ"], Par["σᶜᵢ"], Par["mb"], Par["s"], Par["a"]);
                    }
                    // The far sample comes from GetDistantSig, which for Hoek-Brown searches for
                    // where the slope has flattened.
                    sig = GetDistantSig(Par["σ3"]);
                    Sig1s[sig] = GetYHB(sig, Par["σᵗ"], Par["σᶜᵢ"], Par["mb"], Par["s"], Par["a"]);
                    sig = Par["σ3"] - maxDel;
                    // σmin and σmax bound σ3 ± maxDel, each clipped to σᵗ when it would reach it.
                    Par["σmin"] = sig - Par["σᵗ"] < -1E-12 ? sig : Par["σᵗ"];
                    sig = Par["σ3"] + maxDel;
                    Par["σmax"] = sig - Par["σᵗ"] < -1E-12 ? sig : Par["σᵗ"];
                    string numMC1 = "";
                    double[] x = Sig1s.Keys.ToArray();
                    sinPhi = 0;
                    // Each sample gets its own tangent line: φ from the local slope, and c from
                    // the point (σ3, σ1) it passes through, floored at "c min".
                    for (int i = 0; i < x.Length; i++)
                    {
                        der1 = Math.Min(GetSlope(x[i]), 100D);
                        sinPhi = (der1 - 1D) / (1D + der1);
                        numMC1 = i > 0 ? i.ToString() : "";
                        Par["φ" + numMC1] = Math.Asin(sinPhi);
                        Par["c" + numMC1] = Math.Max(Par["c min"], 0.5 * (x[i] - Sig1s[x[i]] + (x[i] + Sig1s[x[i]]) * Math.Sin(Par["φ" + numMC1])) / Math.Cos(Par["φ" + numMC1]));
                    }
                    Par["numMC"] = 3D;
                    // Fits less than 0.01 rad apart are merged: the middle envelope takes the last
                    // one's values and numMC drops to 2.
                    if (Par["φ1"] - Par["φ"] < 1E-2 || Par["φ2"] - Par["φ1"] < 1E-2)
                    {
                        Par["φ1"] = Par["φ2"];
                        Par["c1"] = Par["c2"];
                        Par["numMC"] = 2D;
                    }
                    break;
            };
            return Par;
        }

        /// <summary>
        /// Calculates a dynamic parameter.
        /// </summary>
        /// <param name="accuracy">Indicates measure for accuracy.</param>
        /// <param name="numMC">Number of Mohr-Coulomb envelopes.</param>
        /// <param name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</param>
        /// <returns>Returns a dictionary for the GSK parameter.</returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Calculates a dynamic parameter.
        ///  </csSummary>
        ///  <csParam name="accuracy">Indicates measure for accuracy.</csParam>
        ///  <csParam name="numMC">Number of Mohr-Coulomb envelopes.</csParam>
        ///  <csParam name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a dictionary for the GSK parameter</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetDynamicMCforGSK(double accuracy, int numMC = 3, bool tangent = true)
        {
            double der1, sinPhi;
            switch (numMC)
            {
                case 1:
                    if (tangent)
                    {
                        der1 = Math.Min(GetSlope(Par["σ3"]), 100D);
                        sinPhi = (der1 - 1D) / (1D + der1);
                        Par["φ"] = Math.Asin(sinPhi);
                    }
                    else
                        Par["φ"] = Math.Asin((Par["σ1"] - Par["σ3"] + Par["σᵗ"]) / (Par["σ1"] + Par["σ3"] - Par["σᵗ"]));
                    Par["c"] = Math.Max(Par["c min"], 0.5 * (Par["σ3"] - Par["σ1"] + (Par["σ1"] + Par["σ3"]) * Math.Sin(Par["φ"])) / Math.Cos(Par["φ"]));
                    Par["numMC"] = 1D;
                    break;
                case 3:
                    der1 = GetSlope(Par["σ3"]);
                    double der2 = GetCurvature(der1, Par["σ3"]);
                    // Curvature is floored at 1e-12, so R stays finite before the 1000 cap.
                    double R = 1 / Math.Max(der2, 1E-12);
                    double maxDel = Math.Min(Math.Max(accuracy * R, Math.Sin(Math.Acos(1.0 - accuracy)) * R / der1), 1000D);
                    // Reads "φ", "c2" and "φ2" from Par, and this case does not write them. c is
                    // the σᵗ relation also used in GetCeffDynMC.
                    Par["c"] = Math.Max(Par["c min"], 0.5 * (Par["σᵗ"] + Par["σᵗ"] * Math.Sin(Par["φ"])) / Math.Cos(Par["φ"]));
                    double sig = Par["σ3"];
                    double Sig = 0;
                    // A working σ3 closer to σᵗ than 1% of "c2" is moved down by half of
                    // min(maxDel, c2).
                    if (sig - Par["σᵗ"] < -0.01 * Par["c2"])
                        Sig = GetYGSK(sig, Par["σᵗ"], Par["a1"], Par["a2"], Par["k2"]);
                    else
                    {
                        sig = sig - Math.Min(maxDel, Par["c2"]) / 2;
                        Sig = GetYGSK(sig, Par["σᵗ"], Par["a1"], Par["a2"], Par["k2"]);
                    }
                    // The tangent at the working point becomes the middle envelope φ1/c1.
                    der1 = Math.Min(GetSlope(sig), 100D);
                    sinPhi = (der1 - 1D) / (1D + der1);
                    Par["φ1"] = Math.Asin(sinPhi);
                    Par["c1"] = Math.Max(Par["c min"], 0.5 * (sig - Sig + (Sig + sig) * Math.Sin(Par["φ1"])) / Math.Cos(Par["φ1"]));
                    sig = Par["σ3"] - maxDel;
                    Par["σmin"] = sig - Par["σᵗ"] < -1E-12 ? sig : Par["σᵗ"];
                    sig = Par["σ3"] + maxDel;
                    Par["σmax"] = sig - Par["σᵗ"] < -1E-12 ? sig : Par["σᵗ"];
                    Par["numMC"] = 3D;
                    // Here the expected ordering is φ ≥ φ1 ≥ φ2; differences under 0.01 rad merge
                    // φ1 into φ2.
                    if (Par["φ"] - Par["φ1"] < 1E-2 || Par["φ1"] - Par["φ2"] < 1E-2)
                    {
                        Par["φ1"] = Par["φ2"];
                        Par["c1"] = Par["c2"];
                        Par["numMC"] = 2D;
                    }
                    break;
            };
            return Par;
        }

        /// <summary>
        /// Calculates a dynamic parameter.
        /// </summary>
        /// <param name="accuracy">Indicates measure for accuracy.</param>
        /// <param name="numMC">Number of Mohr-Coulomb envelopes.</param>
        /// <param name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</param>
        /// <returns>Returns a dictionary for the Bolton parameter.</returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Calculates a dynamic parameter.
        ///  </csSummary>
        ///  <csParam name="accuracy">Indicates measure for accuracy.</csParam>
        ///  <csParam name="numMC">Number of Mohr-Coulomb envelopes.</csParam>
        ///  <csParam name="tangent">If true (default) the Mohr-Coulomb will be fitted with a line over the expected average stress range; otherwise through end points.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a dictionary for the Bolton parameter</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetDynamicMCforBolton(double accuracy, int numMC = 3, bool tangent = true)
        {
            double der1;
            switch (numMC)
            {
                case 1:
                    if (tangent)
                    {
                        // Bolton fits live in the I1–J2 plane, where the slope is sinφ itself.
                        // tanφ is then scaled by "redFct".
                        der1 = Math.Min(GetSlope(Par["I1"]), 100D);
                        Par["φ"] = Math.Asin(der1);
                        Par["φ"] = Math.Atan(Math.Tan(Par["φ"]) * Par["redFct"]);
                    }
                    // c solves J2 = I1·sinφ − c·cosφ for the stored "I1" and "J2" keys. cos φ is
                    // floored at 1e-16.
                    Par["c"] = Math.Max(Par["c min"], -(Par["J2"] - Par["I1"] * Math.Sin(Par["φ"])) / Math.Max(Math.Cos(Par["φ"]), 1E-16));
                    Par["numMC"] = 1D;
                    break;
                case 3:
                    double I1e = Par["I1"];
                    // T = Id·(Q − ln(−I1·sclFct + cc)) − R. The log argument must stay positive,
                    // so −I1·sclFct + cc > 0. T ≤ 0 sends the fit to the single φᶜᵛ envelope
                    // below.
                    double T = Par["Id"] * (Par["Q"] - Math.Log(-I1e * Par["sclFct"] + Par["cc"])) - Par["R"];
                    if (T > 0)
                    {
                        Par["J2"] = GetYLine(I1e, 1D, -Math.Sin(Par["φ"]), 0D);
                        double slope = Math.Min(GetSlope(I1e), 100D);
                        der1 = Math.Max(1e-16, slope);
                        double der2 = GetCurvature(der1, I1e);
             
                        // φ1 is evaluated with only cc in the log, which corresponds to I1 = 0,
                        // and with cohesion "c min".
                        T = Par["Id"] * (Par["Q"] - Math.Log(Par["cc"])) - Par["R"];
                        // The angle is in degrees, clamped to [φᶜᵛ, 89] before Const.DGTORD, and
                        // its tangent is then scaled by redFct. For example, φᶜᵛ = 33, b = 3, T =
                        // 2 gives 39°; T = 30 would give 123 and is held at 89.
                        T = Math.Atan(Math.Tan(Math.Max(Par["φᶜᵛ"], Math.Min(89D, Par["φᶜᵛ"] + Par["b"] * T)) * Const.DGTORD) * Par["redFct"]);
                        Par["φ1"] = T;
                        Par["c1"] = Par["c min"];
                        
                        // I1 is held at −1e-12 or below, so the fit point is strictly negative.
                        double I1s = Math.Min(I1e, -1E-12);
                        T = Par["Id"] * (Par["Q"] - Math.Log(-I1s * Par["sclFct"] + Par["cc"])) - Par["R"];
                        T = Math.Atan(Math.Tan(Math.Max(Par["φᶜᵛ"], Math.Min(89D, Par["φᶜᵛ"] + Par["b"] * T)) * Const.DGTORD) * Par["redFct"]);
                        Par["φ"] = T;
                        T = GetYLine(I1s, 1D, -Math.Sin(Par["φ"]), 0D);
                        slope = Math.Min(GetSlope(I1s), 100D);
                        der1 = slope;
                        // The point (I1s, sinφ·I1s) is kept. φ is then replaced by the asin of the
                        // local slope, and c is solved so the line passes through that point.
                        Par["φ"] = Math.Asin(der1);
                        Par["c"] = -(T - I1s * Math.Sin(Par["φ"])) / Math.Max(Math.Cos(Par["φ"]), 1E-16);
                        Par["c"] = Math.Max(Par["c min"], Par["c"]);

                        I1s = GetDistantSig(I1e);
                        // The far point comes from GetDistantSigBolton. T is capped at 4 here, as
                        // in GetSlopeBolton.
                        T = Math.Min(4D, Par["Id"] * (Par["Q"] - Math.Log(-I1s * Par["sclFct"] + Par["cc"])) - Par["R"]);
                        T = Math.Atan(Math.Tan(Math.Max(Par["φᶜᵛ"], Math.Min(89D, Par["φᶜᵛ"] + Par["b"] * T)) * Const.DGTORD) * Par["redFct"]);
                        Par["φ2"] = T;
                        T = GetYLine(I1s, 1D, -Math.Sin(Par["φ2"]), 0D);
                        slope = Math.Min(GetSlope(I1s), 100D);
                        der1 = slope;

                        Par["φ2"] = Math.Asin(der1);
                        Par["c2"] = -(T - I1s * Math.Sin(Par["φ2"])) / Math.Max(Math.Cos(Par["φ2"]), 1E-16);
                        Par["c2"] = Math.Max(Par["c min"], Par["c2"]);

                        Par["numMC"] = 3D;
                        // If φ1 is too close to φ, it is merged into the far fit. If φ is too
                        // close to φ2, only the count drops to 2.
                        if (Par["φ1"] - Par["φ"] < 1E-2)
                        {
                            Par["φ1"] = Par["φ2"];
                            Par["c1"] = Par["c2"];
                            Par["numMC"] = 2D;
                        }
                        else if (Par["φ"] - Par["φ2"] < 1E-2)
                            Par["numMC"] = 2D;
                    }
                    else
                    {
                        // When T ≤ 0 at the working I1, a single envelope at φᶜᵛ with "c min" is
                        // used.
                        Par["φ"] = Par["φᶜᵛ"] * Const.DGTORD;
                        Par["c"] = Par["c min"];
                        Par["numMC"] = 1D;
                    }
                    break;
            };
            return Par;
        }

        /// <summary>
        /// Returns the linear yield function value.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Returns the linear yield function value.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the linear yield function's property.</csParam>
        ///  <csParam name="A">Value to define/measure the linear yield function's property.</csParam>
        ///  <csParam name="B">Value to define/measure the linear yield function's property.</csParam>
        ///  <csParam name="C">Value to define/measure the linear yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the linear yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetYLine(double Sig3, double A, double B, double C)
        {
            // Solves A·y + B·x + C = 0 for y, so A must be non-zero. For example, A = 1, B = −0.5,
            // C = 0 gives y = 0.5·x.
            return (-C - B * Sig3) / A;
        }

        /// <summary>
        /// Returns the Hoek-Brown (HB) yield function value.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <param name="Sigt"></param>
        /// <param name="Sigci"></param>
        /// <param name="mb"></param>
        /// <param name="s"></param>
        /// <param name="a"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Returns the Hoek-Brown (HB) yield function value.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csParam name="Sigt">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csParam name="Sigci">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csParam name="mb">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csParam name="s">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csParam name="a">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the Hoek-Brown yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetYHB(double Sig3, double Sigt, double Sigci, double mb, double s, double a)
        {
            // At or above Sigt the curve is the diagonal y = Sig3.
            return Sig3 < Sigt ? Sig3 - Sigci * Math.Pow(-Sig3 * mb / Sigci + s, a) : Sig3;
        }
        /// <summary>
        /// Returns the GSK yield function value.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <param name="Sigt"></param>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <param name="k2"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Returns the GSK yield function value.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csParam name="Sigt">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csParam name="a1">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csParam name="a2">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csParam name="k2">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetYGSK(double Sig3, double Sigt, double a1, double a2, double k2)
        {
            // With r = (a1 − a2)/(k2 − a2·Sigt), the slope is a2 + (a1 − a2)·e^(r·(Sig3 − Sigt)),
            // as in GetSlopeGSK. It equals a1 at Sigt and tends to a2 far below when r > 0. k2 =
            // a2·Sigt makes r undefined.
            return Sig3 < Sigt
                ? a2 * (Sig3 - Sigt) - (k2 - a2 * Sigt) * (1 - Math.Exp((a1 - a2) / (k2 - a2 * Sigt) * (Sig3 - Sigt)))
                : Sig3;
        }

        /// <summary>
        /// Retrieves the slope for the HB yield function.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        ///  <csSummary type="method">
        ///  Retrieves the slope for the Hoek-Brown yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the Hoek-Brown yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the Hoek-Brown yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #region Doc
        
        #endregion
        public double GetSlopeHB(double Sig3)
        {
            // This is the derivative of GetYHB below Sigt. With a < 1 it grows without bound as
            // the base approaches zero, which happens at Sig3 = s·σᶜᵢ/mb (GetCrossAxisOneHB).
            return Math.Min(1 + Par["a"] * Par["mb"] * Math.Pow(-Sig3 * Par["mb"] / Par["σᶜᵢ"] + Par["s"], Par["a"] - 1), double.MaxValue);
        }

        /// <summary>
        /// Retrieves the slope for the GSK yield function.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the slope for the GSK yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetSlopeGSK(double Sig3)
        {
            return Math.Min(Par["a2"] +
                (Par["a1"] - Par["a2"]) * Math.Exp((Par["a1"] - Par["a2"]) / (Par["k2"] - Par["a2"] * Par["σᵗ"]) * (Sig3 - Par["σᵗ"])), double.MaxValue);
        }

        /// <summary>
        /// Retrieves the slope for the Bolton yield function.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the slope for the Bolton yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the GSK yield function's property.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value</see> for the Bolton yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetSlopeBolton(double I1)
        {
            // This is the product-rule derivative of sin A(I1)·I1. T is capped at 4, so φ cannot
            // exceed φᶜᵛ + 4b; for example, φᶜᵛ = 30 and b = 3 give at most 42°.
            double T = Math.Min(4D,
                Par["Id"] * (Par["Q"] - Math.Log(-I1 * Par["sclFct"] + Par["cc"])) - Par["R"]);

            double phi = Math.Max(Par["φᶜᵛ"], Math.Min(89D, Par["φᶜᵛ"] + Par["b"] * T)) * Const.DGTORD;
            T = Math.Tan(phi) * Par["redFct"];
            double A = Math.Atan(T);
            double aPhic_dI1 = Par["redFct"] / (Math.Cos(phi) * Math.Cos(phi));
            double toRad = Const.DGTORD;
            double dArg_dI1 = -(Par["b"] * Par["Id"]) / (-I1 * Par["sclFct"] + Par["cc"]);
            double dT_dI1 = aPhic_dI1 * toRad * dArg_dI1 / (1 + T * T);
            return Math.Sin(A) - I1 * Par["sclFct"] * dT_dI1 * Math.Cos(A);
        }

        /// <summary>
        /// Retrieves the distant point of a minimum principal stress for the Hoek-Brown yield function.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the distant point of a minimum principal stress for the Hoek-Brown yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure minimum principal stress for the Hoek-Brown yield function for distant stress.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">distant principal stress</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetDistantSigHB(double Sig3)
        {
            // Starts σᶜᵢ below Sig3 and doubles the whole value up to ten times. It stops once the
            // slope's excess over 1 falls below half its value at Sig3. The furthest possible
            // result is 1024·(Sig3 − σᶜᵢ).
            double slope = GetSlopeHB(Sig3);
            double Slope = 1;
            double Sig3d = Sig3 - Par["σᶜᵢ"];
            for (int i = 0; i < 10; i++)
            {
                if (GetSlopeHB(Sig3d) - Slope < (slope - Slope) / 2)
                    return Sig3d;
                Sig3d *= 2;
            }
            return Sig3d;
        }

        /// <summary>
        /// Retrieves the distant point of a minimum principal stress for the Bolton yield function.
        /// </summary>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the distant point of a minimum principal stress for the GSK yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure minimum principal stress for the GSK yield function for distant stress.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">distant principal stress</see> for the  GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetDistantSigBolton(double I1)
        {
            // −exp(Q − R/Id) + cc is the scaled I1 at which T reaches zero, where φ returns to
            // φᶜᵛ. The result is the most negative of that, 10·I1·sclFct and −1e3, floored at
            // −1e12 and divided back by sclFct.
            return Math.Max(Math.Min(-Math.Exp(Par["Q"] - Par["R"] / Par["Id"]) + Par["cc"], Math.Min(I1 * Par["sclFct"] * 10, -1e3)), -1e12) / Par["sclFct"];
        }

        /// <summary>
        /// Retrieves the curvature for the Hoek–Brown yield function.
        /// </summary>
        /// <param name="der1"></param>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the curvature for the Hoek–Brown yield function.
        ///  </csSummary>
        ///  <csParam name="der1">Value to define/measure the curvature for the Hoek-Brown yield function.</csParam>
        ///  <csParam name="Sig3">Minimum principal stress.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value of the curvature</see> for the Hoek-Brown yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCurvatureHB(double der1, double Sig3)
        {
            // Curvature is |y''| / (1 + y'²)^1.5, where der1 must be the slope at the same Sig3.
            // Callers invert it to a radius.
            return Math.Abs(Math.Max(-Par["a"] * (Par["a"] - 1) * Par["mb"] * Par["mb"] *
                Math.Pow(-Sig3 * Par["mb"] / Par["σᶜᵢ"] + Par["s"], Par["a"] - 2) / Par["σᶜᵢ"], double.MinValue)) / Math.Pow(1 + der1 * der1, 1.5);
        }

        /// <summary>
        /// Retrieves the curvature for the GSK yield function.
        /// </summary>
        /// <param name="der1"></param>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the curvature for the GSK yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the curvature for GSK yield function.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value of the curvature</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCurvatureGSK(double der1, double Sig3)
        {
            // Same curvature formula, with y'' taken from the GSK exponential.
            return Math.Abs(Math.Max((Par["a1"] - Par["a2"]) * (Par["a1"] - Par["a2"]) /
                (Par["k2"] - Par["a2"] * Par["σᵗ"]) *
                Math.Exp((Par["a1"] - Par["a2"]) / (Par["k2"] - Par["a2"] * Par["σᵗ"]) * (Sig3 - Par["σᵗ"])), double.MinValue)) / Math.Pow(1 + der1 * der1, 1.5);
        }

        /// <summary>
        /// Retrieves the curvature for the Bolton yield function.
        /// </summary>
        /// <param name="der1"></param>
        /// <param name="Sig3"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the curvature for the Bolton yield function.
        ///  </csSummary>
        ///  <csParam name="Sig3">Value to define/measure the curvature for Bolton yield function.</csParam>
        ///  <csReturns type="double">Returns the <see cref="double">value of the curvature</see> for the Bolton yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCurvatureBolton(double der1, double I1)
        {
            double T = Math.Min(4D,
                Par["Id"] * (Par["Q"] - Math.Log(-I1 * Par["sclFct"] + Par["cc"])) - Par["R"]);

            double phi = Math.Max(Par["φᶜᵛ"], Math.Min(89D, Par["φᶜᵛ"] + Par["b"] * T)) * Const.DGTORD;
            T = Math.Tan(phi) * Par["redFct"];
            double A = Math.Atan(T);
            double aPhic_dI1 = Par["redFct"] / (Math.Cos(phi) * Math.Cos(phi));
            double toRad = Const.DGTORD;
            double dArg_dI1 = -(Par["b"] * Par["Id"]) / (-I1 * Par["sclFct"] + Par["cc"]);
            double dT_dI1 = aPhic_dI1 * toRad * dArg_dI1 / (1 + T * T);
            return Math.Abs(dT_dI1 * (2 * Math.Cos(A) + -I1 * Par["sclFct"] * (dT_dI1 * Math.Sin(A) - Math.Cos(A) / (-I1 * Par["sclFct"] + Par["cc"])))) / Math.Pow(1 + der1 * der1, 1.5);
        }

        /// <summary>
        /// Retrieves the cross axis one for the HB yield function.
        /// </summary>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the cross axis one for the Hoek-Brown yield function.
        ///  </csSummary>
        ///  <csReturns type="double">Returns the <see cref="double">value for the cross axis one</see> for the Hoek-Brown yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCrossAxisOneHB()
        {
            // This is the Sig3 at which the base −Sig3·mb/σᶜᵢ + s becomes zero.
            return Par["s"] * Par["σᶜᵢ"] / Par["mb"] - 1E-12; // safeguard for division by zero in element abort criterion
        }

        /// <summary>
        /// Retrieves the cross axis two for the HB yield function.
        /// </summary>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the cross axis two for the Hoek-Brown yield function.
        ///  </csSummary>
        ///  <csReturns type="double">Returns the <see cref="double">value for the cross axis two</see> for the Hoek-Brown yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCrossAxisTwoHB()
        {
            // GetYHB at Sig3 = 0 gives −σᶜᵢ·s^a, the crossing with the σ1 axis.
            return -Par["σᶜᵢ"] * Math.Pow(Par["s"], Par["a"]);
        }

        /// <summary>
        /// Retrieves the cross axis one for the GSK yield function.
        /// </summary>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the cross axis one for the GSK yield function.
        ///  </csSummary>
        ///  <csReturns type="double">Returns the <see cref="double">value for the cross axis one</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCrossAxisOneGSK()
        {
            return Par["σᵗ"] - 1E-12; // let Nurbs lie marginally to the left of the yield surface
        }

        /// <summary>
        /// Retrieves the cross axis two for the GSK yield function.
        /// </summary>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the cross axis two for the GSK yield function.
        ///  </csSummary>
        ///  <csReturns type="double">Returns the <see cref="double">value for the cross axis two</see> for the GSK yield function.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetCrossAxisTwoGSK()
        {
            return Par["a2"] * Par["σᵗ"] + (Par["k2"] - Par["a2"] * Par["σᵗ"]) * (1 - Math.Exp((Par["a1"] - Par["a2"]) / (Par["k2"] - Par["a2"] * Par["σᵗ"]) * Par["σᵗ"]));
        }

        /// <summary>
        /// Retrieves the Mohr-Coulomb (MC) yield function x Compression Cap for given I1 (x positions).
        /// </summary>
        /// <param name="I1"></param>
        /// <param name="K"></param>
        /// <param name="H"></param>
        /// <param name="I1o"></param>
        /// <param name="CcosPhi"></param>
        /// <param name="sinPhi"></param>
        /// <param name="kc"></param>
        /// <param name="sinPhic"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the Mohr-Coulomb (MC) yield function x Compression Cap for given I1 (x positions).
        ///  </csSummary>
        ///  <csParam name="I1">Undefined.</csParam>
        ///  <csParam name="K">Undefined.</csParam>
        ///  <csParam name="H">Undefined.</csParam>
        ///  <csParam name="I1o">Undefined.</csParam>
        ///  <csParam name="CcosPhi">Undefined.</csParam>
        ///  <csParam name="sinPhi">Undefined.</csParam>
        ///  <csParam name="kc">Undefined.</csParam>
        ///  <csParam name="sinPhic">Undefined.</csParam>
        ///  <csReturns type="double">Returns the value for the MC yield function for I1 (x positions).</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double GetI1_MCxCap(double CcosPhi, double sinPhi, double kc, double sinPhic, double K = 1, double H = 0, double I1o = 0)
        {
            // An infinite H means a vertical cap, so the intersection is I1o itself. Otherwise
            // sinPhi·K + (K + H)·sinPhic must be non-zero. For example, K = 1, H = 0, I1o = 0
            // gives (CcosPhi − kc·sinPhic)/(sinPhi + sinPhic).
            return double.IsInfinity(H)
                ? I1o
                : (CcosPhi * K + (H * I1o - K * kc) * sinPhic) / (sinPhi * K + (K + H) * sinPhic);
        }

        /// <summary>
        /// Retrieves the Hoek-Brown x line for given Sigt, Sigci, mb, s, a, A, B and C values.
        /// </summary>
        /// <param name="Sigt"></param>
        /// <param name="Sigci"></param>
        /// <param name="mb"></param>
        /// <param name="s"></param>
        /// <param name="a"></param>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the Hoek-Brown x line for given Sigt, Sigci, mb, s, a, A, B and C values.
        ///  </csSummary>
        ///  <csParam name="Sigt">Undefined.</csParam>
        ///  <csParam name="Sigci">Undefined.</csParam>
        ///  <csParam name="mb">Undefined.</csParam>
        ///  <csParam name="s">Undefined.</csParam>
        ///  <csParam name="a">Undefined.</csParam>
        ///  <csParam name="A">Undefined.</csParam>
        ///  <csParam name="B">Undefined.</csParam>
        ///  <csParam name="C">Undefined.</csParam>
        ///  <csReturns type="double">Returns the value for the Hoek-Brown x line with respect to the given parameters.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double[] GetHBxLine(double Sigt, double Sigci, double mb, double s, double a, double A, double B, double C)
        {
            // x1 is where the line A·y + B·x + C = 0 meets the diagonal y = x, so A + B must be
            // non-zero. The root is bracketed between x1 and Sigt. Without a bracket a NaN pair is
            // returned.
            double x1 = -C / (A + B), x2 = Sigt;
            if (x1 >= x2)
                return new double[] { double.NaN, double.NaN };
            double fa = x1, fb = x2 - x1, fc = fb;
            double y = GetYHB(x1, Sigt, Sigci, mb, s, a);
            double z = GetYLine(x1, A, B, C);
            double fd = y - z;
            y = GetYHB(x2, Sigt, Sigci, mb, s, a);
            z = GetYLine(x2, A, B, C);
            double fe = y - z;

            double old_fd = fd;
            for (int i = 0; i < 30; i++)
            {
                // zBrent updates the bracket and its state in place. The loop stops after 30 steps
                // or when the bracket or the residual drops below 1e-8, and returns the last x2
                // with the curve value there.
                NLE.zBrent(ref x1, ref x2, ref fa, ref fb, ref fc, ref fd, ref fe, ref old_fd, 1E-8);
                y = GetYHB(x2, Sigt, Sigci, mb, s, a);
                z = GetYLine(x2, A, B, C);
                fe = y - z;
                if (Math.Abs(x2 - x1) < 1E-8 || Math.Abs(fe) < 1E-8)
                    break;
            }
            return new double[] { x2, y };
        }

        /// <summary>
        /// Retrieves the GSK x line for a given Sigt, a1, a2, k2, A, B and C values.
        /// </summary>
        /// <param name="Sigt"></param>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <param name="k2"></param>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the GSK x line for a given Sigt, a1, a2, k2, A, B and C values.
        ///  </csSummary>
        ///  <csParam name="Sigt">Undefined.</csParam>
        ///  <csParam name="a1">Undefined.</csParam>
        ///  <csParam name="a2">Undefined.</csParam>
        ///  <csParam name="k2">Undefined.</csParam>
        ///  <csParam name="A">Undefined.</csParam>
        ///  <csParam name="B">Undefined.</csParam>
        ///  <csParam name="C">Undefined.</csParam>
        ///  <csReturns type="double">Returns the value for the GSK x line with respect to the given parameters.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double[] GetGSKxLine(double Sigt, double a1, double a2, double k2, double A, double B, double C)
        {
            // Same bracketing and stop rules as GetHBxLine, applied to the GSK curve.
            double x1 = -C / (A + B), x2 = Sigt;
            if (x1 >= x2)
                return new double[] { double.NaN, double.NaN };
            double fa = x1, fb = x2 - x1, fc = fb;
            double y = GetYGSK(x1, Sigt, a1, a2, k2);
            double z = GetYLine(x1, A, B, C);
            double fd = y - z;
            y = GetYGSK(x2, Sigt, a1, a2, k2);
            z = GetYLine(x2, A, B, C);
            double fe = y - z;

            double old_fd = fd;
            for (int i = 0; i < 30; i++)
            {
                NLE.zBrent(ref x1, ref x2, ref fa, ref fb, ref fc, ref fd, ref fe, ref old_fd, 1E-8);
                y = GetYGSK(x2, Sigt, a1, a2, k2);
                z = GetYLine(x2, A, B, C);
                fe = y - z;
                if (Math.Abs(x2 - x1) < 1E-8 || Math.Abs(fe) < 1E-8)
                    break;
            }
            return new double[] { x2, y };
        }

        /// <summary>
        /// Retrieves the Bolton x line for given Phicv, cc, Id, Q, R, m, sclFct, redFct, A, B, and C values.
        /// </summary>
        /// <param name="Phicv"></param>
        /// <param name="cc"></param>
        /// <param name="Id"></param>
        /// <param name="Q"></param>
        /// <param name="R"></param>
        /// <param name="m"></param>
        /// <param name="sclFct"></param>
        /// <param name="redFct"></param>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the Bolton x line for given Phicv, cc, Id, Q, R, m, sclFct, redFct, A, B, and C values.
        ///  </csSummary>
        ///  <csParam name="Phicv">Undefined.</csParam>
        ///  <csParam name="cc">Undefined.</csParam>
        ///  <csParam name="Id">Undefined.</csParam>
        ///  <csParam name="Q">Undefined.</csParam>
        ///  <csParam name="R">Undefined.</csParam>
        ///  <csParam name="m">Undefined.</csParam>
        ///  <csParam name="sclFct">Undefined.</csParam>
        ///  <csParam name="redFct">Undefined.</csParam>
        ///  <csParam name="A">Undefined.</csParam>
        ///  <csParam name="B">Undefined.</csParam>
        ///  <csParam name="C">Undefined.</csParam>
        ///  <csReturns type="double">Returns the value for the Bolton x line with respect to the given parameters.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public double[] GetBoltonxLine(double Phicv, double cc, double Id, double Q, double R, double m, double sclFct, double redFct, double A, double B, double C)
        {
            // The upper end is I1 = 0 rather than a tension limit, and m plays the part of "b" in
            // the slope functions.
            double x1 = -C / (A + B), x2 = 0;
            if (x1 >= x2)
                return new double[] { double.NaN, double.NaN };
            double fa = x1, fb = x2 - x1, fc = fb;
            double T = Id * (Q - Math.Log(-x1 * sclFct + cc)) - R;
            double phi = Math.Max(Phicv, Math.Min(89D, Phicv + m * T));
            phi = Math.Atan(Math.Tan(phi * Const.DGTORD) * redFct);
            double y = GetYLine(x1, 1.0, -Math.Sin(phi), 0);
            double z = GetYLine(x1, A, B, C);
            double fd = y - z;
            T = Id * (Q - Math.Log(-x2 * sclFct + cc)) - R;
            phi = Math.Max(Phicv, Math.Min(89D, Phicv + m * T));
            phi = Math.Atan(Math.Tan(phi * Const.DGTORD) * redFct);
            y = GetYLine(x2, 1.0, -Math.Sin(phi), 0);
            z = GetYLine(x2, A, B, C);
            double fe = y - z;
            double old_fd = fd;
            for (int i = 0; i < 30; i++)
            {
                NLE.zBrent(ref x1, ref x2, ref fa, ref fb, ref fc, ref fd, ref fe, ref old_fd, 1E-8);
                T = Math.Max(0, Math.Min(4D, Id * (Q - Math.Log(-x2 * sclFct + cc)) - R));
                phi = Math.Atan(Math.Tan((Phicv + m * T) * Const.DGTORD) * redFct);
                y = GetYLine(x2, 1.0, -Math.Sin(phi), 0);
                z = GetYLine(x2, A, B, C);
                fe = y - z;
                if (Math.Abs(x2 - x1) < 1E-8 || Math.Abs(fe) < 1E-8)
                    break;
            }
            return new double[] { x2, y };
        }

        /// <summary>
        /// Retrieves qualities of a Mohr-Coulomb's parameter using direction cosine.
        /// </summary>
        /// <param name="prbSts"></param>
        /// <param name="I1"></param>
        /// <param name="p"></param>
        /// <param name="c"></param>
        /// <param name="Phi"></param>
        /// <param name="Psi"></param>
        /// <param name="useLA"></param>
        /// <param name="transform"></param>
        /// <param name="cMin"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves a value for a Mohr-Coulomb parameter using direction cosine.
        ///  </csSummary>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem.</csParam>
        ///  <csParam name="I1">First Invariant Stress Tensor.</csParam>
        ///  <csParam name="p">Mean stress.</csParam>
        ///  <csParam name="c">Cohesion.</csParam>
        ///  <csParam name="Phi">Friction angle.</csParam>
        ///  <csParam name="Psi">Dilatancy angle.</csParam>
        ///  <csParam name="useLA">Flag controlling use of LA.</csParam>
        ///  <csParam name="transform">Calculates modified Mohr Coulomb envelope of elliptical cross section. Doesn't affect the triaxial radial loading direction.</csParam>
        ///  <csParam name="cMin">Minimum value for cohesion.</csParam>
        ///  <csParam name="factor">Undefined.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a <see cref="Dictionary<string, double>">dictionary</see> of a Mohr-Coulomb's parameter using direction cosine.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetCeffMC(EDimensionality prbSts, double I1, double p, double c, double Phi, double Psi, bool useLA, bool transform, double cMin, double factor = 1)
        {
            double sinPhi = Math.Sin(Phi), cosPhi = Math.Cos(Phi), sinPsi = Math.Sin(Psi), cosPsi = Math.Cos(Psi);

            // Par itself is modified and returned. With neither useLA nor transform it comes back
            // unchanged.
            if (useLA)
            {
                // Other dimensionalities store su = c·cosφ − I1·sinφ, the Mohr radius at which the
                // Coulomb line is met for centre I1, floored at cMin.
                if (prbSts == EDimensionality.Axisymmetric)
                {
                    // α = 2·sinφ/(3 − sinφ) is kept below 1 by 0.9999999999999999, the largest
                    // double under 1. For example, φ = 30° gives α = 0.4.
                    double iLphi = 3 - sinPhi;
                    // For example, p = −20, c = 10, φ = 30° and factor 1 give su = 3·18.66/2.5 ≈
                    // 22.4, so k ≈ 44.8 unless cMin is larger.
                    double su = factor * 3 * ((-p * sinPhi + c * cosPhi) / iLphi);
                    double alpha = Math.Max(0, (2 * sinPhi) / iLphi);
                    double k = 2 * su;

                    Par["α"] = Math.Min(0.9999999999999999, alpha);
                    Par["k"] = Math.Max(cMin, k);
                }
                else
                    Par["su"] = Math.Max(cMin, c * cosPhi - I1 * sinPhi);
            }
            else if (transform)
            {
                // As C'=(C*cos(φ)− I1*(sin(φ)−sin(ψ)))/cos(ψ),

                Par["c"] = Math.Max(cMin, (c * cosPhi - I1 * (sinPhi - sinPsi)) / cosPsi);
                // φ is replaced by ψ along with the adjusted cohesion, so later Mohr-Coulomb
                // checks use ψ with C'. For example, c = 10, φ = 30°, ψ = 0 and I1 = −20 give C' =
                // 8.66 + 10 = 18.66.
                Par["φ"] = Psi;
            }
            return Par;
        }

        /// <summary>
        /// Retrieves qualities of a Mohr-Coulomb's parameter at a given point.
        /// </summary>
        /// <param name="prbSts"></param>
        /// <param name="stsVec"></param>
        /// <param name="I1"></param>
        /// <param name="p"></param>
        /// <param name="Lode"></param>
        /// <param name="Sig1"></param>
        /// <param name="Sig2"></param>
        /// <param name="Sig3"></param>
        /// <param name="c"></param>
        /// <param name="sinPhi"></param>
        /// <param name="cosPhi"></param>
        /// <param name="sinPsi"></param>
        /// <param name="cosPsi"></param>
        /// <param name="useLA"></param>
        /// <param name="cMin"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves a value for a Mohr-Coulomb parameter at a given point.
        ///  </csSummary>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem</csParam>
        ///  <csParam name="stsVec">Stress (state) vector at this point for the point/node to check.</csParam>
        ///  <csParam name="I1">First invariant for the stress state.</csParam>
        ///  <csParam name="p">Mean effective principal stress.</csParam>
        ///  <csParam name="Lode">Undefined.</csParam>
        ///  <csParam name="Sig1">First principal stress.</csParam>
        ///  <csParam name="Sig2">Second principal stress.</csParam>
        ///  <csParam name="Sig3">Third principal stress.</csParam>
        ///  <csParam name="c">Cohesion.</csParam>
        ///  <csParam name="sinPhi">Sine value of the friction angle.</csParam>
        ///  <csParam name="cosPhi">Cosine value of the friction angle</csParam>
        ///  <csParam name="sinPsi">Sine value of the dilation/dilatancy angle.</csParam>
        ///  <csParam name="cosPsi">Cosine value of the dilation/dilatancy angle.</csParam>
        ///  <csParam name="useLA">Flag controlling use of LA.</csParam>
        ///  <csParam name="cMin">Minimum value for cohesion.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a <see cref="Dictionary<string, double>">dictionary</see> of a Mohr-Coulomb's parameter at a given point.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetCeffMC_old(EDimensionality prbSts, double[] stsVec, double I1, double p, double Lode, double Sig1, double Sig2, double Sig3, double c, double sinPhi, double cosPhi, double sinPsi, double cosPsi, bool useLA, double cMin)
        {
            Par["c"] = c;
            // φ takes the value of ψ before the switch, so the sign tests below see ψ. Unlisted
            // dimensionalities keep only these two assignments.
            Par["φ"] = Par["ψ"];
            switch (prbSts)
            {
                case EDimensionality.Plane_Strain:
                case EDimensionality.Plane_Stress:
                    Par["c"] = Math.Max(Par["φ"] >= 0 ? 0 : 1, (c * cosPhi - I1 * (sinPhi - sinPsi)) / cosPsi);
                    break;
                case EDimensionality.Axisymmetric:
                    if (useLA)
                    {
                        double iLphi = 3 - sinPhi;
                        double su = 3 * ((-p * sinPhi + c * cosPhi) / iLphi);
                        double alpha = (2 * sinPhi) / iLphi;
                        double k = 2 * su;
                        Par["α"] = alpha;
                        Par["k"] = Math.Max(k, cMin);
                    }
                    else
                    {
                        double A = Math.Sin(Lode);
                        double B = Math.Cos(Lode);
                        double N = Const.SQRT3 * B + A * sinPsi;
                        double M = Const.SQRT3 * B + A * sinPhi;
                        // With A = sin Lode and B = cos Lode, N and M weight the ψ and φ terms. At
                        // Lode = 0 both equal √3.
                        Par["c"] = Math.Max(Math.Max(Par["φ"] >= 0 ? 0 : 1, (p * sinPsi + N * (c * cosPhi - p * sinPhi) / M) / cosPsi), cMin);
                    }
                    break;
            }
            return Par;
        }

        /// <summary>
        /// Retrieves the dynamic Mohr–Coulomb's parameter at a given point.
        /// </summary>
        /// <param name="prbSts"></param>
        /// <param name="stsVec"></param>
        /// <param name="I1"></param>
        /// <param name="p"></param>
        /// <param name="Lode"></param>
        /// <param name="Sig1"></param>
        /// <param name="Sig2"></param>
        /// <param name="Sig3"></param>
        /// <param name="useLA"></param>
        /// <param name="cMin"></param>
        /// <returns></returns>
        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the dynamic Mohr–Coulomb's parameter at a given point.
        ///  </csSummary>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem.</csParam>
        ///  <csParam name="stsVec">Stress (state) vector at this point for the point/node to check.</csParam>
        ///  <csParam name="I1">First invariant for the stress state.</csParam>
        ///  <csParam name="p">Mean effective principal stress.</csParam>
        ///  <csParam name="Lode">Undefined.</csParam>
        ///  <csParam name="Sig1">First principal stress.</csParam>
        ///  <csParam name="Sig2">Second principal stress.</csParam>
        ///  <csParam name="Sig3">Third principal stress.</csParam>
        ///  <csParam name="useLA">Flag controlling use of LA.</csParam>
        ///  <csParam name="cMin">Minimum value for cohesion.</csParam>
        ///  <csReturns type="Dictionary<string, double>">Returns a <see cref="Dictionary<string, double>">dictionary</see> of the undefined Mohr-Coulomb's parameter at a given point.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetCeffDynMC(EDimensionality prbSts, double[] stsVec, double I1, double p, double Lode,
            double Sig1, double Sig2, double Sig3, bool useLA, double cMin)
        {
            double sinPhi = Math.Sin(Par["φ"]), cosPhi = Math.Cos(Par["φ"]),
                sinPsi = Math.Sin(Par["ψ"]), cosPsi = Math.Cos(Par["ψ"]);
            // This is the cohesion of the Coulomb line through the principal pair (σᵗ, 0). For
            // example, σᵗ = 10 and φ = 30° give c = 15/1.732 = 8.66. numMC is forced to 1
            // afterwards.
            double c = Par["σᵗ"] * (1 + sinPhi) / 2 / cosPhi;
            GetCeffMC_old(prbSts, stsVec, I1, p, Lode, Sig1, Sig2, Sig3, c, sinPhi, cosPhi, sinPsi, cosPsi,
                useLA, cMin);
            Par["numMC"] = 1;
            return Par;
        }

        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves undrained Mohr-Coulomb parameters (can be extended).
        ///  </csSummary>
        ///  <csParam name="Su">The su defined value to compare the MC stress vector to.</csParam>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem.</csParam>
        ///  <csParam name="I1">First invariant for the stress state.</csParam>
        ///  <csParam name="p">Mean effective principal stress.</csParam>
        ///  <csParam name="c">Cohesion.</csParam>
        ///  <csParam name="sinPhi">Sine value of the friction angle.</csParam>
        ///  <csParam name="cosPhi">Cosine value of the friction angle.</csParam>
        ///  <csParam name="S">S controls whether obtaining su is enabled or not.</csParam>
        ///  <csParam name="factor">Undefined.</csParam>
        ///  <csReturns type="double">Returns the undrained Mohr-Coulomb parameter.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetSuMC(Dictionary<string, double> Su, EDimensionality prbSts, double I1, double p, double c, double sinPhi, double cosPhi, double S, double factor = 1)
        {
            // Su needs to be initialized with empty dictionary
            switch (prbSts)
            {
                // With S > 0 each entry keeps a running maximum over calls, starting from at least
                // 0. S ≤ 0 resets it to 0. Other dimensionalities leave Su unchanged.
                case EDimensionality.Plane_Strain:
                case EDimensionality.Plane_Stress:
                    Su["s[u]"] = S > 0
                        ? (Su.ContainsKey("s[u]")
                            ? Math.Max(Su["s[u]"], c * cosPhi - I1 * sinPhi)
                            : Math.Max(0, c * cosPhi - I1 * sinPhi))
                        : 0;
                    break;
                case EDimensionality.Axisymmetric:
                    double iLphi = 3 - sinPhi;
                    Su["s[uc]"] = S > 0
                        ? (Su.ContainsKey("s[uc]")
                            ? Math.Max(Su["s[uc]"], factor * 3 * ((c * cosPhi - p * sinPhi) / iLphi))
                            : Math.Max(0, factor * 3 * ((c * cosPhi - p * sinPhi) / iLphi)))
                        : 0;
                    // The extension value is derived from the s[uc] just written, so that entry
                    // must be set first. The ratio is (3 − sinφ)/(3 + sinφ); for example, φ = 30°
                    // gives 2.5/3.5 ≈ 0.714.
                    Su["s[ue]"] = S > 0 ? (Su.ContainsKey("s[ue]")
                        ? Math.Max(Su["s[ue]"], Su["s[uc]"] * iLphi / (3 + sinPhi))
                        : Math.Max(0, Su["s[uc]"] * iLphi / (3 + sinPhi))) : 0;
                    break;
            }
            return Su;
        }

        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the undrained Drucker-Prager parameter (can be extended).
        ///  </csSummary>
        ///  <csParam name="Su">The su defined value to compare the DP stress vector to.</csParam>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem.</csParam>
        ///  <csParam name="p">Mean effective principal stress.</csParam>
        ///  <csParam name="k">Retention parameter indicating improvement of soil location.</csParam>
        ///  <csParam name="M">Undefined.</csParam>
        ///  <csParam name="S">S controls whether obtaining su is enabled or not.</csParam>
        ///  <csReturns type="double">Returns the undrained Moer-Coulomb parameter.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetSuDP(Dictionary<string, double> Su, EDimensionality prbSts, double p, double k, double M, double S)
        {
            switch (prbSts)
            {
                case EDimensionality.Plane_Strain:
                case EDimensionality.Plane_Stress:
                    // The plane value is (k − p·M) scaled by Const.ISQR3. The axisymmetric value
                    // uses half of (k − p·M).
                    Su["s[u]"] = S > 0
                        ? (Su.ContainsKey("s[u]")
                            ? Math.Max(Su["s[u]"], Const.ISQR3 * (k - p * M))
                            : Math.Max(0, Const.ISQR3 * (k - p * M)))
                        : 0;
                    break;
                case EDimensionality.Axisymmetric:
                    Su["s[uc]"] = S > 0
                        ? (Su.ContainsKey("s[uc]")
                            ? Math.Max(Su["s[uc]"], 0.5 * (k - p * M))
                            : Math.Max(0, 0.5 * (k - p * M)))
                        : 0;
                    // s[ue] copies s[uc] and keeps no running maximum of its own.
                    Su["s[ue]"] = S > 0 ? Su["s[uc]"] : 0;
                    break;
            }
            return Su;
        }

        #region Doc
        ///  <csSummary type="method">
        ///  Retrieves the undrained Mohr-Coulomb parameter from Mohr-Coulomb parameters.
        ///  </csSummary>
        ///  <csParam name="Su">The su defined value to compare the MC stress vector to.</csParam>
        ///  <csParam name="prbSts">Describes the dimensionality of the problem.</csParam>
        ///  <csParam name="I1">First invariant for the stress state.</csParam>
        ///  <csParam name="p">Mean effective principal stress.</csParam>
        ///  <csParam name="S">S controls whether obtaining su is enabled or not.</csParam>
        ///  <csParam name="Sig1">First principal stress.</csParam>
        ///  <csParam name="Sigt">Value to define/measure the Hoek-Brown x line for given Sigt parameter.</csParam>
        ///  <csParam name="Sig3">Third principal stress.</csParam>
        ///  <csReturns type="double">Returns the undrained Mohr-Coulomb parameter.</csReturns>
        ///  <seealso cref="Telmeza.Fem.Yield.GetValue"/>
        #endregion
        public Dictionary<string, double> GetSuByMC(Dictionary<string, double> Su, EDimensionality prbSts, double I1, double p, double Sig1, double Sig3, double Sigt, double S)
        {
            // Back-calculates φ from one stress point and σᵗ. Asin gives NaN when the ratio falls
            // outside [−1, 1], and the ratio is undefined when Sig1 + Sig3 = Sigt. c follows the
            // σᵗ relation used in GetCeffDynMC.
            double phi = Math.Asin((Sig1 - Sig3 + Sigt) / (Sig1 + Sig3 - Sigt));
            double sinPhi = Math.Sin(phi), cosPhi = Math.Cos(phi),
                c = Sigt * (1 + sinPhi) / 2 / cosPhi;
            return GetSuMC(Su, prbSts, I1, p, c, sinPhi, cosPhi, S, 1);
        }
    }
}
