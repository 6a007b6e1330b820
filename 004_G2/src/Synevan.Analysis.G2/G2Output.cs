/*
 * Builds the output result structure for a G2 analysis stage. It creates named result sets inside
 * a result block and fills each one with an ordered list of result variables, such as stress
 * components, principal stresses, invariants, hardening variables and reactions. Each group of
 * variables is switched on or off by the analysis variables, type, time scope and phases. Build
 * runs the steps in a fixed order: Init, FormDistributions, FormSections only when sectional
 * forces are present, then Finalise, and only after that does it mark the analysis as having
 * results. State is shared through fields: CatFlg keeps each category decision keyed by category
 * name plus set type, and CrtVal holds critical values. The Init*Dic methods return early for a
 * set that already exists, so repeated calls leave it untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Security.Cryptography;
using System.IO;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Localize;
using Telmeza.Fem;

#pragma warning disable 0168, 1591


namespace Synevan.Analysis.G2
{
  public partial class G2Output
  {

    #region Declarations

    /// <summary>
    /// Source of the variables, type, phases, materials and mesh dimensionality that decide which
    /// result variables are created; Build also sets its HasResults flag.
    /// </summary>
    private G2Analysis Analysis;


    public SynevanParameters Info;


    internal Dictionary<string, Dictionary<string, List<double>>> XYplots;


    /// <summary>
    /// Groups element lists first by result point and then by element type; it starts empty in the
    /// constructor.
    /// </summary>
    internal Dictionary<ResultPoint, Dictionary<EFEType, List<FElement>>> ResPnt;


    /// <summary>
    /// Critical values by name; InitStressDic seeds the maximum-stress entry at Double.MinValue,
    /// the lowest double value.
    /// </summary>
    internal Dictionary<string, CriticalValue> CrtVal;


    internal Dictionary<string, int> VarIdx;


    /// <summary>
    /// Category flags keyed by category text concatenated with the set type, e.g. the total-stress
    /// category name followed by the final-stress set name. Each Init*Dic writes the flag and then
    /// branches on that same entry, so the flag holds exactly the decision that shaped the set.
    /// </summary>
    internal Dictionary<string, bool> CatFlg;


    /// <summary>
    /// Copied from the analysis at construction; InitStressDic and InitJointStressDic use it to
    /// look up the analysis phases.
    /// </summary>
    internal EAnalysisType anlTyp;


    private bool printResult;


    private StreamWriter stream;

    #endregion

    #region Constructor

    /// <summary>
    /// Copies Info and the type from the analysis and creates empty containers for critical values,
    /// variable indices, category flags and result points.
    /// </summary>
    public G2Output (G2Analysis analysis)
    {
      Analysis = analysis;

      Info = analysis.Info;

      anlTyp = analysis.Type;
      

      CrtVal = new Dictionary<string, CriticalValue> ();

      VarIdx = new Dictionary<string, int> ();

      CatFlg = new Dictionary<string, bool> ();

      ResPnt = new Dictionary<ResultPoint, Dictionary<EFEType, List<FElement>>>();
    }

    #endregion

    #region Build

    /// <summary>
    /// Returns the same result object it was given, after filling it in place. Init must run before
    /// the forming steps, and Finalise runs after them.
    /// </summary>
    public  StageResults Build (Stage start, StageResults result)
    {
      Init(start, result);
      
      FormDistributions(result);
      // Sectional forces are optional; without this key FormSections is skipped.
      if (result.ContainsKey(EResType.SectionalForces))
      {
        FormSections(result);
      }

      Finalise();

      // Set only after Finalise returns, so if an earlier step throws, HasResults keeps its
      // previous value.
      Analysis.HasResults = true;
      
      return result;
    }

    #endregion
    
    #region Others
    
    #region Result Strucutre
    
    ///<summary>
    /// Initialize Result Structure
    ///</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Init (Stage start, StageResults result)
    {
      // Packs start and result into an object array and passes it with this instance to
      // ExecuteMethod; the two string arguments select what runs there.
      object[] a = new object[] {start, result};
      Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(this, "3ea245e0c7744d74b36ab75fba45bdbd", "BCA060F10E9BD15045AF1E7DBA8999EA", a, null, null);
    }

    ///<summary>
    /// Initialize DictionaryVariable
    ///</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void InitVarDic(StageResults result)
    {
      // Same forwarding pattern as Init, with result as the only argument and a different first
      // identifier string.
      object[] a = new object[] {result};
      Sp.Agent.Core.Execution.PermutedExecutionServices2.ExecuteMethod(this, "21c60863e91a45b2a679343412994db0", "BCA060F10E9BD15045AF1E7DBA8999EA", a, null, null);
    }

    ///<summary>
    /// Initialize DictionaryVariable
    ///</summary>
    public void InitMaterialDic(ResultBlock resBlk, string setTyp)
    {
      // A repeat call for the same set type returns here, leaving the existing set and its
      // variables unchanged.
      if (resBlk.ResultSets.ContainsKey(setTyp)) return; // Result set already created

      // Material sets are averaged and carry a blank unit; no variables are added here.
      ResultSet resSet = new ResultSet(setTyp) { Averaged = true, Units = " " };
      resBlk.ResultSets[setTyp] = resSet;
    }

    ///<summary>
    /// Initialize DictionaryVariable
    ///</summary>
    public void InitStressDic(ResultBlock resBlk, string setTyp, Synevan.Data.EFEType femTyp, int dim)
    {
      if (resBlk.ResultSets.ContainsKey(setTyp)) return; // Stresses already created

      // Takes the stress DOF keys for this element type, excluding sv; their order sets the order
      // of the component variables below.
      var cmpStrKeys = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Stress].Keys.Where(k=>k != EFEDof.sv).ToArray();

      int cmpNum = cmpStrKeys.Length;                   // Number of stress components

      ResultSet resSet = new ResultSet(setTyp);
      var dims = this.Analysis.Fem.Info.Dimensionality;

      resSet.Averaged = true;
      resSet.Units = " (" + Resources.Anl.Unt_Stress + ")";
      resBlk.ResultSets[setTyp] = resSet;

      // ii starts at -1 and is pre-incremented, so the first variable gets index 0 and indices
      // stay contiguous across all categories in the order they are added; the Refs lookups depend
      // on this.
      int ii = -1;
      // The initial-stress set depends on the "σᵢ" variable, while every other set type depends on
      // "σ".
      CatFlg[Resources.Anl.Out_TotalStresses+setTyp] = 
            setTyp == Resources.Anl.Out_InitialStresses ? Analysis.Var.ContainsKey("σᵢ") : Analysis.Var.ContainsKey("σ");

      if (CatFlg[Resources.Anl.Out_TotalStresses+setTyp])
      {
        for (int i=0;i<cmpNum;i++)
        {
          // For axisymmetric meshes, zz is renamed to θθ, e.g. a zz key gives "σ[θθ]"; every other
          // dimensionality keeps zz.
          resSet.Variables[ii += 1] = new ResultVariable("σ[" + cmpStrKeys[i].ToString().Replace("zz",dims==EDimensionality.Axisymmetric?"θθ":"zz") + "]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        }

        resSet.Variables[ii += 1] = new ResultVariable("σ[1]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        // σ[2] is left out for one-dimensional meshes, which shifts every later index down by one.
        if (dims != EDimensionality.Oned) resSet.Variables[ii += 1] = new ResultVariable("σ[2]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ[3]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ[1]+σ[3]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("|σ[1]-σ[3]|", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("p", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("q", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Lode " + Resources.Anl.Out_Angle, EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        // The four Reference entries fill ii-4 to ii-1 for the vector below. For example, in 2D
        // with 4 components: components 0–3, principals 4–6, sums/p/q/Lode 7–11, Refs 12–15,
        // vector 16.
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ[1],σ[3] " + Resources.Anl.Out_Vectors, EResVarType.Vector, Resources.Anl.Out_TotalStresses);
        // Valid only while exactly four Reference entries directly precede the vector; inserting a
        // variable between them would point Refs at the wrong entries.
        resSet.Variables[ii].Refs = new List<ResultVariable> { resSet.Variables[ii-4], resSet.Variables[ii-3], resSet.Variables[ii-2], resSet.Variables[ii-1] };
      }

      // Hardening output needs the analysis hardening flag and is always off for Flow and
      // DynamicFlow, whatever the set type.
      CatFlg[Resources.Anl.Out_Hardening+setTyp] = Analysis.Hardening && !(Analysis.Type == EAnalysisType.Flow || Analysis.Type == EAnalysisType.DynamicFlow);
      if (CatFlg[Resources.Anl.Out_Hardening+setTyp])
      {
        // Adds one scalar per MatVar entry, named by the entry's value.
        foreach (var key in FENode.MatVar.Keys)
        {
          resSet.Variables[ii += 1] = new ResultVariable(FENode.MatVar[key], EResVarType.Scalar, Resources.Anl.Out_Hardening);
        }
      }

      var anlPhases = Analysis.Analyses[anlTyp];
      // True when the analysis type's phases include any of Reanalysis, Reinit or Reevaluation.
      var reinitialization = anlPhases.Contains(EAnalysisPhase.Reanalysis) || anlPhases.Contains(EAnalysisPhase.Reinit) || anlPhases.Contains(EAnalysisPhase.Reevaluation);
      // False when there is no start stage, it has no result or output block, or that block has no
      // final-stress set; the Where lookup below runs only when this is true.
      var srsKeys = Analysis.Start !=null && Analysis.Start.Result != null && Analysis.Start.Result.ContainsKey(EResType.Output) ? Analysis.Start.Result[EResType.Output].ResultSets.ContainsKey(Resources.Anl.Out_FinalStresses) : false;
      // Finds the first start-stage final-stress variable in the effective-stress category; with
      // no match, FirstOrDefault gives the default pair, whose Value is null.
      ResultVariable varEffStr = srsKeys? Analysis.Start.Result[EResType.Output].ResultSets[Resources.Anl.Out_FinalStresses].Variables.Where(v=>v.Value.Category == Resources.Anl.Out_EffectiveStresses).FirstOrDefault().Value : null;

      var isSftRckAnl = Analysis.Type == EAnalysisType.Flow || Analysis.Type == EAnalysisType.DynamicFlow;

      // && binds tighter than ||. A final set qualifies through "hˢ" or an undrained time scope,
      // outside Flow and DynamicFlow. An initial set qualifies through "hˢ" plus a
      // re-initialisation phase, effective stresses in the start stage, or a Consolidation
      // analysis.
      CatFlg[Resources.Anl.Out_EffectiveStresses+setTyp] = setTyp == Resources.Anl.Out_FinalStresses && ((Analysis.Var.ContainsKey("hˢ") || Analysis.TimeScope == ETimeScope.Undrained) && !isSftRckAnl) || 
                                                            (setTyp == Resources.Anl.Out_InitialStresses && ((Analysis.Var.ContainsKey("hˢ") && reinitialization) || varEffStr != null  || Analysis.Type == EAnalysisType.Consolidation));
      if (CatFlg[Resources.Anl.Out_EffectiveStresses+setTyp])
      {
        for (int i=0;i<cmpNum;i++)
        {
          resSet.Variables[ii += 1] = new ResultVariable("σ′[" + cmpStrKeys[i].ToString().Replace("zz",dims==EDimensionality.Axisymmetric?"θθ":"zz") + "]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        }

        // Same layout as the total-stress block, except that no Lode angle entry is added, so the
        // four Reference entries follow q′ directly.
        resSet.Variables[ii += 1] = new ResultVariable("σ′[1]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        if (dims != EDimensionality.Oned) resSet.Variables[ii += 1] = new ResultVariable("σ′[2]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ′[3]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ′[1]+σ′[3]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("|σ′[1]-σ′[3]|", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("p′", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("q′", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Ref", EResVarType.Reference, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ′[1],σ′[3] " + Resources.Anl.Out_Vectors, EResVarType.Vector, Resources.Anl.Out_EffectiveStresses);
        // Same ii-4 to ii-1 rule as the total-stress vector.
        resSet.Variables[ii].Refs = new List<ResultVariable> { resSet.Variables[ii - 4], resSet.Variables[ii - 3], resSet.Variables[ii - 2], resSet.Variables[ii - 1] };
      }

      // Only the final-stress set can carry elastic energy, and only when "εᵉ" exists; its unit is
      // kJ instead of the set's stress unit.
      CatFlg[Resources.Anl.Out_Other+setTyp] = setTyp == Resources.Anl.Out_FinalStresses && Analysis.Var.ContainsKey("εᵉ");
      if (CatFlg[Resources.Anl.Out_Other+setTyp])
      {
        resSet.Variables[ii += 1] = new ResultVariable(Resources.Anl.Out_ElasticEnergy, EResVarType.Scalar, Resources.Anl.Out_Other, " (kJ)");
      }

      // On for an initial set with "σ′ᵢ" in an undrained time scope, or for a final set with "σ′"
      // in a LimitAnalysis.
      CatFlg[Resources.Anl.Out_UndrainedShear+setTyp] = 
        (Analysis.Var.ContainsKey("σ′ᵢ") && Analysis.TimeScope == ETimeScope.Undrained && setTyp == Resources.Anl.Out_InitialStresses) ||
        (Analysis.Var.ContainsKey("σ′") && Analysis.Type == EAnalysisType.LimitAnalysis && setTyp == Resources.Anl.Out_FinalStresses);
      if (CatFlg[Resources.Anl.Out_UndrainedShear+setTyp])
      {
        // Adds one scalar per name that GetSuNames builds from the material keys and the
        // dimensionality.
        foreach (var suKey in G2Extensions.GetSuNames(this.Analysis.Materials.Keys, dims))
        {
          resSet.Variables[ii += 1] = new ResultVariable(suKey, EResVarType.Scalar, Resources.Anl.Out_UndrainedShear);
        }
      }

      if (setTyp == Resources.Anl.Out_FinalStresses)
      {
        // Initial-strain component references need "C·σ′"; component names keep zz with no
        // axisymmetric rename.
        CatFlg[Resources.Anl.Out_InitialStrains+setTyp] = Analysis.Var.ContainsKey("C·σ′");
        if (CatFlg[Resources.Anl.Out_InitialStrains+setTyp])
        {
          for (int i=0;i<cmpNum;i++)
          {
            resSet.Variables[ii += 1] = new ResultVariable("ε[" + cmpStrKeys[i].ToString() + ",i]", EResVarType.Reference, Resources.Anl.Out_InitialStrains);
          }
        }

        // These per-material-variable references are added for every final-stress set, whether or
        // not the "C·σ′" flag is set.
        foreach (var key in FENode.MatVar.Keys)
        {
          resSet.Variables[ii += 1] = new ResultVariable(FENode.MatVar[key]+"iniStrain", EResVarType.Reference, Resources.Anl.Out_InitialStrains);
        }
      }

      if (setTyp == Resources.Anl.Out_FinalStresses)
      {
        // Virgin stress and creep potential are final-set categories, each keyed to its own
        // analysis variable.
        CatFlg[Resources.Anl.Out_VirginStress+setTyp] = Analysis.Var.ContainsKey("pᵥ");
        if (CatFlg[Resources.Anl.Out_VirginStress+setTyp])
        {
          resSet.Variables[ii += 1] = new ResultVariable("pᵥ", EResVarType.Reference, Resources.Anl.Out_VirginStress);
        }

        CatFlg[Resources.Anl.Out_CreepPotential+setTyp] = Analysis.Var.ContainsKey("Φᶜ");
        if (CatFlg[Resources.Anl.Out_CreepPotential+setTyp])
        {
          resSet.Variables[ii += 1] = new ResultVariable("Φᶜ", EResVarType.Reference, Resources.Anl.Out_CreepPotential);
        }
      }

      // Reactions apply to any set type when "R" exists; one Reference entry is added per force
      // DOF of the element type.
      CatFlg[Resources.Anl.Out_NodalReactions+setTyp] = Analysis.Var.ContainsKey("R");
      if (CatFlg[Resources.Anl.Out_NodalReactions+setTyp])
      { 
        var fixKeys = FENode.Dof[femTyp][EFEDofType.Force].Keys.ToArray();
        for(int i=0;i<fixKeys.Length;i++)
        {
          string fixKey = fixKeys[i].ToString();
          resSet.Variables[ii+=1] = new ResultVariable("R["+fixKey+"]",EResVarType.Reference,Resources.Anl.Out_NodalReactions);
        }
      }

      // Reached only when the set is newly created, since an existing set returns early; the entry
      // starts at Double.MinValue.
      CrtVal[Resources.Anl.Out_MaxStress] = new CriticalValue(Double.MinValue, " "+Resources.Anl.Unt_Stress);
    }
    

    ///<summary>
    /// Initialize DictionaryVariable
    ///</summary>
    public void InitJointStressDic(ResultBlock resBlk, string setTyp, Synevan.Data.EFEType femTyp, int dim)
    {
      // Repeat calls for an existing set return here, as in InitStressDic.
      if (resBlk.ResultSets.ContainsKey(setTyp)) return; // Stresses already created

      // The element type is mapped through TypAsm before the DOF lookup, so the stress keys come
      // from the mapped type, not the type passed in.
      femTyp = Telmeza.Fem.FElement.TypAsm[femTyp];

      var cmpStrKeys = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Stress].Keys.Where(k=>k != EFEDof.sv).ToArray();

      int cmpNum = cmpStrKeys.Length;                   // Number of stress components

      ResultSet resSet = new ResultSet(setTyp);
      var dims = this.Analysis.Fem.Info.Dimensionality;

      resSet.Averaged = true;
      resSet.Units = " (" + Resources.Anl.Unt_Stress + ")";
      resBlk.ResultSets[setTyp] = resSet;

      int ii = -1;
      // Unlike InitStressDic, the total-stress flag depends only on "σ", for every set type.
      CatFlg[Resources.Anl.Out_TotalStresses + setTyp] = Analysis.Var.ContainsKey("σ");
      if (CatFlg[Resources.Anl.Out_TotalStresses + setTyp])
      {
        for (int i=0;i<cmpNum;i++)
        {
          resSet.Variables[ii += 1] = new ResultVariable("σ[" + cmpStrKeys[i].ToString().Replace("zz",dims==EDimensionality.Axisymmetric?"θθ":"zz") + "]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        }

        // As in InitStressDic, σ[2] is skipped for one-dimensional meshes; this block adds no
        // Reference or vector entries after the Lode angle.
        resSet.Variables[ii += 1] = new ResultVariable("σ[1]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        if (dims != EDimensionality.Oned) resSet.Variables[ii += 1] = new ResultVariable("σ[2]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ[3]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ[1]+σ[3]", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("|σ[1]-σ[3]|", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("p", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("q", EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
        resSet.Variables[ii += 1] = new ResultVariable("Lode " + Resources.Anl.Out_Angle, EResVarType.Scalar, Resources.Anl.Out_TotalStresses);
      }

      // Same hardening rule as InitStressDic: always off for Flow and DynamicFlow.
      CatFlg[Resources.Anl.Out_Hardening+setTyp] = Analysis.Hardening && !(Analysis.Type == EAnalysisType.Flow || Analysis.Type == EAnalysisType.DynamicFlow);
      if (CatFlg[Resources.Anl.Out_Hardening+setTyp])
      {
        foreach (var key in FENode.MatVar.Keys)
        {
          resSet.Variables[ii += 1] = new ResultVariable(FENode.MatVar[key], EResVarType.Scalar, Resources.Anl.Out_Hardening);
        }
      }

      var anlPhases = Analysis.Analyses[anlTyp];
      var reinitialization = anlPhases.Contains(EAnalysisPhase.Reanalysis) || anlPhases.Contains(EAnalysisPhase.Reinit) || anlPhases.Contains(EAnalysisPhase.Reevaluation);
      var srsKeys = Analysis.Start !=null && Analysis.Start.Result != null && Analysis.Start.Result.ContainsKey(EResType.Output) ? Analysis.Start.Result[EResType.Output].ResultSets.ContainsKey(Resources.Anl.Out_FinalStresses) : false;
      ResultVariable varEffStr = srsKeys? Analysis.Start.Result[EResType.Output].ResultSets[Resources.Anl.Out_FinalStresses].Variables.Where(v=>v.Value.Category == Resources.Anl.Out_EffectiveStresses).FirstOrDefault().Value : null;

      var isSftRckAnl = Analysis.Type == EAnalysisType.Flow || Analysis.Type == EAnalysisType.DynamicFlow;

      // Same effective-stress condition as InitStressDic, with the same start-stage lookup and
      // phase test.
      CatFlg[Resources.Anl.Out_EffectiveStresses+setTyp] = setTyp == Resources.Anl.Out_FinalStresses && ((Analysis.Var.ContainsKey("hˢ") || Analysis.TimeScope == ETimeScope.Undrained) && !isSftRckAnl) || 
                                                            (setTyp == Resources.Anl.Out_InitialStresses && ((Analysis.Var.ContainsKey("hˢ") && reinitialization) || varEffStr != null  || Analysis.Type == EAnalysisType.Consolidation));
      if (CatFlg[Resources.Anl.Out_EffectiveStresses+setTyp])
      {
        for (int i=0;i<cmpNum;i++)
        {
          resSet.Variables[ii += 1] = new ResultVariable("σ′[" + cmpStrKeys[i].ToString().Replace("zz",dims==EDimensionality.Axisymmetric?"θθ":"zz") + "]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        }

        // The effective block ends at q′ with no references or vector, and this method adds no
        // later categories or critical values.
        resSet.Variables[ii += 1] = new ResultVariable("σ′[1]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        if (dims != EDimensionality.Oned) resSet.Variables[ii += 1] = new ResultVariable("σ′[2]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ′[3]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("σ′[1]+σ′[3]", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("|σ′[1]-σ′[3]|", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("p′", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
        resSet.Variables[ii += 1] = new ResultVariable("q′", EResVarType.Scalar, Resources.Anl.Out_EffectiveStresses);
      }
    }
    #endregion
    #endregion

  }
}
