/*
 * Extension methods here work on named global vectors held in Var. Each node owns a block that
 * starts at nod.Str, while one-value variables are indexed by nod.ID. SyncVar uses an option
 * string to pick one edit on a node's stress block: correcting σy, mapping solid stresses onto
 * joint nodes, or initialising, syncing or recovering hardening variables. GetWeightedPar builds
 * per-node values and averages them for plane strain. GetYield fills those values into fem.NodPar
 * before taking the largest yield-function value. ScaleVars moves blocks between scaled and
 * unscaled units, and FillVars writes yield values and multipliers for selected analysis types.
 */
using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Telmeza.Transform;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// Class to encapsulate node objects for the FE mesh used in Synevan G2 (large deformation).
    /// </summary>
    public static class G2FENodeStatic
    {
        /// <summary>
        /// Synchronize node variables values with varible vector
        /// </summary>
        public static void SyncVar(this G2FENode nod, G2FEM fem,
            EDimensionality prbSts, EFEType eltTyp, EFECode eltKod,
            ETimeScope timeScope, EAnalysisType anlTyp, EAnalysisPhase anlPhs,
            Dictionary<string, double> SclFct, double redFct, SynevanParameters info,
            Dictionary<EFEDof, int> dofMat, List<double[]> areSts,
            Dictionary<string, double[]> Var, Dictionary<object, double> Par,
            Dictionary<EFEDof, double> matVar,
            string option, double[] var = null)
        {
            // nc is the offset of this node's block in every per-node vector; mc is the block
            // length, one slot per entry in dofMat.
            int nc = nod.Str;
            int mc = dofMat.Count;

            double[] SigOld, SigNew;
            double[] vecVar = null;

            // Edits go into the caller's var array when one is given; otherwise they go into the
            // shared "σ′" array, so the changes are visible outside this method.
            vecVar = var ?? Var["σ′"];

            // An option string that matches no case falls to default and leaves every vector
            // unchanged.
            switch (option)
            {
                case "correct σ2 (K0g)":
                    // σy is set equal to σx at this node; the other components keep their values.
                    vecVar[nod.Str + dofMat[EFEDof.σy]] =
                            vecVar[nod.Str + dofMat[EFEDof.σx]];
                    break;
                case "correct σ2 (LA/SR)":
                    SigOld = new double[mc];
                    // A negative destination shift of Str copies the node's block into a
                    // zero-based local array; with Str = 12, the value at index 12 lands in
                    // SigOld[0].
                    SigOld = Vec.CopyTo(vecVar, SigOld, nod.Str, nod.Str + mc, -nod.Str);
                    // The correction applies only to the actual time scope; for any other scope
                    // the block is left unchanged.
                    if (timeScope == ETimeScope.Actual)
                    {

                        string matTyp = ((G2FElement)(nod.Elt)).Mat.MaterialTypeName.Name;

                        // For the listed material type names σy becomes the mean of σx and σz; for
                        // example, σx = -100 and σz = -40 give σy = -70. Any other material type
                        // keeps its σy.
                        switch (matTyp)
                        {
                            case "Mohr-Coulomb":
                            case "Hoek-Brown":
                            case "Bolton":
                            case "GSK":
                            case "Tresca":
                            case "HMC":
                            case "Fluid":

                                vecVar[nod.Str + dofMat[EFEDof.σy]] =
                                    0.5 * (SigOld[dofMat[EFEDof.σx]] + SigOld[dofMat[EFEDof.σz]]);
                                break;
                            default:
                                break;
                        }
                    }
                    break;
                case "correct σ2 (EP/MEP)":
                    SigOld = new double[mc];
                    SigOld = Vec.CopyTo(vecVar, SigOld, nod.Str, nod.Str + mc, -nod.Str);
                    // SigOld is passed to the yield evaluation with correct set to true.
                    // Afterwards only its σy entry is copied back, so any other change made to
                    // SigOld stays local.
                    GetYield(
                        nod, fem, info, Par, Var,
                        eltTyp, anlTyp, anlPhs, prbSts,
                        SigOld, redFct, SclFct, eltKod, timeScope,
                        prbSts != EDimensionality.Axisymmetric, true);

                    vecVar[nod.Str + dofMat[EFEDof.σy]] = SigOld[dofMat[EFEDof.σy]];
                    break;
                case "map σ joints":
                    // This case casts the node's element to G2FEJoint; jnt.Ref is the solid
                    // element whose stress field is sampled at the node.
                    G2FEJoint jnt = (G2FEJoint)nod.Elt;
                    G2FElement smpEle = jnt.Ref;
                    int nodID = (nod.Elt.GetNode(EFEDofType.Displacement, null, nod) as FENode).ID;
                    int jd = fem.Mesh.Dim;
                    double[] smpCrd = new double[jd + 1];
                    // Gives jd + 1 local coordinates of the node's position within the reference
                    // element's coordinates; in 2D that makes three.
                    smpCrd = Lagrange.Smp(jd, nod.Crd, smpEle.Crd, ref smpCrd, true);

                    // The solid's stress field is interpolated at those local coordinates, and the
                    // result is copied into vecVar starting at the node's block offset.
                    double[] var1 =
                        smpEle.GetVarValue(vecVar, fem.Mesh.Dim, fem, EFEType.Solid2D,
                        EFEDofType.Displacement, EFEDofType.Displacement, -1,
                        null, smpCrd, null, null, fem.Info.ElementFamily, -1);
                    vecVar = Vec.CopyTo(var1, vecVar, 0, var1.Length, nod.Str);
                    break;
                case "init hardening":
                    SigNew = new double[mc];
                    SigNew = Vec.CopyTo(vecVar, SigNew, nc, nc + mc, -nc);

                    // The hardening cases all follow the same steps: copy into matVar each
                    // material-state variable that dofMat knows, call the hardening routine, then
                    // write those entries back. Keys missing from dofMat keep whatever matVar
                    // already held.
                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            matVar[dof] = vecVar[nc + dofMat[dof]];
                    }
                    // The initial hardening values are computed from the current stress block
                    // SigNew and from the node's weighted values in fem.NodPar.
                    G2Extensions.InitHardeningValue(((G2FElement)(nod.Elt)).Mat, SigNew, prbSts, matVar, dofMat, SclFct, Par, fem.NodPar[nod]);

                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            vecVar[nc + dofMat[dof]] = matVar[dof];
                    }
                    break;
                case "sync hardening":
                    SigNew = new double[mc];
                    SigNew = Vec.CopyTo(vecVar, SigNew, nc, nc + mc, -nc);

                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            matVar[dof] = vecVar[nc + dofMat[dof]];
                    }

                    // This case follows the same steps as "init hardening" and differs only in
                    // calling the sync routine.
                    G2Extensions.SyncHardeningValue(((G2FElement)(nod.Elt)).Mat, SigNew, prbSts, matVar, dofMat, SclFct, Par, fem.NodPar[nod]);

                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            vecVar[nc + dofMat[dof]] = matVar[dof];
                    }
                    break;

                case "recover hardening":

                    double[] SigOld1 = new double[mc];
                    double[] dEpsPls = new double[mc];
                    double[] SigNew1 = new double[mc];
                    double[] EpsNew = new double[mc];

                    // The stress and strain inputs always come from Var["σ′ₒ"], Var["σ′"],
                    // Var["ε"] and Var["∆εᵖ"], while the hardening variables come from vecVar.
                    // These can be different arrays when var is supplied.
                    SigOld1 = Vec.CopyTo(Var["σ′ₒ"], SigOld1, nc, nc + mc, -nc);
                    SigNew1 = Vec.CopyTo(Var["σ′"], SigNew1, nc, nc + mc, -nc);
                    EpsNew = Vec.CopyTo(Var["ε"], EpsNew, nc, nc + mc, -nc);
                    dEpsPls = Vec.CopyTo(Var["∆εᵖ"], dEpsPls, nc, nc + mc, -nc);

                    // Node variables before this iteration
                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            matVar[dof] = vecVar[nc + dofMat[dof]];
                    }

                    // recover node hardening vars using pls strain equivalence before this iteration;
                    G2Extensions.RecoverHardeningValue(((G2FElement)(nod.Elt)).Mat, SigOld1, SigNew1, EpsNew, dEpsPls, prbSts, matVar, dofMat, Par, fem.NodPar[nod]);
                    // update node variable values with the newly updated ones
                    foreach (var dof in FENode.MatVar.Keys)
                    {
                        if (dofMat.ContainsKey(dof))
                            vecVar[nc + dofMat[dof]] = matVar[dof];
                    }

                    break;

                default:
                    break;
            }



        }




        /// <summary>
        /// Map stress σ′ᵢ from the integration point to the nodal point in element.
        /// </summary>
        public static Dictionary<string, object> GetWeightedPar(this G2FENode nod, G2FElement elt, G2FEM fem, EFEType eltTyp, EFECode eltCode, Dictionary<string, int> vars,
             Dictionary<string, double[]> Var, Dictionary<string, object> nodWghVar)
        {
            // vars maps each variable name to its component count; every name is handled on its
            // own and writes at most one entry of nodWghVar.
            foreach (var item in vars.Keys)
            {

                // Blocks with more than one component are read from nod.Str, scalars from nod.ID.
                // For example, a four-component "σ′" reads Str to Str+3, and the one-component
                // "pᶠ" reads only index ID.
                int str = vars[item] > 1 ? nod.Str : nod.ID;
                int count = vars[item];
                double[] average = new double[count];
                switch (eltTyp)
                {
                    case EFEType.Solid2D:
                        switch (item)
                        {
                            case "X":
                                // In plane strain the node's own value has weight 2 and every
                                // other displacement node of its element has weight 1. With three
                                // nodes the result is (2·own + a + b) / 4.
                                if (eltCode == EFECode.PlaneStrain)
                                {
                                    double factor = 2;
                                    average = Vec.Multiply(nod.Crd, factor, average);
                                    // If the element has no displacement nodes, factor stays 2 and
                                    // the result equals the node's own coordinates.
                                    if (nod.Elt.Nod.ContainsKey(EFEDofType.Displacement))
                                    {
                                        var nodes = nod.Elt.Nod[EFEDofType.Displacement];
                                        for (int i = 0; i < nodes.Length; i++)
                                        {
                                            var node = nodes[i];
                                            if (node != nod)
                                            {
                                                average = Vec.Plus(average, node.Crd); factor++;

                                            }
                                        }
                                    }
                                    nodWghVar[item] = Vec.Divide(average, factor);
                                }
                                else
                                {
                                    // Other element codes copy the first count coordinates without
                                    // averaging.
                                    for (int j = 0; j < count; j++)
                                    {
                                        average[j] = nod.Crd[j];
                                    }
                                    nodWghVar[item] = average;
                                }
                                break;
                            case "σ′ᵢ":
                            case "σ′":
                            case "ε":
                            case "εᵖ":

                                // If Var is null or lacks the name, nodWghVar keeps any earlier
                                // value for that name.
                                if (Var != null && Var.ContainsKey(item))
                                {
                                    if (eltCode == EFECode.PlaneStrain)
                                    {
                                        double factor = 2;
                                        double[] Vars = Var[item];
                                        for (int j = 0; j < count; j++)
                                        {
                                            average[j] += Vars[str + j] * factor;
                                        }
                                        // The neighbours here come from elt, not from nod.Elt, and
                                        // the same count is used to read each neighbour's block.
                                        var nodes = elt.Nod[EFEDofType.Displacement];
                                        for (int i = 0; i < nodes.Length; i++)
                                        {
                                            var node = nodes[i];
                                            if (node != nod)
                                            {
                                                str = count > 1 ? node.Str : node.ID;
                                                for (int j = 0; j < count; j++)
                                                {
                                                    average[j] += Vars[str + j];

                                                }
                                                factor++;
                                            }
                                        }
                                        nodWghVar[item] = Vec.Divide(average, factor);
                                    }
                                    else
                                    {
                                        for (int j = 0; j < count; j++)
                                        {
                                            average[j] = Var[item][str + j];
                                        }
                                        nodWghVar[item] = average;
                                    }
                                }
                                break;
                            case "Sˢe":
                                if (Var != null && Var.ContainsKey(item))
                                {
                                    // Displacement nodes read Sˢe directly. Other nodes
                                    // interpolate it from elt at the node's coordinates, treating
                                    // elt as a beam line when it is a joint and as a solid
                                    // otherwise.
                                    if (nod.Typ == EFEDofType.Displacement)
                                    {
                                        for (int j = 0; j < count; j++)
                                        {
                                            average[j] = Var[item][str + j];
                                        }
                                        nodWghVar[item] = average;
                                    }
                                    else
                                    {
                                        nodWghVar[item] = G2FElementStatic.GetVarValue(elt, Var[item], fem.Mesh.Dim, fem, elt is G2FEJoint ? EFEType.BeamLine2D : EFEType.Solid2D,
                                         EFEDofType.Displacement, eltCode == EFECode.Axisymmetric ? EFEDofType.Displacement : EFEDofType.DisplacementRotation,
                                         -1, null, null, nod.Crd, null,
                                         fem.Info.ElementFamily, 1);
                                    }
                                }
                                break;
                            // pᶠ is always interpolated through the element's pressure field at
                            // the node's coordinates, whatever the node type.
                            case "pᶠ":
                                if (Var != null && Var.ContainsKey(item))
                                {
                                    nodWghVar[item] = G2FElementStatic.GetVarValue(elt, Var[item], fem.Mesh.Dim, fem, EFEType.Solid2D,
                                            EFEDofType.Pressure, eltCode == EFECode.Axisymmetric ? EFEDofType.Displacement : EFEDofType.DisplacementRotation,
                                             -1, null, null, nod.Crd, null,
                                             EElementFamily.Displacement, -1);
                                }
                                break;
                        }
                        break;
                    case EFEType.Joint2D:

                        switch (item)
                        {
                            case "X":

                                for (int j = 0; j < count; j++)
                                {
                                    average[j] = nod.Crd[j];
                                }
                                nodWghVar[item] = average;
                                break;

                            case "Sˢe":
                                var domChl = elt.Dom as D2Domain;
                                int dim = fem.Mesh.Dim;
                                // A joint node takes Sˢe from the BeamLine2D partner that
                                // FindJoint picks among the beam elements of elt's domain.
                                var jntPrt = G2FElementStatic.FindJoint(elt as G2FEJoint, fem.Elt[domChl][EFEType.BeamLine2D]);

                                // The axisymmetric case samples the partner at the local area
                                // coordinates for nod.Lcl; the other case samples it at the node's
                                // global coordinates.
                                if (eltCode == EFECode.Axisymmetric)
                                {
                                    nodWghVar[item] = G2FElementStatic.GetVarValue(jntPrt, Var[item], fem.Mesh.Dim, fem, EFEType.BeamLine2D,
                                     EFEDofType.Displacement, EFEDofType.Displacement,
                                     -1, null, Lagrange.GetAreaCrd(dim, 1)[nod.Lcl], null, null,
                                     EElementFamily.Displacement, 1);
                                }
                                else
                                {
                                    nodWghVar[item] = G2FElementStatic.GetVarValue(jntPrt, Var[item], fem.Mesh.Dim, fem, EFEType.BeamLine2D,
                                     EFEDofType.Displacement, EFEDofType.DisplacementRotation,
                                     -1, null, null, nod.Crd, null,
                                     EElementFamily.Displacement, 1);
                                }
                                break;
                        }
                        break;
                    // Any other element type fills only "X" and ignores the other names.
                    default:
                        if (item == "X")
                        {
                            for (int j = 0; j < count; j++)
                            {
                                average[j] = nod.Crd[j];
                            }
                            nodWghVar[item] = average;
                        }
                        break;
                }
            }
            // The dictionary passed in is filled in place and also returned; GetYield relies on
            // this when it passes fem.NodPar[nod].
            return nodWghVar;
        }


        /// <summary>
        /// Scale stress values in var vector from the solid node.
        /// </summary>
        internal static void ScaleVars(this G2FENode nod, Dictionary<string, double[]> Var, IEnumerable<string> varLst, EFEType eltTyp, EFECode eltKod, EFEDofType dofTyp, Dictionary<string, double> SclFct, EScalingAction action,
            EMappingScheme mapType = EMappingScheme.GaussPoint, double oldSze = 1, double oldSclFct = 1)
        {
            // Scale multiplies by each factor and any other action multiplies by its reciprocal.
            // With a stress factor of 1000, Scale gives ×1000 and Unscale gives ×0.001.
            switch (dofTyp)
            {
                case EFEDofType.Displacement:
                    var matDof = FENode.MatDof[((G2FElement)nod.Elt).Mat][EFEDofType.Displacement];
                    int count = matDof.Count;
                    // All three factors are read up front, so SclFct must hold "Stress", "Moment"
                    // and "Force" even if only one is used; a missing key throws.
                    double Sstress = action == EScalingAction.Scale ? SclFct["Stress"] : 1 / SclFct["Stress"];
                    double Smoment = action == EScalingAction.Scale ? SclFct["Moment"] : 1 / SclFct["Moment"];
                    double Sforce = action == EScalingAction.Scale ? SclFct["Force"] : 1 / SclFct["Force"];
                    foreach (var varID in varLst.Where(name => Var.ContainsKey(name)))
                    {
                        switch (varID)
                        {
                            case "σ′ᵢ":
                            case "σ′ₒ":
                            case "σ′":
                                switch (eltTyp)
                                {
                                    case EFEType.Solid2D:
                                        // Every stress component is scaled, and then the p entry
                                        // is divided by the same factor, so p ends up unchanged.
                                        for (int i = nod.Str; i < nod.Str + count; i++)
                                        {
                                            Var[varID][i] *= Sstress;
                                        }
                                        if (matDof.ContainsKey(EFEDof.p))
                                            Var[varID][nod.Str + matDof[EFEDof.p]] /= Sstress;
                                        break;
                                    case EFEType.Shell:
                                    case EFEType.BeamLine2DTr:
                                        // Only the Ψx entry (moment factor) and the Ψz entry
                                        // (force factor) change; the other components are left as
                                        // they are.
                                        if (matDof.ContainsKey(EFEDof.Ψx))
                                            Var[varID][nod.Str + matDof[EFEDof.Ψx]] *= Smoment;
                                        if (matDof.ContainsKey(EFEDof.Ψz))
                                            Var[varID][nod.Str + matDof[EFEDof.Ψz]] *= Sforce;
                                        break;
                                    case EFEType.Interface2D:
                                    case EFEType.PlateBending:
                                    case EFEType.PlateDischarge:
                                        double E = (double)((G2FElement)nod.Elt).Mat.GetParameterValue("Spacing", null, false);
                                        // The divisor is the spacing only for Gauss-point mapping
                                        // during Scale. For example, with spacing 2 and force
                                        // factor 10, Ψz is multiplied by 5; on Unscale the divisor
                                        // is 1, so Ψz is multiplied by 0.1.
                                        double spa = mapType == EMappingScheme.Nodal ? 1 : E;
                                        spa = action == EScalingAction.Unscale ? 1 : spa;
                                        if (matDof.ContainsKey(EFEDof.Ψx))
                                            Var[varID][nod.Str + matDof[EFEDof.Ψx]] *= Smoment / spa;
                                        if (matDof.ContainsKey(EFEDof.Ψz))
                                            Var[varID][nod.Str + matDof[EFEDof.Ψz]] *= Sforce / spa;
                                        break;
                                    case EFEType.Solid2DIJoint:
                                        E = (double)((G2FElement)nod.Elt).Mat.GetParameterValue("Spacing", null, false);
                                        var jnt = ((G2FEJoint)nod.Elt);
                                        // The nodal divisor is Length·oldSze / (oldSclFct·Sze);
                                        // the Gauss-point divisor is spacing·Length·2 / Sze, where
                                        // Sze is the reference simplex size. With spacing 1,
                                        // Length 1, Sze 0.5 and force factor 8, the divisor is 4
                                        // and each component is multiplied by 2.
                                        double spaRf = mapType == EMappingScheme.Nodal ? Tables.SclFct["Length"] * oldSze / (oldSclFct * jnt.Ref.Smp.Sze) : E * Tables.SclFct["Length"] * 2 / jnt.Ref.Smp.Sze;
                                        spaRf = action == EScalingAction.Unscale ? 1 : spaRf;
                                        for (int i = nod.Str; i < nod.Str + count; i++)
                                        {
                                            Var[varID][i] *= Sforce / spaRf;
                                        }
                                        break;
                                    case EFEType.BeamLine2DIJoint:
                                        E = (double)((G2FElement)nod.Elt).Mat.GetParameterValue("Spacing", null, false);
                                        spa = mapType == EMappingScheme.Nodal ? 1 : E;
                                        spa = action == EScalingAction.Unscale ? 1 : spa;
                                        for (int i = nod.Str; i < nod.Str + count; i++)
                                        {
                                            Var[varID][i] *= Sforce / spa;
                                        }
                                        break;
                                }
                                break;
                            case "pᵥ":
                                // pᵥ is a scalar, so it is indexed by the node ID and not by its
                                // block offset.
                                Var[varID][nod.ID] *= Sstress;
                                break;
                        }
                    }
                    break;
                case EFEDofType.Rotation:
                    // Only "R", "Rᵢ", "F" and "Fᵢ" are scaled by the moment factor, over as many
                    // slots as eltTyp has rotation dofs.
                    int countR = FENode.Dof[eltTyp][EFEDofType.Rotation].Count;
                    double Smom = action == EScalingAction.Scale ? SclFct["Moment"] : 1 / SclFct["Moment"];
                    foreach (var varID in varLst.Where(name => Var.ContainsKey(name)))
                    {
                        if (varID == "Rᵢ" || varID == "R" || varID == "F" || varID == "Fᵢ")
                        {
                            for (int i = nod.Str; i < nod.Str + countR; i++)
                            {
                                Var[varID][i] *= Smom;
                            }
                        }
                    }
                    break;
                case EFEDofType.DisplacementRotation:
                    var dofLst = FENode.Dof[eltTyp][EFEDofType.DisplacementRotation];
                    var count1 = dofLst.Count;

                    // For axisymmetric solids the velocity factor is negated, and so is its
                    // reciprocal. Scale followed by Unscale still restores the values: with a
                    // factor of 2 the steps are ×-2 and then ×-0.5.
                    double Lscale = eltTyp == EFEType.Solid2D && eltKod == EFECode.Axisymmetric ? -SclFct["Velocity"] : SclFct["Velocity"];
                    Lscale = action == EScalingAction.Scale ? Lscale : 1 / Lscale;
                    foreach (var varID in varLst.Where(name => Var.ContainsKey(name)))
                    {
                        if (varID == "uᵢ" || varID == "uₒ" || varID == "u" || varID == "∆u" || varID == "∑∆u" || varID == "∆uᴷᴼ")
                        {
                            for (int i = nod.Str; i < nod.Str + count1; i++)
                            {
                                Var[varID][i] *= Lscale;
                            }
                            // After the displacement-type vectors are scaled, θz is divided back,
                            // which leaves rotations unchanged.
                            if (dofLst.ContainsKey(EFEDof.θz))
                                Var[varID][nod.Str + dofLst[EFEDof.θz]] /= Lscale;
                        }
                    }

                    break;
                case EFEDofType.Pressure:
                    int count2 = FENode.MatDof[((G2FElement)nod.Elt).Mat][EFEDofType.Pressure].Count;
                    // Names containing "h" are scaled by the head factor and names containing "p"
                    // by the stress factor; both factors are 1 unless eltTyp is Solid2D. A name
                    // containing both letters is scaled twice.
                    if (varLst.Any(s => s.Contains("h")))
                    {
                        double ShScale = eltTyp == EFEType.Solid2D ? SclFct["Head"] : 1;
                        ShScale = action == EScalingAction.Scale ? ShScale : 1 / ShScale;
                        foreach (var varID in varLst.Where(name => Var.ContainsKey(name) && name.Contains("h")))
                        {
                            for (int i = nod.Str; i < nod.Str + count2; i++)
                            {
                                Var[varID][i] *= ShScale;
                            }
                        }
                    }
                    if (varLst.Any(s => s.Contains("p")))
                    {
                        double PScale = eltTyp == EFEType.Solid2D ? SclFct["Stress"] : 1;
                        PScale = action == EScalingAction.Scale ? PScale : 1 / PScale;
                        foreach (var varID in varLst.Where(name => Var.ContainsKey(name) && name.Contains("p")))
                        {
                            for (int i = nod.Str; i < nod.Str + count2; i++)
                            {
                                Var[varID][i] *= PScale;
                            }
                        }
                    }
                    break;
            }

        }
        /// <summary>
        /// Populate node variable Vector
        /// </summary>
        internal static void FillVars(this G2FENode nod, G2FEM fem, Dictionary<string, double[]> Var, Dictionary<object, double> Par,
            EDimensionality prbSts, EFEType eltTyp, EFECode eltKod, EFEDofType dofTyp, ETimeScope timeScope, EAnalysisType anlTyp, EAnalysisPhase anlPhs,
            Dictionary<string, double> SclFct, double redFct, SynevanParameters info)
        {
            // Only the listed analysis types with displacement dofs do any work; every other
            // combination returns without writing anything.
            switch (anlTyp)
            {
                case EAnalysisType.ResourceProduction:
                case EAnalysisType.SlopeStability:
                case EAnalysisType.ScooperC_LW2:
                case EAnalysisType.ScooperS1_LW2:
                case EAnalysisType.ScooperC_LW1:
                case EAnalysisType.ScooperC_LW1_LoadingAtEdge:
                case EAnalysisType.ScooperCutAndCarryAtTool:
                    if (dofTyp == EFEDofType.Displacement)
                    {
                        int nc = FENode.MatDof[((G2FElement)nod.Elt).Mat][EFEDofType.Displacement].Count;
                        double[] nodSts = new double[nc];
                        // If "σ′" is missing, nodSts stays all zeros, and the yield function is
                        // evaluated at zero stress.
                        if (Var.ContainsKey("σ′"))
                            nodSts = Vec.CopyTo(Var["σ′"], nodSts, nod.Str, nod.Str + nc, -nod.Str);

                        if (Var.ContainsKey("f(σ′)"))
                            Var["f(σ′)"][nod.ID] = GetYield(nod, fem, info, Par, Var,
                                eltTyp, anlTyp, anlPhs, prbSts,
                                nodSts, redFct, SclFct, eltKod, timeScope, false, false, false);

                        // The multiplier is skipped once the analysis progress asks to terminate,
                        // so the previous λ stays in place.
                        if (Var.ContainsKey("λ") && Var.ContainsKey("S") && !fem.Analysis.Progress.MustTerminate)
                            Var["λ"][nod.ID] = Transforms.GetMultiplier(nod, Var["S"]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Get the maximum yield function value at node
        /// </summary>
        internal static double GetYield(this G2FENode nod, G2FEM fem, SynevanParameters info, Dictionary<object, double> Par,
            Dictionary<string, double[]> Var, EFEType eltTyp, EAnalysisType anlTyp, EAnalysisPhase anlPhs, EDimensionality prbSts, double[] nodSts, double redFct, Dictionary<string, double> SclFct, EFECode eltKod, ETimeScope timeScope,
            bool original = false, bool correct = false, bool scaled = true)
        {
            // The starting value of -10000 is returned when there are no yield functions, and any
            // value below it is reported as -10000.
            double funVal = -10000;

            var matDof = FENode.MatDof[((G2FElement)nod.Elt).Mat][EFEDofType.Displacement];
            var dofLst = FENode.Dof[eltTyp][EFEDofType.Displacement];
            int nc = matDof.Count;

            // Stress and strain entries use the material block length; "Sˢe" and "pᶠ" are scalars
            // indexed by node ID.
            var dic = new Dictionary<string, int>() { { "σ′ᵢ", nc }, { "σ′", nc }, { "ε", nc }, { "εᵖ", nc }, { "Sˢe", 1 }, { "pᶠ", 1 } };
            // The returned dictionary is discarded because fem.NodPar[nod] is filled in place
            // before the yield parameters read it.
            nod.GetWeightedPar(((G2FElement)nod.Elt), fem, eltTyp, fem.Info.ElementCode, dic, Var, fem.NodPar[nod]);
            foreach (Yield yld in ((G2FElement)(nod.Elt)).Mat.GetYieldPara(nod, fem.Analysis.Progress, info, Par,
                fem.NodEls.Contains(nod) ? EAnalysisType.SlopeStability : anlTyp, anlPhs,
                dofLst, fem.NodPar.ContainsKey(nod) ? fem.NodPar[nod] : null, prbSts, timeScope, SclFct, redFct, scaled: scaled))
            {
                // The node's yield value is the largest value over all yield surfaces of its
                // material.
                funVal = Math.Max(funVal, yld.GetValue(nodSts, prbSts, anlPhs, original, correct));
            }
            return funVal;
        }

    }

    /// <summary>
    /// Holds a numeric threshold together with its unit text; by default the value is 0 and the
    /// unit text is empty.
    /// </summary>
    public class CriticalValue
    {
        /// <summary>
        /// Critical value
        /// </summary>
        internal double Value;
        /// <summary>
        /// Critical value unit
        /// </summary>
        internal string Units;
        public CriticalValue(double value = default(double), string units = "")
        {
            Value = value;
            Units = units;
        }
    }
}
