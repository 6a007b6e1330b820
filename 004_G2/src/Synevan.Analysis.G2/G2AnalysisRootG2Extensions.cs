/*
 * Computes undrained shear strength values for a material at a point, and checks one convexity
 * condition of the GSK strength envelope, as extension methods on Material. GetUndrainedShear
 * reads switch flags and strength or elastic parameters through GetParameterValue and turns the
 * current and initial stress arrays into invariants. It then dispatches on the material type name
 * to a branch that feeds those values into one Yield instance. The Yield helpers receive the
 * results dictionary that the method returns, and tension cut-off or compression cap lines may
 * call them again at a clipped first-invariant value. Convex does not depend on GetUndrainedShear
 * and only tests the GSK compression–tension parameter set.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Localize;
using Telmeza.Extensions;
using static System.Math;
using static Synevan.Data.EDrainage;
using static Synevan.Data.EFEDofType;
using static Synevan.Data.EDimensionality;
using static Synevan.Data.EDAType;
using static Synevan.Data.EFEDof;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Class extending Synevan.Data.Material.
    /// </summary>
    public static partial class G2Extensions
    {
        /// <summary>
        /// Returns named undrained strength entries, such as "s[uc]", "s[ue]" or "s[u]" in the
        /// Tresca branch. The dictionary is empty for an unlisted material type and for the
        /// frictional models whose drainage is not Undrained. stressIni and stressCur may be null,
        /// which leaves their invariants at zero. Par must hold the floor values "kt min", "φ min"
        /// and "p min" for the branches that read them.
        /// </summary>
        public static Dictionary<string, double> GetUndrainedShear(
            this Material material, double[] point,
            Dictionary<object, double> Par, EAnalysisType anlTyp,
            Dictionary<EFEDof, int> dofSts, EDimensionality prbSts,
            double[] stressIni = null, double[] stressCur = null,
            double saturation = 0)
        {
            // Filled by the Yield helpers, or directly in the Tresca and AUS branches, and
            // returned without further change.
            var results = new Dictionary<string, double>();

            // The switch below matches this name exactly, so an unlisted spelling falls through to
            // an empty result.
            string matTypName = material.MaterialTypeName.Name;

            // Degree-of-freedom map of the pore-stress layout for this material; only the Modified
            // Cam Clay branch reads it, to find the SecStC slot in stressIni.
            Dictionary<EFEDof, int> mtDofs = FENode.MatDof[material][PoreStress];
            EDrainage drain = material.Drainage();

            // Passed to every parameter lookup and never set to true here.
            bool hasInterpolationPoints = false;

            // Starts at double.MaxValue so that the cap guard kc > -su1_max accepts any finite kc
            // unless a tension cut-off has set a finite bound. Only the Mohr-Coulomb, Modified Cam
            // Clay and HMC branches set it.
            double su1_max = double.MaxValue;

            // True only when saturation is positive and the material is Undrained; it feeds
            // isSigt3SigfCorrection and nothing else.
            bool isDrained = saturation > 0 && drain == Undrained;

            bool useTensionCutoff = false;
            bool useCompressionCap = false;
            bool useHardening = false;

            // Set for gravity geostatic and K0 analyses.
            bool isDilatancyFromAngle = anlTyp == EAnalysisType.GravityGeostatic || anlTyp == EAnalysisType.GravityK0;
            // When set (positive saturation, undrained material, gravity analysis, planar
            // problem), both the tension cut-off and the compression cap are turned off, whatever
            // the material flags say.
            bool isSigt3SigfCorrection = isDrained && isDilatancyFromAngle && prbSts == Planar;

            // Tension cut-off flag
            object value;
            value = material.GetParameterValue("UseTensionCutOff", null, true);
            // A missing UseTensionCutOff parameter leaves the cut-off off; a present value is cast
            // to EYesNo.
            useTensionCutoff = value != null ? ((EYesNo)value == EYesNo.Yes) && !isSigt3SigfCorrection: false;

            // Compression cap flag
            double Hc = 0;
            // The cap and hardening flags are read only when the material has a UseCompressionCap
            // parameter at all.
            if (material.GetParameterValue("UseCompressionCap") != null)
            {
                useCompressionCap = (EYesNo)material.GetParameterValue("UseCompressionCap", null, true) == EYesNo.Yes;

                if (useCompressionCap)
                {
                    // Hardening flag
                    useHardening = (EYesNo)material.GetParameterValue("UseHardening", null, true) == EYesNo.Yes;

                    if (useHardening)
                    {
                        Hc = (double)material.GetParameterValue("Hc", point, hasInterpolationPoints);
                        // Hardening stays on only for Hc above 1e-16, so a zero or negative Hc
                        // behaves as no hardening while still being read.
                        useHardening = Hc > 1e-16;

                        // In gravity analyses with hardening requested, the cap survives only when
                        // Hc ≤ 0: Hc = 5 gives useHardening true and useCompressionCap false,
                        // while Hc = 0 gives the reverse.
                        if (anlTyp == EAnalysisType.GravityGeostatic || anlTyp == EAnalysisType.GravityK0)
                        {
                            useCompressionCap = Hc <= 0;
                        }
                    }
                }
            }

            // Applied after the hardening logic, so the correction case overrides every path
            // above.
            useCompressionCap = useCompressionCap && !isSigt3SigfCorrection;

            double K = 0, G = 0;
            double E = 0, nu = 0;

            double p0 = 0;
            // Working values shared by several branches; each branch assigns only the ones it
            // needs, and the rest keep these defaults.
            double cc = 0;
            double pc = 0;
            double θc = 0, θr = 0;
            // The intersection values start at the double extremes, so comparisons such as pcmin <
            // pcmax take the unclipped path when the other line was never built.
            double pcmax = double.MaxValue, pcmin = double.MinValue;
            double p_vn = double.MinValue, p_vx = double.MaxValue;
            double H = 0, kc = 0, Mc = 0;
            double θci = 0;
            
            double k = 0, M = 0;
            double kt = 0, Mt = 0;
            double Id = 0, φcv = 0;

            double sI1ini = 0, sq1ini = 0;
            double I1cur = 0, q1cur = 0, θlode = 0, su1cur = 0;
            double q2cur = 0, q3cur = 0, sq2cur = 0, sq3cur = 0;

            // Fills the current-stress invariants by reference; q2cur, q3cur, sq2cur, sq3cur and
            // su1cur seed the Hoek-Brown, GSK, Bolton and Modified Cam Clay branches.
            if (stressCur != null)
            {
                stressCur.GetStressInvariants(prbSts, ref q2cur, ref q3cur, ref su1cur, ref θlode, ref I1cur, ref sq2cur, ref q1cur, ref sq3cur); 
            }

            // Only sI1ini and sq1ini come from the initial stress; both stay zero for a null
            // array.
            if (stressIni != null)
            {
                stressIni.GetStressIniInvariants(prbSts, ref sI1ini, ref sq1ini);    
            }

            // One Yield per call; its Par dictionary carries model constants from each branch's
            // setup into the later intersection and strength helpers.
            var Yld = new Yield(material, "");

            // Each case is self-contained, and variables such as cu, saf_c, sinθ0 and pfH are
            // declared in one case and reused in later ones.
            switch (matTypName)
            {
                case "Mohr-Coulomb":
                    // Frictional branches return the empty dictionary for any drainage other than
                    // Undrained.
                    if (drain != Undrained) return results;

                    // Replaces the value from GetStressIniInvariants with the 2D first invariant
                    // of the initial stress, or zero without one.
                    sI1ini = stressIni != null ? stressIni.I1_2D() : 0;

                    // Strength-reduction factors taken from the table; they divide the cohesion
                    // and the friction tangent.
                    double saf_c = Tables.SafFct[StrReduc][matTypName]["c"];
                    double saf_Phi = Tables.SafFct[StrReduc][matTypName]["Phi"];

                    cc = (double)material.GetParameterValue("c", point, hasInterpolationPoints);
                    // Converts the stored angle from degrees to radians.
                    θc = (double)material.GetParameterValue("Phi", point, hasInterpolationPoints) * (PI / 180);
                    cc /= saf_c;
                    // Reduces φ through its tangent: φ = 30° with a factor 1.5 gives tan 30° =
                    // 0.577, which divided by 1.5 is 0.385, so φ ≈ 21.0°.
                    θc = Atan(Tan(θc) / saf_Phi);
                    double sinθ0 = Sin(θc);
                    double cosθ0 = Cos(θc);

                    // Base undrained strengths from the reduced Mohr-Coulomb parameters at the
                    // initial stress.
                    Yld.GetSuMC(results, prbSts, sI1ini, sq1ini, cc, sinθ0, cosθ0, saturation);

                    // Get upper undrained limit with tension cut-off
                    if (useTensionCutoff)
                    {
                        // kt is floored at Par["kt min"].
                        pc = Max((double)material.GetParameterValue("kt", point, hasInterpolationPoints), Par["kt min"]);
                        θr = (double)material.GetParameterValue("Phit", point, hasInterpolationPoints) * (PI / 180);

                        // su1_max = c·cotφ; c = 10 and φ = 30° give 10·0.866/0.5 ≈ 17.3. For sinφ
                        // ≤ 0.01 it stays at double.MaxValue instead of dividing by a near-zero
                        // sine.
                        if (sinθ0 > 0.01)
                        {
                            su1_max = cc * cosθ0 / sinθ0;
                        }
                        else
                        {
                            su1_max = double.MaxValue;
                        }

                        // The cut-off line is built only when kt is finite, below su1_max, and its
                        // angle exceeds the reduced friction angle.
                        if (!double.IsInfinity(pc) && pc < su1_max && θr > θc)
                        {
                            H = Sin(θr);
                            // First-invariant value where the Mohr-Coulomb line meets the cut-off
                            // line of slope −sin φt; H keeps that sine for later use.
                            pcmax = Yld.GetI1_MCxCap(cc * cosθ0, sinθ0, pc, -H);

                            // For an initial stress beyond that point, strengths are recomputed at
                            // pcmax and passed the same results dictionary.
                            if (sI1ini > pcmax)
                            {
                                Yld.GetSuMC(results, prbSts, pcmax, sq1ini, cc, sinθ0, cosθ0, saturation);
                            }
                        }
                    }

                    // Get lower upper undrained limit with cap
                    if (useCompressionCap)
                    {
                        // kc and Phic are read only when the cap is active.
                        kc = (double)material.GetParameterValue("kc", point, hasInterpolationPoints);
                        θci = (double)material.GetParameterValue("Phic", point, hasInterpolationPoints) * (PI / 180);

                        // With no cut-off, su1_max is double.MaxValue, so this rejects only an
                        // infinite kc.
                        if (!double.IsInfinity(kc) && kc > -su1_max)
                        {
                            Mc = Sin(θci);
                            // First-invariant value where the Mohr-Coulomb line meets the cap of
                            // slope sin φc.
                            pcmin = Yld.GetI1_MCxCap(cc * cosθ0, sinθ0, kc, Mc);

                            // Elastic constants are read only when the initial stress lies below
                            // the cap intersection.
                            if (sI1ini < pcmin)
                            {
                                // An EParSet outside these two cases leaves E and nu at zero,
                                // which makes p0 zero.
                                var syt = (EParSet)material.GetParameterValue("ParSet", point, hasInterpolationPoints);

                                switch (syt)
                                {
                                    case EParSet.Y_and_N:
                                        E = (double)material.GetParameterValue("E", point, hasInterpolationPoints);
                                        nu = (double)material.GetParameterValue("Nu", point, hasInterpolationPoints);
                                        break;
                                    case EParSet.K_and_G:
                                        K = (double)material.GetParameterValue("K", point, hasInterpolationPoints);
                                        G = (double)material.GetParameterValue("G", point, hasInterpolationPoints);
                                        // Converts bulk and shear modulus: K = 100 and G = 60 give
                                        // E = 54000/360 = 150 and nu = 180/720 = 0.25.
                                        E = 9 * K * G / (3 * K + G);
                                        nu = (3 * K - 2 * G) / 2 / (3 * K + G);
                                        break;
                                }

                                // p0 = E/(2(1+ν)(1−2ν)) because 1−ν−2ν² = (1−2ν)(1+ν); E = 150 and
                                // ν = 0.25 give 150/2/0.625 = 120. ν = 0.5 makes the denominator
                                // zero.
                                p0 = E / 2 / (1 - nu - 2 * nu * nu);

                                // If the cap meets the friction line below the cut-off
                                // intersection, it is clipped against the friction line; otherwise
                                // it is clipped against the cut-off line. pcmax is still
                                // double.MaxValue when no cut-off was built, so that case always
                                // takes the first path.
                                if (pcmin < pcmax)
                                {
                                    if (useHardening)
                                    {
                                        // With hardening the intersection also depends on p0, Hc
                                        // and the initial invariant.
                                        pcmin = Yld.GetI1_MCxCap(cc * cosθ0, sinθ0, kc, Mc, p0, Hc, sI1ini);
                                    }

                                    Yld.GetSuMC(results, prbSts, pcmin, sq1ini, cc, sinθ0, cosθ0, saturation);
                                }
                                else
                                {
                                    if (useHardening)
                                    {
                                        // On the cut-off side, pc·H and H stand in for c·cosφ and
                                        // sinφ, both for the hardened intersection and for the
                                        // strength call.
                                        pcmin = Yld.GetI1_MCxCap(pc * H, H, kc, Mc, p0, Hc, sI1ini);
                                    }

                                    Yld.GetSuMC(results, prbSts, pcmin, sq1ini, pc, H, H, saturation);
                                }
                            }
                        }
                    }
                    break;

                case "Drucker-Prager":
                    if (drain != Undrained) return results;

                    // The Drucker-Prager intercept k and slope M are used without any
                    // strength-reduction factor.
                    k = (double)material.GetParameterValue("k", point, hasInterpolationPoints);
                    M = (double)material.GetParameterValue("M", point, hasInterpolationPoints);

                    // Base strengths use sq1ini from the initial invariants.
                    Yld.GetSuDP(results, prbSts, sq1ini, k, M, saturation);

                    // Get upper undrained limit with tension cut-off
                    if (useTensionCutoff)
                    {
                        // kt is floored at Par["kt min"] as in the Mohr-Coulomb branch.
                        kt = Max((double)material.GetParameterValue("kt", point, hasInterpolationPoints), Par["kt min"]);
                        Mt = (double)material.GetParameterValue("Mt", point, hasInterpolationPoints);

                        // k = 10 and M = 0.5 give su1_max = 20; for M ≤ 0.01 it stays at
                        // double.MaxValue.
                        if (M > 0.01)
                        {
                            su1_max = k / M;
                        }
                        else
                        {
                            su1_max = double.MaxValue;
                        }

                        if (!double.IsInfinity(kt) && kt < su1_max && Mt > M)
                        {
                            // Abscissa where k − M·x meets Mt·(kt − x); the guard Mt > M keeps the
                            // denominator positive. k = 10, M = 0.5, Mt = 1 and kt = 5 give (5 −
                            // 10)/0.5 = −10.
                            p_vx = (Mt * kt - k) / (Mt - M);
                            if (sq1ini > p_vx)
                            {
                                Yld.GetSuDP(results, prbSts, p_vx, k, M, saturation);
                            }
                        }
                    }

                    // Get lower undrained limit with cap
                    if (useCompressionCap)
                    {
                        // Drucker-Prager reads the cap slope directly as Mc instead of deriving it
                        // from an angle.
                        kc = (double)material.GetParameterValue("kc", point, hasInterpolationPoints);
                        Mc = (double)material.GetParameterValue("Mc", point, hasInterpolationPoints);

                        if (!double.IsInfinity(kc) && kc > -su1_max)
                        {
                            // Abscissa where k − M·x meets Mc·(kc + x); k = 10, M = 0.5, kc = 20
                            // and Mc = 1 give (10 − 20)/1.5 ≈ −6.67.
                            p_vn = (k - Mc * kc) / (Mc + M);
                            if (sq1ini < p_vn)
                            {
                                var syt = (EParSet)material.GetParameterValue("ParSet", point, hasInterpolationPoints);

                                switch (syt)
                                {
                                    case EParSet.Y_and_N:
                                        E = (double)material.GetParameterValue("E", point, hasInterpolationPoints);
                                        nu = (double)material.GetParameterValue("Nu", point, hasInterpolationPoints);
                                        // Only the bulk modulus is needed: E = 150 and ν = 0.25
                                        // give K = 150/3/0.5 = 100. An unlisted EParSet leaves K
                                        // at zero.
                                        K = E / 3 / (1 - 2 * nu);
                                        break;
                                    case EParSet.K_and_G:
                                        K = (double)material.GetParameterValue("K", point, hasInterpolationPoints);
                                        break;
                                }

                                // Same choice as in Mohr-Coulomb; p_vx is double.MaxValue when no
                                // cut-off line was built, so that case always uses the friction
                                // line.
                                if (p_vn < p_vx)
                                {
                                    if (useHardening)
                                    {
                                        // Hardened intersection; with Hc = 0 it reduces to (k −
                                        // Mc·kc)/(Mc + M), the unhardened value above.
                                        p_vn = ((Hc * sq1ini - K * kc) * Mc + k * K) / ((K + Hc) * Mc + M * K);
                                    }

                                    Yld.GetSuDP(results, prbSts, p_vn, k, M, saturation);
                                }
                                else
                                {
                                    if (useHardening)
                                    {
                                        // Same hardened form with the cut-off line in place of the
                                        // friction line; Hc = 0 gives (Mt·kt − Mc·kc)/(Mc + Mt).
                                        p_vn = ((Hc * sq1ini - K * kc) * Mc + kt * Mt * K) / ((K + Hc) * Mc + Mt * K);
                                    }

                                    // The strength is taken on the cut-off line, with intercept
                                    // Mt·kt and slope Mt.
                                    Yld.GetSuDP(results, prbSts, p_vn, Mt * kt, Mt, saturation);
                                }
                            }
                        }
                    }
                    break;

                case "Tresca":
                    double cu;

                    // Here cu holds the strength-reduction divisor from the table, not the
                    // material strength. Tresca and AUS read no drainage, so they fill results for
                    // every drainage setting.
                    cu = Tables.SafFct[StrReduc][matTypName]["cu"];
                    value = material.GetParameterValue("TSOption");
                    // A missing TSOption defaults to TsFix.
                    switch (value != null ? (ETSOption)value : ETSOption.TsFix)
                    {
                        case ETSOption.TsFix:
                            // Planar problems get equal compression and extension strengths; other
                            // dimensionalities get a single "s[u]".
                            if (prbSts == Planar)
                            {
                                results["s[uc]"] = (double)material.GetParameterValue("cu", point, hasInterpolationPoints) / cu;
                                results["s[ue]"] = (double)material.GetParameterValue("cu", point, hasInterpolationPoints) / cu;
                            }
                            else
                            {
                                results["s[u]"] = (double)material.GetParameterValue("cu", point, hasInterpolationPoints) / cu;
                            }
                            break;
                        // Separate compression and extension strengths, written for every
                        // dimensionality.
                        case ETSOption.Ts1Ts3:
                            results["s[uc]"] = (double)material.GetParameterValue("suc", point, hasInterpolationPoints) / cu;
                            results["s[ue]"] = (double)material.GetParameterValue("sue", point, hasInterpolationPoints) / cu;
                            break;
                    }
                    break;

                case "AUS":
                    // Only the compression strength is divided by the table factor.
                    cu = Tables.SafFct[StrReduc][matTypName]["cu"];
                    results["s[uc]"] = (double)material.GetParameterValue("suc", point, hasInterpolationPoints) / cu;
                    // The extension value scales the already reduced compression value: suc = 50
                    // and a factor 1.25 give s[uc] = 40, and sueTosuc = 0.8 then gives s[ue] = 32.
                    results["s[ue]"] = (double)material.GetParameterValue("sueTosuc", point, hasInterpolationPoints) * results["s[uc]"];
                    break;

                case "Hoek-Brown":
                    if (drain != Undrained) return results;

                    // All four inputs are read without strength reduction.
                    double SIGci = (double)material.GetParameterValue("SIGci", point, hasInterpolationPoints);
                    double Mi = (double)material.GetParameterValue("Mi", point, hasInterpolationPoints);
                    double GSI = (double)material.GetParameterValue("GSI", point, hasInterpolationPoints);
                    double D = (double)material.GetParameterValue("D", point, hasInterpolationPoints);

                    Yld.Par["σᶜᵢ"] = SIGci;
                    // Hoek-Brown constants from GSI and disturbance D; at GSI = 100, mb equals Mi,
                    // s is 1 and a is 0.5 because the two exponentials in a cancel.
                    Yld.Par["mb"] = Mi * Exp((GSI - 100.0) / (28.0 - 14.0 * D));
                    Yld.Par["s"] = Exp((GSI - 100.0) / (9.0 - 3.0 * D));
                    Yld.Par["a"] = 0.5 + (Exp(-GSI / 15.0) - Exp(-20.0 / 3.0)) / 6.0;
                    // Both limits are computed from the Par entries set just above, so these lines
                    // must stay after them.
                    Yld.Par["σᵗ"] = Yld.GetCrossAxisOne(); // tension cut-off stress limit
                    Yld.Par["σᶜ"] = Yld.GetCrossAxisTwo(); // vertex stress limit

                    // Intersects the envelope with the line of coefficients (1, 1, −2·sI1ini); the
                    // two returned values become sq3cur and sq2cur.
                    double[] pfH = Yld.GetHBxLine(Yld.Par["σᵗ"], Yld.Par["σᶜᵢ"], Yld.Par["mb"], Yld.Par["s"], Yld.Par["a"], 1, 1, -2 * sI1ini);

                    // A NaN intersection keeps the value from the current stress, or zero when
                    // stressCur was null.
                    sq3cur = Double.IsNaN(pfH[0]) ? sq3cur : pfH[0];
                    sq2cur = Double.IsNaN(pfH[1]) ? sq2cur : pfH[1];

                    // Check compression cap
                    if (useCompressionCap)
                    {
                        kc = (double)material.GetParameterValue("kc", point, hasInterpolationPoints);
                        θci = (double)material.GetParameterValue("Phic", point, hasInterpolationPoints) * (PI / 180);

                        if (!double.IsInfinity(kc) && kc > -su1_max)
                        {
                            Mc = Sin(θci);
                            // Cap line built from sin φc and kc; its two intersection values are
                            // averaged into pcmin.
                            pfH = Yld.GetHBxLine(Yld.Par["σᵗ"], Yld.Par["σᶜᵢ"], Yld.Par["mb"], Yld.Par["s"], Yld.Par["a"], -1 - Mc, 1 - Mc, -2 * kc * Mc);
                            pcmin = 0.5 * (pfH[0] + pfH[1]);

                            // The cap result replaces the stresses only when it exists and the
                            // initial invariant lies below it.
                            if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                            {
                                sq3cur = pfH[0];
                                sq2cur = pfH[1];

                                if (useHardening)
                                {
                                    // Elastic constants are needed here only for the hardened cap,
                                    // and they are converted as in the Mohr-Coulomb branch.
                                    var syt = (EParSet)material.GetParameterValue("ParSet", point, hasInterpolationPoints);

                                    switch (syt)
                                    {
                                        case EParSet.Y_and_N:
                                            E = (double)material.GetParameterValue("E", point, hasInterpolationPoints);
                                            nu = (double)material.GetParameterValue("Nu", point, hasInterpolationPoints);
                                            break;
                                        case EParSet.K_and_G:
                                            K = (double)material.GetParameterValue("K", point, hasInterpolationPoints);
                                            G = (double)material.GetParameterValue("G", point, hasInterpolationPoints);
                                            E = 9 * K * G / (3 * K + G);
                                            nu = (3 * K - 2 * G) / 2 / (3 * K + G);
                                            break;
                                    }

                                    p0 = E / 2 / (1 - nu - 2 * nu * nu);

                                    // Hardened cap line; its coefficients combine p0, Hc, Mc, kc
                                    // and sI1ini, and it is accepted under the same NaN and
                                    // ordering test.
                                    pfH = Yld.GetHBxLine(Yld.Par["σᵗ"], Yld.Par["σᶜᵢ"], Yld.Par["mb"], Yld.Par["s"], Yld.Par["a"], -p0 - Mc * p0 - Mc * Hc, p0 - Mc * p0 - Mc * Hc, -2 * Mc * (kc * p0 - Hc * sI1ini));
                                    pcmin = 0.5 * (pfH[0] + pfH[1]);

                                    if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                                    {
                                        sq3cur = pfH[0];
                                        sq2cur = pfH[1];
                                    }
                                }
                            }
                        }
                    }

                    // Get undrained limits
                    Yld.GetSuByMC(results, prbSts, sI1ini, sq1ini, sq2cur, sq3cur, Yld.Par["σᵗ"], saturation);

                    break;
                case "GSK":
                    if (drain != Undrained) return results;

                    double Φ1 = 0, Φ2 = 0;
                    double sinΦ1, sinΦ2, cosΦ2;

                    value = material.GetParameterValue("ParSetGSK");
                    // A missing ParSetGSK defaults to CompTension.
                    EParSetGSK spgsk = value != null ? (EParSetGSK)value : EParSetGSK.CompTension;

                    switch (spgsk)
                    {
                        case EParSetGSK.CompTension:
                            // CompTension reads both angles, cohesion and tension limit directly,
                            // all angles in degrees.
                            Φ1 = (double)material.GetParameterValue("Phi1", point, hasInterpolationPoints);
                            Φ2 = (double)material.GetParameterValue("Phi2", point, hasInterpolationPoints);
                            cc = (double)material.GetParameterValue("c", point, hasInterpolationPoints);
                            Yld.Par["σᵗ"] = (double)material.GetParameterValue("SIGt", point, hasInterpolationPoints);
                            break;
                        case EParSetGSK.CompAngInt:
                            // CompAngInt derives both angles and the cohesion from Id by quadratic
                            // expressions, with the tension limit fixed at zero.
                            Id = (double)material.GetParameterValue("Id", point, hasInterpolationPoints);

                            EYesNo davis = (EYesNo)material.GetParameterValue("DavisCorrection");
                            EDeviatoricFit deviatoric = (EDeviatoricFit)material.GetParameterValue("DeviatoricFit");

                            Yld.Par["σᵗ"] = 0;

                            // Id = 0.5 gives Φ1 = 0.65 + 6.2 + 33.3 = 40.15°, Φ2 = 1.5 + 1.75 +
                            // 31.4 = 34.65° and c = −2.025 + 12.2 = 10.175.
                            Φ1 = 2.6 * Id * Id + 12.4 * Id + 33.3;
                            Φ2 = 6 * Id * Id + 3.5 * Id + 31.4;
                            cc = -8.1 * Id * Id + 24.4 * Id;

                            // LodeFixed without DavisCorrection keeps the fitted values;
                            // DavisCorrection scales the angles by 0.886 and c by 0.77, and
                            // LodeVariable first scales them by 1 + 0.163·Id and 1 + 0.45·Id.
                            switch (deviatoric)
                            {
                                case EDeviatoricFit.LodeFixed:
                                    switch (davis)
                                    {
                                        case EYesNo.No:
                                            Φ1 *= 1.0;
                                            Φ2 *= 1.0;
                                            cc *= 1.0;
                                            break;
                                        case EYesNo.Yes:
                                            Φ1 *= 0.886;
                                            Φ2 *= 0.886;
                                            cc *= 0.77;
                                            break;
                                    }
                                    break;
                                case EDeviatoricFit.LodeVariable:
                                    switch (davis)
                                    {
                                        case EYesNo.No:
                                            Φ1 *= 1 + 0.163 * Id;
                                            Φ2 *= 1 + 0.163 * Id;
                                            cc *= 1 + 0.45 * Id;
                                            break;
                                        case EYesNo.Yes:
                                            Φ1 *= (1 + 0.163 * Id) * 0.886;
                                            Φ2 *= (1 + 0.163 * Id) * 0.886;
                                            cc *= (1 + 0.45 * Id) * 0.77;
                                            break;
                                    }
                                    break;
                            }
                            break;
                    }

                    // Up to here both parameter sets hold angles in degrees.
                    Φ1 *= PI / 180;
                    Φ2 *= PI / 180;

                    sinΦ1 = Sin(Φ1);
                    sinΦ2 = Sin(Φ2);
                    cosΦ2 = Cos(Φ2);

                    // σt is capped at 2c·cosΦ2/(1+sinΦ2): c = 10 and Φ2 = 30° give 17.32/1.5 ≈
                    // 11.55.
                    Yld.Par["σᵗ"] = Min(Yld.Par["σᵗ"], 2 * cc * cosΦ2 / (1 + sinΦ2));
                    // Φ = 30° gives 1.5/0.5 = 3; Φ = 90° makes the denominator zero.
                    Yld.Par["a1"] = (1 + sinΦ1) / (1 - sinΦ1);
                    Yld.Par["a2"] = (1 + sinΦ2) / (1 - sinΦ2);
                    // k2 = 2c·cosΦ2/(1−sinΦ2), for the same example 17.32/0.5 ≈ 34.64; the floor
                    // of 1e-12 keeps it positive when c is zero or negative.
                    Yld.Par["k2"] = Max(2 * cc * cosΦ2 / (1 - sinΦ2), 1e-12);

                    // Same line coefficients as the Hoek-Brown base step, and again a NaN result
                    // keeps the current-stress value.
                    pfH = Yld.GetGSKxLine(Yld.Par["σᵗ"], Yld.Par["a1"], Yld.Par["a2"], Yld.Par["k2"], 1, 1, -2 * sI1ini);
                    sq3cur = Double.IsNaN(pfH[0]) ? sq3cur : pfH[0];
                    sq2cur = Double.IsNaN(pfH[1]) ? sq2cur : pfH[1];

                    // Check compression cap
                    if (useCompressionCap)
                    {
                        kc = (double)material.GetParameterValue("kc", point, hasInterpolationPoints);
                        θci = (double)material.GetParameterValue("Phic", point, hasInterpolationPoints) * (PI / 180);

                        if (!double.IsInfinity(kc) && kc > -su1_max)
                        {
                            Mc = Sin(θci);

                            // The cap and hardening steps repeat the Hoek-Brown ones, with the GSK
                            // envelope in place of the Hoek-Brown one.
                            pfH = Yld.GetGSKxLine(Yld.Par["σᵗ"], Yld.Par["a1"], Yld.Par["a2"], Yld.Par["k2"], -1 - Mc, 1 - Mc, -2 * kc * Mc);
                            pcmin = 0.5 * (pfH[0] + pfH[1]);

                            if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                            {
                                sq3cur = pfH[0];
                                sq2cur = pfH[1];

                                if (useHardening)
                                {
                                    var syt = (EParSet)material.GetParameterValue("ParSet", point, hasInterpolationPoints);

                                    switch (syt)
                                    {
                                        case EParSet.Y_and_N:
                                            E = (double)material.GetParameterValue("E", point, hasInterpolationPoints);
                                            nu = (double)material.GetParameterValue("Nu", point, hasInterpolationPoints);
                                            break;
                                        case EParSet.K_and_G:
                                            K = (double)material.GetParameterValue("K", point, hasInterpolationPoints);
                                            G = (double)material.GetParameterValue("G", point, hasInterpolationPoints);
                                            E = 9 * K * G / (3 * K + G);
                                            nu = (3 * K - 2 * G) / 2 / (3 * K + G);
                                            break;
                                    }

                                    p0 = E / 2 / (1 - nu - 2 * nu * nu);

                                    pfH = Yld.GetGSKxLine(Yld.Par["σᵗ"], Yld.Par["a1"], Yld.Par["a2"], Yld.Par["k2"], -p0 - Mc * p0 - Mc * Hc, p0 - Mc * p0 - Mc * Hc, -2 * Mc * (kc * p0 - Hc * sI1ini));
                                    pcmin = 0.5 * (pfH[0] + pfH[1]);

                                    if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                                    {
                                        sq3cur = pfH[0];
                                        sq2cur = pfH[1];
                                    }
                                }
                            }
                        }
                    }

                    // Final strengths from the possibly replaced stresses, with the capped σt as
                    // tension limit.
                    Yld.GetSuByMC(results, prbSts, sI1ini, sq1ini, sq2cur, sq3cur, Yld.Par["σᵗ"], saturation);

                    break;

                case "Bolton":
                    if (drain != Undrained) return results;

                    // The Bolton parameters are stored in Yld.Par and also passed explicitly to
                    // GetBoltonxLine.
                    φcv = (double)material.GetParameterValue("Phicv", point, hasInterpolationPoints);
                    Id = (double)material.GetParameterValue("Id", point, hasInterpolationPoints);
                    double Q = (double)material.GetParameterValue("Q", point, hasInterpolationPoints);
                    double R = (double)material.GetParameterValue("R", point, hasInterpolationPoints);
                    double b = (double)material.GetParameterValue("b", point, hasInterpolationPoints);

                    Yld.Par["φᶜᵛ"] = φcv;
                    Yld.Par["Id"] = Id;
                    Yld.Par["Q"] = Q;
                    Yld.Par["R"] = R;
                    Yld.Par["b"] = b;
                    // Par["c"] = exp(Q − (89.999999 − φcv + b·R)/(b·Id)); an Id or b of zero
                    // divides by zero.
                    Yld.Par["c"] = Exp(Q - (89.999999 - φcv + b * R) / b / Id);

                    // In the Bolton branch pfH[0] serves as the cap invariant and pfH[1] as q3cur,
                    // unlike the stress pairs of Hoek-Brown and GSK.
                    pfH = Yld.GetBoltonxLine(Yld.Par["φᶜᵛ"], Yld.Par["c"], Yld.Par["Id"], Yld.Par["Q"], Yld.Par["R"], Yld.Par["b"], 1, 1, 0, 1, -sI1ini);
                    q3cur = Double.IsNaN(pfH[1]) ? -q3cur : pfH[1];

                    if (useCompressionCap)
                    {
                        kc = (double)material.GetParameterValue("kc", point, hasInterpolationPoints);
                        θci = (double)material.GetParameterValue("Phic", point, hasInterpolationPoints) * (PI / 180);

                        if (!double.IsInfinity(kc) && kc > -su1_max)
                        {
                            Mc = Sin(θci);

                            // The cap line uses the coefficients (1, 1, −1, −Mc, kc·Mc), while the
                            // base call used (1, 1, 0, 1, −sI1ini).
                            pfH = Yld.GetBoltonxLine(Yld.Par["φᶜᵛ"], Yld.Par["c"], Yld.Par["Id"], Yld.Par["Q"], Yld.Par["R"], Yld.Par["b"], 1, 1, -1, -Mc, kc * Mc);

                            pcmin = pfH[0];

                            // q3cur is replaced only when the cap invariant exists and the initial
                            // invariant lies below it.
                            if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                            {
                                q3cur = pfH[1];

                                // Hardening
                                if (useHardening)
                                {
                                    var syt = (EParSet)material.GetParameterValue("ParSet", point, hasInterpolationPoints);

                                    switch (syt)
                                    {
                                        case EParSet.Y_and_N:
                                            E = (double)material.GetParameterValue("E", point, hasInterpolationPoints);
                                            nu = (double)material.GetParameterValue("Nu", point, hasInterpolationPoints);
                                            break;
                                        case EParSet.K_and_G:
                                            K = (double)material.GetParameterValue("K", point, hasInterpolationPoints);
                                            G = (double)material.GetParameterValue("G", point, hasInterpolationPoints);
                                            E = 9 * K * G / (3 * K + G);
                                            nu = (3 * K - 2 * G) / 2 / (3 * K + G);
                                            break;
                                    }

                                    p0 = E / 2 / (1 - nu - 2 * nu * nu);

                                    // Hardened cap: the p0, Hc and sI1ini terms enter the last
                                    // three coefficients.
                                    pfH = Yld.GetBoltonxLine(Yld.Par["φᶜᵛ"], Yld.Par["c"], Yld.Par["Id"], Yld.Par["Q"], Yld.Par["R"], Yld.Par["b"], 1, 1, -p0, -Mc * p0 - Mc * Hc, Mc * (kc * p0 - Hc * sI1ini));

                                    pcmin = pfH[0];

                                    if (!Double.IsNaN(pcmin) && sI1ini < pcmin)
                                    {
                                        q3cur = pfH[1];
                                    }
                                }
                            }
                        }
                    }

                    // Passes q2cur + q3cur and q2cur − q3cur as the two stresses with zero tension
                    // limit, so q2cur from the current stress is their centre and q3cur their
                    // half-spread.
                    Yld.GetSuByMC(results, prbSts, sI1ini, sq1ini, q2cur + q3cur, q2cur - q3cur, 0, saturation);

                    break;

                case "Modified Cam Clay":
                    if (drain != Undrained) return results;

                    // As in Mohr-Coulomb, the table factors reduce c and the friction tangent, but
                    // here the reduced angle is floored at Par["φ min"].
                    saf_c = Tables.SafFct[StrReduc][matTypName]["c"];
                    saf_Phi = Tables.SafFct[StrReduc][matTypName]["Phi"];

                    double p0_compr, beta;

                    cc = (double)material.GetParameterValue("c", point, hasInterpolationPoints);
                    θc = (double)material.GetParameterValue("Phi", point, hasInterpolationPoints) * (PI / 180);

                    double Cc = (double)material.GetParameterValue("Cc", point, hasInterpolationPoints);
                    double Cr = (double)material.GetParameterValue("Cr", point, hasInterpolationPoints);
                    value = material.GetParameterValue("UseCSL");
                    // UseCSL is off when the parameter is missing.
                    bool useCSL = value != null && (EYesNo)value == EYesNo.Yes;

                    cc /= saf_c;

                    θc = Max(Par["φ min"], Atan(Tan(θc) / saf_Phi));

                    sinθ0 = Sin(θc);
                    cosθ0 = Cos(θc);

                    double tanθ0 = Tan(θc);
                    // c·cotφ; a tangent of magnitude at most 1e-16 gives zero instead of dividing.
                    double su1_max_Meth = Abs(tanθ0) > 1e-16 ? cc / tanθ0 : 0.0;

                    // Used only by the spatial and axisymmetric call, and only when UseCSL is on.
                    double su1_min_Meth = -su1cur + su1_max_Meth;

                    // sq1ini is rewritten as su1_max_Meth − sq1ini, clamped at zero; the tension
                    // cut-off below passes on this rewritten value.
                    sq1ini = Max(0.0, -sq1ini + su1_max_Meth);

                    // Takes the SecStC component of the initial stress through the pore-stress DOF
                    // map, clamped at zero; a null stressIni gives zero.
                    double popc = Max(0.0, stressIni != null ? stressIni[mtDofs[SecStC]] : 0);
                    double aux1 = 1.0 - Cr / Cc;
                    // Factor (0.5·popc/sq1ini)^(1 − Cr/Cc), with the divisor floored at Par["p
                    // min"]. Cr/Cc = 0.2, popc = 400 and sq1ini = 100 give 2^0.8 ≈ 1.741, so
                    // p0_compr ≈ 174.1; popc = 200 gives a factor of 1 and p0_compr = 100.
                    double aux2 = Pow(0.5 * popc / Max(sq1ini, Par["p min"]), aux1);
                    p0_compr = sq1ini * aux2;

                    // Get undrained shear strength locus
                    switch (prbSts)
                    {
                        case Spatial:
                        case Axisym:

                            // Drucker-Prager approx
                            {
                                // φ = 30° gives 1.5/√3.25 ≈ 0.832, passed as the slope with a zero
                                // intercept.
                                beta = 3 * sinθ0 / Sqrt(3 + sinθ0 * sinθ0);

                                // With UseCSL the smaller of su1_min_Meth and p0_compr is taken
                                // before negation.
                                Yld.GetSuDP(results, prbSts, useCSL ? -Min(su1_min_Meth, p0_compr) : -p0_compr, 0, beta, saturation);
                            }

                            break;
                        // Planar problems use the Mohr-Coulomb helper with su1cur from the current
                        // stress, scaled through the factor aux2.
                        case Planar:

                            // classic
                            Yld.GetSuMC(results, prbSts, sI1ini, su1cur, cc, sinθ0, cosθ0, saturation, factor: aux2);

                            break;
                    }

                    // Tension cut-off
                    if (useTensionCutoff)
                    {
                        // Same tension cut-off as in Mohr-Coulomb, applied to the Cam Clay
                        // results.
                        pc = Max((double)material.GetParameterValue("kt", point, hasInterpolationPoints), Par["kt min"]);
                        θr = (double)material.GetParameterValue("Phit", point, hasInterpolationPoints) * (PI / 180);

                        if (sinθ0 > 0.01)
                        {
                            su1_max = cc * cosθ0 / sinθ0;
                        }
                        else
                        {
                            su1_max = double.MaxValue;
                        }

                        if (!double.IsInfinity(pc) && pc < su1_max && θr > θc)
                        {
                            H = Sin(θr);
                            pcmax = Yld.GetI1_MCxCap(cc * cosθ0, sinθ0, pc, -H);

                            if (sI1ini > pcmax)
                            {
                                Yld.GetSuMC(results, prbSts, pcmax, sq1ini, cc, sinθ0, cosθ0, saturation);
                            }
                        }
                    }

                    break;
                // HMC repeats the Mohr-Coulomb base strength and tension cut-off, except that the
                // reduced angle is floored at Par["φ min"] and no compression cap is applied.
                case "HMC":
                    if (drain != Undrained) return results;

                    saf_c = Tables.SafFct[StrReduc][matTypName]["c"];
                    saf_Phi = Tables.SafFct[StrReduc][matTypName]["Phi"];

                    cc = (double)material.GetParameterValue("c", point, hasInterpolationPoints);
                    θc = (double)material.GetParameterValue("Phi", point, hasInterpolationPoints) * (PI / 180);

                    cc /= saf_c;
                    θc = Max(Par["φ min"], Atan(Tan(θc) / saf_Phi));

                    sinθ0 = Sin(θc);
                    cosθ0 = Cos(θc);

                    Yld.GetSuMC(results, prbSts, sI1ini, sq1ini, cc, sinθ0, cosθ0, saturation);

                    if (useTensionCutoff)
                    {
                        pc = Max((double)material.GetParameterValue("kt", point, hasInterpolationPoints), Par["kt min"]);
                        θr = (double)material.GetParameterValue("Phit", point, hasInterpolationPoints) * (PI / 180);

                        if (sinθ0 > 0.01)
                        {
                            su1_max = cc * cosθ0 / sinθ0;
                        }
                        else
                        {
                            su1_max = double.MaxValue;
                        }

                        if (!double.IsInfinity(pc) && pc < su1_max && θr > θc)
                        {
                            H = Sin(θr);
                            pcmax = Yld.GetI1_MCxCap(cc * cosθ0, sinθ0, pc, -H);

                            if (sI1ini > pcmax)
                            {
                                Yld.GetSuMC(results, prbSts, pcmax, sq1ini, cc, sinθ0, cosθ0, saturation);
                            }
                        }
                    }
                    break;
            }
            // Reached by every path except the early returns for drainage other than Undrained.
            return results;
        }

        /// <summary>
        /// Returns false only for a GSK material with the CompTension set whose tension limit
        /// exceeds 2c·cosΦ2/(1+sinΦ2) or whose Φ1 is below Φ2. Every other material type, and the
        /// CompAngInt set, gives true. GetUndrainedShear applies the same bound as a cap on σt.
        /// </summary>
        public static bool Convex(this Material material, Point point, IAnalysisProgress progress)
        {
            // Stays true unless the single GSK test below fails.
            bool OKConvexity = true;

            string matTypName = material.MaterialTypeName.Name;

            switch (matTypName)
            {
                case "GSK":
                    {
                        // A missing ParSetGSK counts as CompTension, matching GetUndrainedShear.
                        object value = material.GetParameterValue("ParSetGSK");
                        EParSetGSK spgsk = value != null ? (EParSetGSK)value : EParSetGSK.CompTension;

                        if (spgsk == EParSetGSK.CompTension)
                        {
                            // These lookups pass only the point, without the interpolation flag.
                            double cc = (double)material.GetParameterValue("c", point);
                            double sigt = (double)material.GetParameterValue("SIGt", point);
                            double Φ1 = (double)material.GetParameterValue("Phi1", point) * (PI / 180);
                            double Φ2 = (double)material.GetParameterValue("Phi2", point) * (PI / 180);

                            // The non-short-circuit & evaluates both tests; c = 10 and Φ2 = 30°
                            // allow σt up to about 11.55, and Φ1 must be at least Φ2.
                            OKConvexity = sigt <= 2 * cc * Cos(Φ2) / (1 + Sin(Φ2)) & Φ1 >= Φ2;
                        }

                        break;
                    }
            }

            return OKConvexity;
        }
    }
}
