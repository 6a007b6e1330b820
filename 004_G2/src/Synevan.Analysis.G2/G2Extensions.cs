/*
 * Static extension helpers for the G2 analysis. Most of them branch on the material type name
 * string. AddHardeningDof gives a model's hardening variable a slot and a label.
 * SyncHardeningValue initialises or floors that variable, and RecoverHardeningValue updates it
 * from stresses and strains after a step. SetTransformMatrices rebuilds one material's entries in
 * the static Transforms tables. GetWeight gives a unit weight and Reduce gives a reduced strength
 * parameter. Names not matched by a switch fall through without change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Synevan.Data;
using Synevan.Numeric;
using Telmeza.Conic;
using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Transform;


namespace Synevan.Analysis.G2
{
  /// <summary> Extensions methods required for the G2 analysis. </summary>
  public static partial class G2Extensions
  {
    #region Hardening

    /// <summary>
    /// Zero in the model's hardening entry counts as not yet set, so InitHardeningValue fills it.
    /// Any other value is raised to the floor in Par. For example, StrLat 0.02 with "κ min" 0.05
    /// becomes 0.05. In the first group, a missing StrLat key leaves matVar untouched.
    /// </summary>
    public static void SyncHardeningValue(this Material material, double[] stsVec, EDimensionality prbSts, Dictionary<EFEDof, double> matVar, Dictionary<EFEDof, int> dofMat,
      Dictionary<string, double> SclFct, Dictionary<object, double> Par, Dictionary<string, object> nodPar)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
        case "Drucker-Prager": if (!matVar.ContainsKey(EFEDof.StrLat)) break;
          if (matVar[EFEDof.StrLat] == 0) InitHardeningValue(material, stsVec, prbSts, matVar, dofMat, SclFct, Par, nodPar);
          else matVar[EFEDof.StrLat] = Math.Max(matVar[EFEDof.StrLat], Par["κ min"]);
          break;
        case "AUS":
          if (matVar[EFEDof.StrLat] == 0) InitHardeningValue(material, stsVec, prbSts, matVar, dofMat, SclFct, Par, nodPar);
          else matVar[EFEDof.StrLat] = Math.Max(matVar[EFEDof.StrLat], Par["κ min"]);
          break;
        // Modified Cam Clay keeps its hardening value under OCR, floored by "pc min".
        case "Modified Cam Clay": if (matVar[EFEDof.OCR] == 0) InitHardeningValue(material, stsVec, prbSts, matVar, dofMat, SclFct, Par, nodPar);
          else matVar[EFEDof.OCR] = Math.Max(matVar[EFEDof.OCR], Par["pc min"]);
          break;
        // HMC keeps its hardening value under ShrLat, floored by "μ min".
        case "HMC": if (matVar[EFEDof.ShrLat] == 0) InitHardeningValue(material, stsVec, prbSts, matVar, dofMat, SclFct, Par, nodPar);
          else matVar[EFEDof.ShrLat] = Math.Max(matVar[EFEDof.ShrLat], Par["μ min"]);
          break;
      }
    }

    public static void RecoverHardeningValue(this Material material, double[] stsOld, double[] stsVec, double[] strVec, double[] dStrP, EDimensionality prbSts,
      Dictionary<EFEDof, double> matVar, Dictionary<EFEDof, int> dofMat, Dictionary<object, double> Par, Dictionary<string, object> nodPar)
    {
      double I1 = 0, J2 = 0, SmL = 0, φ = 0, c = 0; double[] sDevVec = null;

      string name = material.MaterialTypeName.Name;
      switch (name)
      {
        case "AUS":
          // The cap is the nodal su divided by the nodal "cu" factor from Tables.SafFct. The new
          // value is the stress-vector slot clamped between "κ min" and that cap. For example, su
          // 50 and cu 1.25 give a cap of 40, so a slot value of 45 becomes 40.
          var cu = Tables.SafFct[EDAType.Nodal][name]["cu"];
          var κ = (double)nodPar["su"] / cu;
          matVar[EFEDof.StrLat] = Math.Min(κ, Math.Max(Par["κ min"], stsVec[dofMat[EFEDof.StrLat]]));
          break;
        case "Modified Cam Clay":
          // A null stress vector or no OCR entry leaves the value unchanged.
          if (stsVec == null || !matVar.ContainsKey(EFEDof.OCR)) break;
          Stress.GetStressIniInvariants(stsVec, prbSts, ref J2, ref I1);
          // No update is made while -I1 is at least half the current OCR value.
          if (-I1 >= 0.5 * matVar[EFEDof.OCR]) break;

          var e0 = (double)nodPar["e0"]; var Cc = (double)nodPar["Cc"]; var Cr = (double)nodPar["Cr"];
          // εv and dεvp are the negated sums of the three normal total strains and plastic strain
          // increments.
          var υ = 1 + e0; var εv = -(strVec[dofMat[EFEDof.Εxx]] + strVec[dofMat[EFEDof.Εyy]] + strVec[dofMat[EFEDof.Εzz]]);
          var dεvp = -(dStrP[dofMat[EFEDof.Εxx]] + dStrP[dofMat[EFEDof.Εyy]] + dStrP[dofMat[EFEDof.Εzz]]);
          // The previous value is read from the old stress vector at the OCR slot, and the
          // logarithm is taken of it directly.
          var Kt = υ * Math.Exp(-εv); var lnpc0 = stsOld[dofMat[EFEDof.OCR]];
          // This equals pc0·exp(Kt·dεvp/(Cc−Cr)), capped at pc0 and floored by "pc min", so the
          // value can only hold or fall. For example, pc0 100 with an exponent of −0.1 gives about
          // 90.5, while a positive exponent keeps 100.
          matVar[EFEDof.OCR] = Math.Max(Par["pc min"], Math.Min(lnpc0, Math.Exp(Math.Log(lnpc0) + Kt * dεvp / (Cc - Cr))));
          break;
        case "HMC":
          // Stress.I1 fills sDevVec through ref, which Stress.J2 then uses, so this order matters.
          // Both invariants are 0 without a stress vector.
          I1 = stsVec != null ? -Stress.I1(stsVec, ref sDevVec, prbSts) : 0; J2 = stsVec != null ? Math.Sqrt(3) * Stress.J2(sDevVec) : 0;
          c = (double)nodPar["c"]; φ = (double)nodPar["φ"];
          var SsfC = Tables.SafFct[EDAType.Nodal][name]["c"];
          var SsfPhi = Tables.SafFct[EDAType.Nodal][name]["Phi"];
          // Cohesion is divided by its nodal factor, and friction is reduced on its tangent,
          // atan(tanφ/F). Each is floored by "c min" or "φ min".
          c = Math.Max(Par["c min"], c / SsfC); φ = Math.Max(Par["φ min"], Math.Atan(Math.Tan(φ) / SsfPhi)); SmL = Math.Sin(φ); Math.Cos(φ);
          // The tension-side offset c/tanφ is 0 when tanφ is near zero. For example, c 10 and φ
          // 45° give 10.
          var tan_φ = Math.Tan(φ); var UCS = Math.Abs(tan_φ) > 1e-16 ? c / tan_φ : 0;
          // ShrLat only grows here. It takes the larger of its current value, "μ min", and
          // √3·J2/(I1+UCS), with the denominator kept at least 1e-16.
          matVar[EFEDof.ShrLat] = Math.Max(matVar[EFEDof.ShrLat], Math.Max(Par["μ min"], J2 / Math.Max(1e-16, I1 + UCS)));

          var lode = stsVec != null ? Stress.Lode(stsVec, prbSts) : 0; double SlL = Math.Sin(lode); double CmL = Math.Cos(lode);
          // The Lode-dependent upper bound is 3·sinφ/(√3·cosθ + sinθ·sinφ). For example, θ = 0 and
          // φ = 30° give 1.5/1.732 ≈ 0.866, which then caps ShrLat.
          var SoS = 3 * SmL / (Math.Sqrt(3) * CmL + SlL * SmL);
          matVar[EFEDof.ShrLat] = Math.Min(matVar[EFEDof.ShrLat], SoS);
          break;
      }
    }

    /// <summary>
    /// Each new slot index equals the current count, so slots stay contiguous. For example, six
    /// existing entries give index 6. The same dofMat instance is mutated and returned. A key that
    /// is already present is reassigned the current count.
    /// </summary>
    public static Dictionary<EFEDof, int> AddHardeningDof(Material mat, Dictionary<EFEDof, int> dofMat, Dictionary<EFEDof, string> matVar)
    {
      var name = mat.MaterialTypeName.Name;
      switch (name)
      {
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
          var useCap = mat.GetParameterValue("UseCompressionCap", null);
          var useHardening = mat.GetParameterValue("UseHardening", null);
          // A slot is added only when both parameters exist and are Yes.
          if (useCap != null && (EYesNo)useCap == EYesNo.Yes && useHardening != null && (EYesNo)useHardening == EYesNo.Yes)
          {
            dofMat[EFEDof.StrLat] = dofMat.Count; matVar[EFEDof.StrLat] = EFEDof.StrLat.GetDescription();
          }
          break;
        case "AUS":
          dofMat[EFEDof.StrLat] = dofMat.Count; matVar[EFEDof.StrLat] = EFEDof.StrLat.GetDescription();
          break;
        case "Modified Cam Clay":
          dofMat[EFEDof.OCR] = dofMat.Count; matVar[EFEDof.OCR] = EFEDof.OCR.GetDescription(); break;
        case "HMC":
          dofMat[EFEDof.ShrLat] = dofMat.Count; matVar[EFEDof.ShrLat] = EFEDof.ShrLat.GetDescription(); break;
      }

      return dofMat;
    }

    #endregion

    #region Conditions

    /// <summary> Returns weight of material at given pressure head. </summary>
    public static double GetWeight(this Material material, double S, double[] pntCrd)
    {
      // For soil, the weight is interpolated linearly between dry and saturated by S. For example,
      // γd 16, γs 20 and S 0.5 give 18. S is not clamped. Solids return a constant Gamma, and
      // other categories return 0.
      switch (material.Category)
      {
        case EMaterialCategory.Soil:
          var γd = (double)material.GetParameterValue("GammaDry", pntCrd);
          var γs = (double)material.GetParameterValue("GammaSat", pntCrd);
          return γd * (1 - S) + γs * S;
        case EMaterialCategory.Solid:
          var γ = (double)material.GetParameterValue("Gamma", pntCrd);
          return γ;
        default:
          return 0;
      }
    }

    #endregion

    #region Transform

    public static void SetTransformMatrices(this Material mat, EDimensionality prbSts)
    {
      var name = mat.MaterialTypeName.Name;
      switch (name)
      {
        case "Tresca":
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "AUS":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
        case "Modified Cam Clay":
        case "HMC":
        case "Fluid":
          {
            Transforms.D[mat] = new Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>>();
            Transforms.R[mat] = new Dictionary<ECone, Dictionary<EFEDof, double>>();
            Transforms.I[mat] = new Dictionary<ECone, Dictionary<EFEDof, double>>();
            Transforms.D[mat][ECone.Cone1] = new Dictionary<EFEDof, Dictionary<int, double>>();
            Transforms.D[mat][ECone.Cone3] = new Dictionary<EFEDof, Dictionary<int, double>>();
            Transforms.R[mat][ECone.Cone3] = new Dictionary<EFEDof, double>();
            Transforms.I[mat][ECone.Cone1] = new Dictionary<EFEDof, double>();
            switch (prbSts)
            {
              // Plane and axisymmetric cases set only DirCos here. The per-model switch below
              // supplies their component lists.
              case EDimensionality.Axisymmetric:
              case EDimensionality.Plane:
                Transforms.DirCos[mat] = new Dictionary<EFEDof, double> { { EFEDof.Εxx, 1 }, { EFEDof.Εyy, 1 } };
                break;
              case EDimensionality.Three:
                Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy };
                // The lists are copied, so later per-model reassignments of one list do not alias
                // the others.
                Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                Transforms.DofCon[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                Transforms.DirCos[mat] = new Dictionary<EFEDof, double> { { EFEDof.Εxx, 1 }, { EFEDof.Εyy, 1 }, { EFEDof.Εzz, 1 } };
                break;
              case EDimensionality.ThreeDimStrain:
                Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy, EFEDof.Γyz, EFEDof.Γzx };
                Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                Transforms.DofCon[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                Transforms.DirCos[mat] = new Dictionary<EFEDof, double> { { EFEDof.Εxx, 1 }, { EFEDof.Εyy, 1 }, { EFEDof.Εzz, 1 } };
                break;
            }
            // This switch overrides the lists for plane and axisymmetric problems, while
            // three-dimensional lists stay as set above.
            switch (mat.MaterialTypeName.Name)
            {
              case "Tresca":
              case "Mohr-Coulomb":
              case "Hoek-Brown":
              case "GSK":
              case "Bolton":
              case "Fluid":
                // These models use three in-plane components and omit Εzz.
                if (prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Plane)
                {
                  Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Γxy };
                  Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                  Transforms.DofCon[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                }
                break;
              case "Drucker-Prager":
                if (prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Plane)
                {
                  Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy };
                  Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                  Transforms.DofCon[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                }
                break;
              // Εzz is transformed and compared here but left out of DofCon.
              case "AUS":
                if (prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Plane)
                {
                  Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy };
                  Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                  Transforms.DofCon[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Γxy };
                }
                break;
              case "Modified Cam Clay":
                // Modified Cam Clay also adds Cone4 under D and R in every dimensionality.
                Transforms.D[mat][ECone.Cone4] = new Dictionary<EFEDof, Dictionary<int, double>>();
                Transforms.R[mat][ECone.Cone4] = new Dictionary<EFEDof, double>();

                if (prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Plane)
                {
                  Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy };
                  Transforms.DofCmp[mat] = new List<EFEDof>(Transforms.DofTrf[mat]);
                  Transforms.DofCon[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Γxy };
                }
                break;
              case "HMC":
                if (prbSts == EDimensionality.Axisymmetric || prbSts == EDimensionality.Plane)
                {
                  // HMC transforms Εzz but leaves it out of both DofCmp and DofCon.
                  Transforms.DofTrf[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Εzz, EFEDof.Γxy };
                  Transforms.DofCmp[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Γxy };
                  Transforms.DofCon[mat] = new List<EFEDof> { EFEDof.Εxx, EFEDof.Εyy, EFEDof.Γxy };
                }
                break;
            }
          }
          break;
      }
    }

    #endregion

    #region Conditions

    /// <summary>
    /// ConstantProportion scales the value linearly. ConstantTangent scales its tangent, so 30°
    /// (0.5236 rad) with a factor of 0.8 gives atan(0.462) ≈ 24.8°. Other options return 0.
    /// </summary>
    public static double Reduce(double nodPar, double redFct, EInterfaceSR redOpt = EInterfaceSR.ConstantProportion)
    {
      switch (redOpt)
      {
        case EInterfaceSR.ConstantProportion: return nodPar * redFct;
        case EInterfaceSR.ConstantTangent: return Math.Atan(redFct * Math.Tan(nodPar));
        default: return 0;
      }
    }

    #endregion
  }
}
