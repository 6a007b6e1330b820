/*
 * Builds the column layouts of the force, earth-pressure, anchor, reaction and pile-base result
 * sets, registering each new ResultSet in the given ResultBlock. Each Init method returns at once
 * if the block already has a set under that name. Otherwise it appends ResultVariable entries
 * under consecutive integer keys from 0, so the order of its blocks fixes the column order. For
 * each optional group it records a flag in CatFlg, keyed by the group label joined with the set
 * name, and adds that group's columns only when the flag is true. Some groups also seed a
 * CriticalValue in CrtVal. Strain, moment and reaction data columns are added only for the named
 * final sets, and only when Analysis.Var holds the matching key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telmeza;
using Telmeza.Fem;
using Synevan.Data;
using Synevan.Shapes;
using Synevan.Localize;
using Anl = Synevan.Localize.Resources.Anl;
namespace Synevan.Analysis.G2
{
    /// <summary>Describes in detail the output results of the <see cref="G2Analysis"/>.</summary>
    public partial class G2Output
    {
        /// <summary>Initializes a force dictionary.</summary>
        public void InitForceDic(ResultBlock resBlk, String setTyp, EFEType femTyp, Int32 dim)
        {
            // A second call with the same set name changes nothing, so the layout built by the
            // first call stays even if features or element types have changed since.
            if (resBlk.ResultSets.ContainsKey(setTyp)) return;

            // Strain DOFs of the requested element type; they are used only by the initial-strain
            // loop below and are replaced by the spring DOFs further down.
            Dictionary<EFEDof, Int32> dofs = FENode.Dof[femTyp][EFEDofType.Strain];
            Int32 numDofs = FENode.Dof[femTyp][EFEDofType.Strain].Keys.ToArray().Length;

            // Force sets are marked as averaged, unlike the anchor, reaction and pile-base sets
            // built below, which set Averaged to false.
            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = true;
            resBlk.ResultSets[setTyp] = resSet;

            // Starting at -1 means the first ++resIdx yields key 0, and each later variable takes
            // the next free key.
            Int32 resIdx = -1;

            // A group needs both a feature of that class among Analysis.Features and DOF data for
            // its element type. Example: with plates and piles present, plate columns take keys 0
            // to 2 and pile columns take keys 3 to 9.
            CatFlg[Anl.Out_PlateForces + setTyp] = Analysis.Features.Values.Contains(typeof(Plate)) && FENode.Dof.ContainsKey(EFEType.Plate);
            if (CatFlg[Anl.Out_PlateForces + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_PlateForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_ShearForce, EResVarType.Node, Anl.Out_PlateForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_BendingMoment, EResVarType.Node, Anl.Out_PlateForces, " (" + Anl.Unt_DMoment + ")");
                // Seeding with Double.MinValue means any real result compares greater or equal, so
                // the first computed moment replaces it.
                CrtVal[Anl.Out_MaxPlateMoment] = new CriticalValue(Double.MinValue, " (" + Anl.Unt_DMoment + ")");
            }

            CatFlg[Anl.Out_GeogridForces + setTyp] = Analysis.Features.Values.Contains(typeof(GeoGrid)) && FENode.Dof.ContainsKey(EFEType.Geogrid);
            if (CatFlg[Anl.Out_GeogridForces + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_GeogridForces, " (" + Anl.Unt_DForce + ")");
                // Critical values put the unit after a plain space, while the result variables
                // wrap it in parentheses.
                CrtVal[Anl.Out_MaxGeogridForce] = new CriticalValue(Double.MinValue, " " + Anl.Unt_DForce);
            }

            CatFlg[Anl.Out_PileForces + setTyp] = Analysis.Features.Values.Contains(typeof(Pile)) && FENode.Dof.ContainsKey(EFEType.Pile);
            if (CatFlg[Anl.Out_PileForces + setTyp])
            {
                // Pile section forces use the force and moment units, while the spring forces use
                // the units used by the plate and geogrid force columns; the two relative spring
                // values carry an empty unit suffix.
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_PileForces, " (" + Anl.Unt_Force + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_ShearForce, EResVarType.Node, Anl.Out_PileForces, " (" + Anl.Unt_Force + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_BendingMoment, EResVarType.Node, Anl.Out_PileForces, " (" + Anl.Unt_Moment + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_AxialSpringForce, EResVarType.Node, Anl.Out_PileForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_LateralSpringForce, EResVarType.Node, Anl.Out_PileForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_AxialSpringRelative, EResVarType.Node, Anl.Out_PileForces, "");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_LateralSpringRelative, EResVarType.Node, Anl.Out_PileForces, "");
                CrtVal[Anl.Out_MaxPileForce] = new CriticalValue(Double.MinValue, " " + Anl.Unt_Force);
            }

            CatFlg[Anl.Out_NailForces + setTyp] = Analysis.Features.Values.Contains(typeof(Nail)) && FENode.Dof.ContainsKey(EFEType.Nail);
            if (CatFlg[Anl.Out_NailForces + setTyp])
            {
                // Nails get the same seven columns as piles, under their own category label.
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_NailForces, " (" + Anl.Unt_Force + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_ShearForce, EResVarType.Node, Anl.Out_NailForces, " (" + Anl.Unt_Force + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_BendingMoment, EResVarType.Node, Anl.Out_NailForces, " (" + Anl.Unt_Moment + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_AxialSpringForce, EResVarType.Node, Anl.Out_NailForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_LateralSpringForce, EResVarType.Node, Anl.Out_NailForces, " (" + Anl.Unt_DForce + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_AxialSpringRelative, EResVarType.Node, Anl.Out_NailForces, "");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_LateralSpringRelative, EResVarType.Node, Anl.Out_NailForces, "");
                CrtVal[Anl.Out_MaxNailForce] = new CriticalValue(Double.MinValue, " " + Anl.Unt_Force);
            }

            CatFlg[Anl.Out_ConnectorForces + setTyp] = Analysis.Features.Values.Contains(typeof(Connector)) && FENode.Dof.ContainsKey(EFEType.Connector);
            if (CatFlg[Anl.Out_ConnectorForces + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_ConnectorForces, " (" + Anl.Unt_Force + ")");
                CrtVal[Anl.Out_MaxConnectorForce] = new CriticalValue(Double.MinValue, " " + Anl.Unt_Force);
            }

            // Nodal moments are flagged for the final set without any other condition, so the
            // check on the next line always passes there.
            if (setTyp == Anl.Out_FinalForces)
            {
                CatFlg[Anl.Out_NodalMoments + setTyp] = true;
                if (CatFlg[Anl.Out_NodalMoments + setTyp]) resSet.Variables[++resIdx] = new ResultVariable("m", EResVarType.Data, Anl.Out_NodalMoments, null);
            }

            if (setTyp == Anl.Out_FinalForces)
            {
                // Initial strains require the "C·σ′" entry in Analysis.Var. One column "ε[dof,i]"
                // is added per strain DOF of femTyp, in the dictionary's enumeration order; three
                // strain DOFs give three columns.
                CatFlg[Anl.Out_InitialStrains + setTyp] = Analysis.Var.ContainsKey("C·σ′");
                if (CatFlg[Anl.Out_InitialStrains + setTyp])
                    for (Int32 i = 0; i < numDofs; i++)
                        resSet.Variables[++resIdx] = new ResultVariable("ε[" + dofs.ToArray()[i].Key.ToString() + ",i]", EResVarType.Data, Anl.Out_InitialStrains, null);

                // A single column covers the nodal part of the initial strains, under the same
                // condition as the per-DOF strains.
                CatFlg[Anl.Out_InitialNodalStrains + setTyp] = Analysis.Var.ContainsKey("C·σ′");
                if (CatFlg[Anl.Out_InitialNodalStrains + setTyp]) resSet.Variables[++resIdx] = new ResultVariable("ε[m,i]", EResVarType.Data, Anl.Out_InitialNodalStrains, null);

                CatFlg[Anl.Out_InitialSpringStrains + setTyp] = Analysis.Var.ContainsKey("C·σ′") && FENode.Dof.ContainsKey(EFEType.Spring);
                if (CatFlg[Anl.Out_InitialSpringStrains + setTyp])
                {
                    // From here dofs and numDofs describe spring strain DOFs; the femTyp values
                    // are not needed again after this point.
                    dofs = FENode.Dof[EFEType.Spring][EFEDofType.Strain];
                    numDofs = FENode.Dof[EFEType.Spring][EFEDofType.Strain].Keys.ToArray().Length;
                    for (Int32 i = 0; i < numDofs; i++)
                        resSet.Variables[++resIdx] = new ResultVariable("ε[" + dofs.ToArray()[i].Key.ToString() + ",i]", EResVarType.Data, Anl.Out_InitialSpringStrains, null);
                }
            }

            if (setTyp == Anl.Out_FinalForces)
            {
                // One reaction column is added per reaction DOF of femTyp. A DOF whose name is "θ"
                // becomes "M", and any other DOF d becomes "R[d]"; a DOF named x gives "R[x]".
                CatFlg[Anl.Out_NodalReactions + setTyp] = Analysis.Var.ContainsKey("R");
                if (CatFlg[Anl.Out_NodalReactions + setTyp])
                    foreach (EFEDof dof in FENode.Dof[femTyp][EFEDofType.Reaction].Keys)
                    {
                        String dofStr = dof.ToString();
                        resSet.Variables[++resIdx] = new ResultVariable(((dofStr == "θ") ? "M" : ("R[" + dofStr)) + (dofStr == "θ" ? "" : "]"), EResVarType.Data, Anl.Out_NodalReactions, null);
                    }
            }
        }

        /// <summary>Initializes earth pressures dictionary.</summary>
        public void InitEarthPressures(ResultBlock resBlk, String setTyp, EFEType femTyp, Int32 dim)
        {
            // The same guard as the force sets: an existing set under this name is left unchanged.
            if (resBlk.ResultSets.ContainsKey(setTyp)) return;

            Dictionary<EFEDof, Int32> dofs = FENode.Dof[femTyp][EFEDofType.Strain];
            Int32 numDofs = FENode.Dof[femTyp][EFEDofType.Strain].Keys.ToArray().Length;

            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = true;
            resBlk.ResultSets[setTyp] = resSet;
            Int32 resIdx = -1;

            // Total pressure columns depend only on the element type having DOF data, not on the
            // feature list. Each element type gets four columns: tangential and normal on the left
            // (-) and right (+) faces.
            CatFlg[Anl.Out_PlateTotalPressures + setTyp] = FENode.Dof.ContainsKey(EFEType.Plate);
            if (CatFlg[Anl.Out_PlateTotalPressures + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_TangentialLeft + " (-)", EResVarType.Node, Anl.Out_PlateTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalLeft + " (-)", EResVarType.Node, Anl.Out_PlateTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_TangentialRight + " (+)", EResVarType.Node, Anl.Out_PlateTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalRight + " (+)", EResVarType.Node, Anl.Out_PlateTotalPressures, " (" + Anl.Unt_Stress + ")");
            }

            CatFlg[Anl.Out_GeogridTotalPressures + setTyp] = FENode.Dof.ContainsKey(EFEType.Geogrid);
            if (CatFlg[Anl.Out_GeogridTotalPressures + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_TangentialLeft + " (-)", EResVarType.Node, Anl.Out_GeogridTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalLeft + " (-)", EResVarType.Node, Anl.Out_GeogridTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_TangentialRight + " (+)", EResVarType.Node, Anl.Out_GeogridTotalPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalRight + " (+)", EResVarType.Node, Anl.Out_GeogridTotalPressures, " (" + Anl.Unt_Stress + ")");
            }

            // Only the presence of either pore-pressure flag key is tested, not its value, so a
            // flag stored as false still counts. These keys are written elsewhere, so plate water
            // pressures appear only if that code ran first and a "pᶠ" or "pₑ" variable exists.
            CatFlg[Anl.Out_PlateWaterPressures + setTyp] = (CatFlg.ContainsKey(Anl.Out_SeepagePressures + Anl.Out_PorePressures) || CatFlg.ContainsKey(Anl.Out_ExcessPressures + Anl.Out_PorePressures)) &&
                FENode.Dof.ContainsKey(EFEType.Plate) && (Analysis.Var.ContainsKey("pᶠ") || Analysis.Var.ContainsKey("pₑ"));
            if (CatFlg[Anl.Out_PlateWaterPressures + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalLeft + " (-)", EResVarType.Node, Anl.Out_PlateWaterPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalRight + " (+)", EResVarType.Node, Anl.Out_PlateWaterPressures, " (" + Anl.Unt_Stress + ")");
            }

            // Unlike the plate case, geogrid water pressures do not consult the pore-pressure
            // flags; they need only geogrid DOFs and a "pᶠ" or "pₑ" variable.
            CatFlg[Anl.Out_GeogridWaterPressures + setTyp] = FENode.Dof.ContainsKey(EFEType.Geogrid) &&
               (Analysis.Var.ContainsKey("pᶠ") || Analysis.Var.ContainsKey("pₑ"));
            if (CatFlg[Anl.Out_GeogridWaterPressures + setTyp])
            {
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalLeft + " (-)", EResVarType.Node, Anl.Out_GeogridWaterPressures, " (" + Anl.Unt_Stress + ")");
                resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalRight + " (+)", EResVarType.Node, Anl.Out_GeogridWaterPressures, " (" + Anl.Unt_Stress + ")");
            }
        }

        /// <summary>Initializes an anchor dictionary.</summary>
        public void InitAnchorDic(ResultBlock resBlk, String setTyp, EFEType femTyp, Int32 dim)
        {
            if (resBlk.ResultSets.ContainsKey(setTyp)) return;

            // Anchors take their DOFs from the Link group rather than the Strain group used by the
            // other element types.
            Dictionary<EFEDof, Int32> dofs = FENode.Dof[femTyp][EFEDofType.Link];
            Int32 numDofs = FENode.Dof[femTyp][EFEDofType.Link].Keys.ToArray().Length;

            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = false;
            resBlk.ResultSets[setTyp] = resSet;
            Int32 resIdx = -1;

            // Every anchor set starts with the normal-force column at key 0, whatever its name.
            resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_NormalForce, EResVarType.Node, Anl.Out_AnchorForce, " (" + Anl.Unt_DForce + ")");

            if (setTyp == Anl.Out_FinalAnchorForce)
            {
                // Only the final anchor set gets per-DOF initial-strain columns, and only when
                // "C·σ′" is present.
                CatFlg[Anl.Out_InitialStrains + setTyp] = Analysis.Var.ContainsKey("C·σ′");
                if (CatFlg[Anl.Out_InitialStrains + setTyp])
                    for (Int32 i = 0; i < numDofs; i++)
                        resSet.Variables[++resIdx] = new ResultVariable("ε[" + dofs.ToArray()[i].Key.ToString() + ",i]", EResVarType.Data, Anl.Out_InitialStrains, null);
            }
        }

        /// <summary>Initializes a reaction dictionary.</summary>
        public void InitReactionDic(ResultBlock resBlk, String setTyp, EFEType femTyp, Int32 dim)
        {
            // Reaction sets always hold the same three columns: R[x], R[y] and M. They do not
            // depend on femTyp or dim.
            if (resBlk.ResultSets.ContainsKey(setTyp)) return;

            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = false;
            resBlk.ResultSets[setTyp] = resSet;
            Int32 resIdx = -1;

            resSet.Variables[++resIdx] = new ResultVariable("R[x]", EResVarType.Data, Anl.Out_NodalReactions, " (" + Anl.Unt_DForce + ")");
            resSet.Variables[++resIdx] = new ResultVariable("R[y]", EResVarType.Data, Anl.Out_NodalReactions, " (" + Anl.Unt_DForce + ")");
            resSet.Variables[++resIdx] = new ResultVariable("M", EResVarType.Data, Anl.Out_NodalReactions, " (" + Anl.Unt_DMoment + ")");
        }

        /// <summary>Initializes a pile base dictionary.</summary>
        public void InitPileBaseDic(ResultBlock resBlk, String setTyp, EFEType femTyp, Int32 dim)
        {
            if (resBlk.ResultSets.ContainsKey(setTyp)) return;

            ResultSet resSet = new ResultSet(setTyp);
            resSet.Averaged = false;
            resBlk.ResultSets[setTyp] = resSet;
            Int32 resIdx = -1;

            // Both pile-base spring columns are always present; any strain columns follow at keys
            // 2 and up.
            resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_AxialSpringForce, EResVarType.Data, Anl.Out_PileBaseForces, " (" + Anl.Unt_Force + ")");
            resSet.Variables[++resIdx] = new ResultVariable(Anl.Out_LateralSpringForce, EResVarType.Data, Anl.Out_PileBaseForces, " (" + Anl.Unt_Force + ")");

            if (setTyp == Anl.Out_FinalPileBaseForces)
            {
                // Initial spring strains are added only for the final pile-base set, and need
                // "C·σ′" as well as DOF data for the pile-base element type.
                CatFlg[Anl.Out_InitialSpringStrains + setTyp] = Analysis.Var.ContainsKey("C·σ′") && FENode.Dof.ContainsKey(EFEType.PileBase);
                if (CatFlg[Anl.Out_InitialSpringStrains + setTyp])
                {
                    Dictionary<EFEDof, Int32> dofs = FENode.Dof[EFEType.PileBase][EFEDofType.Strain];
                    Int32 numDofs = FENode.Dof[EFEType.PileBase][EFEDofType.Strain].Keys.ToArray().Length;
                    for (Int32 i = 0; i < numDofs; i++)
                        resSet.Variables[++resIdx] = new ResultVariable("ε[" + dofs.ToArray()[i].Key.ToString() + ",i]", EResVarType.Data, Anl.Out_InitialSpringStrains, null);
                }
            }
        }
    }
}
