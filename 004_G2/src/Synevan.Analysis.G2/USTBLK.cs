/*
 * Extension methods that keep a per-node damping history and read material parameters from shared
 * tables. InitDamping fills the caller's NodDmp map with named arrays created through Vec.Init
 * with Double.MinValue, which is the sentinel Damp checks before it damps a value series.
 * GetParameterValue looks a parameter up in Tables.MatPar, reaching derived materials through
 * Tables.MatDrv. It evaluates the parameter at an optional point and applies unit factors from
 * Tables.SclFct; if the material is in neither table, it falls back to the material's own
 * parameter set. GetReqv and GetParMax are both built on GetParameterValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

// Telmeza namespaces
using Telmeza.Fem;
using Tables = Telmeza.Extensions.Tables;

// Synevan namespaces
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
  public static partial class G2Extensions
  {
    /// <summary>
    /// Gives node nod a new NodDmp entry whose keys depend on the DOF type and the material type
    /// name, replacing any earlier entry for nod whenever a case matches. Pore DOFs of each listed
    /// material get "h". Structural DOFs get the series their model uses, with "E", "eps" and
    /// "Creep" added only as LinearElastic, ConstantDilation and Creeps decide. Unlisted names, and
    /// Linear Elastic, Fluid or Rigid on structural DOFs, create nothing.
    /// </summary>
    public static void InitDamping(this Material material, bool initDamping, bool initCavitationTracker, Dictionary<FENode, Dictionary<String, Double[]>> NodDmp, FENode nod, EFEDofType dofTyp)
    {
      // Records whether a dictionary was made here, so the cavitation block below adds to it
      // instead of replacing it.
      Boolean hasDamping = false;
      if ( initDamping )
      {
        switch ( dofTyp )
        {
          case EFEDofType.Pore:
            switch ( material.MaterialTypeName.Name )
            {
              case "Linear Elastic": // Intential fall through
              case "Fluid":
              case "Rigid":
              case "Mohr-Coulomb":
              case "Drucker-Prager":
              case "Tresca":
              case "AUS":
              case "Hoek-Brown":
              case "GSK":
              case "Bolton":
              case "Modified Cam Clay":
              case "HMC":

                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["h"] = Vec.Init(new Double[3], Double.MinValue);
                hasDamping = true;
                break;
            }
            break;

          case EFEDofType.Structural:
            switch ( material.MaterialTypeName.Name )
            {
              case "Mohr-Coulomb" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["I1"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !LinearElastic(material) )
                  NodDmp[nod]["E"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !ConstantDilation(material) )
                  NodDmp[nod]["eps"] = Vec.Init(new Double[1], Double.MinValue);
                hasDamping = true;
                break;

              case "Tresca" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                if ( !LinearElastic(material) )
                  NodDmp[nod]["E"] = Vec.Init(new Double[3], Double.MinValue);
                hasDamping = true;
                break;

              case "HMC" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["n*"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["c"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["p"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["θ"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["H"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["E"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !ConstantDilation(material) )
                  NodDmp[nod]["eps"] = Vec.Init(new Double[1], Double.MinValue);
                hasDamping = true;
                break;

              case "Hoek-Brown" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["I1"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["σ3"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !ConstantDilation(material) )
                  NodDmp[nod]["eps"] = Vec.Init(new Double[1], Double.MinValue);
                hasDamping = true;
                break;

              case "Bolton":
              case "GSK" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["I1"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["σ3"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !LinearElastic(material) )
                  NodDmp[nod]["E"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !ConstantDilation(material) )
                  NodDmp[nod]["eps"] = Vec.Init(new Double[1], Double.MinValue);
                hasDamping = true;
                break;

              case "Drucker-Prager" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["p"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !LinearElastic(material) )
                  NodDmp[nod]["E"] = Vec.Init(new Double[3], Double.MinValue);
                if ( !ConstantDilation(material) )
                  NodDmp[nod]["eps"] = Vec.Init(new Double[1], Double.MinValue);
                hasDamping = true;
                break;

              case "Modified Cam Clay" :
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["p"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["θ"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["H"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["K"] = Vec.Init(new Double[3], Double.MinValue);
                // Adds one series per structural DOF key the material has in FENode.MatDof, named
                // "σ′" followed by the key's ToString().
                foreach ( var uvw in FENode.MatDof[material][EFEDofType.Structural].Keys )
                  NodDmp[nod]["σ′" + uvw.ToString()] = Vec.Init(new Double[3], Double.MinValue);
                if ( Creeps(material) )
                  NodDmp[nod]["Creep"] = Vec.Init(new Double[3], Double.MinValue);
                hasDamping = true;
                break;

              case "AUS":
                NodDmp[nod] = new Dictionary<String, Double[]>();
                NodDmp[nod]["θ"] = Vec.Init(new Double[3], Double.MinValue);
                NodDmp[nod]["H"] = Vec.Init(new Double[3], Double.MinValue);
                hasDamping = true;
                break;
            }
            break;
        }
      }

      // Runs independently of initDamping. "pe" is added only when UseCavitationCutOff is Yes, and
      // a missing parameter counts as No; when no damping case matched above, a fresh dictionary
      // is created first.
      if ( initCavitationTracker )
      {
        var cav = material.GetParameterValue("UseCavitationCutOff");
        if ( cav != null && (EYesNo)cav == EYesNo.Yes )
        {
          if ( !hasDamping )
            NodDmp[nod] = new Dictionary<String, Double[]>();
          NodDmp[nod]["pe"] = Vec.Init(new Double[1], Double.MinValue);
        }
      }
    }

    /// <summary>
    /// Damps a value series in place, using dmp as history. Slot 0 holds the previous output, slot
    /// 1 the latest output, and slot 2 counts steps that did not continue the previous direction.
    /// While slot 0 holds the Double.MinValue sentinel, the input passes through unchanged, so a
    /// fresh array needs two calls to build a history. dmp needs at least three elements.
    /// </summary>
    public static Double Damp(this Double var, Double[] dmp, Boolean init = false)
    {
      if ( dmp[0] == Double.MinValue )
      {
        // It is necessary to start at minus the same sign and value as the pressure set.
        // Otherwise the damper will have to work itself before it becomes effective.
        if ( dmp[1] != Double.MinValue )
          dmp[0] = dmp[1];
        dmp[1] = var;
        dmp[2] = 0.0;
      }
      else
      {
        // Each later step is scaled by 0.75 raised to the count. From a fresh array, inputs 10 and
        // 12 pass through, giving {10, 12, 0}. Input 8 then gives dif -4 against the previous rise
        // of 2, so the count becomes 1, the output is 12 + 0.75·(-4) = 9, and the array becomes
        // {12, 9, 1}.
        Double dif = var - dmp[1];
        // A zero step, or any step after a zero step, also raises the count because the product is
        // then not positive. The count never falls here, so once oscillation starts, the damping
        // only gets stronger.
        dmp[2] = (dif * (dmp[1] - dmp[0]) > 0) ? dmp[2] : dmp[2] + 1;
        // A zero count leaves the step undamped; a count of 2 gives alp = 0.5625.
        Double alp = dmp[2] == 0.0 ? 1.0 : Math.Pow(.75, dmp[2]);
        var = dmp[1] + alp * dif;

        dmp[0] = dmp[1];
        dmp[1] = var;
      }
      return dmp[1];
    }

    /// <summary>
    /// For Pile and Nail materials, returns sqrt(3·I/A) and writes the section area and second
    /// moment to A and I. Any other type returns 0 with both outputs left at 0.
    /// </summary>
    public static Double GetReqv(this Material material, Double[] point, out Double A, out Double I)
    {
      Double D = 0.0, t = 0.0, d = 0.0;
      A = 0.0; I = 0.0;

      switch ( material.MaterialTypeName.Name )
      {
        case "Pile":
        case "Nail":
          var porv = material.GetParameterValue("ParSetPile");
          // A missing ParSetPile is treated as Circular.
          switch ( porv != null ? (EParSetPile)porv : EParSetPile.Circular )
          {
            case EParSetPile.Circular:
              // Nail diameters are multiplied by 0.01 in the circular case only; the hollow case
              // reads Diameter unchanged.
              D = (Double)material.GetParameterValue("Diameter", point) * (material.MaterialTypeName.Name == "Pile" ? 1.0 : 0.01);
              A = Math.PI * D * D / 4;
              // This equals πD⁴/64, so the result is D·√3/4. For example, D = 0.4 gives A ≈
              // 0.1257, I ≈ 0.001257 and a result of ≈ 0.1732.
              I = A * D * D / 16;
              break;

            case EParSetPile.Hollow:
              D = (Double)material.GetParameterValue("Diameter", point);
              t = (Double)material.GetParameterValue("WallThickness", point);
              d = D - 2 * t;
              A = Math.PI * (D * D - d * d) / 4;
              I = Math.PI * (D * D * D * D - d * d * d * d) / 64;
              break;

            case EParSetPile.Rectangular:
              d = (Double)material.GetParameterValue("Width", point);
              // For a square of side d, I/A = d²/12, so the result is d/2; d = 0.6 gives 0.3.
              A = d * d;
              I = d * d * d * d / 12;
              break;

            case EParSetPile.User:
              A = (Double)material.GetParameterValue("CrossAreaPile", point);
              I = (Double)material.GetParameterValue("MomentInertiaPile", point);
              break;
          }

          // Returns 0 rather than dividing by a zero or negligible area.
          return A > 1E-32 ? Math.Sqrt(3 * I / A) : 0.0;

        default:
          return 0.0;
      }
    }

    /// <summary>
    /// Option parameters are returned as stored, and numeric ones as a Double evaluated at point. A
    /// missing value gives null, except a missing Weight, which gives 0.0. Materials in neither
    /// table are read from their SynevanParameters, which yields null when Parameters is null.
    /// </summary>
    public static object GetParameterValue(this Material Mat, String parName, object point = null, Boolean scaled = true)
    {
      if ( Tables.MatPar.ContainsKey(Mat) || Tables.MatDrv.ContainsValue(Mat) )
      {
        object ret;
        // A material that only appears as a Tables.MatDrv value is resolved through the Key of the
        // first MatDrv key that maps to it, so it reads that material's parameter table.
        Material mat = Tables.MatPar.ContainsKey(Mat) ? Mat : Tables.MatDrv.Keys.First(k => Tables.MatDrv[k] == Mat).Key;

        Tables.MatPar[mat].TryGetValue(parName, out ret);
        if ( ret != null )
        {
          // These names hold choices rather than numbers, so they skip evaluation, the NaN check
          // and scaling.
          switch ( parName )
          {
            case "UseCavitationCutOff":
            case "UseCreep":
            case "UseShearLimits":
            case "UseDilationCap":
            case "UseReducedSystem":
            case "UseTensionCutOff":
            case "UseCompressionCap":
            case "ParSet":
            case "InitialConditions":
            case "Saturation":
            case "Permeable":
            case "DampOscillations":
            case "YieldOption":
            case "DeviatoricFit":
            case "FlowRule":
            case "WeightType":
            case "UseHardening":
            case "UsePlaneTwo":
            case "UsePlaneOne":
            case "UseCSL":
            case "ParSetPile":
            case "ParSetSoilPileStiffness":
            case "Drainage":
            case "AUSOption":
            case "AUSParSet":
            case "GSKFlowRule":
            case "BMFlowRule":
            case "HMCFlowRule":
            case "DilationCap":
            case "ParSetGSK":
            case "ReducibleStrength":
            case "UseFissures":
            case "TSOption":
            case "DavisCorrection":
              return Tables.MatPar[mat][parName];
          }

          // scl is the inverse of the SclFct factor for the parameter's unit, and names not listed
          // keep 1. For example, with SclFct["Stress"] = 1000, an E of 30 read with scaled false
          // returns 0.03.
          Double scl = 1.0;
          switch ( parName )
          {
            case "Gamma":
            case "GammaSat":
            case "GammaDry":
              scl = 1.0 / Tables.SclFct["Gamma"];
              break;

            case "c":
            case "k":
            case "cu":
            case "suc":
            case "sue":
            case "cumin":
            case "cumax":
            case "SIGci":
            case "cInf":
            case "SIGt":
            case "SigPsi":
            case "K0Sig0":
            case "Sigma0":
            case "ElasticModulus":
            case "A" :
            case "C":
            case "kt" :
            case "kc" :
            case "cF1" :
            case "cF2":
            case "ktF1" :
            case "ktF2" :
            case "Hc":
            case "Weight":
            case "pt":
            case "K":
            case "E":
            case "Ey":
            case "Eu":
            case "E50":
            case "Eur":
            case "G":
            case "Gxy":
            case "Gur":
            case "G50":
            case "Kur":
              scl = 1.0 / Tables.SclFct["Stress"];
              break;

            case "PlasticModulus":
            case "CrossAreaPile":
              scl = 1.0 / Tables.SclFct["Length"] / Tables.SclFct["Length"];
              break;

            case "kx":
            case "ky":
            case "Spacing":
            case "Diameter":
            case "WallThickness":
            case "Width":
              scl = 1.0 / Tables.SclFct["Length"];
              break;

            case "B":
            case "betta":
              // B and betta are multiplied by the stress factor instead of divided by it.
              scl = Tables.SclFct["Stress"];
              break;

            case "CrossArea":
              scl = 1.0 / Tables.SclFct["Length"];
              break;

            case "NormalStiffness":
            case "BaseStiffness":
            case "AxialStrength":
            case "LateralStrength":
            case "n0":
              scl = 1.0 / Tables.SclFct["Force"];
              break;

            case "BaseStrength":
              scl = 1.0 / Tables.SclFct["Force"] / Tables.SclFct["Length"];
              break;

            case "AxialStiffness":
            case "LateralStiffness":
              scl = Tables.SclFct["Length"] / Tables.SclFct["Force"];
              break;

            case "MomentInertia":
              scl = 1.0 / Tables.SclFct["Length"] / Tables.SclFct["Length"] / Tables.SclFct["Length"];
              break;

            case "MomentInertiaPile":
              scl = 1.0 / Math.Pow(Tables.SclFct["Length"], 4);
              break;

            case "RotationalStiffness":
            case "m0":
              scl = 1.0 / Tables.SclFct["Moment"];
              break;

            case "BendingStiffness":
              scl = Tables.SclFct["Work"] / Tables.SclFct["Moment"] / Tables.SclFct["Moment"] / Tables.SclFct["Length"];
              break;
          }

          // A Point is converted to an array and a Double[] is used as is. Null or any other type
          // gives null, which is what MaterialParameter.GetValue receives.
          Double[] ing = point == null ? null :
                         point is Point ? ((Point)point).ToArray() :
                         point as Double[];
          // NaN stands for no value. It remains NaN when the stored object is neither a
          // MaterialParameter nor a Double, and a NaN from GetValue is reported as a point outside
          // the allowed range.
          Double val = Double.NaN;

          if ( ret is MaterialParameter )
            val = ((Tables.MatPar[mat][parName] as MaterialParameter).GetValue(ing));

          else if ( ret is Double )
            val = (Double)(Tables.MatPar[mat][parName]);

          if ( Double.IsNaN(val) )
            throw new System.Exception("Material: " + mat.Name + ", Parameter: " + parName +
                                       " - point (" + String.Join(", ", point is Point ? ((Point)point).ToArray() as Double[] : point as Double[]) +
                                       ") is outside the allowable parameter range");

          // With scaled true, the stored value is returned unchanged; only scaled false applies
          // scl.
          return scaled ? val : val * scl;
        }
        else if ( parName == "Weight" )
          return 0.0;
      }
      else
        return ((SynevanParameters)Mat.Parameters)?.GetValue(parName);

      return null;
    }

    /// <summary>
    /// Returns the largest value of the listed parameters over the four corners of bounds, passing
    /// each corner as a Point. A null result leaves the maximum unchanged, so an empty list or
    /// all-null lookups return Double.MinValue.
    /// </summary>
    public static Double GetParMax(this Material mat, Rect bounds, IEnumerable<String> parLst, Double sclFct = 1.0)
    {
      Double max = Double.MinValue;

      foreach ( var par in parLst )
      {
        object obj;
        obj = mat.GetParameterValue(par, bounds.BottomLeft);
        max = Math.Max(max, obj != null ? (Double)obj : max);
        obj = mat.GetParameterValue(par, bounds.BottomRight);
        max = Math.Max(max, obj != null ? (Double)obj : max);
        obj = mat.GetParameterValue(par, bounds.TopLeft);
        max = Math.Max(max, obj != null ? (Double)obj : max);
        obj = mat.GetParameterValue(par, bounds.TopRight);
        max = Math.Max(max, obj != null ? (Double)obj : max);
      }

      return max;
    }
  }
}
