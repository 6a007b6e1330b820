/*
 * Turns the analysis mesh into solver-ready numerics. PostBuild adds spring elements where pile
 * bases meet embedded elements. SetElementDictionary creates, on first use, the per-element-type
 * dictionaries: Elt, Nod, NbrDom, NbrCrs and the static FElement and FENode tables. Finalise
 * prunes empty entries, builds dof maps and a Dfm per assembly type, numbers every node's dofs and
 * allocates the state arrays through InitVars. The FElement and FENode tables are static, so they
 * outlive any one instance. SetElementDictionary must therefore run for each element type before
 * Finalise, and Finalise before TotDof, node start indices or Analysis.Var are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Synevan.Shapes;
using Synevan.Data;
using Telmeza.Extensions;
using Telmeza.Mesh.D2;
using Synevan.Mesh;
using Sp.Agent.Core.Execution;
using Synevan.Numeric;
using Telmeza.Fem;

namespace Synevan.Analysis.G2
{
    /// <summary>
    /// G2FEM stands for Finite Element Model and is constructed from a G2Analysis model without any numerics. 
    /// This model builds on the original mesh but has all numerics so that it can serve as strict input for the
    /// finite element solver framework.
    /// </summary>
    public partial class G2FEM
    {
        /// <summary>
        /// Adds spring elements at the base locations of piles.
        /// </summary>
        public G2FEM PostBuild(SortedList<EAnalysisType, List<EAnalysisPhase>> Analyses)
        {
            // Walks the Mesh.Brp levels from the top dimension down to 0. For each feature type it
            // visits every domain that owns simplices. Only a feature that is a SynevanFeature
            // gets any work.
            for (int d = Mesh.Dim; d >= 0; d--)
                foreach (Type key in FeatureTypes)
                    foreach (D2Domain dom in Mesh.Brp[d].Dom.Where(n => n.Smp.Count > 0))
                        if (dom.Shp.ContainsFeature(key) && dom.Shp.Features[key] is SynevanFeature Feature)
                            switch (key.Name)
                            {
                                // Only the Pile feature is handled; any other type name passes
                                // through the switch without effect.
                                case "Pile":
                                    Pile pile = Feature as Pile;
                                    double[] BaseCrd = null;
                                    // No spring is made when the pile has no base location or when
                                    // its elastic zone is the stem.
                                    if (pile.BaseLocation != EPileBaseLocation.None && pile.ElasticZone != EElasticZone.Stem)
                                    {
                                        BaseCrd = pile.BaseCrd();
                                        if (BaseCrd != null)
                                        {
                                            // Scales the base coordinate by Mesh.SclFct before
                                            // comparing it with simplex centres. For example, a
                                            // base at (2, -10) with factor 0.1 becomes (0.2, -1).
                                            BaseCrd = Vec.Multiply(BaseCrd, Mesh.SclFct);
                                            // Elt[dom] must already hold a FiniteElement2DEmbedded
                                            // list for this domain, otherwise the dictionary
                                            // indexer throws. Each embedded element's faces are
                                            // searched for one whose centre matches the base
                                            // within 1e-12.
                                            foreach (G2FElement element in Elt[dom][EFEType.FiniteElement2DEmbedded])
                                            {
                                                foreach (D2Simplex smp in element.Smp.Fce)
                                                    if (Vec.Equal(smp.Cnt, BaseCrd, 1e-12))
                                                    {
                                                        // A face domain with no type yet becomes a spring
                                                        // point. A domain that already has a type keeps it,
                                                        // yet the spring-point dictionaries and the spring
                                                        // are still set up below.
                                                        if ((smp.Dom as D2Domain).FEType == EFEType.None)
                                                            (smp.Dom as D2Domain).FEType = EFEType.SpringPoint;

                                                        // Creates the element type dictionaries -- but only if they do not exist yet.
                                                        this.SetElementDictionary(smp.Dom as D2Domain, EFEType.SpringPoint, Analyses);

                                                        // Create spring element if the spring dof dictionary exists.
                                                        if (FElement.DofTyp.ContainsKey(EFEType.SpringPoint) && FElement.DofTyp[EFEType.SpringPoint] != null)
                                                            this.FormSpring(d, smp, BaseCrd, element);
                                                    }
                                            }
                                        }
                                    }
                                    break;
                            }
            // Returns the same instance so the call can be chained.
            return this;
        }

        /// <summary>
        /// Its mission it to set up all required numerical dictionaries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            // Hands this instance, two fixed identifiers and an empty argument list to the
            // execution service, which runs the initialisation. No type arguments are passed and
            // nothing is returned.
            PermutedExecutionServices2.ExecuteMethod(this, "9e862363db164426aee6daa6cdf8978c", "BCA060F10E9BD15045AF1E7DBA8999EA", new object[] { }, (Type[])null, (Type[])null);
        }
      
        /// <summary>
        /// Removes objects from memory that are not needed for the calculations.
        /// </summary>
        public void Finalise()
        {
            // Forces a full collection of all generations before the dictionaries are rebuilt.
            GC.Collect(2);

            // Element types whose dof list is null are dropped first, because the loops further
            // down enumerate DofTyp values and would fail on a null. The keys are copied with
            // ToArray so the removal does not disturb the enumeration.
            foreach (var femTyp in Telmeza.Fem.FElement.DofTyp.Keys.ToArray())
                if (Telmeza.Fem.FElement.DofTyp[femTyp] == null)
                    Telmeza.Fem.FElement.DofTyp.Remove(femTyp);

            // Remove all nodes in Nod that have no element type - do not perform analysis
                List<EFEType> delKeys = new List<EFEType>();
                // Keys are gathered in lists and removed only after each inner loop, since a
                // Dictionary cannot change while it is enumerated. delDofs is reused and cleared
                // for each element type.
                List<EFEDofType> delDofs = new List<EFEDofType>();
                foreach (KeyValuePair<EFEType, Dictionary<EFEDofType, List<G2FENode>>> d in Nod)
                {
                    foreach (KeyValuePair<EFEDofType, List<G2FENode>> e in d.Value)
                        if (e.Value.Count == 0)
                            delDofs.Add(e.Key);
                    foreach (EFEDofType remove in delDofs)
                        d.Value.Remove(remove);
                    // An element type is dropped only when every one of its dof lists was empty
                    // and has been removed.
                    if (d.Value.Count == 0)
                        delKeys.Add(d.Key);
                    delDofs.Clear();
                }
                foreach (EFEType remove in delKeys)
                    Nod.Remove(remove);

            // Remove all boundary features in Bnd that have no boundaries
                List<D2Domain> domKeys = new List<D2Domain>();
                List<SynevanFeature> delFeatures = new List<SynevanFeature>();
                // Same pruning for boundaries: empty feature lists go first, then domains left
                // without features.
                foreach (KeyValuePair<D2Domain, Dictionary<SynevanFeature, List<G2FEBoundary>>> e in Bnd)
                {
                    foreach (KeyValuePair<SynevanFeature, List<G2FEBoundary>> f in e.Value)
                        if (f.Value.Count == 0)
                            delFeatures.Add(f.Key);
                    foreach (SynevanFeature remove in delFeatures)
                        e.Value.Remove(remove);
                    if (e.Value.Count == 0)
                        domKeys.Add(e.Key);
                    delFeatures.Clear();
                }
                foreach (D2Domain remove in domKeys)
                    Bnd.Remove(remove);

            // Remove all element types in Elt that have no elements
                List<D2Domain> domKeys2 = new List<D2Domain>();
                List<EFEType> delKeys2 = new List<EFEType>();
                // Same pruning for elements: empty element-type lists go first, then domains left
                // with no element types.
                foreach (KeyValuePair<D2Domain, SortedDictionary<EFEType, List<G2FElement>>> d in Elt)
                {
                    foreach (KeyValuePair<EFEType, List<G2FElement>> e in d.Value)
                        if (e.Value.Count == 0)
                            delKeys2.Add(e.Key);
                    foreach (EFEType remove in delKeys2)
                        d.Value.Remove(remove);
                    if (d.Value.Count == 0)
                        domKeys2.Add(d.Key);
                    delKeys2.Clear();
                }
                foreach (D2Domain remove in domKeys2)
                    Elt.Remove(remove);

            // Each remaining element type maps through TypAsm to an assembly type, and several
            // element types can share one. SetDof therefore runs only the first time an (assembly
            // type, dof type) pair is seen.
            foreach (EFEType femTyp in Telmeza.Fem.FElement.DofTyp.Keys)
            {
                EFEType assType = Telmeza.Fem.FElement.TypAsm[femTyp];
                if (!Telmeza.Fem.FENode.Dof.ContainsKey(assType))
                    Telmeza.Fem.FENode.Dof[assType] = new Dictionary<EFEDofType, Dictionary<EFEDof, int>>();
                foreach (EFEDofType dof in Telmeza.Fem.FElement.DofTyp[femTyp])
                    if (!Telmeza.Fem.FENode.Dof[assType].ContainsKey(dof))
                        Telmeza.Fem.FENode.Dof[assType][dof] = SetDof(assType, dof);
            }

            // One Dfm is kept per assembly type, built once from that type's dof map.
            foreach (EFEType femTyp in Telmeza.Fem.FElement.DofTyp.Keys)
            {
                EFEType assType = FElement.TypAsm[femTyp];
                if (!Dfm.ContainsKey(assType))
                    Dfm[assType] = InitDfm(assType, Mesh.Dim, Telmeza.Fem.FENode.Dof[assType], Info.Dimensionality);
            }

            // 1. Loop all nodal types
            Dictionary<EFEType, Dictionary<EFEDofType, SortedDictionary<int, G2FENode>>> allNod = new Dictionary<EFEType, Dictionary<EFEDofType, SortedDictionary<int, G2FENode>>>();
            // allNod re-sorts each element and dof type's nodes by ID, so the numbering below
            // follows ID order rather than insertion order. A repeated ID keeps the node seen
            // last.
            foreach (EFEType nod in Nod.Keys)
            {
                if (!allNod.ContainsKey(nod)) allNod[nod] = new Dictionary<EFEDofType, SortedDictionary<int, G2FENode>>();
                // 2. Loop all DOF
                foreach (EFEDofType dofTyp in Nod[nod].Keys)
                {
                    // Each dof type has one running counter shared by all element types. It starts
                    // at 0 unless an earlier call left a value.
                    if (!TotDof.ContainsKey(dofTyp)) TotDof[dofTyp] = 0;
                    if (!allNod[nod].ContainsKey(dofTyp)) allNod[nod][dofTyp] = new SortedDictionary<int, G2FENode>();
                    if (Nod[nod].ContainsKey(dofTyp))
                    {
                        foreach (G2FENode n in Nod[nod][dofTyp])
                            allNod[nod][dofTyp][n.ID] = n;
                    }
                }
            }

            // Set the material dofs from the FE type associated with the material category.
            foreach (Material material in Analysis.Materials.Keys)
            {
                Type materialCategoryType = material.Category.GetType();
                // The element type for a material is read by reflection from the AssociatedFEType
                // attribute on the enum field named after the material's category.
                EFEType femType = materialCategoryType.GetField(material.Category.ToString()).FirstAttribute<AssociatedFEType>().FEType;
                // Each dof dictionary is copied, so adding hardening dofs for one material leaves
                // FENode.Dof and the other materials unchanged. When the element type has no dof
                // map, the material keeps an empty dictionary.
                FENode.MatDof[material] = new Dictionary<EFEDofType, Dictionary<EFEDof, int>>();
                if (FENode.Dof.ContainsKey(femType))
                    foreach (var dofType in FENode.Dof[femType])
                        FENode.MatDof[material].Add(dofType.Key, new Dictionary<EFEDof, int>(dofType.Value));

                // 4. Add hardening for those nodes where CMNorm is hardening.
                if (Analysis.Hardening && FENode.MatDof[material].ContainsKey(EFEDofType.Stress))
                {
                    // AddHardeningDof returns the stress dof map that replaces the material's
                    // copy.
                    FENode.MatDof[material][EFEDofType.Stress] = G2Extensions.AddHardeningDof(material, FENode.MatDof[material][EFEDofType.Stress], FENode.MatVar);
                }

                // 5. Apply transformation matrix if it is required.
                G2Extensions.SetTransformMatrices(material, Info.Dimensionality);
            }

            // The same for the materials of the driver table.
            foreach (var match in Telmeza.Extensions.Tables.MatDrv.Keys)
            {
                // A driver-table key carries the element type in its Value, and the table maps the
                // key to its material. A material already set by the loop above is overwritten
                // here.
                EFEType femType = match.Value;
                Material material = Telmeza.Extensions.Tables.MatDrv[match];

                FENode.MatDof[material] = new Dictionary<EFEDofType, Dictionary<EFEDof, int>>();
                if (FENode.Dof.ContainsKey(femType))
                    foreach (var dofType in FENode.Dof[femType])
                        FENode.MatDof[material].Add(dofType.Key, new Dictionary<EFEDof, int>(dofType.Value));

                // 4. Add hardening for those nodes where CMNorm is hardening.
                if (Analysis.Hardening && FENode.MatDof[material].ContainsKey(EFEDofType.Stress))
                    FENode.MatDof[material][EFEDofType.Stress] = G2Extensions.AddHardeningDof(material, FENode.MatDof[material][EFEDofType.Stress], FENode.MatVar);

                // 5. Apply transformation matrix if it is required.
                G2Extensions.SetTransformMatrices(material, Info.Dimensionality);
            }

            // Set the start index of each node and count the total dofs.
            foreach (EFEType femTyp in Nod.Keys)
                foreach (EFEDofType dofTyp in Nod[femTyp].Keys)
                    foreach (G2FENode node in allNod[femTyp][dofTyp].Values)
                    {
                        // Str is the node's first global index within its dof type, taken before
                        // the counter grows.
                        node.Str = TotDof[dofTyp];

                        // The counter grows by the element material's dof count for this dof type
                        // when the element has a material with that type; otherwise it grows by
                        // the element type's count. Example: three stress nodes with 4 dofs each
                        // get Str 0, 4 and 8 and leave TotDof[Stress] at 12.
                        TotDof[dofTyp] += (node.Elt as G2FElement).Mat != null && Telmeza.Fem.FENode.MatDof[(node.Elt as G2FElement).Mat].ContainsKey(dofTyp) ? Telmeza.Fem.FENode.MatDof[(node.Elt as G2FElement).Mat][dofTyp].Count : Telmeza.Fem.FENode.Dof[femTyp][dofTyp].Count;
                    }

            // InitVars sizes its arrays from TotDof, so it must run after the numbering above.
            Analysis.Var = InitVars();

            // Calculate the scaling factors
            var previousSTable = Telmeza.Extensions.Tables.SclFct;
            // The old scaling table is kept before InitScalingFactors replaces it, so
            // ScaleMaterialParameters can rescale the parameters from the old factors to the new
            // ones.
            Telmeza.Extensions.Tables.InitScalingFactors(Analysis.Info, Analysis.Mesh.SclFct, Info.Dimensionality);
            Telmeza.Extensions.Tables.ScaleMaterialParameters(Analysis.Par, previousSTable, Telmeza.Extensions.Tables.SclFct);

            // Set node parameters.
            SetNodeParameters();

            // Set elastic zones.
            SetElasticZones();

            // Sets reverse couplings.
            SetReversedCouplings();

            // The model is written out only when a stream has been set.
            if (stream != null)
                Write(stream);
        }

        /// <summary>
        /// Initialize all variables.
        /// </summary>
        public Dictionary<string, double[]> InitVars()
        {
            // Builds one zeroed array for each named variable that any phase of any analysis
            // needs. Names are shared between phases, so each array is allocated once however many
            // phases ask for it.
            Dictionary<string, double[]> var = new Dictionary<string, double[]>();

            // Arrays are sized from TotDof, so Finalise must have numbered the nodes. The dof type
            // a phase asks for must also exist in TotDof, or the indexer throws.
            foreach (EAnalysisType analysisType in Analysis.Analyses.Keys)
                foreach (EAnalysisPhase analysisPhase in Analysis.Analyses[analysisType])
                    switch (analysisPhase)
                    {
                        case EAnalysisPhase.WaterStatic:

                            // The static water phase only needs one value per head dof.
                            if (!var.ContainsKey("hˢ")) var["hˢ"] = new double[TotDof[EFEDofType.Head]];
                            break;

                        case EAnalysisPhase.PlasticityPiecewiseLinear:
                        case EAnalysisPhase.PlasticityInterpolation:

                            // Both plasticity variants need only the initial effective stress, one
                            // value per stress dof.
                            if (!var.ContainsKey("σ′ₒ")) var["σ′ₒ"] = new double[TotDof[EFEDofType.Stress]];
                            break;

                        case EAnalysisPhase.PlasticityNRPath:

                            // Strain arrays share the stress dof count; only the displacement
                            // array is sized by displacement dofs.
                            if (!var.ContainsKey("σ′ₒ")) var["σ′ₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εₒ")) var["εₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εᵉₒ")) var["εᵉₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("uₒ")) var["uₒ"] = new double[TotDof[EFEDofType.Displacement]];

                            break;

                        case EAnalysisPhase.PlasticityUpdatedLagrange:
                        case EAnalysisPhase.PlasticitySPC:
                        case EAnalysisPhase.PlasticityPath:
                        case EAnalysisPhase.Contact:
                        case EAnalysisPhase.PlasticitySurfaceLoad:
                        case EAnalysisPhase.ActiveTopSoilBuiltin:

                            // These phases also keep the plastic strain, on top of what the path
                            // variant stores.
                            if (!var.ContainsKey("σ′ₒ")) var["σ′ₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εₒ")) var["εₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εᵖₒ")) var["εᵖₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εᵉₒ")) var["εᵉₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("uₒ")) var["uₒ"] = new double[TotDof[EFEDofType.Displacement]];

                            break;

                        case EAnalysisPhase.UpdatedLagrange:
                        case EAnalysisPhase.Consolidation:
                        case EAnalysisPhase.ConsolidationUpdatedLagrange:

                            if (!var.ContainsKey("σ′ₒ")) var["σ′ₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εₒ")) var["εₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εᵖₒ")) var["εᵖₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("εᵉₒ")) var["εᵉₒ"] = new double[TotDof[EFEDofType.Stress]];
                            if (!var.ContainsKey("uₒ")) var["uₒ"] = new double[TotDof[EFEDofType.Displacement]];
                            // Consolidation phases add an array sized by head dofs to the stress,
                            // strain and displacement state.
                            if (!var.ContainsKey("pₑₒ")) var["pₑₒ"] = new double[TotDof[EFEDofType.Head]];

                            if (Analysis.Creep)
                            {
                                if (!var.ContainsKey("εᶜₒ")) var["εᶜₒ"] = new double[TotDof[EFEDofType.Stress]];
                                if (!var.ContainsKey("∆εᶜ")) var["∆εᶜ"] = new double[TotDof[EFEDofType.Stress]];
                                // The creep arrays below have FENode.IDs[Stress] + 1 entries, one
                                // for each value from 0 up to that number, rather than one per
                                // dof. For example, a value of 41 gives 42 entries.
                                if (!var.ContainsKey("pᵥ")) var["pᵥ"] = new double[FENode.IDs[EFEDofType.Stress] + 1];
                                if (!var.ContainsKey("Φᶜ")) var["Φᶜ"] = new double[FENode.IDs[EFEDofType.Stress] + 1];
                                if (!var.ContainsKey("∆Φᶜ")) var["∆Φᶜ"] = new double[FENode.IDs[EFEDofType.Stress] + 1];
                            }

                            break;
                    }
            // Phases not listed allocate nothing; with no analyses the dictionary is returned
            // empty.
            return var;
        }

        /// <summary>
        /// Initialize the degree of freedom matrix, dfm[,]. The DFM contains the local dof number for the
        /// primal parameters in the saddle-point problem.
        /// </summary>
        public int[,] InitDfm(EFEType femTyp, int dim, Dictionary<EFEDofType, Dictionary<EFEDof, int>> dof, EDimensionality prbSts)
        {
            // Each dfm row is a local dof and its two columns hold an index pair. Every entry
            // starts at -1, so rows not filled below stay -1. The result is null when no case
            // applies, e.g. a dynamic analysis without heat dofs, or any other analysis without
            // stress dofs or with an unlisted element type.
            int[,] dfm = null;
            EAnalysisType analysisType = Info.AnalysisType;
            int i, j = -1;
            switch (analysisType)
            {
                case EAnalysisType.Dynamic:

                    if (dof.ContainsKey(EFEDofType.Heat))
                    {
                        // Allocate the dfm
                        int n = dof[EFEDofType.Heat].Count;
                        // In dynamic analyses the first dim heat rows map to the pair (i, i).
                        dfm = Dense.Init(new int[n, 2], -1);
                        for (i = 0; i < dim; i++)
                            dfm[i, 1] = dfm[i, 0] = i;
                    }
                    break;

                default:
                    // Add dfm for Telmeza.Fem.FENode.Dof[femTyp] entries of type EFEDofType.Stress
                    if (dof.ContainsKey(EFEDofType.Stress))
                    {
                        // Allocate the dfm
                        // This is the number of stress dof
                        int n = 0;
                        switch (femTyp)
                        {
                            case EFEType.FiniteElement2DQuadStandard:
                            case EFEType.FiniteElement2DTriaStandard:

                                n = dof[EFEDofType.Stress].Count;
                                // The first dim rows are the normal components, pairing each axis
                                // with itself.
                                dfm = Dense.Init(new int[n, 2], -1);

                                // This gives the local, unique numbering of the stress dofs.
                                for (i = 0; i < dim; i++)
                                    dfm[i, 1] = dfm[i, 0] = i;
                                // Plane strain starts the shear rows right after the normal ones;
                                // otherwise row dim is skipped and stays -1. For dim 2 in plane
                                // strain, rows 0 and 1 get (0,0) and (1,1), and row 2 gets (0,1).
                                i = prbSts == EDimensionality.PlaneStrain ? dim : dim + 1;
                                // These are the shear-strain components, i.e. γˣʸ, etc.
                                // j is the dimension, i is the row index to dfm.
                                for (j = 1; j < dim; j++)
                                    for (int l = 0; l < dim - j; l++)
                                    {
                                        // j is the distance between the two axes. For dim 3 in
                                        // plane strain the shear rows become 3:(0,1), 4:(1,2) and
                                        // 5:(0,2).
                                        dfm[i, 0] = l; dfm[i++, 1] = l + j;
                                    }
                                // When StrXYPmZZ is present, the last row is filled column by
                                // column with the column index.
                                if (dof[EFEDofType.Stress].ContainsKey(EFEDof.StrXYPmZZ))
                                    for (int k = 0; k < dim; k++)
                                        dfm[n - 1, k] = k;
                                break;

                            case EFEType.FiniteElement2DTriaInterface:
                            case EFEType.FiniteElement2DQuadBeam:
                            case EFEType.FiniteElement2DEmbedded:

                                // Interface, beam and embedded elements keep every pair at -1.
                                n = dof[EFEDofType.Stress].Count;
                                dfm = Dense.Init(new int[n, 2], -1);
                                break;

                            case EFEType.SpringPoint:
                            case EFEType.SpringLine:
                                n = dof[EFEDofType.Stress].Count;
                                // Spring stresses are independent, so every row points at the pair
                                // (0, 0).
                                dfm = Dense.Init(new int[n, 2], -1);
                                // These are independent stresses set the index map.
                                for (i = 0; i < n; i++)
                                    dfm[i, 1] = dfm[i, 0] = 0;
                                break;
                        }
                    }
                    break;
            }
            return dfm;
        }

        /// <summary>
        /// Build a boundary geometry dictionary to set up all types of loads.
        /// </summary>
        public void SetElementDictionary(D2Domain dom, EFEType femTyp, SortedList<EAnalysisType, List<EAnalysisPhase>> analyses)
        {
            // Allocate element type for all dictionaries if missing.
            if (!Elt.ContainsKey(dom)) Elt[dom] = new SortedDictionary<EFEType, List<G2FElement>>();
            // Each step fills only what is missing, so repeated calls for the same domain and
            // element type keep the earlier entries.
            if (!Elt[dom].ContainsKey(femTyp)) Elt[dom][femTyp] = new List<G2FElement>();

            // An element type's dof types are fixed by the first call, from the analyses given
            // then; later calls with other analyses do not change them.
            if (!Telmeza.Fem.FElement.DofTyp.ContainsKey(femTyp)) Telmeza.Fem.FElement.DofTyp[femTyp] = G2FElement.GetEltDof(analyses, femTyp);
            // A null dof list stops here. Elt keeps an empty list, and no node, area, family or
            // flag entries are made; Finalise later removes both the list and the null entry.
            if (Telmeza.Fem.FElement.DofTyp[femTyp] == null) return;

            if (!Nod.ContainsKey(femTyp))
            {
                // One empty node list is made for each dof type of the element.
                Nod[femTyp] = new Dictionary<EFEDofType, List<G2FENode>>();
                foreach (EFEDofType device in Telmeza.Fem.FElement.DofTyp[femTyp])
                    Nod[femTyp][device] = new List<G2FENode>();
            }

            if (!Telmeza.Fem.FElement.Are.ContainsKey(femTyp))
            {
                // Area coordinates are stored for every dof type of the element, and PoreP is
                // always added, even when it is not among them.
                Telmeza.Fem.FElement.Are[femTyp] = new Dictionary<EFEDofType, List<double[]>>();
                foreach (EFEDofType thisDof in Telmeza.Fem.FElement.DofTyp[femTyp])
                    Telmeza.Fem.FElement.Are[femTyp][thisDof] = GetAreaCrd(femTyp, thisDof);
                // Override by adding porepressure
                Telmeza.Fem.FElement.Are[femTyp][EFEDofType.PoreP] = GetAreaCrd(femTyp, EFEDofType.PoreP);
            }

            if (!Telmeza.Fem.FENode.Family.ContainsKey(femTyp))
            {
                // Every dof defaults to family P; only the stress dof of the standard quad follows
                // Info.ElementFamily.
                Telmeza.Fem.FENode.Family[femTyp] = new Dictionary<EFEDofType, EElementFamily>();
                foreach (EFEDofType femDofTyp in Telmeza.Fem.FElement.DofTyp[femTyp])
                    Telmeza.Fem.FENode.Family[femTyp][femDofTyp] = EElementFamily.P;
                if (femTyp == EFEType.FiniteElement2DQuadStandard)
                    Telmeza.Fem.FENode.Family[femTyp][EFEDofType.Stress] = Info.ElementFamily;
            }

            if (!NbrDom.ContainsKey(femTyp))
            {
                // NbrDom and NbrCrs get a flag for each dof type from GetDiscFlag, called with
                // true and with false respectively.
                NbrDom[femTyp] = new Dictionary<EFEDofType, bool>();
                foreach (EFEDofType femDofTyp in Telmeza.Fem.FElement.DofTyp[femTyp])
                    NbrDom[femTyp][femDofTyp] = GetDiscFlag(femTyp, femDofTyp, true);
            }

            if (!NbrCrs.ContainsKey(femTyp))
            {
                NbrCrs[femTyp] = new Dictionary<EFEDofType, bool>();
                foreach (EFEDofType femDofTyp in Telmeza.Fem.FElement.DofTyp[femTyp])
                    NbrCrs[femTyp][femDofTyp] = GetDiscFlag(femTyp, femDofTyp, false);
            }
        }

        /// <summary>
        /// Get the area coordinates. Uses information from the parameter to fetch information from the shapefunctions too.
        /// </summary>
        /// <param name="femTyp">Finite element type.</param>
        /// <param name="dof">Finite element Dof Type.</param>
        internal List<double[]> GetAreaCrd(EFEType femTyp, EFEDofType dof)
        {
            // Chooses the coordinates by element type, then dof type, then element code. Lagrange
            // is called with a dimension and a second argument, and Gauss with a dimension and two
            // more. Any combination not listed ends at the final null.
            switch (femTyp)
            {
                case EFEType.FiniteElement2DQuadStandard:
                    // PoreP, Head and Heat return before the element code is looked at.
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim, 1.0);
                    if (dof == EFEDofType.Head) return Lagrange.GetAreaCrd(Mesh.Dim, 1.0); // hˢ space to interpolate like u.
                    if (dof == EFEDofType.Heat) return Lagrange.GetAreaCrd(Mesh.Dim, 0.0);  // Temperature space to interpolate like p.

                    switch (Info.ElementCode)
                    {
                        // Q4 passes 0 for displacement and 1 for other dofs; Q8 passes 2 and 1.
                        case EFECode.Q4:
                            return Lagrange.GetAreaCrd(Mesh.Dim, dof == EFEDofType.Displacement ? 0 : 1);

                        case EFECode.Q8:
                            return Lagrange.GetAreaCrd(Mesh.Dim, dof == EFEDofType.Displacement ? 2 : 1);

                        case EFECode.Q12s:
                            if (dof != EFEDofType.Displacement)
                                return Gauss.GetAreaCrd(Mesh.Dim, -1, 1);
                            return Lagrange.GetAreaCrd(Mesh.Dim, 2.0);

                        case EFECode.Q8s:
                            if (dof != EFEDofType.Displacement)
                            {
                                // For Q8s the second arguments come from Info: StaticInterpolation
                                // for other dofs and KinematicInterpolation for displacement.
                                if (Info.ElementFamily != EElementFamily.P)
                                    return Gauss.GetAreaCrd(Mesh.Dim, -1, Info.StaticInterpolation); // Gauss if "D" - discontinious stress.
                                return Lagrange.GetAreaCrd(Mesh.Dim, Info.StaticInterpolation); // Lagrange if "P" - continious stress.
                            }
                            return Lagrange.GetAreaCrd(Mesh.Dim, Info.KinematicInterpolation);
                    }
                    // An element code outside these four leaves the switch and returns null.
                    break;

                case EFEType.FiniteElement2DTriaStandard:
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim, 1.0);

                    // For the standard triangle, Q4 passes 0 for displacement and 1 otherwise; any
                    // other code passes 1 and 0.
                    if (Info.ElementCode == EFECode.Q4)
                        return Lagrange.GetAreaCrd(Mesh.Dim, dof == EFEDofType.Displacement ? 0 : 1);
                    return Lagrange.GetAreaCrd(Mesh.Dim, dof == EFEDofType.Displacement ? 1 : 0);

                case EFEType.FiniteElement2DQuadInterface:
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim, 1.0);
                    if (dof == EFEDofType.Head) return Lagrange.GetAreaCrd(Mesh.Dim, 1.0); // hˢ space to interpolate like u.
                    if (dof == EFEDofType.Heat) return Lagrange.GetAreaCrd(Mesh.Dim, 0.0);  // Temperature space to interpolate like p.
                    // The quad interface only has coordinates for PoreP, Head and Heat; every
                    // other dof returns null.
                    break;

                case EFEType.FiniteElement2DTriaInterface:
                case EFEType.FiniteElement2DQuadBeam:
                case EFEType.FiniteElement2DEmbedded:
                    // These element types use one dimension less than the mesh.
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim - 1, 1.0);

                    if (Info.ElementCode == EFECode.Q4)
                        return Lagrange.GetAreaCrd(Mesh.Dim - 1, dof == EFEDofType.Displacement ? 1 : 3);
                    return Lagrange.GetAreaCrd(Mesh.Dim - 1, 1.0);

                case EFEType.FiniteElement3DTetraStandard:
                case EFEType.FiniteElement3DHexaStandard:
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim - 1, 1.0);

                    if (Info.ElementCode == EFECode.Q4)
                        return Lagrange.GetAreaCrd(Mesh.Dim - 1, dof == EFEDofType.Displacement ? 1 : 2);
                    return Lagrange.GetAreaCrd(Mesh.Dim - 1, dof == EFEDofType.Displacement ? 1 : 0);

                case EFEType.SpringPoint:
                case EFEType.SpringLine:
                    if (dof == EFEDofType.PoreP) return Lagrange.GetAreaCrd(Mesh.Dim - 1, 1.0);

                    if (Info.ElementCode == EFECode.Q4)
                        return Lagrange.GetAreaCrd(Mesh.Dim - 1, dof == EFEDofType.Displacement ? 0 : 1);
                    return Lagrange.GetAreaCrd(Mesh.Dim - 1, dof == EFEDofType.Displacement ? 1 : 0);

                case EFEType.FiniteElement3DTetraEmbedded:
                case EFEType.FiniteElement3DHexaEmbedded:
                case EFEType.FiniteElement3DBeam:
                    // 3D embedded and beam elements use two dimensions less, with the same
                    // argument for every dof type.
                    return Lagrange.GetAreaCrd(Mesh.Dim - 2, 0.0);
            }
            return null;
        }
    }
}
