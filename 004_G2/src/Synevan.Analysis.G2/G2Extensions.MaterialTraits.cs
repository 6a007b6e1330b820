/*
 * Material-level queries and initial state setup for the G2 analysis. CheckStochastic inspects one
 * property of a parameter set. It records stochastic material parameters in rndPar together with
 * the shapes they vary over, loads linked profile or map data when needed, and can only lower the
 * shared analysis.runNum. Most other extension methods classify a Material by its
 * MaterialTypeName.Name, sometimes combined with parameter values read through GetParameterValue,
 * and return flags such as associated flow, linear elasticity, hardening or drainage.
 * InitHardeningValue turns element stress and nodal parameters into initial hardening or state
 * variables in matVar, using a different formula for each material model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Parameters;
using Telmeza;
using Telmeza.Fem;
using Sp.Agent;

namespace Synevan.Analysis.G2
{
  public static partial class G2Extensions
  {
    /// <summary>
    /// Stochastic material parameters.
    /// </summary>
    /// <param name="prop">the parameter</param>
    /// <param name="mat">the material, if any</param>
    /// <param name="analysis">the analysis</param>
    /// <param name="progress">to write progress</param>
    /// <param name="rndPar">collection of all stochastic material parameters used</param>
    /// <param name="rndShp">parameter shapes the parameter is defined over</param>
    /// <param name="rndNum">the run number set on entry</param>
    /// <returns>the number of runs for this parameter</returns>
    public static int CheckStochastic(this PropertyDescriptor prop, Material mat, G2Analysis analysis, IAnalysisProgress progress, Dictionary<MaterialParameter, HashSet<SynevanShape>> rndPar, IEnumerable<SynevanShape> rndShp, int rndNum)
    {
      // Starts at one run, which is the result for a property that is not a MaterialParameter, has
      // a null value, fails to load, or is neither a linked profile nor a linked map.
      int num = 1;

      if (prop.PropertyType == typeof(MaterialParameter))
      {
        MaterialParameter mPar = prop.GetValue(prop.Name) as MaterialParameter;

        if (mPar != null)
        {
          // The Constant entry describes the value itself (constant, profile or map). Any type
          // other than Constant in the RandomLocation entry makes the parameter stochastic.
          MaterialParameterData vData = mPar.Data[EMaterialParameterDependency.Constant];
          MaterialParameterData sData = mPar.Data[EMaterialParameterDependency.RandomLocation];
          bool isR = sData.Type != EMaterialParameterType.Constant;

          // Need to use a stochastic variable?
          if (isR)
          {
            // Initiate the variable evaluation box
            sData.Random.Box.Reset();

            // Only add a stochastic material variable once
            if (!rndPar.ContainsKey(mPar))
              rndPar[mPar] = new HashSet<SynevanShape>();

            // Store the stochastic variable that must be evaluated.
            if (rndShp != null)
              rndPar[mPar].UnionWith(rndShp);

            // runNum is only ever lowered here. For example, runNum 100 and rndNum 20 leave 20.
            analysis.runNum = Math.Min(analysis.runNum, rndNum);
          }

          // Need to use a table?
          if (vData.Type == EMaterialParameterType.Profile && vData.IsLinked)
          {
            // A null Profile means the linked file has not been read yet, so it is loaded first.
            // On failure, msg carries the reason shown in the log.
            string msg;

            if (vData.Profile == null)
            {
              if (vData.LoadLinkedData(out msg))
              {
                // The column span is inclusive: FirstColumn 2 and LastColumn 6 give 5 runs. For a
                // stochastic parameter the span is returned but does not cap runNum, because
                // rndNum already did that above.
                num = vData.LastColumn - vData.FirstColumn + 1;
                if (num > 1 && (!isR))
                  analysis.runNum = Math.Min(analysis.runNum, num);
              }
              else
              {
                // A read failure is reported on the Problems page and the whole analysis is marked
                // invalid. num stays 1.
                progress.WriteLine(EProgressPage.Problems, analysis.Stage.Name + ": The data from linked file can not be read for parameter " + prop.Name + (mat != null ? ", material " + mat.Name : "") + ". " + msg ?? "", EProgressIcon.Error);
                analysis.IsValid = false;
              }
            }
            else
            {
              // Data that is already loaded is counted without reading the file again.
              num = vData.LastColumn - vData.FirstColumn + 1;
              if (num > 1 && (!isR))
                analysis.runNum = Math.Min(analysis.runNum, num);
            }
          }
          else if (vData.Type == EMaterialParameterType.Map && vData.IsLinked)
          {
            // This branch mirrors the profile branch but tests Map for the loaded state.
            string msg;

            if (vData.Map == null)
            {
              if (vData.LoadLinkedData(out msg))
              {
                num = vData.LastColumn - vData.FirstColumn + 1;
                if (num > 1 && (!isR))
                  analysis.runNum = Math.Min(analysis.runNum, num);
              }
              else
              {
                progress.WriteLine(EProgressPage.Problems, analysis.Stage.Name + ": The data from linked file can not be read for parameter " + prop.Name + (mat != null ? ", material " + mat.Name : "") + ". " + msg ?? "", EProgressIcon.Error);
                analysis.IsValid = false;
              }
            }
            else
            {
              num = vData.LastColumn - vData.FirstColumn + 1;
              if (num > 1 && (!isR))
                analysis.runNum = Math.Min(analysis.runNum, num);
            }
          }
        }
      }

      return num;
    }

    /// <summary>
    /// The result depends on the model. Modified Cam Clay is never associated. GSK, Bolton and all
    /// other models read their own flow-rule parameter, and a null value counts as Associated.
    /// </summary>
    public static bool Associated(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Modified Cam Clay":
          return false;
        case "HMC":
          {
            double phi = (double)GetParameterValue(material, "Phi");
            double psi = (double)GetParameterValue(material, "Psi");
            object v = GetParameterValue(material, "UseDilationCap");
            // HMC is associated only when Phi exceeds Psi by less than 1E-8 and the dilation cap
            // is on. For example, Phi 0.5 and Psi 0.3 fall through to false.
            if (phi - psi < 1E-8)
              return (EDilationCap)v == EDilationCap.Yes;
          }
          break;
        case "GSK":
            return ((EGSKFlowRule?)GetParameterValue(material, "GSKFlowRule") ?? EGSKFlowRule.Associated) == EGSKFlowRule.Associated;
        case "Bolton":
            return ((EBMFlowRule?)GetParameterValue(material, "BMFlowRule") ?? EBMFlowRule.Associated) == EBMFlowRule.Associated;
        default: return ((EFlowRule?)GetParameterValue(material, "FlowRule") ?? EFlowRule.Associated) == EFlowRule.Associated;
      }

      return false;
    }

    /// <summary>
    /// Only Hoek-Brown, GSK and Bolton are treated as non-linear in plasticity. Every other name,
    /// including unknown ones, gives true.
    /// </summary>
    public static bool LinearPlastic(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Hoek-Brown": case "GSK": case "Bolton":
          return false;
        default:
          return true;
      }
    }

    /// <summary>
    /// Decided by model name alone: AUS and Modified Cam Clay give false, and every other model
    /// gives true.
    /// </summary>
    public static bool StationaryLA(this Material material, EDimensionality prbSts)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "AUS": case "Modified Cam Clay":
          return false;
        default:
          return true;
      }
    }

    /// <summary>
    /// Same as StationaryLA, except that HMC is also excluded here.
    /// </summary>
    public static bool StationaryEP(this Material material, EDimensionality prbSts)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "AUS": case "Modified Cam Clay": case "HMC":
          return false;
        default:
          return true;
      }
    }

    /// <summary>
    /// The listed elasto-plastic models need an initial stress only for the InstantaneousResponse
    /// time scope. Any other model never needs one.
    /// </summary>
    public static bool NeedInitialStress(this Material material, ETimeScope timeScope)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
        case "Modified Cam Clay":
        case "HMC":
          return timeScope == ETimeScope.InstantaneousResponse;
      }

      return false;
    }

    /// <summary>
    /// Mohr-Coulomb and Drucker-Prager have non-constant dilation only when the flow is
    /// non-associated and no dilation cap is used. GSK, Bolton, Hoek-Brown and HMC never have
    /// constant dilation, and all other models do.
    /// </summary>
    public static bool ConstantDilation(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Drucker-Prager":
          if ((!Associated(material)) && ((EDilationCap)GetParameterValue(material, "UseDilationCap") != EDilationCap.Yes))
            return false;
          break;
        case "GSK":
        case "Bolton":
        case "Hoek-Brown":
        case "HMC":
          return false;
      }

      return true;
    }

    /// <summary>
    /// AUS, Modified Cam Clay and HMC are always non-linear elastic. The next five models depend on
    /// the ParSet choice, and every other model is linear.
    /// </summary>
    public static bool LinearElastic(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "AUS":
        case "Modified Cam Clay":
        case "HMC":
          return false;
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "Tresca":
        case "GSK":
        case "Bolton":
          return ((EParSet)GetParameterValue(material, "ParSet") != EParSet.NonLinearElastic);
      }

      return true;
    }

    /// <summary>
    /// The listed models are isotropic unless ParSet selects Anisotropic. Unlisted models are
    /// always isotropic.
    /// </summary>
    public static bool IsotropicElastic(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "Tresca":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
        case "Linear Elastic":
          return ((EParSet)GetParameterValue(material, "ParSet") != EParSet.Anisotropic);
      }

      return true;
    }

    public static bool SingleYield(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "AUS":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
        case "HMC":
          // The nullable casts make a missing parameter count as No, so the listed models have a
          // single yield surface only when none of the three extra surfaces is switched on.
          bool t = (EYesNo?)GetParameterValue(material, "UseTensionCutOff") == EYesNo.Yes;
          bool c = (EYesNo?)GetParameterValue(material, "UseCompressionCap") == EYesNo.Yes;
          bool o = (EYesNo?)GetParameterValue(material, "UseOutOfPlaneGuard") == EYesNo.Yes;

          if (!t && !c && !o)
            return true;
          else
            return false;
      }

      return true;
    }

    public static bool PorePressureCut(this Material material)
    {
      object o = GetParameterValue(material, "UseCavitationCutOff");

      // A missing cavitation parameter means no cut-off.
      return o != null && (EYesNo)o == EYesNo.Yes;
    }

    /// <summary>
    /// AUS, Modified Cam Clay and HMC always harden. The cap-capable models harden only when both
    /// the compression cap and hardening are Yes, and any other model never hardens.
    /// </summary>
    public static bool Hardens(this Material material)
    {
      switch (material.MaterialTypeName.Name)
      {
        case "AUS":
        case "Modified Cam Clay":
        case "HMC":
          return true;
        case "Mohr-Coulomb":
        case "Drucker-Prager":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
          // Only models with compression cap can harden.
          object o = GetParameterValue(material, "UseCompressionCap");
          object h = GetParameterValue(material, "UseHardening");
          return o != null && (EYesNo)o == EYesNo.Yes && h != null && (EYesNo)h == EYesNo.Yes;
      }

      return false;
    }

    /// <summary>
    /// Only Modified Cam Clay can creep, and only when UseCreep is Yes.
    /// </summary>
    public static bool Creeps(this Material material)
    {
      if (material.MaterialTypeName.Name == "Modified Cam Clay")
      {
        object o = GetParameterValue(material, "UseCreep");

        return o != null && (EYesNo)o == EYesNo.Yes;
      }

      return false;
    }

    public static EDrainage Drainage(this Material material)
    {
      // The value is read once before the switch and used only by the soil models that take
      // drainage from input.
      object o = GetParameterValue(material, "Drainage");

      switch (material.Category)
      {
        case EMaterialCategory.Soil:
          switch (material.MaterialTypeName.Name)
          {
            case "Mohr-Coulomb":
            case "Drucker-Prager":
            case "Hoek-Brown":
            case "GSK":
            case "Bolton":
            case "Modified Cam Clay":
            case "HMC":
            case "Linear Elastic":
            case "Rigid":
              // These soil models use the Drainage parameter and fall back to Drained when it is
              // absent. Tresca and AUS are always undrained.
              return o == null ? EDrainage.Drained : (EDrainage)o;
            case "Tresca":
            case "AUS":
              return EDrainage.Undrained;
          }
          // A soil with an unlisted model name leaves the switch and ends up Drained. Structures
          // and every other category return Undrained.
          break;
        case EMaterialCategory.Structure: return EDrainage.Undrained;
        default: return EDrainage.Undrained;
      }

      // If we don't know better, ...
      return EDrainage.Drained;
    }

    /// <summary>
    /// Does the material have all parameter constant.
    /// </summary>
    /// <param name="material">the material</param>
    /// <param name="category">the category</param>
    /// <returns>true if constant material</returns>
    public static bool IsConstant(this Material material, string category = null)
    {
      // A material without parameters counts as constant.
      if (material.Parameters != null)
      {
        PropertyDescriptorCollection props = ((SynevanParameters)material.Parameters).GetProperties();

        for (int i = 0; i < props.Count; i++)
        {
          PropertyDescriptor prop = props[i];

          // The category filter is a substring match on the descriptor's category. A null category
          // checks every property.
          if (category == null || prop.Category.Contains(category))
          {
            // Look if material parameter
            if (prop.PropertyType == typeof(MaterialParameter))
            {
              MaterialParameter mPar = prop.GetValue(prop.Name) as MaterialParameter;

              // Check if not constant
              if (mPar != null && mPar.Data[EMaterialParameterDependency.Constant].Type != EMaterialParameterType.Constant)
                return false;
            }
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Check if material has weight
    /// </summary>
    /// <param name="material">material to check weight for.</param>
    /// <returns></returns>
    public static bool HasWeight(this Material material)
    {
      // The material is looked up in the shared MatPar table, and an unregistered material has no
      // weight.
      if (!Telmeza.Extensions.Tables.MatPar.ContainsKey(material))
        return false;
      // Weight, Gamma, GammaDry and GammaSat are checked in that order. Any one whose largest
      // constant value exceeds 1E-16 is enough to return true.
      if (Telmeza.Extensions.Tables.MatPar[material].ContainsKey("Weight") && (Telmeza.Extensions.Tables.MatPar[material]["Weight"] as MaterialParameter).Data[EMaterialParameterDependency.Constant].MaxValue() > 1E-16)
        return true;
      if (Telmeza.Extensions.Tables.MatPar[material].ContainsKey("Gamma") && (Telmeza.Extensions.Tables.MatPar[material]["Gamma"] as MaterialParameter).Data[EMaterialParameterDependency.Constant].MaxValue() > 1E-16)
        return true;
      if (Telmeza.Extensions.Tables.MatPar[material].ContainsKey("GammaDry") && (Telmeza.Extensions.Tables.MatPar[material]["GammaDry"] as MaterialParameter).Data[EMaterialParameterDependency.Constant].MaxValue() > 1E-16)
        return true;
      if (Telmeza.Extensions.Tables.MatPar[material].ContainsKey("GammaSat") && (Telmeza.Extensions.Tables.MatPar[material]["GammaSat"] as MaterialParameter).Data[EMaterialParameterDependency.Constant].MaxValue() > 1E-16)
        return true;
      return false;
    }

    /// <summary>
    /// Non-soil materials give true. Soil models that read the Drainage parameter give true only
    /// when drained, while Tresca, AUS and unknown soil models give false.
    /// </summary>
    public static bool DrainedUndrained(this Material material)
    {
      switch (material.Category)
      {
        case EMaterialCategory.Soil:
          switch (material.MaterialTypeName.Name)
          {
            case "Mohr-Coulomb":
            case "Drucker-Prager":
            case "Hoek-Brown":
            case "GSK":
            case "Bolton":
            case "Modified Cam Clay":
            case "HMC":
            case "Linear Elastic":
            case "Rigid":
              return Drainage(material) == EDrainage.Drained;
          }
          break;
        default:
          return true;
      }

      return false;
    }

    /// <summary>
    /// Linear Elastic and Rigid soils, and every non-soil material, give true. Any other soil gives
    /// false.
    /// </summary>
    public static bool AlwaysOneIterate(this Material material)
    {
      switch (material.Category)
      {
        case EMaterialCategory.Soil:
          switch (material.MaterialTypeName.Name)
          {
            case "Linear Elastic":
            case "Rigid":
              return true;
          }
          break;
        default: return true;
      }

      return false;
    }

    /// <summary>
    /// Tell if elastic phase for a material is fixed.
    /// </summary>
    /// <param name="material">the material</param>
    /// <returns>true is fixed</returns>
    public static bool ElasticFixedPhase(this Material material)
    {
      // Only Modified Cam Clay has a fixed elastic phase.
      switch (material.MaterialTypeName.Name)
      {
        case "Modified Cam Clay":
          return true;
      }

      return false;
    }

    /// <summary>
    /// Set nodal hardening value for materials that have hardening.
    /// </summary>
    /// <param name="material">the material</param>
    /// <param name="stsVec">element stress</param>
    /// <param name="prbSts">problem status</param>
    /// <param name="matVar">hardening, or state, variable</param>
    /// <param name="dofMat">map a dof to a material variable if any</param>
    /// <param name="SclFct">scaling factors</param>
    /// <param name="Par">general parameters specified as default</param>
    /// <param name="nodPar">nodal material parameters if used with enhanced smoothing</param>
    public static void InitHardeningValue(this Material material, double[] stsVec, EDimensionality prbSts, Dictionary<EFEDof, double>matVar, Dictionary<EFEDof, int> dofMat, Dictionary<string, double> SclFct, Dictionary<object, double> Par, Dictionary<string, object> nodPar)
    {
      // The invariants start at zero, so branches that guard against a null stsVec compute their
      // hardening value from zero stress. Only matVar is written.
      double I1 = 0, I1Dev = 0;
      double I1_2D = 0;
      double J2 = 0;
      double J2Dev = 0;
      double J2_2D = 0, I3_2D = 0;
      double theta = 0;
      double cosDir = 0, detDif = 0;
      double sin_φ = 0, tan_φ = 0, M_c = 0;
      double[] cosDirArr = null;

      switch (material.MaterialTypeName.Name)
      {
        case "Mohr-Coulomb":
        case "Hoek-Brown":
        case "GSK":
        case "Bolton":
          {
            object o = GetParameterValue(material, "UseCompressionCap");

            if (o != null && (EYesNo)o == EYesNo.Yes && (EYesNo)GetParameterValue(material, "UseHardening") == EYesNo.Yes)
            {
              // The sign is flipped so that compression is positive. AlphaD is the larger of I1 +
              // J2/sin φᶜ and kᶜ. For example, I1 100, J2 30, φᶜ of 30° and kᶜ 50 give max(160,
              // 50) = 160.
              I1Dev = stsVec != null ? -(Stress.I1_2D(stsVec)) : 0;
              J2Dev = stsVec != null ? Stress.J2_2D(stsVec, prbSts) : 0;

              double kcDev = (double)nodPar["kᶜ"];
              double mcDev = Math.Sin((double)nodPar["φᶜ"]);

              // When sin φᶜ is at or below 1E-8, AlphaD falls back to kᶜ.
              if (mcDev > 1E-8)
                matVar[EFEDof.AlphaD] = Math.Max(I1Dev + J2Dev / Math.Max(1E-16, mcDev), kcDev);
              else
                matVar[EFEDof.AlphaD] = kcDev;
            }
          }
          break;
        case "Drucker-Prager":
          {
            object o = GetParameterValue(material, "UseCompressionCap");

            if (o != null && (EYesNo)o == EYesNo.Yes && (EYesNo)GetParameterValue(material, "UseHardening") == EYesNo.Yes)
            {
              // Stress.I1 fills cosDirArr by reference and Stress.J2 reads it, so I1 must be
              // computed first.
              I1 = stsVec != null ? -(Stress.I1(stsVec, ref cosDirArr, prbSts)) : 0;
              J2 = stsVec != null ? Const.SQRT3 * Stress.J2(cosDirArr) : 0;

              double kc = (double)nodPar["kᶜ"];
              double mc = (double)nodPar["Mᶜ"];

              // Same cap formula as above, but Mᶜ is used directly as the slope instead of a sine.
              if (mc > 1E-8)
                matVar[EFEDof.AlphaD] = Math.Max(I1 + J2 / Math.Max(1E-16, mc), kc);
              else
                matVar[EFEDof.AlphaD] = kc;
            }
          }
          break;
        case "AUS":
          {
            double cu = Telmeza.Extensions.Tables.SafFct[EDAType.Material]["AUS"]["cu"];  // Calibrated so no SF inside input
            double ρ = (double)nodPar["ρ"];
            double a = (double)nodPar["a"];
            double su = (double)nodPar["su"];
            // Lf is su scaled by the cu factor taken from the safety-factor table. It sets the
            // direction vector passed into the invariant calculation.
            double Lf = su / cu;
            double[] cosDirs = new double[6] { 0.5 * a * Lf, -2 * 0.5 * a * Lf, 0.5 * a * Lf, 0, 0, 0 };

            // Invariants
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref I1_2D, ref J2_2D, ref theta, ref I3_2D, ref cosDir, ref detDif, cosDirs);

            // This divides J2_2D by 6/(√3(1+1/ρ)cosθ − 3(1−1/ρ)sinθ). With ρ 1 and θ 0 the divisor
            // is √3, so J2_2D 30 gives about 17.3 before the κ min floor.
            double J_2_D_eff = J2_2D / (6 / (Const.SQRT3 * (1 + 1 / ρ) * Math.Cos(theta) - 3 * (1 - 1 / ρ) * Math.Sin(theta)));

            matVar[EFEDof.AlphaD] = Math.Max(J_2_D_eff, Par["κ min"]);
          }
          break;
        case "Modified Cam Clay":
          // Compute things that is missing
          if (stsVec != null)
            Stress.GetStressInvariants(stsVec, prbSts, ref I1, ref J2, ref I1_2D, ref J2_2D, ref theta, ref I3_2D, ref cosDir, ref detDif);

          // c and φ are divided by their safety factors, φ through its tangent, and then floored.
          // For example, φ 30° with a factor of 1.5 becomes atan(0.577/1.5), about 21°.
          double c = (double)nodPar["c"];
          double φ = (double)nodPar["φ"];
          double OCR = (double)nodPar["OCR"];
          double K0 = (double)nodPar["K0"];

          double cSafFct = Telmeza.Extensions.Tables.SafFct[EDAType.Material][material.MaterialTypeName.Name]["c"];
          double phiSafFct = Telmeza.Extensions.Tables.SafFct[EDAType.Material][material.MaterialTypeName.Name]["Phi"];

          // Limit the soil parameters
          c = Math.Max(Par["c min"], c / cSafFct);
          φ = Math.Max(Par["φ min"], Math.Atan(Math.Tan(φ) / phiSafFct));
          // c = 0, φ = 0 => sin φ = 0
          // c  > 0, φ = 0 => sin φ = 0
          // c = 0, φ > 0 => sin φ > 0
          // c > 0, φ > 0 => sin φ > 0
          sin_φ = Math.Sin(φ);
          tan_φ = Math.Tan(φ);

          // Compute UCS
          double UCS = Math.Abs(tan_φ) > 1E-16 ? c / tan_φ : 0;

          // Move the cohesion to the pressure Stress.MeanComp() > 0 => compression
          I1_2D = -I1_2D + UCS;

          // Do M_c conversion
          switch (prbSts)
          {
            case EDimensionality.ThreeDim:
            case EDimensionality.Axisymmetric:
              // 3D and Axisym
              M_c = (3 * sin_φ / Math.Sqrt(3 + sin_φ * sin_φ)); // Compressed
              // The compression slope is converted a second time. For example, sin φ 0.5 gives
              // 0.832 first and then about 0.802.
              M_c = (3 * M_c / Math.Sqrt(9 + M_c * M_c)); // Extended
              OCR *= (1 + 2 * K0 / Math.Pow(OCR, sin_φ)) / (1 + 2 * K0); // Yu's correction of K0 and OCR
              break;
            case EDimensionality.PlaneStrain:
              // Plane strain
              M_c = 3 * sin_φ / (Const.SQRT3 * Math.Cos(theta) + sin_φ * Math.Sin(theta));

              double M_1 = 1 - sin_φ;
              double K0_PS = K0;

              OCR *= (1 + 2 * M_1) / (1 + 2 * K0_PS); // Yu's correction of OCR
              break;
          }

          // Set the hardening parameter
          matVar[EFEDof.PcD] = Math.Max(Par["pc min"], I1_2D > 0 ? Math.Max(OCR * I1_2D, I1_2D + J2_2D * J2_2D / Math.Max(1E-16, M_c * M_c * I1_2D) + 1E-8) : 0);
          break;
        case "HMC":
          // As in Drucker-Prager, I1 must run before J2 because of cosDirArr. This case reuses the
          // c, φ and UCS locals declared in the Modified Cam Clay section.
          I1 = stsVec != null ? -(Stress.I1(stsVec, ref cosDirArr, prbSts)) : 0;
          J2 = stsVec != null ? Const.SQRT3 * Stress.J2(cosDirArr) : 0;

          c = (double)nodPar["c"];
          φ = (double)nodPar["φ"];
          double Δφ = (double)nodPar["∆φ"];
          double fc = Telmeza.Extensions.Tables.SafFct[EDAType.Material][material.MaterialTypeName.Name]["c"];
          double fφ = Telmeza.Extensions.Tables.SafFct[EDAType.Material][material.MaterialTypeName.Name]["Phi"];

          // Limit the soil parameters
          c = Math.Max(Par["c min"], c / fc);
          φ = Math.Max(Par["φ min"], Math.Atan(Math.Tan(φ) / fφ));
          // c = 0, φ = 0 => sin φ = 0
          // c  > 0, φ = 0 => sin φ = 0
          // c = 0, φ > 0 => sin φ > 0
          // c > 0, φ > 0 => sin φ > 0
          sin_φ = Math.Sin(φ);
          tan_φ = Math.Tan(φ);

          // Compute UCS
          UCS = Math.Abs(tan_φ) > 1E-16 ? c / tan_φ : 0;

          // Move the cohesion to the pressure Stress.MeanComp() > 0 => compression
          I1 += UCS;

          // Compute Lode angle
          theta = stsVec != null ? Stress.Lode(stsVec, prbSts) : 0;
          double sinθ = Math.Sin(theta);
          double cosθ = Math.Cos(theta);

          // Set the hardening parameter
          if (I1 > 1E-8)
          {
            // The mobilised angle comes from the stress ratio η, is raised by Δφ and capped at φ.
            // For example, θ 0 and η 0.5 give asin(0.289) of about 0.293, plus Δφ 0.05, about
            // 0.343, so M_phi is about 0.58.
            double η = J2 / Math.Max(1E-16, I1);
            sin_φ = Math.Sin(Math.Min(φ, Math.Asin(η * Const.SQRT3 * cosθ / (3 - η * sinθ)) + Δφ));
            double M_phi = 3 * sin_φ / (Const.SQRT3 * cosθ + sinθ * sin_φ);

            // MuD only grows from its current value, so matVar must already hold a MuD entry,
            // because the Dictionary indexer throws on a missing key.
            matVar[EFEDof.MuD] = Math.Max(matVar[EFEDof.MuD], Math.Max(M_phi, Par["μ min"]));
          }
          else
          {
            // At zero or tensile pressure the full limited φ sets the slope. Here MuD is
            // overwritten, apart from the μ min floor.
            double M_phi = 3 * sin_φ / (Const.SQRT3 * cosθ + sinθ * sin_φ);

            matVar[EFEDof.MuD] = Math.Max(M_phi, Par["μ min"]);
          }
          break;
      }
    }
  }
}
