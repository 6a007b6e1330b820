/*
 * Builds the flat list of output values for one finite element at one point from stored analysis
 * results. FormIndependentNodeResult starts from a NaN-filled array sized to the result set's
 * variables and branches first on the element's own type, then on the result set name. For each
 * output category whose CatFlg entry is set, it fetches values from the shared result vectors in
 * Analysis.Var, mostly through G2FElementStatic.GetVarValue or GetStructForces, and writes them at
 * the slot VarIdx gives for that category. VarIdx keys join a variable label, the category, the
 * result set name and the result type name, so they must match the keys built when the layout was
 * registered. Several branches instead write in sequence from idx = -1, so their slot order
 * depends on which flags are on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Mesh.D2;

using Synevan.Data;
using Synevan.Numeric;
using Synevan.Localize;

namespace Synevan.Analysis.G2
{
    public partial class G2Output
    {
        /// <summary>
        /// Calculate the calculation output variables of an element at given local coordinates
        /// </summary>
        /// <param name="result">Result object of analysis</param>
        /// <param name="resTyp">Result type (e.g. initial stresses, final strains)</param>
        /// <param name="resSet">Result set (e.g. stresses, strains, displacements)</param>
        /// <param name="elt">The FE element</param>
        /// <param name="point">The local coordinate, if any</param>
        /// <returns>The values of the output variables</returns>
        public double[] FormIndependentNodeResult(StageResults result, EResType resTyp, ResultSet resSet, G2FElement elt, double[] point)
        {
            // The result type and set are turned into strings once because every CatFlg and VarIdx
            // key below is built by concatenation, for example label + category + sResSet +
            // sResTyp.
            string sResTyp = resTyp.ToString(); string sResSet = resSet.Name;
            // aFE is the element's own type and selects the switch branch. elType is its assembled
            // counterpart from FElement.TypAsm, and it is the type used for every FENode.Dof
            // lookup below.
            EFEType aFE = elt.Typ; EFEType elType = Telmeza.Fem.FElement.TypAsm[elt.Typ];
            Material mat = elt.Mat;
            // Every slot starts as NaN, so an output that the branch taken never writes is
            // returned as NaN, not zero. The plasticity branch for MNSoil materials instead
            // returns zeros.
            double[] vars = Vec.Init(new double[resSet.Variables.Count], double.NaN);
            // Maps each stress DOF to its position in a stress vector for the assembled type, or
            // is null when that type has no stress DOFs. The branches that index it assume it is
            // present.
            var dofStr = FENode.Dof[elType].ContainsKey(EFEDofType.Str) ? FENode.Dof[elType][EFEDofType.Str] : null;
            // Material-specific stress DOF map used to find hardening and initial-strain material
            // variables inside a stress vector. When the element has no material, it falls back to
            // dofStr.
            var dofMat = (mat != null ? (FENode.MatDof[mat].ContainsKey(EFEDofType.Str) ? FENode.MatDof[mat][EFEDofType.Str] : null) : dofStr);
            // Inverse of the length scale factor, so SclFct["Length"] = 1000 gives caF = 0.001. It
            // multiplies the vertical coordinate point[1] in the pore pressure formulas and is
            // passed to GetStructForces.
            double caF = 1.0 / Tables.SclFct["Length"];
            EFEDofType typStr = EFEDofType.Str;
            G2FEM fem = Analysis.Fem;
            EFECode strCode = fem.Info.ElementCode;
            EDimensionality dim = fem.Info.Dimensionality;
            int domDim = fem.Mesh.Dim;
            // idx starts at -1 so that branches writing with vars[++idx] begin at slot 0. Branches
            // that look up a start slot overwrite it from VarIdx before writing.
            int ns, i; int idx = -1;
            double[] str = null;
            // valPar holds scalar analysis values such as αˢ. varPar holds the result vectors,
            // which are indexed by global offsets or evaluated through GetVarValue.
            Dictionary<string, double> valPar = Analysis.Val;
            Dictionary<string, double[]> varPar = Analysis.Var;
            double gravity = (double)Info.GetValue("Gravity");
            // For MNSoil materials the water unit weight is the material's Gamma parameter at the
            // point. For other materials, or with no material, the Gravity value from Info is
            // used. It is the divisor that turns pressures into head values below.
            double unitWgtWater = ((mat != null && mat.Category == EMaterialCategory.MNSoil) ? (double)mat.GetParameterValue("Gamma", point, false) : gravity);
            // Spacing multiplier that stays 1.0 until a structural, spring, plate or anchor branch
            // reads a spacing. In the final forces branch, nodal reactions use whatever value an
            // earlier pile, nail or connector block left here.
            double spc = 1.0;
            // Area coordinates of the point inside the element sample. The 3D and structural
            // branches pass these to GetVarValue, while the 2D branches pass the local point
            // itself.
            double[] cntArc = elt.Smp.GetAreaCrd(point);
            // Dispatch on the element's own type, then on the result set name. An element type or
            // result set with no branch leaves the whole array NaN.
            switch (aFE)
            {
                #region 3D
                // Continuum branch covering stresses, strains, displacements, plasticity and pore
                // pressures, all evaluated at the area coordinates cntArc.
                case EFEType.Solid3D:
                    // Initial stresses read the σᵢ and σ′ᵢ vectors. The final stress block below
                    // uses the same slot layout with σ and σ′.
                    if (sResSet == Resources.Anl.Out_InitialStresses)
                    {
                        typStr = EFEDofType.Str;
                        // ns counts the stress components except the EFEDof.U entry, so the copy
                        // loops stop short of it. The pore pressure branches read that entry
                        // separately through dofStr[EFEDof.U].
                        ns = dofStr.Keys.Where(dof => { return dof != EFEDof.U; }).Count(); // Without excess pore pressure dof = 24
                        // Total stresses are copied as ns consecutive values, starting at the slot
                        // registered under the σ[xx] label.
                        if (CatFlg[Resources.Anl.Out_TotalStresses + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["σᵢ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily));
                            idx = VarIdx["σ[xx]" + Resources.Anl.Out_TotalStresses + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                        }
                        // Hardening variables are read from str as the total stress block left it,
                        // so that block must run first. Each material variable that dofMat places
                        // in the stress vector is copied to its own VarIdx slot; variables that
                        // dofMat lacks stay NaN.
                        if (CatFlg[Resources.Anl.Out_Hardening + sResSet])
                        {
                            foreach (EFEDof key in FENode.MatVar.Keys)
                            {
                                idx = VarIdx[FENode.MatVar[key] + Resources.Anl.Out_Hardening + sResSet + sResTyp];
                                if (dofMat.ContainsKey(key)) { vars[idx] = str[dofMat[key]]; }
                            }
                        }
                        // Effective stresses replace str, so every block after this one sees σ′ᵢ
                        // instead of σᵢ.
                        if (CatFlg[Resources.Anl.Out_EffectiveStresses + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["σ′ᵢ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["σ′[xx]" + Resources.Anl.Out_EffectiveStresses + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                        }
                        if (CatFlg[Resources.Anl.Out_UndrainedShear + sResSet])
                        {
                            // seep is fixed at zero in this block, so the last argument passed to
                            // GetUndrainedShear equals evGammaw.
                            double seep = 0;
                            // Only the first value of Sˢe at the point is used when that vector
                            // exists; otherwise 0 is used.
                            double evGammaw = (varPar.ContainsKey("Sˢe") ? G2FElementStatic.GetVarValue(elt, varPar["Sˢe"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0] : 0.0);
                            // The material returns named undrained shear outputs computed from the
                            // array currently in str: the effective stresses when that flag is on,
                            // otherwise the total stresses. Each returned name is mapped to its
                            // own slot by VarIdx.
                            Dictionary<string, double> undrFlags = elt.Mat.GetUndrainedShear(point, Analysis.Par, Analysis.Type, dofStr, fem.Info.Dimensionality, str, str, evGammaw - seep);
                            foreach (string key in undrFlags.Keys)
                            {
                                idx = VarIdx[key + Resources.Anl.Out_UndrainedShear + sResSet + sResTyp];
                                vars[idx] = undrFlags[key];
                            }
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_FinalStresses)
                    {
                        typStr = EFEDofType.Str;
                        // Same component count rule as the initial stresses, so the final set
                        // keeps the same per-component slot layout.
                        ns = dofStr.Keys.Where(dof => { return dof != EFEDof.U; }).Count(); // Without excess pore pressure dof = 24
                        if (CatFlg[Resources.Anl.Out_TotalStresses + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["σ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily));
                            idx = VarIdx["σ[xx]" + Resources.Anl.Out_TotalStresses + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                        }
                        // As for initial stresses, hardening values come from the total stress
                        // array fetched just above, so the two blocks must stay in this order.
                        if (CatFlg[Resources.Anl.Out_Hardening + sResSet])
                        {
                            foreach (EFEDof key in FENode.MatVar.Keys)
                            {
                                idx = VarIdx[FENode.MatVar[key] + Resources.Anl.Out_Hardening + sResSet + sResTyp];
                                if (dofMat.ContainsKey(key)) { vars[idx] = str[dofMat[key]]; }
                            }
                        }
                        if (CatFlg[Resources.Anl.Out_EffectiveStresses + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["σ′"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["σ′[xx]" + Resources.Anl.Out_EffectiveStresses + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                        }
                        // Elastic energy is a per-element integral stored at index ID - 1, so
                        // element IDs are 1-based here. Dividing by Smp.Sze gives a value per unit
                        // element size; for example, 6.0 over a size of 2.0 gives 3.0.
                        if (CatFlg[Resources.Anl.Out_Other + sResSet])
                        {
                            idx = VarIdx[Resources.Anl.Out_ElasticEnergy + Resources.Anl.Out_Other + sResSet + sResTyp];
                            vars[idx] = varPar["∫∆σ′·∆εᵉ"][elt.ID - 1] / elt.Smp.Sze;
                        }
                        if (CatFlg[Resources.Anl.Out_UndrainedShear + sResSet])
                        {
                            // Unlike the initial set, the final undrained check passes 1 as its
                            // last argument. It uses the σ′ array when the effective stress block
                            // has run.
                            Dictionary<string, double> undrFlags = elt.Mat.GetUndrainedShear(point, Analysis.Par, Analysis.Type, dofStr, fem.Info.Dimensionality, str, str, 1);
                            foreach (string key in undrFlags.Keys)
                            {
                                idx = VarIdx[key + Resources.Anl.Out_UndrainedShear + sResSet + sResTyp];
                                vars[idx] = undrFlags[key];
                            }
                        }
                        // Initial strains from C·σ′ follow the stress layout: ns components
                        // starting at the ε[xx,i] slot, then material variables under labels with
                        // iniStrain inserted before the category.
                        if (CatFlg[Resources.Anl.Out_InitialStrains + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["C·σ′"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["ε[xx,i]" + Resources.Anl.Out_InitialStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                            foreach (EFEDof key in FENode.MatVar.Keys)
                            {
                                idx = VarIdx[FENode.MatVar[key] + "iniStrain" + Resources.Anl.Out_InitialStrains + sResSet + sResTyp];
                                if (dofMat.ContainsKey(key)) { vars[idx] = str[dofMat[key]]; }
                            }
                        }
                        // Scalar outputs: only element [0] of the array GetVarValue returns is
                        // stored, at the slot for the pᵥ label.
                        if (CatFlg[Resources.Anl.Out_VirginStress + sResSet])
                        {
                            idx = VarIdx["pᵥ" + Resources.Anl.Out_VirginStress + sResSet + sResTyp];
                            vars[idx++] = G2FElementStatic.GetVarValue(elt, varPar["pᵥ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0];
                        }
                        if (CatFlg[Resources.Anl.Out_CreepPotential + sResSet])
                        {
                            idx = VarIdx["Φᶜ" + Resources.Anl.Out_CreepPotential + sResSet + sResTyp];
                            vars[idx++] = G2FElementStatic.GetVarValue(elt, varPar["Φᶜ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0];
                        }
                        // Reactions use displacement DOFs, so typStr switches to Disp. The number
                        // of displacement DOFs sets how many components are copied, and evaluation
                        // uses the Standard family.
                        if (CatFlg[Resources.Anl.Out_NodalReactions + sResSet])
                        {
                            typStr = EFEDofType.Disp;
                            int nr = FENode.Dof[elType][typStr].Count;
                            str = G2FElementStatic.GetVarValue(elt, varPar["R"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard);
                            idx = VarIdx["R[x]" + Resources.Anl.Out_NodalReactions + sResSet + sResTyp];
                            for (i = 0; i < nr; i++) { vars[idx++] = str[i]; }
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_Strains)
                    {
                        typStr = EFEDofType.Str;
                        // The strain sets reuse the stress component count, so each strain set
                        // fills ns slots from its own start label.
                        ns = dofStr.Keys.Where(dof => { return dof != EFEDof.U; }).Count(); // Without excess pore pressure dof = 24
                        if (CatFlg[Resources.Anl.Out_TotalStrains + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["ε"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["ε[xx]" + Resources.Anl.Out_TotalStrains + sResSet + sResTyp];
                            // Each strain component is multiplied by FENode.GE[i]. All four strain
                            // sets in this branch apply the same per-component factor.
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i] * FENode.GE[i]; }
                        }
                        if (CatFlg[Resources.Anl.Out_PlasticStrains + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["εᵖ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["ε[xx,p]" + Resources.Anl.Out_PlasticStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i] * FENode.GE[i]; }
                        }
                        if (CatFlg[Resources.Anl.Out_CreepStrains + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["εᶜ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["ε[xx,c]" + Resources.Anl.Out_CreepStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i] * FENode.GE[i]; }
                        }
                        if (CatFlg[Resources.Anl.Out_ElasticStrains + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["εᵉ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            idx = VarIdx["ε[xx,e]" + Resources.Anl.Out_ElasticStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i] * FENode.GE[i]; }
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_InitialDisplacements)
                    {
                        typStr = EFEDofType.Disp;
                        // origin is a fresh zero vector, so adding it leaves the components
                        // unchanged.
                        double[] origin = new double[domDim];
                        // Writes run in sequence from idx = -1. x and y go to slots 0 and 1, the
                        // magnitude to slot 2, and idx++ steps past slot 3, which stays NaN. The
                        // total block then fills slots 4 to 6. If only one of the two flags is on,
                        // its block fills slots 0 to 2.
                        if (CatFlg[Resources.Anl.Out_StageDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["∆u"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            vars[++idx] = str[0] + origin[0];
                            vars[++idx] = str[1] + origin[1];
                            // The magnitude uses all domDim components, so (3, 4, 0) gives 5,
                            // although only the first two components are stored individually.
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                            idx++;
                        }
                        if (CatFlg[Resources.Anl.Out_TotalDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["uᵢ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            vars[++idx] = str[0] + origin[0];
                            vars[++idx] = str[1] + origin[1];
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                            idx++;
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_Displacements)
                    {
                        // nc is computed here, but the sequential writes below are fixed at two
                        // components plus the magnitude.
                        typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                        double[] origin = new double[domDim];
                        if (CatFlg[Resources.Anl.Out_StageDisplacements + sResSet])
                        {
                            // Stage displacements use ∆uᴷᴼ in place of ∆u when that vector exists.
                            // The slot sequence matches the initial displacement set.
                            str = (G2FElementStatic.GetVarValue(elt, varPar.ContainsKey("∆uᴷᴼ") ? varPar["∆uᴷᴼ"] : varPar["∆u"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            vars[++idx] = str[0] + origin[0];
                            vars[++idx] = str[1] + origin[1];
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                            idx++;
                        }
                        if (CatFlg[Resources.Anl.Out_TotalDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["u"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            vars[++idx] = str[0] + origin[0];
                            vars[++idx] = str[1] + origin[1];
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                            idx++;
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_Plasticity)
                    {
                        // MNSoil materials report no plasticity: the whole array is returned as
                        // zeros before any value is fetched.
                        if (elt.Mat.Category == EMaterialCategory.MNSoil) { return Vec.Init(vars, 0.0); }
                        typStr = EFEDofType.Str;
                        ns = FENode.Dof[elType][typStr].Keys.Where(k => { return k != EFEDof.U; }).Count(); // Without excess pore pressure dof = 24
                        // Four outputs are written in fixed order from slot 0: the first values of
                        // f(σ′) and λ, then two per-element integrals at index ID - 1, each
                        // divided by the element size like the elastic energy output.
                        vars[++idx] = G2FElementStatic.GetVarValue(elt, varPar["f(σ′)"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0];
                        vars[++idx] = G2FElementStatic.GetVarValue(elt, varPar["λ"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0];
                        vars[++idx] = varPar["∫σ′·∆εᵈ"][elt.ID - 1] / elt.Smp.Sze;
                        vars[++idx] = varPar["∫dσ′·d∆εᵈ"][elt.ID - 1] / elt.Smp.Sze;
                    }
                    else if (sResSet == Resources.Anl.Out_InitialPorePressures)
                    {
                        double seep = 0;
                        double virg = 0;
                        double exce = 0;
                        // The first slot is the initial seepage value from pˢᵢ when that vector
                        // exists. Otherwise it falls back to the vertical coordinate point[1]
                        // times caF.
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        { vars[++idx] = (seep = varPar.ContainsKey("pˢᵢ") ? G2FElementStatic.GetVarValue(elt, varPar["pˢᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard)[0] : point[1] * caF); }
                        // Converts the seepage value to a head: seep = 50, unit weight 10,
                        // point[1] = 10 and caF = 1 give -5 + 10 = 5. Both slots are gated by the
                        // seepage flag, so they are written as a pair.
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        { vars[++idx] = virg = (-seep / unitWgtWater) + (point[1]) * caF; }
                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        {
                            // Excess pressure is the dofStr[EFEDof.U] entry of the initial
                            // effective stress vector, the entry the stress copy loops skip.
                            str = G2FElementStatic.GetVarValue(elt, varPar["σ′ᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Str, EFEDofType.Str, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                            vars[++idx] = exce = str[dofStr[EFEDof.U]];
                        }
                        // The excess pressure head uses the same conversion as the seepage head;
                        // it uses exce = 0 only if the preceding block was skipped, which cannot
                        // happen because both test the same flag.
                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        { vars[++idx] = -exce / unitWgtWater + (point[1]) * caF; }
                    }
                    else if (sResSet == Resources.Anl.Out_PorePressures)
                    {
                        double seep = 0;
                        double exce = 0;
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        {
                            // seep is the head from hˢ when present. Otherwise it is the elevation
                            // term point[1] * caF, which makes the seepage pressure written next
                            // zero.
                            seep = (varPar.ContainsKey("hˢ") ? G2FElementStatic.GetVarValue(elt, varPar["hˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard)[0] : (point[1]) * caF);
                            // Pressure = -(head - elevation) * unit weight * αˢ. With hˢ = 12,
                            // point[1] = 10, caF = 1, unit weight 10 and αˢ = 1 this is -20. The
                            // trailing comments name the output each slot holds.
                            vars[++idx] = -(seep - (point[1]) * caF) * unitWgtWater * valPar["αˢ"]; // Localize.Resources.Anl.Out_SeepagePressures
                            vars[++idx] = seep * valPar["αˢ"]; // Localize.Resources.Anl.Out_FullSeepagePressures
                            // Saturation and free water pressure default to 0 when their vectors
                            // are absent. Free water pressure is also clamped at zero from below.
                            vars[++idx] = (varPar.ContainsKey("Sˢ") ? G2FElementStatic.GetVarValue(elt, varPar["Sˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard)[0] : 0.0); // Localize.Resources.Anl.Out_Saturation
                            vars[++idx] = (varPar.ContainsKey("pᶠ") ? Math.Max(G2FElementStatic.GetVarValue(elt, varPar["pᶠ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard)[0], 0.0) : 0.0); // Localize.Resources.Anl.Out_FreeWaterPressures
                        }
                        if (CatFlg[Resources.Anl.Out_EffectiveUnitWeights + sResSet])
                        {
                            // γ′ stores domDim values per element back to back. For element ID 3
                            // in two dimensions, the loop reads indices 4 and 5.
                            for (i = 0; i < domDim; i++) { vars[++idx] = varPar["γ′"][domDim * (elt.ID - 1) + i]; }
                        }

                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        {
                            // anlTyp selects the source. Consolidation reads the seepage DOF V
                            // from pₑ; other analysis types take the U entry of the final
                            // effective stresses.
                            if (anlTyp == EAnalysisType.Consolidation)
                            {
                                str = G2FElementStatic.GetVarValue(elt, varPar["pₑ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard);
                                // Impermeable materials and elements whose domain shape is listed
                                // in NoFlowDomains report zero excess pressure in consolidation.
                                vars[++idx] = exce = ((!elt.Mat.IsImpermeable && !Analysis.NoFlowDomains.Contains((elt.Dom as D2Domain).Shp)) ? str[FENode.Dof[elType][EFEDofType.Seep][EFEDof.V]] : 0.0);
                            }
                            else
                            {
                                str = G2FElementStatic.GetVarValue(elt, varPar["σ′"], domDim, fem, EFEType.Solid3D, EFEDofType.Str, EFEDofType.Str, -1, null, cntArc, null, null, fem.Info.ElementFamily);
                                vars[++idx] = exce = str[dofStr[EFEDof.U]];
                            }
                            // Converts the excess pressure to a head the same way as the initial
                            // pore pressure set.
                            vars[++idx] = -exce / unitWgtWater + (point[1]) * caF; // Localize.Resources.Anl.Out_ExcessPressures
                            // The initial excess pressure is optional. It is written only when the
                            // layout registered a p[e,ini] slot, and it uses the same zeroing rule
                            // for impermeable or no-flow elements.
                            if (VarIdx.ContainsKey("p[e,ini]" + Resources.Anl.Out_ExcessPressures + sResSet + sResTyp))
                            {
                                idx = VarIdx["p[e,ini]" + Resources.Anl.Out_ExcessPressures + sResSet + sResTyp];
                                str = G2FElementStatic.GetVarValue(elt, varPar["pₑᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard);
                                vars[idx++] = ((!elt.Mat.IsImpermeable && !Analysis.NoFlowDomains.Contains((elt.Dom as D2Domain).Shp)) ? str[FENode.Dof[elType][EFEDofType.Seep][EFEDof.V]] : 0.0);
                            }
                        }
                        // Flux outputs: the magnitude over the first domDim components goes first,
                        // then each of the nc flux components, then the normal flux from qnˢ at
                        // the separate q[n] slot.
                        if (CatFlg[Resources.Anl.Out_Fluxes + sResSet])
                        {
                            int nc = FENode.Dof[elType][EFEDofType.Flux].Count;
                            str = (G2FElementStatic.GetVarValue(elt, varPar["qˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Flux, EFEDofType.Flux, -1, null, cntArc, null, null, EElementFamily.Standard));
                            idx = VarIdx["|q|" + Resources.Anl.Out_Fluxes + sResSet + sResTyp];
                            double q = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim)); vars[idx++] = q;
                            for (i = 0; i < nc; i++) { vars[idx++] = (str[i]); }
                            idx = VarIdx["q[n]" + Resources.Anl.Out_Fluxes + sResSet + sResTyp];
                            vars[idx++] = G2FElementStatic.GetVarValue(elt, varPar["qnˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, cntArc, null, null, EElementFamily.Standard)[0];
                        }
                        // The drainage indicator is 1 when the first Sˢe value at the point is
                        // strictly positive and 0 otherwise, including zero and negative values.
                        if (CatFlg[Resources.Anl.Out_Drainage + sResSet])
                        {
                            typStr = EFEDofType.Str;
                            idx = VarIdx["Indicator" + Resources.Anl.Out_Drainage + sResSet + sResTyp];
                            int indWater = G2FElementStatic.GetVarValue(elt, varPar["Sˢe"], domDim, fem, EFEType.Solid3D, typStr, typStr, -1, null, cntArc, null, null, fem.Info.ElementFamily, 1)[0] > 0 ? 1 : 0;
                            vars[idx] = indWater;
                        }
                    }
                    break;
                #endregion
                #region 2D
                // 2D solids evaluate at the local point with the Standard family and fill only
                // final stresses and displacements.
                case EFEType.Solid2D:
                    // Check domain FE type because adjacent domains can have different FE in element
                    if ((elt.Dom as D2Domain).FEType == aFE)
                    {
                        // Same slot labels and component count as the 3D final stresses, without
                        // the extra categories.
                        if (sResSet == Resources.Anl.Out_FinalStresses)
                        {
                            typStr = EFEDofType.Str;
                            ns = dofStr.Keys.Where(dof => { return dof != EFEDof.U; }).Count(); // Not excess pore pressure dof
                            if (CatFlg[Resources.Anl.Out_TotalStresses + sResSet])
                            {
                                // Passing point in place of cntArc evaluates directly at the local
                                // coordinate.
                                str = G2FElementStatic.GetVarValue(elt, varPar["σ"], domDim, fem, aFE, typStr, typStr, -1, null, null, point, null, EElementFamily.Standard);
                                idx = VarIdx["σ[xx]" + Resources.Anl.Out_TotalStresses + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                            }
                            // Hardening values again come from the total stress array fetched just
                            // before, so this block depends on the total stress flag being on.
                            if (CatFlg[Resources.Anl.Out_Hardening + sResSet])
                            {
                                foreach (EFEDof key in FENode.MatVar.Keys)
                                {
                                    idx = VarIdx[FENode.MatVar[key] + Resources.Anl.Out_Hardening + sResSet + sResTyp];
                                    if (dofMat.ContainsKey(key)) { vars[idx] = str[dofMat[key]]; }
                                }
                            }
                            if (CatFlg[Resources.Anl.Out_EffectiveStresses + sResSet])
                            {
                                str = G2FElementStatic.GetVarValue(elt, varPar["σ′"], domDim, fem, aFE, typStr, typStr, -1, null, null, point, null, EElementFamily.Standard);
                                idx = VarIdx["σ′[xx]" + Resources.Anl.Out_EffectiveStresses + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                            }
                        }
                        else if (sResSet == Resources.Anl.Out_Displacements)
                        {
                            // Same sequential layout as the 3D displacement sets: slots 0 to 2,
                            // slot 3 skipped, then slots 4 to 6 when both flags are on.
                            typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                            double[] origin = new double[domDim];
                            if (CatFlg[Resources.Anl.Out_StageDisplacements + sResSet])
                            {
                                str = (G2FElementStatic.GetVarValue(elt, varPar.ContainsKey("∆uᴷᴼ") ? varPar["∆uᴷᴼ"] : varPar["∆u"], domDim, fem, aFE, typStr, typStr, -1, null, null, point, null, EElementFamily.Standard));
                                vars[++idx] = str[0] + origin[0];
                                vars[++idx] = str[1] + origin[1];
                                vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                                idx++;
                            }
                            if (CatFlg[Resources.Anl.Out_TotalDisplacements + sResSet])
                            {
                                str = (G2FElementStatic.GetVarValue(elt, varPar["u"], domDim, fem, aFE, typStr, typStr, -1, null, null, point, null, EElementFamily.Standard));
                                vars[++idx] = str[0] + origin[0];
                                vars[++idx] = str[1] + origin[1];
                                vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                                idx++;
                            }
                        }
                    }
                    break;
                // Flux-only 2D elements use the 3D pore pressure formulas, but call GetVarValue
                // with EFEType.Solid3D and the local point. Only the initial and current pore
                // pressure sets are handled.
                case EFEType.Solid2DFlux:
                    if (sResSet == Resources.Anl.Out_InitialPorePressures)
                    {
                        double seep = 0;
                        double virg = 0;
                        double exce = 0;
                        // The fallback to point[1] * caF when pˢᵢ is missing gives a seepage head
                        // of zero in the next slot.
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        { vars[++idx] = (seep = varPar.ContainsKey("pˢᵢ") ? G2FElementStatic.GetVarValue(elt, varPar["pˢᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, null, point, null, EElementFamily.Standard)[0] : point[1] * caF); }
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        { vars[++idx] = virg = (-seep / unitWgtWater) + (point[1]) * caF; }
                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        {
                            str = G2FElementStatic.GetVarValue(elt, varPar["σ′ᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Str, EFEDofType.Str, -1, null, null, point, null, fem.Info.ElementFamily);
                            vars[++idx] = exce = str[dofStr[EFEDof.U]];
                        }
                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        { vars[++idx] = -exce / unitWgtWater + (point[1]) * caF; }
                    }
                    else if (sResSet == Resources.Anl.Out_PorePressures)
                    {
                        double seep = 0;
                        double exce = 0;
                        // Only the seepage pressure and full seepage pressure are written;
                        // saturation and free water pressure are not part of this branch.
                        if (CatFlg[Resources.Anl.Out_SeepagePressures + sResSet])
                        {
                            seep = (varPar.ContainsKey("hˢ") ? G2FElementStatic.GetVarValue(elt, varPar["hˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, null, point, null, EElementFamily.Standard)[0] : (point[1]) * caF);
                            vars[++idx] = -(seep - (point[1]) * caF) * unitWgtWater * valPar["αˢ"]; // Localize.Resources.Anl.Out_SeepagePressures
                            vars[++idx] = seep * valPar["αˢ"]; // Localize.Resources.Anl.Out_FullSeepagePressures
                        }
                        if (CatFlg[Resources.Anl.Out_ExcessPressures + sResSet])
                        {
                            // Same source choice and zeroing rule as the 3D excess pressures.
                            if (anlTyp == EAnalysisType.Consolidation)
                            {
                                str = G2FElementStatic.GetVarValue(elt, varPar["pₑ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, null, point, null, EElementFamily.Standard);
                                vars[++idx] = exce = ((!elt.Mat.IsImpermeable && !Analysis.NoFlowDomains.Contains((elt.Dom as D2Domain).Shp)) ? str[FENode.Dof[elType][EFEDofType.Seep][EFEDof.V]] : 0.0);
                            }
                            else
                            {
                                str = G2FElementStatic.GetVarValue(elt, varPar["σ′"], domDim, fem, EFEType.Solid3D, EFEDofType.Str, EFEDofType.Str, -1, null, null, point, null, fem.Info.ElementFamily);
                                vars[++idx] = exce = str[dofStr[EFEDof.U]];
                            }
                            vars[++idx] = -exce / unitWgtWater + (point[1]) * caF; // Localize.Resources.Anl.Out_ExcessPressures
                            if (VarIdx.ContainsKey("p[e,ini]" + Resources.Anl.Out_ExcessPressures + sResSet + sResTyp))
                            {
                                idx = VarIdx["p[e,ini]" + Resources.Anl.Out_ExcessPressures + sResSet + sResTyp];
                                str = G2FElementStatic.GetVarValue(elt, varPar["pₑᵢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Seep, EFEDofType.Seep, -1, null, null, point, null, EElementFamily.Standard);
                                vars[idx++] = ((!elt.Mat.IsImpermeable && !Analysis.NoFlowDomains.Contains((elt.Dom as D2Domain).Shp)) ? str[FENode.Dof[elType][EFEDofType.Seep][EFEDof.V]] : 0.0);
                            }
                        }
                        // The flux block stores only |q|; the flux components and normal flux stay
                        // NaN.
                        if (CatFlg[Resources.Anl.Out_Fluxes + sResSet])
                        {
                            int nc = FENode.Dof[elType][EFEDofType.Flux].Count;
                            str = (G2FElementStatic.GetVarValue(elt, varPar["qˢ"], domDim, fem, EFEType.Solid3D, EFEDofType.Flux, EFEDofType.Flux, -1, null, null, point, null, EElementFamily.Standard));
                            idx = VarIdx["|q|" + Resources.Anl.Out_Fluxes + sResSet + sResTyp];
                            double q = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim)); vars[idx++] = q;
                        }
                    }
                    break;
                #endregion
                #region StructuralForces
                // Structural branch: forces come from GetStructForces, while displacements and
                // strains come from GetVarValue with one dimension less than the mesh.
                case EFEType.ShellQuad8: case EFEType.Geogrid3D: case EFEType.Pile: case EFEType.Anchor: case EFEType.Connector:
                    if (sResSet == Resources.Anl.Out_InitialForces)
                    {
                        // For axisymmetric shells, the array is passed to Vec.Init with zero.
                        // Every force block below also excludes Axisymmetric_1D, so no force
                        // values are written for that case.
                        if (dim == EDimensionality.Axisymmetric_1D && aFE == EFEType.ShellQuad8) { Vec.Init(vars, 0.0); }
                        typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                        // GetStructForces receives the initial stress vector, the point, the
                        // element code and caF. Its whole result is copied from the NormalForce
                        // slot of the category that matches the element type.
                        str = G2FElementStatic.GetStructForces(elt, varPar["σᵢ"], point, fem.Info.ElementCode, caF);
                        if ((aFE == EFEType.ShellQuad8) && CatFlg[Resources.Anl.Out_PlateForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_PlateForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        if ((aFE == EFEType.Geogrid3D) && CatFlg[Resources.Anl.Out_GeogridForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_GeogridForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        // Piles, nails and connectors scale each force by the material Spacing, so
                        // a force of 12 with spacing 2.5 becomes 30. Shells and geogrids are
                        // copied unscaled.
                        if ((aFE == EFEType.Pile) && CatFlg[Resources.Anl.Out_PileForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_PileForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                        if ((aFE == EFEType.Anchor) && CatFlg[Resources.Anl.Out_NailForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_NailForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                        if ((aFE == EFEType.Connector) && CatFlg[Resources.Anl.Out_ConnectorForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_ConnectorForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_FinalForces)
                    {
                        // The final forces repeat the initial layout with σ. Any spacing read here
                        // also feeds the nodal reactions at the end of this set.
                        if (dim == EDimensionality.Axisymmetric_1D && aFE == EFEType.ShellQuad8) { Vec.Init(vars, 0.0); }
                        typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                        str = G2FElementStatic.GetStructForces(elt, varPar["σ"], point, fem.Info.ElementCode, caF);
                        if ((aFE == EFEType.ShellQuad8) && CatFlg[Resources.Anl.Out_PlateForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_PlateForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        if ((aFE == EFEType.Geogrid3D) && CatFlg[Resources.Anl.Out_GeogridForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_GeogridForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        if ((aFE == EFEType.Pile) && CatFlg[Resources.Anl.Out_PileForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_PileForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                        if ((aFE == EFEType.Anchor) && CatFlg[Resources.Anl.Out_NailForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_NailForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                        if ((aFE == EFEType.Connector) && CatFlg[Resources.Anl.Out_ConnectorForces + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            idx = VarIdx[Resources.Anl.Out_NormalForce + Resources.Anl.Out_ConnectorForces + sResSet + sResTyp];
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i] * spc; }
                        }
                        // Initial strains use the ε[m,i] label when dofStr contains NrmXY and
                        // ε[n,i] otherwise. They copy all stress DOFs of the assembled type.
                        if (CatFlg[Resources.Anl.Out_InitialStrains + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            typStr = EFEDofType.Str;
                            ns = FENode.Dof[elType][typStr].Count;
                            str = G2FElementStatic.GetVarValue(elt, varPar["C·σ′"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard);
                            idx = VarIdx[(dofStr.ContainsKey(EFEDof.NrmXY) ? "ε[m,i]" : "ε[n,i]") + Resources.Anl.Out_InitialStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = str[i]; }
                        }
                        // Reactions are multiplied by spc. That value is 1.0 unless a pile, nail
                        // or connector block above has already read Spacing in this call, so
                        // shells and geogrids get unscaled reactions.
                        if (CatFlg[Resources.Anl.Out_NodalReactions + sResSet])
                        {
                            typStr = EFEDofType.Disp;
                            int nr = FENode.Dof[elType][typStr].Count;
                            str = G2FElementStatic.GetVarValue(elt, varPar["R"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard);
                            idx = VarIdx["R[x]" + Resources.Anl.Out_NodalReactions + sResSet + sResTyp];
                            for (i = 0; i < nr; i++) { vars[idx++] = str[i] * spc; }
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_EarthPressures)
                    {
                        // Earth and water pressures are always taken from the Final result entry,
                        // with the final stress and pore pressure set names, whatever resTyp is.
                        if (dim == EDimensionality.Axisymmetric_1D && aFE == EFEType.ShellQuad8) { Vec.Init(vars, 0.0); }
                        typStr = EFEDofType.Str; ns = FENode.Dof[elType][typStr].Count;
                        // Total pressures copy the whole array GetResultEarthPressures returns,
                        // starting at the TangentialLeft slot of the plate or geogrid category.
                        if (aFE == EFEType.ShellQuad8 && CatFlg[Resources.Anl.Out_PlateTotalPressures + sResSet])
                        {
                            idx = VarIdx[Resources.Anl.Out_TangentialLeft + " (-)" + Resources.Anl.Out_PlateTotalPressures + sResSet + sResTyp];
                            typStr = (strCode == EFECode.VerificationPHASE ? EFEDofType.Str : EFEDofType.Disp);
                            str = G2Extensions.GetResultEarthPressures(elt, point, strCode, fem, result[EResType.Final], Resources.Anl.Out_FinalStresses);
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        if (aFE == EFEType.Geogrid3D && CatFlg[Resources.Anl.Out_GeogridTotalPressures + sResSet])
                        {
                            idx = VarIdx[Resources.Anl.Out_TangentialLeft + " (-)" + Resources.Anl.Out_GeogridTotalPressures + sResSet + sResTyp];
                            typStr = (strCode == EFECode.VerificationPHASE ? EFEDofType.Str : EFEDofType.Disp);
                            str = G2Extensions.GetResultEarthPressures(elt, point, strCode, fem, result[EResType.Final], Resources.Anl.Out_FinalStresses);
                            for (i = 0; i < str.Length; i++) { vars[idx++] = str[i]; }
                        }
                        if (aFE == EFEType.ShellQuad8 && CatFlg[Resources.Anl.Out_PlateWaterPressures + sResSet])
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalLeft + " (-)" + Resources.Anl.Out_PlateWaterPressures + sResSet + sResTyp];
                            typStr = (strCode == EFECode.VerificationPHASE ? EFEDofType.Str : EFEDofType.Disp);
                            // Two water pressure values are taken: the last component of each of
                            // the first two domDim-long blocks, for example indices 2 and 5 when
                            // domDim is 3.
                            str = G2Extensions.GetResultWaterPressures(elt, point, strCode, fem, result[EResType.Final], Resources.Anl.Out_PorePressures);
                            vars[idx++] = str[domDim - 1];
                            vars[idx++] = str[(2 * domDim) - 1];
                        }
                        if (aFE == EFEType.Geogrid3D && CatFlg[Resources.Anl.Out_GeogridWaterPressures + sResSet])
                        {
                            idx = VarIdx[Resources.Anl.Out_NormalLeft + " (-)" + Resources.Anl.Out_GeogridWaterPressures + sResSet + sResTyp];
                            typStr = (strCode == EFECode.VerificationPHASE ? EFEDofType.Str : EFEDofType.Disp);
                            str = G2Extensions.GetResultWaterPressures(elt, point, strCode, fem, result[EResType.Final], Resources.Anl.Out_PorePressures);
                            vars[idx++] = str[domDim - 1];
                            vars[idx++] = str[(2 * domDim) - 1];
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_InitialDisplacements)
                    {
                        // Structural displacements copy all nc displacement DOFs in sequence from
                        // slot 0, then the magnitude of the first domDim components. Unlike the
                        // continuum sets, no slot is skipped between the two blocks.
                        typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                        if (CatFlg[Resources.Anl.Out_StageDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["∆u"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            for (i = 0; i < nc; i++) { vars[++idx] = str[i]; }
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                        }
                        if (CatFlg[Resources.Anl.Out_TotalDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["uᵢ"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            for (i = 0; i < nc; i++) { vars[++idx] = str[i]; }
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                        }
                    }
                    else if (sResSet == Resources.Anl.Out_Displacements)
                    {
                        typStr = EFEDofType.Disp; int nc = FENode.Dof[elType][typStr].Count;
                        if (CatFlg[Resources.Anl.Out_StageDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar.ContainsKey("∆uᴷᴼ") ? varPar["∆uᴷᴼ"] : varPar["∆u"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            for (i = 0; i < nc; i++) { vars[++idx] = str[i]; }
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                        }
                        if (CatFlg[Resources.Anl.Out_TotalDisplacements + sResSet])
                        {
                            str = (G2FElementStatic.GetVarValue(elt, varPar["u"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard));
                            for (i = 0; i < nc; i++) { vars[++idx] = str[i]; }
                            vars[++idx] = Math.Sqrt(Calc.DotProduct(str, str, 0, domDim));
                        }
                        // Strains start at the ε slot. The component read is index 1 for shells,
                        // piles and anchors and index 0 for the other structural types.
                        if (CatFlg[Resources.Anl.Out_Strains + sResSet])
                        {
                            typStr = EFEDofType.Str;
                            idx = VarIdx["ε" + Resources.Anl.Out_Strains + sResSet + sResTyp];
                            str = G2FElementStatic.GetVarValue(elt, varPar["ε"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard);
                            vars[idx++] = str[(aFE == EFEType.ShellQuad8 || aFE == EFEType.Pile || aFE == EFEType.Anchor) ? 1 : 0];
                            // Plastic strain is written only when εᵖ exists. Otherwise the elastic
                            // strain, if written, moves up into that slot.
                            if (varPar.ContainsKey("εᵖ"))
                            { vars[idx++] = G2FElementStatic.GetVarValue(elt, varPar["εᵖ"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard)[(aFE == EFEType.ShellQuad8 || aFE == EFEType.Pile || aFE == EFEType.Anchor) ? 1 : 0]; } // Localize.Resources.Anl.Out_PlasticStrains
                            // Elastic strain is added only for shells, piles and anchors. It is 0
                            // when εᵉ is absent, and it reads component 0 of the returned array.
                            if (aFE == EFEType.ShellQuad8 || aFE == EFEType.Pile || aFE == EFEType.Anchor)
                            {
                                vars[idx++] = varPar.ContainsKey("εᵉ") ? G2FElementStatic.GetVarValue(elt, varPar["εᵉ"], domDim - 1, fem, aFE, typStr, typStr, -1, null, cntArc, null, null, EElementFamily.Standard)[0] : 0.0; // Localize.Resources.Anl.Out_ElasticStrains
                            }
                        }
                    }
                    break;
                #endregion
                #region Interface Forces
                // Spring interface forces are produced only when point matches the element centre
                // within 1e-12; any other point leaves the array NaN.
                case EFEType.Spring1DInt:
                    if (Vec.Equal(elt.Smp.Cnt, point, 1.0E-12))
                    {
                        if (sResSet == Resources.Anl.Out_InitialForces)
                        {
                            typStr = EFEDofType.Str;
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            ns = FENode.Dof[elType][typStr].Count;
                            // j is the global offset of the spring's first stress node, so σᵢ[j +
                            // i] reads its ns stress components directly from the result vector.
                            int j = elt.Nod[typStr][0].Str;
                            // fac = length scale * 2 * spacing / size of the referenced element. A
                            // scale of 1, spacing 2 and size 4 give fac = 1.
                            double fac = Tables.SclFct["Length"] * 2.0 * spc / (elt as G2FEJoint).Ref.Smp.Sze;
                            if (CatFlg[Resources.Anl.Out_PileForces + sResSet] && (elt as G2FEJoint).Ref.Typ == EFEType.Pile)
                            {
                                idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_PileForces + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σᵢ"][j + i]; }
                                // After the ns forces come two ratios: the first force over
                                // AxialStrength, then the second force over LateralStrength. d
                                // walks back from the first force, so ns must be at least 2.
                                int d = idx - ns; vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("AxialStrength", point, false); vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("LateralStrength", point, false);
                            }
                            if (CatFlg[Resources.Anl.Out_NailForces + sResSet] && (elt as G2FEJoint).Ref.Typ == EFEType.Anchor)
                            {
                                idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_NailForces + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σᵢ"][j + i]; }
                                int d = idx - ns; vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("AxialStrength", point, false); vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("LateralStrength", point, false);
                            }
                        }
                        else if (sResSet == Resources.Anl.Out_FinalForces)
                        {
                            typStr = EFEDofType.Str;
                            spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                            ns = FENode.Dof[elType][typStr].Count;
                            int j = elt.Nod[typStr][0].Str;
                            // Final spring forces use the same factor and ratio layout as the
                            // initial ones, reading σ instead of σᵢ.
                            double fac = Tables.SclFct["Length"] * 2.0 * spc / (elt as G2FEJoint).Ref.Smp.Sze;
                            if (CatFlg[Resources.Anl.Out_PileForces + sResSet] && (elt as G2FEJoint).Ref.Typ == EFEType.Pile)
                            {
                                idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_PileForces + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σ"][j + i]; }
                                int d = idx - ns; vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("AxialStrength", point, false); vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("LateralStrength", point, false);
                            }
                            if (CatFlg[Resources.Anl.Out_NailForces + sResSet] && (elt as G2FEJoint).Ref.Typ == EFEType.Anchor)
                            {
                                idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_NailForces + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σ"][j + i]; }
                                int d = idx - ns; vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("AxialStrength", point, false); vars[idx++] = vars[d++] / (double)elt.Mat.GetParameterValue("LateralStrength", point, false);
                            }
                            // Initial spring strains are copied raw from C·σ′ at the same offset,
                            // without fac.
                            if (CatFlg[Resources.Anl.Out_InitialSpringStrains + sResSet])
                            {
                                idx = VarIdx["ε[Rx,i]" + Resources.Anl.Out_InitialSpringStrains + sResSet + sResTyp];
                                for (i = 0; i < ns; i++) { vars[idx++] = varPar["C·σ′"][j + i]; }
                            }
                        }
                    }
                    break;
                // Point springs read Spacing before the set check and again inside each set. They
                // write base forces without any CatFlg check.
                case EFEType.PointSpring:
                    spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                    if (sResSet == Resources.Anl.Out_InitialPileBaseForces)
                    {
                        typStr = EFEDofType.Str;
                        spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                        ns = FENode.Dof[elType][typStr].Count;
                        int j = elt.Nod[typStr][0].Str;
                        // Base forces are the stress components times spacing only, with no length
                        // scale or element size factor.
                        double fac = spc;
                        idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_PileBaseForces + sResSet + sResTyp];
                        for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σᵢ"][j + i]; }
                    }
                    else if (sResSet == Resources.Anl.Out_FinalPileBaseForces)
                    {
                        typStr = EFEDofType.Str;
                        spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                        ns = FENode.Dof[elType][typStr].Count;
                        int j = elt.Nod[typStr][0].Str;
                        double fac = spc;
                        idx = VarIdx[Resources.Anl.Out_AxialSpringForce + Resources.Anl.Out_PileBaseForces + sResSet + sResTyp];
                        for (i = 0; i < ns; i++) { vars[idx++] = fac * varPar["σ"][j + i]; }
                        if (CatFlg[Resources.Anl.Out_InitialSpringStrains + sResSet])
                        {
                            idx = VarIdx["ε[Rx,i]" + Resources.Anl.Out_InitialSpringStrains + sResSet + sResTyp];
                            for (i = 0; i < ns; i++) { vars[idx++] = varPar["C·σ′"][j + i]; }
                        }
                    }
                    break;
                // Beam point outputs are single scalars, written only at the element centre.
                case EFEType.Beam3DPoint:
                    if (Vec.Equal(elt.Smp.Cnt, point, 1.0E-12))
                    {
                        if (sResSet == Localize.Resources.Anl.Out_FinalForces)
                        {
                            int j = elt.Nod[EFEDofType.Str][0].Str;
                            // The moment comes from σ′[j] and the initial strain from C·σ′[j],
                            // both at the first stress node offset.
                            if (CatFlg[Localize.Resources.Anl.Out_NodalMoments + sResSet]) { idx = VarIdx["m" + Localize.Resources.Anl.Out_NodalMoments + sResSet + sResTyp]; vars[idx] = varPar["σ′"][j]; }
                            if (CatFlg[Resources.Anl.Out_InitialNodalStrains + sResSet]) { idx = VarIdx["ε[m,i]" + Resources.Anl.Out_InitialNodalStrains + sResSet + sResTyp]; vars[idx] = varPar["C·σ′"][j]; }
                            // Reactions use the first displacement node offset j2, not the stress
                            // offset j.
                            if (CatFlg[Resources.Anl.Out_NodalReactions + sResSet]) { int j2 = elt.Nod[EFEDofType.Disp][0].Str; idx = VarIdx["M" + Resources.Anl.Out_NodalReactions + sResSet + sResTyp]; vars[idx] = varPar["R"][j2]; }
                        }
                        else if (sResSet == Localize.Resources.Anl.Out_Displacements)
                        {
                            int j = elt.Nod[EFEDofType.Disp][0].Str;
                            if (CatFlg[Resources.Anl.Out_NodalRotations + sResSet]) { idx = VarIdx["ω" + Resources.Anl.Out_NodalRotations + sResSet + sResTyp]; vars[idx] = varPar["u"][j]; }
                        }
                    }
                    break;
                case EFEType.Plate3D:
                    // Plate nodal reactions exist only when the domain shape carries a PlateBC
                    // feature; otherwise the array stays NaN.
                    if (sResSet == Localize.Resources.Anl.Out_InitialNodalReactions || sResSet == Localize.Resources.Anl.Out_FinalNodalReactions)
                    {
                        PlateBC pBC = (elt.Dom as D2Domain).Shp.ContainsFeature(typeof(PlateBC)) ? (elt.Dom as D2Domain).Shp.FeatureOfType<PlateBC>() : null;
                        if (pBC != null)
                        {
                            typStr = EFEDofType.Pl; int nc = FENode.Dof[elType][typStr].Count;
                            // Spacing here comes from the node related to the PlateBC, divided by
                            // the length scale factor.
                            spc = G2Extensions.Spacing(pBC.RelatedShape as Shapes.Node) / Tables.SclFct["Length"];
                            // GetNodalReactions takes the reactions for this PlateBC from R for
                            // the final set or Rᵢ for the initial set, starting at the first Pl
                            // node offset.
                            double[] re = G2Extensions.GetNodalReactions(pBC, domDim, (sResSet == Localize.Resources.Anl.Out_FinalNodalReactions ? varPar["R"] : varPar["Rᵢ"]), elt.Nod[typStr][0].Str);
                            for (i = 0; i < nc; i++)
                            {
                                // Only final reactions are multiplied by spacing; initial ones are
                                // stored as returned.
                                if (sResSet == Localize.Resources.Anl.Out_FinalNodalReactions) { vars[++idx] = re[i] * spc; }
                                else { vars[++idx] = re[i]; }
                            }
                        }
                    }
                    break;
                case EFEType.Anchor3D:
                    spc = (double)elt.Mat.GetParameterValue("Spacing", null, false);
                    if (sResSet == Localize.Resources.Anl.Out_InitialAnchorForce || sResSet == Localize.Resources.Anl.Out_FinalAnchorForce)
                    {
                        typStr = EFEDofType.Pl; int nc = FENode.Dof[elType][typStr].Count;
                        // Anchor outputs come from the element referenced by the joint, not from
                        // the joint itself.
                        G2FElement aelt = (elt as G2FEJoint).Ref;
                        // Uses the anchor node whose coordinates equal point within 1e-12, or the
                        // first stress node when none match.
                        FENode node = aelt.Nod[EFEDofType.Str].FirstOrDefault(nodAnc => Vec.Equal(nodAnc.Crd, point.ToArray(), 1e-12)) ?? aelt.Nod[EFEDofType.Str][0];
                        // Final forces read σ and initial forces read σᵢ. nc values are copied in
                        // sequence from slot 0.
                        str = G2FElementStatic.GetStructForces(aelt, sResSet == Localize.Resources.Anl.Out_FinalAnchorForce ? varPar["σ"] : varPar["σᵢ"], node as G2FENode, fem.Info.ElementCode, caF);
                        for (i = 0; i < nc; i++) { vars[++idx] = str[i]; }
                        // Initial strains are added only for the final set in non-axisymmetric
                        // models. They copy nc values, where nc is the Pl DOF count, starting at
                        // the ε[N,i] slot.
                        if (sResSet == Localize.Resources.Anl.Out_FinalAnchorForce && CatFlg[Resources.Anl.Out_InitialStrains + sResSet] && dim != EDimensionality.Axisymmetric_1D)
                        {
                            str = G2FElementStatic.GetVarValue(aelt, varPar["C·σ′"], domDim - 1, fem, aelt.Typ, EFEDofType.Str, EFEDofType.Str, -1, null, null, point, null, EElementFamily.Standard);
                            idx = VarIdx["ε[N,i]" + Resources.Anl.Out_InitialStrains + sResSet + sResTyp];
                            for (i = 0; i < nc; i++) { vars[idx++] = str[i]; }
                        }
                    }
                    break;
                    #endregion
            }
            // Any slot that no branch wrote is returned as NaN.
            return vars;
        }
    }
}
