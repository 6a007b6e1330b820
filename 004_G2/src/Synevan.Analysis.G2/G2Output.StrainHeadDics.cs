/*
 * Builds the lists of output variables that the G2 analysis reports for strains, displacements,
 * pore-water heads and plasticity, storing each list as a ResultSet in the given ResultBlock under
 * setTyp. Each Init method returns at once if the block already holds that set. Otherwise it
 * registers a new set and fills its Variables at consecutive indices from 0, using a local counter
 * i. Which groups appear depends on the element type's degrees of freedom, the keys present in
 * Analysis.Var, and the analysis type and time scope; each decision is kept in CatFlg under the
 * group label joined with setTyp. Vector and principal entries point to earlier entries through
 * fixed index offsets, so the order of insertion within a group must be kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Synevan.Data;
using Synevan.Shapes;
using Synevan.Numeric;
using Synevan.Parameters;

using Telmeza.Fem;

namespace Synevan.Analysis.G2
{
  /// <summary>
  /// Contains the output method definitions of the G2 analysis class.
  /// </summary>
  public partial class G2Output
  {
    /// <summary>
    /// This method initializes the strain result set with the total, plastic, creep and elastic strain components.
    /// The zz-component is named θθ in two-dimensional space.
    /// </summary>
    public void InitStrainDic(ResultBlock resBlk, string setTyp, EFEType femTyp, int dim)
    {
      // A set already present is left as it is, so a second call for the same setTyp adds nothing
      // and does not touch CatFlg or CrtVal.
      if (resBlk.ResultSets.ContainsKey(setTyp))
        return;

      // Strain components follow the S-type degrees of freedom of the element type with the hˢ
      // entry removed; their order fixes the order of the per-component entries in every strain
      // group below.
      EFEDof[] DofExceptPorePressure = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.S].Keys.Where(k => k != EFEDof.hˢ).ToArray();
      int DofCount = DofExceptPorePressure.Length;

      ResultSet resSet = new ResultSet(setTyp); 
      // The two-dimensional renaming below reads Analysis.Fem.Info.Dimensionality, not the dim
      // argument.
      EDimensionality dimensionality = Analysis.Fem.Info.Dimensionality;

      resSet.Averaged = true;
      // The set is registered in the block before it is filled; the variables added below go into
      // this same object.
      resBlk.ResultSets[setTyp] = resSet;

      // i is the index of the last added variable, and each ++i claims the next slot. Indices
      // therefore run 0, 1, 2 … across all groups, so a group's positions shift with DofCount and
      // with which earlier groups were enabled.
      int i = -1;

      // Total strains are listed only when the analysis produced ε; the flag key joins the group
      // label and setTyp, so each set keeps its own flag.
      CatFlg[Synevan.Localize.Resources.Anl.Out_TotalStrains + setTyp] = Analysis.Var.ContainsKey("ε");
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_TotalStrains + setTyp])
      {
        // Each name puts the DOF name inside ε[...]; in two-dimensional models any zz in it
        // becomes θθ, so a DOF named zz yields ε[θθ] there and ε[zz] otherwise.
        for (int j = 0; j < DofCount; j++)
          resSet.Variables[++i] = new ResultVariable(
            "ε[" + DofExceptPorePressure[j].ToString().Replace("zz", (dimensionality == EDimensionality.Two) ? "θθ" : "zz") + "]",
            EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        resSet.Variables[++i] = new ResultVariable("ε[1]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains); 
        resSet.Variables[++i] = new ResultVariable("ε[3]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains); 
        resSet.Variables[++i] = new ResultVariable("|ε[1]-ε[3]|", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        resSet.Variables[++i] = new ResultVariable("ε[v]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        resSet.Variables[++i] = new ResultVariable("ε[s]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        // The four Ref attribute entries must sit directly before the principal entry, because the
        // i - 4 … i - 1 offsets below rely on that.
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_TotalStrains); 
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_TotalStrains); 
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        resSet.Variables[++i] = new ResultVariable("ε[1],ε[3] " + Synevan.Localize.Resources.Anl.Out_Vectors, EResVarType.Principal, Synevan.Localize.Resources.Anl.Out_TotalStrains);
        // Worked example with DofCount 4 and this as the first group: components take 0–3, the
        // five derived scalars 4–8, the Ref entries 9–12 and the principal entry 13. Entry 13's
        // Refs are entries 9, 10, 11 and 12, not ε[1] and ε[3].
        resSet.Variables[i].Refs = new List<ResultVariable>() 
          { resSet.Variables[i - 4], resSet.Variables[i - 3], resSet.Variables[i - 2], resSet.Variables[i - 1] }; 
      }

      // Plastic strains repeat the total strain layout with a ,p suffix. They start right after
      // the last total strain entry, or at 0 when total strains are absent.
      CatFlg[Synevan.Localize.Resources.Anl.Out_PlasticStrains + setTyp] = Analysis.Var.ContainsKey("εᵖ"); 
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_PlasticStrains + setTyp])
      {
        for (int j = 0; j < DofCount; j++)
          resSet.Variables[++i] = new ResultVariable(
            "ε[" + DofExceptPorePressure[j].ToString().Replace("zz", (dimensionality == EDimensionality.Two) ? "θθ" : "zz") + ",p]",
            EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("ε[1,p]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains); 
        resSet.Variables[++i] = new ResultVariable("ε[3,p]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("|ε[1,p]-ε[3,p]|", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("ε[v,p]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("ε[s,p]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_PlasticStrains); 
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        resSet.Variables[++i] = new ResultVariable("Ref", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_PlasticStrains); 
        resSet.Variables[++i] = new ResultVariable("ε[1,p],ε[3,p] " + Synevan.Localize.Resources.Anl.Out_Vectors, EResVarType.Principal, Synevan.Localize.Resources.Anl.Out_PlasticStrains);
        // The offsets again pick the four Ref attributes just added, so nothing may be inserted
        // between them and the principal entry.
        resSet.Variables[i].Refs = new List<ResultVariable>() 
          { resSet.Variables[i - 4], resSet.Variables[i - 3], resSet.Variables[i - 2], resSet.Variables[i - 1] }; 
      }

      // Creep strains add only the components and two derived scalars; this group gets no Ref
      // attributes and no principal entry.
      CatFlg[Synevan.Localize.Resources.Anl.Out_CreepStrains + setTyp] = Analysis.Var.ContainsKey("εᶜ"); 
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_CreepStrains + setTyp])
      { 
        for (int j = 0; j < DofCount; j++)
          resSet.Variables[++i] = new ResultVariable(
            "ε[" + DofExceptPorePressure[j].ToString().Replace("zz", (dimensionality == EDimensionality.Two) ? "θθ" : "zz") + ",c]",
            EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_CreepStrains);
        resSet.Variables[++i] = new ResultVariable("ε[v,c]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_CreepStrains);
        resSet.Variables[++i] = new ResultVariable("|ε[1,c]-ε[3,c]|", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_CreepStrains); 
      }

      CatFlg[Synevan.Localize.Resources.Anl.Out_ElasticStrains + setTyp] = Analysis.Var.ContainsKey("εᵉ");
      // Elastic strains contribute the per-component entries only.
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_ElasticStrains + setTyp])
      {
        for (int j = 0; j < DofCount; j++)
          resSet.Variables[++i] = new ResultVariable(
            "ε[" + DofExceptPorePressure[j].ToString().Replace("zz", (dimensionality == EDimensionality.Two) ? "θθ" : "zz") + ",e]",
            EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_ElasticStrains);
                
      }

      // Seeds the maximum strain with double.MinValue and an empty unit suffix; this runs only
      // when a new set is created, because of the early return above.
      CrtVal[Synevan.Localize.Resources.Anl.Out_MaxStrain] = new CriticalValue(double.MinValue, "");
    }

    /// <summary>
    /// This method collects the stage and total displacements and, for scalar type elements, the strains.
    /// Nodal rotations are added for the ENT8LUPB, ENT6LUPB and ENT9LUPB element types.
    /// Nothing is collected if the element type has no displacement degrees-of-freedom.
    /// </summary>
    public void InitDeformationDic(ResultBlock resBlk, string setTyp, EFEType femTyp, int dim)
    {
      // Element types without U-type degrees of freedom produce no displacement set at all.
      // Nothing is registered in the block and no flags or critical values change.
      if (resBlk.ResultSets.ContainsKey(setTyp) || !Telmeza.Fem.FENode.Dof[femTyp].ContainsKey(EFEDofType.U))
        return; 
         
      int DofCount = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.U].Count;
      // Both DofCount and Dofs come from the same U dictionary, so Dofs[j] is valid for every j
      // below DofCount.
      EFEDof[] Dofs = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.U].Keys.ToArray();

      ResultSet resSet = new ResultSet(setTyp);
      // Unlike the other sets, displacements are not averaged. The set carries a length unit,
      // while each per-DOF entry below states its own unit.
      resSet.Averaged = false;
      resSet.Units = " (" + Synevan.Localize.Resources.Anl.Unt_Length + ")";
      resBlk.ResultSets[setTyp] = resSet;

      int i = -1;

      // Stage displacements are shown if either the plain or the K0 stage increment exists; when
      // ∆uᴷᴼ exists, the labels below are tagged with K0.
      CatFlg[Synevan.Localize.Resources.Anl.Out_StageDisplacements + setTyp] = Analysis.Var.ContainsKey("∆u") || Analysis.Var.ContainsKey("∆uᴷᴼ"); 
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_StageDisplacements + setTyp])
      {
        string Temp = Analysis.Var.ContainsKey("∆uᴷᴼ") ? "K0" : "", TempBrackets = Analysis.Var.ContainsKey("∆uᴷᴼ") ? "[K0]" : "";
        for (int j = 0; j < DofCount; j++)
        {
          string Dof = Dofs[j].ToString();
          // Translational DOFs are named ∆u[...] with the DOF inside the brackets, while θ is
          // named without u or brackets and gets the angle unit. For example, a DOF named x gives
          // ∆u[x], or ∆u[K0x] with K0, and θ gives ∆θ or ∆K0θ.
          resSet.Variables[++i] = new ResultVariable(
            ((Dof != "θ") ? "∆u[" : "∆") + Temp + Dof + ((Dof != "θ") ? "]" : ""), 
            EResVarType.Scalar, 
            Synevan.Localize.Resources.Anl.Out_StageDisplacements,
            " (" + ((Dof == "θ") ? Synevan.Localize.Resources.Anl.Unt_Angle : Synevan.Localize.Resources.Anl.Unt_Length) + ")");
        }

        // The magnitude entry sits right after the per-DOF entries; TempBrackets puts K0 in
        // brackets here, giving |∆u[K0]|.
        resSet.Variables[++i] = new ResultVariable("|∆u" + TempBrackets + "|", 
          EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_StageDisplacements);
        // Reads the AssociatedResType attribute declared on the enum member femTyp through
        // reflection; only elements whose type is Vector get a vector entry.
        if (Extensions.FirstAttribute<AssociatedResType>(femTyp.GetType().GetField(femTyp.ToString())).ResType == EResType.Vector)
        {
          resSet.Variables[++i] = new ResultVariable("∆u" + TempBrackets + " vector", 
            EResVarType.Vector, Synevan.Localize.Resources.Anl.Out_StageDisplacements);
          // i - 1 is the magnitude, so i - 3 and i - 2 are the last two per-DOF entries. With DOFs
          // x and y at 0 and 1, the magnitude is at 2 and the vector at 3 refers to 0 and 1.
          resSet.Variables[i].Refs = new List<ResultVariable>() 
            { resSet.Variables[i - 3], resSet.Variables[i - 2] }; 
        }
      }

      // Total displacements follow the same layout, starting after the stage block if it was
      // added; θ appears bare, without u or brackets.
      CatFlg[Synevan.Localize.Resources.Anl.Out_TotalDisplacements + setTyp] = Analysis.Var.ContainsKey("u");
      if (CatFlg[Synevan.Localize.Resources.Anl.Out_TotalDisplacements + setTyp])
      {
        for (int j = 0; j < DofCount; j++)
        {
          string Dof = Dofs[j].ToString();
          resSet.Variables[++i] = new ResultVariable(
            ((Dof != "θ") ? "u[" : "") + Dof + ((Dof != "θ") ? "]" : ""), 
            EResVarType.Scalar,
            Synevan.Localize.Resources.Anl.Out_TotalDisplacements,
            " (" + ((Dof == "θ") ? Synevan.Localize.Resources.Anl.Unt_Angle : Synevan.Localize.Resources.Anl.Unt_Length) + ")");
        }
        resSet.Variables[++i] = new ResultVariable("|u|", 
          EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_TotalDisplacements);
        if (Extensions.FirstAttribute<AssociatedResType>(femTyp.GetType().GetField(femTyp.ToString())).ResType == EResType.Vector)
        {
          resSet.Variables[++i] = new ResultVariable("u vector", EResVarType.Vector, Synevan.Localize.Resources.Anl.Out_TotalDisplacements);
          // Same offsets as the stage vector: the two entries before the |u| magnitude.
          resSet.Variables[i].Refs = new List<ResultVariable>() { resSet.Variables[i - 3], resSet.Variables[i - 2] }; 
        }
      }

      // Strains are listed inside the displacement set only for elements whose associated result
      // type is Scalar, the reverse of the vector case above.
      if (Extensions.FirstAttribute<AssociatedResType>(femTyp.GetType().GetField(femTyp.ToString())).ResType == EResType.Scalar)
      {
        CatFlg[Synevan.Localize.Resources.Anl.Out_Strains + setTyp] = Analysis.Var.ContainsKey("ε");
        if (CatFlg[Synevan.Localize.Resources.Anl.Out_Strains + setTyp])
        {
          resSet.Variables[++i] = new ResultVariable("ε", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Strains);
          // ε[p] also needs εᵖ, because it sits inside the ε check.
          if (Analysis.Var.ContainsKey("εᵖ"))
            resSet.Variables[++i] = new ResultVariable("ε[p]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Strains);
          // κ[e] is added only for the three element types that also get nodal rotations below.
          if (femTyp == EFEType.ENT8LUPB || 
              femTyp == EFEType.ENT6LUPB || 
              femTyp == EFEType.ENT9LUPB)
            resSet.Variables[++i] = new ResultVariable("κ[e]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Strains);
        }
      }
      
      if (femTyp == EFEType.ENT8LUPB || femTyp == EFEType.ENT6LUPB || femTyp == EFEType.ENT9LUPB)
      {
        // The flag is set to true before it is tested, so ω is always added for these three
        // element types.
        CatFlg[Synevan.Localize.Resources.Anl.Out_NodalRotations + setTyp] = true;
        if (CatFlg[Synevan.Localize.Resources.Anl.Out_NodalRotations + setTyp])
          resSet.Variables[++i] = new ResultVariable("ω", EResVarType.Attribute, Synevan.Localize.Resources.Anl.Out_NodalRotations); 
      }
      // Seeds the maximum displacement with double.MinValue and a length unit suffix.
      CrtVal[Synevan.Localize.Resources.Anl.Out_MaxDisplacement] = new CriticalValue(double.MinValue, " " + Synevan.Localize.Resources.Anl.Unt_Length);
    }

    /// <summary>
    /// This method collects the seepage pressures, effective unit weights, excess pressures, fluxes and
    /// drainage indicators, depending on the element type.
    /// </summary>
    public void InitHeadDic(ResultBlock resBlk, string setTyp, EFEType femTyp, int dim)
    {
      if (resBlk.ResultSets.ContainsKey(setTyp))
        return;

      ResultSet resSet = new ResultSet(setTyp);
      resSet.Averaged = true;
      resBlk.ResultSets[setTyp] = resSet;

      int i = -1;

      // Isothermal is true only for the analysis types P1234 and P12345, and then neither case
      // below builds the excess pressure group.
      bool Isothermal = (Analysis.Type == EAnalysisType.P1234 || Analysis.Type == EAnalysisType.P12345);

      // Unlike the other critical values, the maximum pore pressure is seeded only if absent. A
      // value stored by an earlier call for another set is kept.
      if (!CrtVal.ContainsKey(Synevan.Localize.Resources.Anl.Out_MaxPorePressure))
        CrtVal[Synevan.Localize.Resources.Anl.Out_MaxPorePressure] = new CriticalValue(double.MinValue, " " + Synevan.Localize.Resources.Anl.Unt_Stress);

      // Only ENT3LPB and ENT6LPB fill the set; for any other element type the set stays registered
      // but empty.
      switch (femTyp)
      { 
        case EFEType.ENT3LPB :

          // Seepage output needs both a P-type DOF on the element and hˢ in the results.
          CatFlg[Synevan.Localize.Resources.Anl.Out_SeepagePressures + setTyp] = Telmeza.Fem.FENode.Dof[femTyp].ContainsKey(EFEDofType.P) && Analysis.Var.ContainsKey("hˢ");
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_SeepagePressures + setTyp])
          {
            resSet.Variables[++i] = new ResultVariable("p[s]", 
              EResVarType.Scalar, 
              Synevan.Localize.Resources.Anl.Out_SeepagePressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");

            resSet.Variables[++i] = new ResultVariable("h[s]", 
              EResVarType.Scalar, 
              Synevan.Localize.Resources.Anl.Out_SeepagePressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Length + ")");

            // S and σ[s] are added only in the set whose name equals the pore pressure label;
            // other head sets get p[s] and h[s] alone.
            if (setTyp == Synevan.Localize.Resources.Anl.Out_PorePressures)
            {
              resSet.Variables[++i] = new ResultVariable("S", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_SeepagePressures); 
              resSet.Variables[++i] = new ResultVariable("σ[s]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_SeepagePressures);  
            }
          }

          CatFlg[Synevan.Localize.Resources.Anl.Out_EffectiveUnitWeights + setTyp] = Telmeza.Fem.FENode.Dof[femTyp].ContainsKey(EFEDofType.Q) && Analysis.Var.ContainsKey("γ′");
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_EffectiveUnitWeights + setTyp])
          {
            // The loop takes the first dim Q-type DOFs and uses the second character of each DOF
            // name as the label. This needs at least dim Q entries whose names have two or more
            // characters, otherwise indexing or Substring throws.
            EFEDof[] Dof = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Q].Keys.ToArray();
            for (int j = 0; j < dim; j++)
              resSet.Variables[++i] = new ResultVariable("γ′[" + Dof[j].ToString().Substring(1, 1) + "]",
                EResVarType.Scalar,
                Synevan.Localize.Resources.Anl.Out_EffectiveUnitWeights,
                " (" + Synevan.Localize.Resources.Anl.Unt_Weight + ")");
          }

          // Excess pressures depend only on the analysis, not on the element's DOFs or on
          // Analysis.Var: they need a dissipation time scope and a non-isothermal type.
          CatFlg[Synevan.Localize.Resources.Anl.Out_ExcessPressures + setTyp] = Analysis.TimeScope == ETimeScope.Dissipation && !Isothermal;
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_ExcessPressures + setTyp])
          {
            resSet.Variables[++i] = new ResultVariable("p[e]", 
              EResVarType.Scalar, 
              Synevan.Localize.Resources.Anl.Out_ExcessPressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");
            resSet.Variables[++i] = new ResultVariable("h[e]", EResVarType.Scalar, 
              Synevan.Localize.Resources.Anl.Out_ExcessPressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Length + ")");
            // The initial excess pressure entry is added only when pₑₒ is present.
            if (Analysis.Var.ContainsKey("pₑₒ"))
              resSet.Variables[++i] = new ResultVariable("p[e,ini]",
                EResVarType.Scalar,
                Synevan.Localize.Resources.Anl.Out_ExcessPressures,
                " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");
          }

          // Fluxes belong to the pore pressure set only and need qˢ. The Q dictionary below is
          // read without a ContainsKey check, so the element must have Q-type DOFs.
          CatFlg[Synevan.Localize.Resources.Anl.Out_Fluxes + setTyp] = (setTyp == Synevan.Localize.Resources.Anl.Out_PorePressures && Analysis.Var.ContainsKey("qˢ"));
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_Fluxes + setTyp])
          {
            int DofCount = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Q].Count;
            EFEDof[] Dofs = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Q].Keys.ToArray();
            resSet.Variables[++i] = new ResultVariable("|q|", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Fluxes, " (" + Synevan.Localize.Resources.Anl.Unt_Flux + ")");
            for (int j = 0; j < DofCount; j++)
              resSet.Variables[++i] = new ResultVariable("q[" + Dofs[j].ToString().Substring(1, 1) + "]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Fluxes, " (" + Synevan.Localize.Resources.Anl.Unt_Flux + ")");
            resSet.Variables[++i] = new ResultVariable("q vector", EResVarType.Vector, Synevan.Localize.Resources.Anl.Out_Fluxes);
            // The vector refers to the two entries just before it, the last two flux components.
            // With two Q DOFs and |q| at index k, the components are k+1 and k+2, and the vector
            // at k+3 points to them.
            resSet.Variables[i].Refs = new List<ResultVariable>() { resSet.Variables[i - 2], resSet.Variables[i - 1] };
            // q[n] comes after the vector, so the vector's offsets stay valid.
            resSet.Variables[++i] = new ResultVariable("q[n]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Fluxes);
            // The maximum flux is reset only when the flux group is built.
            CrtVal[Synevan.Localize.Resources.Anl.Out_MaxFlux] = new CriticalValue(double.MinValue, " " + Synevan.Localize.Resources.Anl.Unt_Flux); 
          }

          // The drainage indicator needs the pore pressure set, a dissipation time scope and Sˢe.
          CatFlg[Synevan.Localize.Resources.Anl.Out_Drainage + setTyp] = setTyp == Synevan.Localize.Resources.Anl.Out_PorePressures && Analysis.TimeScope == ETimeScope.Dissipation && Analysis.Var.ContainsKey("Sˢe");
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_Drainage + setTyp])
            resSet.Variables[++i] = new ResultVariable("Indicator", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_Drainage);

          break; 

        // ENT6LPB gets a shorter list: seepage without S and σ[s], no effective unit weights,
        // excess pressures as above, only the |q| flux magnitude, and no drainage indicator.
        case EFEType.ENT6LPB :

          CatFlg[Synevan.Localize.Resources.Anl.Out_SeepagePressures + setTyp] = Telmeza.Fem.FENode.Dof[femTyp].ContainsKey(EFEDofType.P) && Analysis.Var.ContainsKey("hˢ");
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_SeepagePressures + setTyp])
          {
            resSet.Variables[++i] = new ResultVariable("p[s]",
              EResVarType.Scalar,
              Synevan.Localize.Resources.Anl.Out_SeepagePressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");
            resSet.Variables[++i] = new ResultVariable("h[s]",
              EResVarType.Scalar,
              Synevan.Localize.Resources.Anl.Out_SeepagePressures,
              " (" + Synevan.Localize.Resources.Anl.Unt_Length + ")");
          }

          CatFlg[Synevan.Localize.Resources.Anl.Out_ExcessPressures + setTyp] = Analysis.TimeScope == ETimeScope.Dissipation && !Isothermal;
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_ExcessPressures + setTyp])
          {
            resSet.Variables[++i] = new ResultVariable("p[e]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_ExcessPressures, " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");
            resSet.Variables[++i] = new ResultVariable("h[e]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_ExcessPressures, " (" + Synevan.Localize.Resources.Anl.Unt_Length + ")");
            if (Analysis.Var.ContainsKey("pₑₒ"))
              resSet.Variables[++i] = new ResultVariable("p[e,ini]", EResVarType.Scalar, Synevan.Localize.Resources.Anl.Out_ExcessPressures, " (" + Synevan.Localize.Resources.Anl.Unt_Stress + ")");
          }

          CatFlg[Synevan.Localize.Resources.Anl.Out_Fluxes + setTyp] = (setTyp == Synevan.Localize.Resources.Anl.Out_PorePressures && Analysis.Var.ContainsKey("qˢ"));
          if (CatFlg[Synevan.Localize.Resources.Anl.Out_Fluxes + setTyp])
          {
            int DofCountBar = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Q].Count; 
            EFEDof[] DofsBar = Telmeza.Fem.FENode.Dof[femTyp][EFEDofType.Q].Keys.ToArray();
            resSet.Variables[++i] = new ResultVariable("|q|",
              EResVarType.Scalar,
              Synevan.Localize.Resources.Anl.Out_Fluxes, " (" +
              Synevan.Localize.Resources.Anl.Unt_Flux + ")");
          }
          break;
      }
    }

    /// <summary>
    /// This method collects the yield function, the plastic multiplier and the total and shear dissipation.
    /// </summary>
    public void InitPlasticDic(ResultBlock resBlk, string setTyp, EFEType femTyp, int dim)
    {
      if (resBlk.ResultSets.ContainsKey(setTyp))
        return;

      ResultSet resSet = new ResultSet(setTyp);
      resSet.Averaged = true;
      resBlk.ResultSets[setTyp] = resSet;

      int i = -1;

      // All four plastic entries are added without conditions, with no CatFlg entry or critical
      // value. They pass null where other entries pass a group label, and only the two dissipation
      // entries carry an energy unit.
      resSet.Variables[++i] = new ResultVariable(Synevan.Localize.Resources.Anl.Out_YieldFunction,
        EResVarType.Scalar);

      resSet.Variables[++i] = new ResultVariable(Synevan.Localize.Resources.Anl.Out_PlasticMultiplier,
        EResVarType.Scalar);

      resSet.Variables[++i] = new ResultVariable(Synevan.Localize.Resources.Anl.Out_TotalDissipation,
        EResVarType.Scalar, null, " (" + Synevan.Localize.Resources.Anl.Unt_Energy + ")");

      resSet.Variables[++i] = new ResultVariable(Synevan.Localize.Resources.Anl.Out_ShearDissipation,
        EResVarType.Scalar, null, " (" + Synevan.Localize.Resources.Anl.Unt_Energy + ")");
    }
  }
}
