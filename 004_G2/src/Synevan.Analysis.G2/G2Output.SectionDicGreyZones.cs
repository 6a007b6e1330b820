/*
 * Builds the section-result variable set for a G2Output and marks grey zones in result sets.
 * InitSectionDic registers a new averaged ResultSet under a set type. It checks which result
 * categories the reference block holds, stores each yes/no answer in CatFlg under the category
 * name joined to the set type, and appends the matching variables with consecutive indices from 0.
 * FormGreyZones works only on FEM results: for one shape and its points, it picks the variable
 * names to grey from the set name, the shape's material, and the shape's membership in the no-flow
 * and past-flow domain collections. FormGreyZones reads CatFlg for undrained shear under the
 * initial-stresses set name, so that entry has to be present before such a call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Synevan.Parameters;
using Telmeza.Fem;
using Synevan.Shapes;
using Synevan.Localize;
using Res = Synevan.Localize.Resources.Anl;

namespace Synevan.Analysis.G2
{
    public partial class G2Output
    {
        #region Method
        #region ProcessResults
        #region InitSectionDic
        /// <summary>
        /// function of initialize global dictionary holing result vairables ResultSections;
        /// </summary>
        /// <param name="resBlk">result block which contains resluts for output results</param>
        /// <param name="refBlk">result block which contains resluts for reference</param>
        /// <param name="setTyp">result set type</param>
        /// <param name="femTyp">FEM element type</param>
        /// <param name="dim">analysis dimensionality</param>
        public void InitSectionDic(ResultBlock resBlk, ResultBlock refBlk, String setTyp, EFEType femTyp, int dim)
        {
            // A set type that already exists ends the call at once, so the existing set and its
            // CatFlg entries are left unchanged and are not built twice.
            if (resBlk.ResultSets.ContainsKey(setTyp))
                return;
            // The set is stored in the block before any variables are added; later steps fill
            // resSet.Variables in place.
            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = true;
            resBlk.ResultSets[setTyp] = resSet;
            //initialize result resSet
            int varInd = -1;
            CatFlg[Res.Out_SectionalForces + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_FinalStresses) && refBlk.ResultSets[Res.Out_FinalStresses].Variables.Any(v => v.Value.Category == Res.Out_TotalStresses);
            if (CatFlg[Res.Out_SectionalForces + setTyp])
            {
                resSet.Variables[++varInd] = new ResultVariable(Res.Out_NormalForce, EResVarType.General, Res.Out_SectionalForces, " (" + Res.Unt_DForce + ")");
                resSet.Variables[++varInd] = new ResultVariable(Res.Out_ShearForce, EResVarType.General, Res.Out_SectionalForces, " (" + Res.Unt_DForce + ")");
                resSet.Variables[++varInd] = new ResultVariable(Res.Out_BendingMoment, EResVarType.General, Res.Out_SectionalForces, " (" + Res.Unt_DMoment + ")");
                // Hoop force is a fourth sectional variable, added only when the analysis info
                // reports axisymmetric dimensionality; the dim argument is not consulted here.
                if (Analysis.Fem.Info.Dimensionality == EDimensionality.Axisym)
                {
                    resSet.Variables[++varInd] = new ResultVariable(Res.Out_HoopForce, EResVarType.General, Res.Out_SectionalForces, " (" + Res.Unt_DForce + ")");
                }
            }
            CatFlg[Res.Out_StageDisplacements + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_Displacements) && refBlk.ResultSets[Res.Out_Displacements].Variables.Any(v => v.Value.Category == Res.Out_StageDisplacements);
            if (CatFlg[Res.Out_StageDisplacements + setTyp])
            {
                // When Analysis.Var has the "∆uᴷᴼ" key, "K0" is placed between the prefix and the
                // dof name of every stage displacement name.
                string rowPrfx = Analysis.Var.ContainsKey("∆uᴷᴼ") ? "K0" : String.Empty;
                // One variable is made per load dof of this element type, in the key order of that
                // dof map.
                int load = FENode.Dof[femTyp][EFEDofType.Load].Count;
                EFEDof[] load_name = FENode.Dof[femTyp][EFEDofType.Load].Keys.ToArray();
                for (int i = 0; i < load; i++)
                {
                    string dof = load_name[i].ToString();
                    // Translational dofs are wrapped, rotation is not: dof "x" gives "∆u[x]", or
                    // "∆u[K0x]" with the prefix, and "θ" gives "∆θ" or "∆K0θ". Only θ takes the
                    // angle unit; all other dofs take length.
                    resSet.Variables[++varInd] = new ResultVariable((dof != "θ" ? "∆u[" : "∆") + rowPrfx + dof + (dof != "θ" ? "]" : ""), EResVarType.General, Res.Out_StageDisplacements, " (" + (dof == "θ" ? Res.Unt_Angle : Res.Unt_Length) + ")");
                }
            }
            CatFlg[Res.Out_TotalDisplacements + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_Displacements) && refBlk.ResultSets[Res.Out_Displacements].Variables.Any(v => v.Value.Category == Res.Out_TotalDisplacements);
            if (CatFlg[Res.Out_TotalDisplacements + setTyp])
            {
                int load = FENode.Dof[femTyp][EFEDofType.Load].Count;
                EFEDof[] load_name = FENode.Dof[femTyp][EFEDofType.Load].Keys.ToArray();
                for (int i = 0; i < load; i++)
                {
                    string dof = load_name[i].ToString();
                    // Same dof walk as stage displacements but with no prefix, so "x" becomes
                    // "u[x]" and "θ" stays "θ".
                    resSet.Variables[++varInd] = new ResultVariable((dof != "θ" ? "u[" : "") + dof + (dof != "θ" ? "]" : ""), EResVarType.General, Res.Out_TotalDisplacements, " (" + (dof == "θ" ? Res.Unt_Angle : Res.Unt_Length) + ")");
                }
            }
            CatFlg[Res.Out_TotalStresses + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_FinalStresses) && refBlk.ResultSets[Res.Out_FinalStresses].Variables.Any(v => v.Value.Category == Res.Out_TotalStresses);
            if (CatFlg[Res.Out_TotalStresses + setTyp])
            {
                // Normal and tangential total stress components, both labelled with the force
                // unit.
                resSet.Variables[++varInd] = new ResultVariable("σ[n]", EResVarType.General, Res.Out_TotalStresses, " (" + Res.Unt_DForce + ")");
                resSet.Variables[++varInd] = new ResultVariable("σ[τ]", EResVarType.General, Res.Out_TotalStresses, " (" + Res.Unt_DForce + ")");
            }
            CatFlg[Res.Out_EffectiveStresses + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_FinalStresses) && refBlk.ResultSets[Res.Out_FinalStresses].Variables.Any(v => v.Value.Category == Res.Out_EffectiveStresses);
            if (CatFlg[Res.Out_EffectiveStresses + setTyp])
            {
                resSet.Variables[++varInd] = new ResultVariable("σ′[n]", EResVarType.General, Res.Out_EffectiveStresses, " (" + Res.Unt_DForce + ")");
                resSet.Variables[++varInd] = new ResultVariable("σ′[τ]", EResVarType.General, Res.Out_EffectiveStresses, " (" + Res.Unt_DForce + ")");
            }
            // Unlike the stress tests, this one looks for the pore-pressure category inside the
            // reference set of the same name.
            CatFlg[Res.Out_PorePressures + setTyp] = refBlk.ResultSets.ContainsKey(Res.Out_PorePressures) && refBlk.ResultSets[Res.Out_PorePressures].Variables.Any(v => v.Value.Category == Res.Out_PorePressures);
            if (CatFlg[Res.Out_PorePressures + setTyp])
            {
                resSet.Variables[++varInd] = new ResultVariable("p[s]", EResVarType.General, Res.Out_PorePressures, " (" + Res.Unt_DForce + ")");
                resSet.Variables[++varInd] = new ResultVariable("p[e]", EResVarType.General, Res.Out_PorePressures, " (" + Res.Unt_DForce + ")");
            }
        }
        #endregion
        #region FormGreyZones
        /// <summary>
        /// Returns at once for any result type other than FEM. shpPnt and pntFlg are passed
        /// unchanged to every SetGrey call, each given a clone of the shape.
        /// </summary>
        public void FormGreyZones(EResType resTyp, ResultSet resSet, SynevanShape shp, List<int> shpPnt, bool[] pntFlg)
        {
            string setNam = resSet.Name;
            Material mat;
            if (resTyp != EResType.FEM)
                return;
            // The material comes from the shape's Solid feature and drives the material-based
            // choices below.
            mat = shp.FeatureOfType<Solid>().Material;
            if (setNam == Res.Out_FinalStresses)
            {
                // A rigid material triggers a SetGrey call with both name sets null. The
                // per-variable loop below still runs for it.
                if (mat.MaterialTypeName.Name == "Rigid")
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, null, null, false);
                // Every material variable whose dof is not among this material's GenPlast dofs is
                // greyed by its mapped name, one SetGrey call per name.
                IEnumerable<EFEDof> result = FENode.MatVar.Keys.Where(dof => !FENode.MatDof[mat][EFEDofType.GenPlast].ContainsKey(dof));
                foreach (EFEDof dof in result)
                {
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, new HashSet<string>() { FENode.MatVar[dof] }, null, false);
                }
            }
            else if (setNam == Res.Out_InitialStresses)
            {
                if (mat.MaterialTypeName.Name == "Rigid")
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, null, null, false);
                IEnumerable<EFEDof> result = FENode.MatVar.Keys.Where(dof => !FENode.MatDof[mat][EFEDofType.GenPlast].ContainsKey(dof));
                foreach (EFEDof dof in result)
                {
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, new HashSet<string>() { FENode.MatVar[dof] }, null, false);
                }
                // Undrained-shear names are built from all analysis material keys and the
                // dimensionality. They are passed as the first name set with the final flag true,
                // unlike the other calls.
                if (CatFlg[Res.Out_UndrainedShear + setNam])
                {
                    List<string> Sunames = G2Extensions.GetSuNames(Analysis.Materials.Keys, Analysis.Fem.Info.Dimensionality);
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, Sunames, null, true);
                }
            }
            else if (setNam == Res.Out_Strains || setNam == Res.Out_Plasticity || setNam == Res.Out_InitialPorePressures)
            {
                // For strains, plasticity and initial pore pressures, only rigid materials are
                // greyed.
                if (mat.MaterialTypeName.Name == "Rigid")
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, null, null, false);
            }
            else if (setNam == Res.Out_PorePressures)
            {
                // Impermeable materials grey the two γ′ components, passed as the second name set.
                if (mat.IsImpermeable)
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, null, new HashSet<string> {
                        "γ′[x]",
                        "γ′[y]"
                    }, false);
                // A shape in a no-flow domain always has its excess pressure, excess head and γ′
                // names greyed. If it is also in a past-flow domain, p[s], h[s] and S are greyed
                // too.
                if (Analysis.NoFlowDomains.Contains(shp))
                {
                    resSet.SetGrey(shp.Clone, shpPnt, pntFlg, null, 
                        Analysis.PastFlowDomains.Contains(shp) ? new HashSet<string> 
                        { 
                            "p[s]", 
                            "h[s]",
                            "S",
                            "p[e]",
                            "h[e]",
                            "γ′[x]",
                            "γ′[y]"
                        } : new HashSet<string> 
                        {
                            "p[e]",
                            "h[e]",
                            "γ′[x]",
                            "γ′[y]"
                        }, false);
                }
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
