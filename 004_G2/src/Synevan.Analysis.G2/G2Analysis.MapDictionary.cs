/*
 * Builds, for each analysis type, a nested lookup of the result quantities available for each
 * element type and DOF group. Each quantity is a five-string entry holding an output group, a
 * category, a display label, a variable symbol and a DOF name or fixed token. SetMapDictionary
 * lazily creates the shared MapDic and MapTyp fields, then fills MapDic[anlTyp]. What it adds
 * depends on the analysis type, the type it continues from, the variable keys present in Var, the
 * DOF tables in FENode.Dof, the stage's dimensionality and the ResetDisplacements setting. A
 * repeated call replaces the lists it writes, and entries for other keys remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Data;
using Telmeza.Fem;
using Synevan.Shapes;

namespace Synevan.Analysis.G2
{
    public partial class G2Analysis
    {
        /// <summary>
        /// Fills MapDic[anlTyp] for the current stage. fromTyp only matters for the six cases
        /// grouped at the top of the switch. If fromTyp is not NoAnalysis, StartFromZero,
        /// DynamicAnalysis, ConsolidationAnalysis or SlopeStabilityAnalysis, those cases add
        /// nothing, and MapDic[anlTyp] stays as it was, which is empty on first use. result is read
        /// only to choose between effective-stress and total-stress wording for solid entries.
        /// Analysis types without a case here also end with just the empty inner dictionary.
        /// </summary>
        private void SetMapDictionary(EAnalysisType anlTyp, EAnalysisType fromTyp, StageResults result)
        {
            // Created once and kept on the instance, so lists built for other analysis types
            // survive later calls. The nesting is analysis type, then result type, then element
            // type, then DOF group, then the ordered list of five-string entries.
            if (MapDic == null) MapDic = new Dictionary<EAnalysisType, Dictionary<EResType, Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>>>();
            // Built only on the first call; later calls leave it untouched even if this method
            // changes.
            if (MapTyp == null)
            {
                // Maps each result type to shape classes: Structural to solids, Soil to the plate,
                // pile, nail, geogrid and connector classes, and BC to an empty list.
                MapTyp = new Dictionary<EResType, List<Type>>();
                MapTyp[EResType.Structural] = new List<Type>() { typeof(Solid) };
                MapTyp[EResType.Soil] = new List<Type>() { typeof(Plate), typeof(Pile), typeof(Nail), typeof(GeoGrid), typeof(Connector) };
                MapTyp[EResType.BC] = new List<Type>();
            }
            // typ is reused as the current element type by every block below. Each block checks
            // that FENode.Dof has both the element type and the DOF group before indexing, so a
            // missing key skips that block instead of throwing.
            EFEType typ;
            // Only used to relabel zz components: in axisymmetric stages, zz inside a DOF name is
            // shown as θθ.
            EDimensionality dim = Stage.Dimensionality;
            // Ensures the per-analysis level exists even when the switch adds nothing below it.
            if (!MapDic.ContainsKey(anlTyp)) MapDic[anlTyp] = new Dictionary<EResType, Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>>();
            switch (anlTyp)
            {
                // These six analysis types share one branch and produce identical lists for the
                // same Var, DOF tables and settings.
                case EAnalysisType.StartFromZero:
                case EAnalysisType.StartFromPrevious:
                case EAnalysisType.StartFromCycStage:
                case EAnalysisType.ConsolidationAnalysis:
                case EAnalysisType.DynamicAnalysis:
                case EAnalysisType.SlopeStabilityAnalysis:
                    // Entries are built only when continuing from one of these types. For example,
                    // anlTyp StartFromPrevious with fromTyp SeepageAnalysis goes straight to the
                    // break with nothing added.
                    if (fromTyp == EAnalysisType.NoAnalysis || fromTyp == EAnalysisType.StartFromZero || fromTyp == EAnalysisType.DynamicAnalysis || fromTyp == EAnalysisType.ConsolidationAnalysis || fromTyp == EAnalysisType.SlopeStabilityAnalysis)
                    {
                        // A missing ResetDisplacements value counts as No. When the value is Yes,
                        // every strain entry and the whole displacement and reaction block at the
                        // end are left out. Stresses, forces, hardening, creep scalars and initial
                        // strains are still listed.
                        bool resetOn = (this.Info.GetValue("ResetDisplacements") != null) && ((EYesNo)this.Info.GetValue("ResetDisplacements") == EYesNo.Yes);

                        // Solid entries are filed under the Structural result type.
                        if (!MapDic[anlTyp].ContainsKey(EResType.Structural)) MapDic[anlTyp][EResType.Structural] = new Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>();
                        typ = EFEType.Solid;
                        // The stress-related solid entries are built from the Pore DOF group. num
                        // and lstDof come from that group's keys, and each per-component loop adds
                        // one entry per key in key order.
                        if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Structural].ContainsKey(typ)) MapDic[anlTyp][EResType.Structural][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            int num = FENode.Dof[typ][EFEDofType.Pore].Count;
                            List<string[]> listDofString = new List<string[]>();
                            EFEDof[] lstDof = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            // stressSet is the first variable in the final-stress result set whose
                            // category is effective stresses. It is null if the set or such a
                            // variable is missing. It only decides the wording: with it, labels
                            // read σ′[..] under the effective-stress category; without it, they
                            // read σ[..] under total stresses. The variable symbol stays σ′ᵢ
                            // either way.
                            ResultVariable stressSet = result[EResType.Structural].ResultSets.ContainsKey(Synevan.Localize.Resources.Anl.Out_FinalStresses) && result[EResType.Structural].ResultSets[Synevan.Localize.Resources.Anl.Out_FinalStresses].Variables.Any(v => v.Value.Category == Synevan.Localize.Resources.Anl.Out_EffectiveStresses) ?
                                result[EResType.Structural].ResultSets[Synevan.Localize.Resources.Anl.Out_FinalStresses].Variables.FirstOrDefault(v => v.Value.Category == Synevan.Localize.Resources.Anl.Out_EffectiveStresses).Value : null;

                            // Component entries put the raw DOF name at index 4, and in the label
                            // swap zz for θθ in axisymmetric stages. A DOF named zz becomes σ′[θθ]
                            // there and σ′[zz] in other stages. With no effective-stress variable
                            // it becomes σ[θθ] or σ[zz].
                            if (this.Var.ContainsKey("σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, (stressSet != null) ? Synevan.Localize.Resources.Anl.Out_EffectiveStresses : Synevan.Localize.Resources.Anl.Out_TotalStresses, ((stressSet != null) ? "σ′[" : "σ[") + lstDof[i].ToString().Replace("zz", dim == EDimensionality.Axisymmetric ? "θθ" : "zz") + "]", "σ′ᵢ", lstDof[i].ToString() });

                                // If the pore DOF itself is among the keys, it gets one
                                // excess-pressure entry p[e], still read through the σ′ᵢ symbol.
                                if (lstDof.Contains(EFEDof.Pore)) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_PorePressures, Synevan.Localize.Resources.Anl.Out_ExcessPressures, "p[e]", "σ′ᵢ", EFEDof.Pore.ToString() });
                            }

                            // Every material-variable key adds a hardening entry labelled with
                            // FENode.MatVar's text for that key. Unlike the stress components,
                            // this is not gated on Var containing σ′ᵢ, only on the solid Pore
                            // group existing.
                            foreach (EFEDof k in FENode.MatVar.Keys)
                                listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_Hardening, FENode.MatVar[k], "σ′ᵢ", k.ToString() });

                            // Total, plastic and elastic strain components follow the same per-DOF
                            // pattern, with label suffixes none, ,p and ,e. For example, zz in an
                            // axisymmetric stage gives ε[θθ], ε[θθ,p] and ε[θθ,e]. Each group
                            // needs its own Var key and is dropped when resetOn is true.
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Strains, Synevan.Localize.Resources.Anl.Out_TotalStrains, "ε[" + lstDof[i].ToString().Replace("zz", dim == EDimensionality.Axisymmetric ? "θθ" : "zz") + "]", "εᵢ", lstDof[i].ToString() });

                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Strains, Synevan.Localize.Resources.Anl.Out_PlasticStrains, "ε[" + lstDof[i].ToString().Replace("zz", dim == EDimensionality.Axisymmetric ? "θθ" : "zz") + ",p]", "εᵖᵢ", lstDof[i].ToString() });

                            if (!resetOn && this.Var.ContainsKey("εᵉᵢ")) for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Strains, Synevan.Localize.Resources.Anl.Out_ElasticStrains, "ε[" + lstDof[i].ToString().Replace("zz", dim == EDimensionality.Axisymmetric ? "θθ" : "zz") + ",e]", "εᵉᵢ", lstDof[i].ToString() });

                            // Initial-strain entries share the Cᵢ·σ′ᵢ symbol. There is one per
                            // stress DOF, labelled ε[dof,i] with the DOF name as it stands. There
                            // is also one per material variable, labelled with its text followed
                            // by iniStrain.
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lstDof[i] + ",i]", "Cᵢ·σ′ᵢ", lstDof[i].ToString() });

                                foreach (EFEDof k in FENode.MatVar.Keys)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_InitialStrains, FENode.MatVar[k] + "iniStrain", "Cᵢ·σ′ᵢ", k.ToString() });
                            }

                            // Creep entries exist only when Creep is set. Creep strains honour
                            // resetOn like the other strain groups.
                            if (this.Creep)
                            {
                                if (!resetOn && this.Var.ContainsKey("εᶜᵢ")) for (int i = 0; i < num; i++)
                                        listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Strains, Synevan.Localize.Resources.Anl.Out_CreepStrains, "ε[" + lstDof[i].ToString().Replace("zz", dim == EDimensionality.Axisymmetric ? "θθ" : "zz") + ",c]", "εᶜᵢ", lstDof[i].ToString() });

                                // pᵥ and Φᶜ are single scalar entries, so index 4 holds the token
                                // nodNmb instead of a DOF name. Neither depends on resetOn.
                                if (this.Var.ContainsKey("pᵥ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_VirginStress, "pᵥ", "pᵥ", "nodNmb" });

                                if (this.Var.ContainsKey("Φᶜ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_CreepPotential, "Φᶜ", "Φᶜ", "nodNmb" });
                            }
                            // The list is assigned, not appended, so a repeated call for the same
                            // analysis type rebuilds it from scratch.
                            MapDic[anlTyp][EResType.Structural][typ][EFEDofType.Pore] = listDofString;
                        }

                        // Plate, pile, embedded pile base, nail, geogrid, connector and fixed-node
                        // entries go under the Soil result type. Each block below requires the σ′ᵢ
                        // symbol in Var and a Pore DOF group for its element type.
                        if (!MapDic[anlTyp].ContainsKey(EResType.Soil)) MapDic[anlTyp][EResType.Soil] = new Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>();
                        typ = EFEType.Plate;
                        // Plate entries use the fixed tokens m and n at index 4 rather than DOF
                        // keys. Bending moment reads m, normal force reads n, total and plastic
                        // strain read n, and elastic curvature κ[e] reads m. Only the initial
                        // strains loop over the Pore DOF keys.
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            // Only the initial-strain loop uses these keys; num is their count.
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PlateForces, Synevan.Localize.Resources.Anl.Out_BendingMoment, "σ′ᵢ", "m" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PlateForces, Synevan.Localize.Resources.Anl.Out_NormalForce, "σ′ᵢ", "n" });
                            // The three strain entries each need their own Var key and are
                            // suppressed by resetOn, in the same way as the solid strain
                            // components.
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε", "εᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε[p]", "εᵖᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵉᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "κ[e]", "εᵉᵢ", "m" });
                            // Adds one initial-strain entry per Pore DOF key, labelled ε[key,i],
                            // with that key at index 4.
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            // Replaces any plate list stored by an earlier call for this analysis
                            // type.
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Pile entries mirror the plate block; only the force category differs.
                        typ = EFEType.Pile;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PileForces, Synevan.Localize.Resources.Anl.Out_BendingMoment, "σ′ᵢ", "m" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PileForces, Synevan.Localize.Resources.Anl.Out_NormalForce, "σ′ᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε", "εᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε[p]", "εᵖᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵉᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "κ[e]", "εᵉᵢ", "m" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Embedded pile bases list axial (Rx) and lateral (Ry) spring forces
                        // twice, once under pile forces and once under nail forces, giving four
                        // force entries. They have no strain entries, and their initial entries
                        // use the spring-strain category.
                        typ = EFEType.EmbeddedPileBase;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PileForces, Synevan.Localize.Resources.Anl.Out_AxialSpringForce, "σ′ᵢ", "Rx" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_PileForces, Synevan.Localize.Resources.Anl.Out_LateralSpringForce, "σ′ᵢ", "Ry" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NailForces, Synevan.Localize.Resources.Anl.Out_AxialSpringForce, "σ′ᵢ", "Rx" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NailForces, Synevan.Localize.Resources.Anl.Out_LateralSpringForce, "σ′ᵢ", "Ry" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialSpringStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            // Stored under the Pore group of the EmbeddedPileBase element type
                            // within Soil.
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Nail entries follow the plate pattern under the nail-forces category.
                        typ = EFEType.Nail;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NailForces, Synevan.Localize.Resources.Anl.Out_BendingMoment, "σ′ᵢ", "m" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NailForces, Synevan.Localize.Resources.Anl.Out_NormalForce, "σ′ᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε", "εᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε[p]", "εᵖᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵉᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "κ[e]", "εᵉᵢ", "m" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Geogrid entries have only a normal force on n. The initial-strain
                        // entries are added before the strain entries, so the list order differs
                        // from the plate, pile, nail and connector blocks. The elastic-curvature
                        // entry is not included.
                        typ = EFEType.GeogridRot;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_GeogridForces, Synevan.Localize.Resources.Anl.Out_NormalForce, "σ′ᵢ", "n" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε", "εᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε[p]", "εᵖᵢ", "n" });
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Connector entries carry a normal force plus total and plastic strain on
                        // n, with the per-key initial strains last.
                        typ = EFEType.Connector;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_ConnectorForces, Synevan.Localize.Resources.Anl.Out_NormalForce, "σ′ᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε", "εᵢ", "n" });
                            if (!resetOn && this.Var.ContainsKey("εᵖᵢ")) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_Strains, "ε[p]", "εᵖᵢ", "n" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Fixed nodes get one nodal-moment entry on m and, when Cᵢ·σ′ᵢ exists, one
                        // initial nodal strain ε[m,i]. The Pore DOF keys are not read here; only
                        // the group's presence is checked.
                        typ = EFEType.Fixed;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();

                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalMoments, "m", "σ′ᵢ", "m" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_InitialNodalStrains, "ε[m,i]", "Cᵢ·σ′ᵢ", "m" });
                            }
                            MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Pore] = listDofString;
                        }

                        // Pile base and anchor entries go under the BC result type.
                        if (!MapDic[anlTyp].ContainsKey(EResType.BC)) MapDic[anlTyp][EResType.BC] = new Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>();
                        // Pile bases list axial (Rx) and lateral (Ry) spring forces, plus one
                        // initial spring strain per Pore DOF key, all in the final pile-base force
                        // group.
                        typ = EFEType.PileBase;
                        if (this.Var.ContainsKey("σ′ᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Pore))
                        {
                            if (!MapDic[anlTyp][EResType.BC].ContainsKey(typ)) MapDic[anlTyp][EResType.BC][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.Pore].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalPileBaseForces, Synevan.Localize.Resources.Anl.Out_PileBaseForces, Synevan.Localize.Resources.Anl.Out_AxialSpringForce, "σ′ᵢ", "Rx" });
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalPileBaseForces, Synevan.Localize.Resources.Anl.Out_PileBaseForces, Synevan.Localize.Resources.Anl.Out_LateralSpringForce, "σ′ᵢ", "Ry" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalPileBaseForces, Synevan.Localize.Resources.Anl.Out_InitialSpringStrains, "ε[" + lst[i] + ",i]", "Cᵢ·σ′ᵢ", lst[i].ToString() });
                            }
                            MapDic[anlTyp][EResType.BC][typ][EFEDofType.Pore] = listDofString;
                        }
                        // Anchors depend on the Fᵢ symbol and the AnchorForce1 DOF group instead
                        // of σ′ᵢ and Pore, and their list is stored under AnchorForce1. The normal
                        // force uses the token N. Initial strains are gated on Cᵢ·σ′ᵢ but carry
                        // the symbol εFᵢ.
                        typ = EFEType.Anchor;
                        if (this.Var.ContainsKey("Fᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.AnchorForce1))
                        {
                            if (!MapDic[anlTyp][EResType.BC].ContainsKey(typ)) MapDic[anlTyp][EResType.BC][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            // num counts the AnchorForce1 keys, and each key adds one
                            // initial-strain entry labelled ε[key,i].
                            EFEDof[] lst = FENode.Dof[typ][EFEDofType.AnchorForce1].Keys.ToArray();
                            int num = lst.Length;
                            List<string[]> listDofString = new List<string[]>();
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalAnchorForce, Synevan.Localize.Resources.Anl.Out_AnchorForce, Synevan.Localize.Resources.Anl.Out_NormalForce, "Fᵢ", "N" });
                            if (this.Var.ContainsKey("Cᵢ·σ′ᵢ"))
                            {
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalAnchorForce, Synevan.Localize.Resources.Anl.Out_InitialStrains, "ε[" + lst[i] + ",i]", "εFᵢ", lst[i].ToString() });
                            }
                            MapDic[anlTyp][EResType.BC][typ][EFEDofType.AnchorForce1] = listDofString;
                        }

                        // Guarantees the Structural level exists for the blocks below, which index
                        // it directly.
                        if (!MapDic[anlTyp].ContainsKey(EResType.Structural)) MapDic[anlTyp][EResType.Structural] = new Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>();
                        typ = EFEType.Solid;
                        // Solid Temp DOFs produce at most one entry: p[e] on the pₑᵢ symbol, and
                        // only if EFEDof.Temp is among the group's keys. If the group exists
                        // without that key, an empty list is still stored under Temp.
                        if (this.Var.ContainsKey("pₑᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Temp))
                        {
                            if (!MapDic[anlTyp][EResType.Structural].ContainsKey(typ)) MapDic[anlTyp][EResType.Structural][typ] = new Dictionary<EFEDofType, List<string[]>>();
                            // num is taken from the Temp group but is not used in this block; only
                            // the membership test on lstDof matters.
                            int num = FENode.Dof[typ][EFEDofType.Temp].Count;
                            List<string[]> listDofString = new List<string[]>();
                            EFEDof[] lstDof = FENode.Dof[typ][EFEDofType.Temp].Keys.ToArray();

                            if (lstDof.Contains(EFEDof.Temp)) listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_PorePressures, Synevan.Localize.Resources.Anl.Out_ExcessPressures, "p[e]", "pₑᵢ", EFEDof.Temp.ToString() });

                            MapDic[anlTyp][EResType.Structural][typ][EFEDofType.Temp] = listDofString;
                        }

                        // Displacements and nodal reactions are listed only when uᵢ exists and
                        // resetOn is false. The reaction entries carry the symbol Rᵢ, which is not
                        // itself checked in Var.
                        if (!resetOn && this.Var.ContainsKey("uᵢ"))
                        {
                            // Solids list all displacements first and then all reactions. For DOF
                            // keys A and B the order is u[A], u[B], R[A], R[B].
                            typ = EFEType.Solid;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Structural].ContainsKey(typ)) MapDic[anlTyp][EResType.Structural][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, "u[" + lst[i] + "]", "uᵢ", lst[i].ToString() });
                                for (int i = 0; i < num; i++)
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalStresses, Synevan.Localize.Resources.Anl.Out_NodalReactions, "R[" + lst[i] + "]", "Rᵢ", lst[i].ToString() });
                                MapDic[anlTyp][EResType.Structural][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Plate entries interleave per DOF: the displacement, then the
                            // reaction. The DOF whose name is θ is shown bare as θ, and its
                            // reaction as M. For example, keys d and θ give u[d], R[d], θ, M.
                            typ = EFEType.Plate;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                // MapDic[anlTyp][EResType.Soil] is indexed without creating it. It
                                // exists because it was created earlier in this branch, so this
                                // block must stay after that step.
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    string dofStr = lst[i].ToString();
                                    // The conditional pieces wrap only non-θ names: d becomes
                                    // u[d], while θ stays θ.
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, (dofStr != "θ" ? "u[" : "") + dofStr + (dofStr != "θ" ? "]" : ""), "uᵢ", dofStr });
                                    // Likewise, d becomes R[d] and θ becomes M, with no brackets.
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, (dofStr != "θ" ? "R[" +dofStr : "M") + (dofStr != "θ" ? "]" : ""), "Rᵢ", dofStr });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Piles use the same interleaved displacement and reaction pattern as
                            // plates.
                            typ = EFEType.Pile;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    string dofStr = lst[i].ToString();
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, (dofStr != "θ" ? "u[" : "") + dofStr + (dofStr != "θ" ? "]" : ""), "uᵢ", dofStr });
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, (dofStr != "θ" ? "R[" + dofStr : "M") + (dofStr != "θ" ? "]" : ""), "Rᵢ", dofStr });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Nails use the same interleaved pattern, including the θ to M swap.
                            typ = EFEType.Nail;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    string dofStr = lst[i].ToString();
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, (dofStr != "θ" ? "u[" : "") + dofStr + (dofStr != "θ" ? "]" : ""), "uᵢ", dofStr });
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, (dofStr != "θ" ? "R[" + dofStr : "M") + (dofStr != "θ" ? "]" : ""), "Rᵢ", dofStr });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Geogrid displacement entries use the same interleaved pattern as
                            // plates.
                            typ = EFEType.GeogridRot;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    string dofStr = lst[i].ToString();
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, (dofStr != "θ" ? "u[" : "") + dofStr + (dofStr != "θ" ? "]" : ""), "uᵢ", dofStr });
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, (dofStr != "θ" ? "R[" + dofStr : "M") + (dofStr != "θ" ? "]" : ""), "Rᵢ", dofStr });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Connectors use the same interleaved pattern as plates.
                            typ = EFEType.Connector;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    string dofStr = lst[i].ToString();
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, (dofStr != "θ" ? "u[" : "") + dofStr + (dofStr != "θ" ? "]" : ""), "uᵢ", dofStr });
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, (dofStr != "θ" ? "R[" + dofStr : "M") + (dofStr != "θ" ? "]" : ""), "Rᵢ", dofStr });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                            // Fixed nodes use the bare DOF name as both the displacement label and
                            // the reaction label. There is no u[..] or R[..] wrapping and no θ to
                            // M swap.
                            typ = EFEType.Fixed;
                            if (FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Disp))
                            {
                                if (!MapDic[anlTyp][EResType.Soil].ContainsKey(typ)) MapDic[anlTyp][EResType.Soil][typ] = new Dictionary<EFEDofType, List<string[]>>();
                                EFEDof[] lst = FENode.Dof[typ][EFEDofType.Disp].Keys.ToArray();
                                int num = lst.Length;
                                List<string[]> listDofString = new List<string[]>();
                                for (int i = 0; i < num; i++)
                                {
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_Displacements, Synevan.Localize.Resources.Anl.Out_TotalDisplacements, lst[i].ToString(), "uᵢ", lst[i].ToString() });
                                    listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_FinalForces, Synevan.Localize.Resources.Anl.Out_NodalReactions, lst[i].ToString(), "Rᵢ", lst[i].ToString() });
                                }
                                MapDic[anlTyp][EResType.Soil][typ][EFEDofType.Disp] = listDofString;
                            }
                        }
                    }
                    // Analysis types not listed in the switch skip all building and keep only the
                    // per-analysis dictionary created above.
                    break;
                // Seepage ignores fromTyp and resetOn and only lists solid seepage pressures.
                case EAnalysisType.SeepageAnalysis:
                    #region SeepageAnalysis

                    if (!MapDic[anlTyp].ContainsKey(EResType.Structural)) MapDic[anlTyp][EResType.Structural] = new Dictionary<EFEType, Dictionary<EFEDofType, List<string[]>>>();
                    typ = EFEType.Solid;
                    // Adds one p[s] entry per Temp DOF key on the pˢᵢ symbol. All entries share
                    // the same label and differ only at index 4; for example, two Temp keys give
                    // two p[s] entries.
                    if (this.Var.ContainsKey("pˢᵢ") && FENode.Dof.ContainsKey(typ) && FENode.Dof[typ].ContainsKey(EFEDofType.Temp))
                    {
                        if (!MapDic[anlTyp][EResType.Structural].ContainsKey(typ)) MapDic[anlTyp][EResType.Structural][typ] = new Dictionary<EFEDofType, List<string[]>>();
                        int num = FENode.Dof[typ][EFEDofType.Temp].Count;
                        List<string[]> listDofString = new List<string[]>();
                        EFEDof[] lstDof = FENode.Dof[typ][EFEDofType.Temp].Keys.ToArray();

                        for (int i = 0; i < num; i++)
                            listDofString.Add(new string[] { Synevan.Localize.Resources.Anl.Out_PorePressures, Synevan.Localize.Resources.Anl.Out_SeepagePressures, "p[s]", "pˢᵢ", lstDof[i].ToString() });
                        // Stored under the solid Temp group and replaces any earlier seepage list
                        // for this analysis type.
                        MapDic[anlTyp][EResType.Structural][typ][EFEDofType.Temp] = listDofString;
                    }
                    break;
                    #endregion
            }
        }
    }
}
