/*
 * Checks a G2 stage before it runs and reports each problem to the Analysis progress page.
 * Warnings are only written out. Invalid findings also clear the flag that the method returns. The
 * checks run in order over several areas: the mesh geometry, axisymmetric limits, dynamic material
 * settings, structural feature bounds, fixed end anchor alignment, compatibility with the start
 * stage, load and support combinations, flow boundaries, and material parameters. Two
 * consolidation checks return early, so the checks after them do not run when they fail.
 */
using System;
using System.Collections.Generic;
using Synevan.Data;
using Synevan.Localize;

using Synevan.Shapes;
using Synevan.Parameters;
using Synevan.Numeric;
using System.Linq;
using Synevan;
using System.Windows;
using Telmeza;
using Telmeza.Extensions;

namespace Synevan.Analysis.G2
{
    public partial class G2Analysis
    {
        /// <summary>
        /// Returns true when no fatal (Invalid) problem was found. It reads Graph, Features,
        /// Materials, Stage, Start, Info and Type, and writes its findings through Progress. It
        /// never stops at the first problem, apart from the two consolidation returns, so one call
        /// can report many problems.
        /// </summary>
        bool DataValid()
        {
            // Starts true and is only ever cleared, either directly or through &=. Warnings never
            // reset it.
            bool NoFatalErrors = true;
            // The size limit scales with the larger bounds side. For bounds of 50 by 20 the limit
            // is 0.0001 * 50 = 0.005, so any face whose Diag is below 0.005 triggers this warning.
            if (Graph.Faces.Any(face => face.Diag < .0001 * Math.Max( Graph.Bounds.Height, Graph.Bounds.Width)) )
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": Problem geometry contains very small domains (< 0.0001 of problem size).", EProgressIcon.Warning);

            // These topology checks are skipped for single phase seepage.
            if (Type != EAnalysisType.SinglePhaseSeepage)
            {
                // A closed face with no Solid feature is fatal.
                if (Graph.Faces.Any(face => face.Type == FaceType.Closed && !face.ContainsFeature(typeof(Solid))))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_9, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
                // Edges that bound no face are only a problem when they carry no Structural
                // feature, and even then this is only a warning.
                if (Graph.Edges.Any(edge => (edge.GetFaces().Count == 0) && !edge.Features.Any(f => f.Value is Structural)))
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": Edges which are not part of surfaces are present", EProgressIcon.Warning);
                // A node counts as isolated only when it has no edges and no closed face contains
                // it.
                if (Graph.Nodes.Any(node => (node.Edges.Count == 0) && !Graph.Faces.Any(f => f.Type == FaceType.Closed && f.Contains(node))))
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": Nodes which are not part of surfaces are present", EProgressIcon.Warning);
            }
            // The checks below apply only to axisymmetric stages.
            if (Stage.Dimensionality == EDimensionality.Axisymmetric)
            {
                // Any material shape or feature shape whose bounds reach below X = -1e-8 is fatal.
                // The small tolerance lets shapes that touch X = 0 pass.
                if (Materials.Values.Any(shpLst => shpLst.Any(shape => shape.Bounds.BottomLeft.X < -1e-8)) ||
                    Features.Keys.Any(feature => feature.RelatedShape.Bounds.BottomLeft.X < -1e-8))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_10, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }

                // Features maps each feature to a Type, so this and later Values.Contains checks
                // match exact registered types only.
                if (Features.Values.Contains(typeof(Plate)))
                {
                    // Plates are allowed in axisymmetric stages but are flagged with a warning.
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_11, EProgressIcon.Warning);
                }

                // Piles, nails and geogrids are all fatal in axisymmetric stages.
                bool badAxsymElms = Features.Values.Contains(typeof(Pile)) || Features.Values.Contains(typeof(Nail)) || Features.Values.Contains(typeof(GeoGrid));

                if (badAxsymElms)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_12, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }

                // UseFissures is checked for null before the enum cast, so materials without the
                // parameter are skipped rather than cast.
                if (Materials.Keys.Any(mat => mat.MaterialTypeName.Name == "Mohr-Coulomb" && mat.GetParameterValue("UseFissures", null, true) != null &&
                    (EYesNo)mat.GetParameterValue("UseFissures", null, true) == EYesNo.Yes))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_13, EProgressIcon.Warning);
                }
            }

            // The checks below apply only to dynamic time scope.
            if (TimeScope == ETimeScope.Dynamic)
            {
                // A dynamic stage with no start stage gets only a warning.
                if (Start == null)
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_14, EProgressIcon.Warning);

                // For staged consolidation or staged strength reduction, drained materials with a
                // nonzero Psi (Mohr-Coulomb) or a nonzero N (Drucker-Prager) are warned about by
                // name.
                if (Type == EAnalysisType.StagedConsolidation || Type == EAnalysisType.StagedStrengthReductionAS)
                {
                    foreach (Material mat in Materials.Keys)
                    {
                        if (mat.Drainage() == EDrainage.Drained)
                        {
                            // Material types other than these two names fall through the switch
                            // with no check.
                            switch (mat.MaterialTypeName.Name)
                            {
                                case "Mohr-Coulomb":
                                    // MaxValue is taken over the undependent data series. Any
                                    // nonzero maximum, negative or positive, triggers the warning.
                                    if ((Tables.MatPar[mat]["Psi"] as MaterialParameter).Data[EMaterialParameterDependency.None].MaxValue() != 0)
                                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_16 + mat.Name + Resources.Anl.Msg_15, EProgressIcon.Warning); 
                                    break;
                                case "Drucker-Prager":
                                    if ((Tables.MatPar[mat]["N"] as MaterialParameter).Data[EMaterialParameterDependency.None].MaxValue() != 0)
                                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_17 + mat.Name + Resources.Anl.Msg_15, EProgressIcon.Warning);
                                    break;
                            }
                        }
                    } // Warn if the user is modeling a soil or rock that is associated that it will behave like it has zero dilation;
                    // Warns once, not once per material, if any soil material is both associated
                    // and drained-undrained.
                    if (Materials.Keys.Any(mat => mat.Associated() && mat.DrainedUndrained() && mat.Category == EMaterialCategory.Soil))
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_18, EProgressIcon.Warning);
                    }
                    
                }
                // For strength reduction AP or generic analysis, the checks below look at
                // compression cap settings and the cavitation cutoff.
                if (Type == EAnalysisType.StrengthReductionAP || Type == EAnalysisType.GenericAnalysis)
                {  
                    // Each material that has the compression cap on, hardening off and
                    // drained-undrained behaviour gets its own warning, which names both the
                    // material and the analysis type.
                    foreach (Material mat in Materials.Keys.Where(mat => mat.GetParameterValue("UseCompressionCap", null, true) != null &&
                                (EYesNo)mat.GetParameterValue("UseCompressionCap", null, true) == EYesNo.Yes &&
                                (EYesNo)mat.GetParameterValue("UseHardening", null, true) == EYesNo.No &&
                                mat.DrainedUndrained())
                        )
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_19 + mat.Name + 
                            Resources.Anl.Msg_20 + Type + Resources.Anl.Msg_21, EProgressIcon.Warning);
                    }

                    // The cavitation cutoff only produces a warning here.
                    if (CavitationCutOff)
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_22, EProgressIcon.Warning);
                    }
                }
            }
            // Plate strength factors must lie in the closed range 0 to 1. A value of 1.2 or -0.1
            // is fatal. The minus and plus sides are tested separately, so one plate can report
            // two messages.
            foreach (var feature in Features.Keys.Where(s => s is Plate))
            {
                SynevanShape shp = feature.RelatedShape;
                if (((Plate)feature).StrengthMinus < 0 || ((Plate)feature).StrengthMinus > 1)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_25 + shp.ID + Resources.Anl.Msg_23, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
                if (((Plate)feature).StrengthPlus < 0 || ((Plate)feature).StrengthPlus > 1)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_25 + shp.ID + Resources.Anl.Msg_24, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
            }
            // GeoGrid strengths follow the same 0 to 1 rule as plates, using a different message
            // prefix.
            foreach (var feature in Features.Keys.Where(s => s is GeoGrid))
            {
                SynevanShape shp = feature.RelatedShape;
                if (((GeoGrid)feature).StrengthMinus < 0 || ((GeoGrid)feature).StrengthMinus > 1)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_27 + shp.ID + Resources.Anl.Msg_23, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
                if (((GeoGrid)feature).StrengthPlus < 0 || ((GeoGrid)feature).StrengthPlus > 1)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_27 + shp.ID + Resources.Anl.Msg_24, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
            }

            // Only nodes with spaced connections are checked. A NaN spacing from such a node is
            // fatal.
            foreach (var node in Graph.Nodes.Where(node => node.HasSpacedConnections()))
            {
                if (double.IsNaN(node.Spacing()))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_28 + node.ID + Resources.Anl.Msg_29, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
            }

            // Only result sections whose thickness is user set are checked. A thickness below
            // 1e-8, including zero or any negative value, is fatal.
            foreach (var edge in Graph.Edges.Where(edge => edge.ContainsFeature(typeof(ResultSection)) && edge.FeatureOfType<ResultSection>().SetThickness == EAutoUser.User))
            {
                if (edge.FeatureOfType<ResultSection>().Thickness < 1e-8)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": "+Resources.Anl.Msg_30 + edge.ID + Resources.Anl.Msg_31, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
            }

            var stageData = Stage.Data;

            // Each fixed end anchor must point along the connector or geogrid it is attached to.
            foreach (var feature in Features.Keys.Where(s => s is FixedEndAnchor))
            {
                Node nod = feature.RelatedShape as Node;

                // Anchors sitting on a non-dummy PlateBC node, or on a node touching a plate, pile
                // or nail edge, are exempt from the alignment test.
                if (nod.ContainsFeature(typeof(PlateBC)) && !nod.FeatureOfType<PlateBC>().IsDummy)
                    continue;
                else if (nod.Edges.Any(e => e.Edge.ContainsFeature(typeof(Plate)) || e.Edge.ContainsFeature(typeof(Pile)) || e.Edge.ContainsFeature(typeof(Nail)))) 
                    continue; // Skip if the node is attached to e.g. a pile, nail or plate.

                // These stay null when no connector or geogrid edge meets the node, and in that
                // case the alignment test below is skipped.
                Node node = null; Edge edge = null;
                // Converts the inclination to radians and shifts negative angles up by 2π. For
                // example, 30° gives 0.5236, while -30° gives 2π - 0.5236 ≈ 5.7596, which is the
                // same direction as 330°.
                double rad = (feature as FixedEndAnchor).InclinationAngle >= 0.0 ? 
                    ((feature as FixedEndAnchor).InclinationAngle * (Math.PI / 180)) : 
                    (2 * Math.PI + ((feature as FixedEndAnchor).InclinationAngle * (Math.PI / 180)));
                // Get connected structure from FixedEndAnchor which is of Connector or GeoGrid type
                foreach (var e in nod.Edges.Where(i => i.Edge.ContainsFeature(typeof(Connector)) || i.Edge.ContainsFeature(typeof(GeoGrid))))
                {
                    // Only the first matching edge is used.
                    edge = e.Edge;
                    // Takes the far end of that edge, so the compared direction runs from the far
                    // node to the anchor node.
                    node = e.Edge.NodEnd == nod ? e.Edge.NodBgn : e.Edge.NodEnd;
                    break; // we only need to find one of them
                }

                if (node != null && edge != null)
                {
                    // The tolerance is 0.01 rad, about 0.57°. A larger gap is fatal.
                    if (Math.Abs(((nod.Position - node.Position).DirAngle() - (rad))) > 0.01)
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": Fixed End Anchor is not aligned with connected element at point "+nod.ID.ToString(), EProgressIcon.Invalid);
                        NoFatalErrors = false;
                    }
                    else
                    {
                        // When the anchor is aligned, a warning is still written to say so.
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": Fixed End Anchor was aligned with connected element at point "+nod.ID.ToString(), EProgressIcon.Warning);
                    }
                }
            }

            // The checks below compare this stage against its start stage, which supplies the
            // initial state.
            if (Start != null)
            {
                // The start stage's feature map, used further down to compare prestressed anchors
                // and connectors.
                Dictionary<SynevanFeature, Type> oldList = Start.Data.FormFeaturesList();

                // A start stage with no result, or one whose status is not Success, is fatal.
                if (Start.Result == null || Start.Result.Status != EAnalysisStatus.Success)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Start.Name+Resources.Anl.Msg_32, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }

                // The start and current stages must share the same dimensionality.
                if (Start.Dimensionality != Stage.Dimensionality)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + Resources.Anl.Msg_33, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }

                // A consolidation stage may only start from plastic collapse, consolidation,
                // staged analysis or staged consolidation. Any other start type is fatal and
                // returns at once, skipping all the remaining checks.
                if (Type == EAnalysisType.ConsolidationAnalysis)
                {
                    if (Start.AnalysisType != EAnalysisType.PlasticCollapse && Start.AnalysisType != EAnalysisType.ConsolidationAnalysis && 
                            Start.AnalysisType != EAnalysisType.StagedAnalysis && Start.AnalysisType != EAnalysisType.StagedConsolidation)
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Start.Name+Resources.Anl.Msg_34, EProgressIcon.Invalid);
                        return NoFatalErrors = false;
                    }

                    // A missing StepScheme is treated as Automatic. The time target test below
                    // applies only to a Manual scheme.
                    Object schemeObj = Info.GetValue("StepScheme");
                    EStepScheme Scheme = schemeObj != null ? (EStepScheme)schemeObj : EStepScheme.Automatic;
                    if (Scheme == EStepScheme.Manual)
                    {
                        schemeObj = Info.GetValue("ConsolidationTarget");
                        // A missing ConsolidationTarget defaults to a degree target, which skips
                        // the time test.
                        if ((schemeObj != null && Scheme == EStepScheme.Manual ? (EConsolidationTarget)schemeObj : EConsolidationTarget.DegreeTarget) == EConsolidationTarget.TimeTarget)
                        {
                            // The start time is read from the start result's critical results. It
                            // defaults to 0 when the result or the key is missing.
                            double startTime = Start.Result != null && Start.Result.CriticalResults.ContainsKey("Time (days)") ? Convert.ToDouble(Start.Result.CriticalResults["Time (days)"]) : 0.0;
                            schemeObj = Info.GetValue("tTarget");
                            // A missing tTarget becomes +Infinity and so always passes. If the
                            // start time is 10 days, a target of 10 or 5 fails and returns at
                            // once.
                            if ((schemeObj != null ? (double)schemeObj : double.PositiveInfinity) <= startTime)
                            {
                                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + Resources.Anl.Msg_35 + Start.Name + Resources.Anl.Msg_36, EProgressIcon.Invalid);
                                return NoFatalErrors = false;
                            }
                        }
                    }
                }

                // Anchors that were already present with prestress enabled in the start stage, on
                // the same shape, are warned about by node ID.
                List<SynevanFeature> newAnchors = Features.Keys.Where(f => f is FixedEndAnchor).ToList();
                List<SynevanFeature> oldAnchors = oldList.Keys.Where(f => f is FixedEndAnchor).ToList();
                
                if (newAnchors != null && oldAnchors != null)
                {
                    foreach (var nAnchor in newAnchors.Where(na => oldAnchors.Any(oa => oa.Equals(na) && oa.RelatedShape.Equals(na.RelatedShape) && (oa as FixedEndAnchor).UsePrestress == EYesNo.Yes)))
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + Resources.Anl.Msg_37 + nAnchor.RelatedShape.ID, EProgressIcon.Warning);
                    }
                }

                // Connectors get the same prestress carry-over warning as anchors, using their own
                // message.
                List<SynevanFeature> newConnectors = Features.Keys.Where(f => f is Connector).ToList();
                List<SynevanFeature> oldConnectors = oldList.Keys.Where(f => f is Connector).ToList();

                if (newConnectors != null && oldConnectors != null)
                {
                    foreach (var nAnchor in newConnectors.Where(na => oldConnectors.Any(oa => oa.Equals(na) && oa.RelatedShape.Equals(na.RelatedShape) && (oa as Connector).UsePrestress == EYesNo.Yes)))
                    {
                        Progress.WriteLine(EProgressPage.Analysis, Stage.Name + Resources.Anl.Msg_38 + nAnchor.RelatedShape.ID, EProgressIcon.Warning);
                    }
                }
            }
            // Shows whether any multiplier-type loads exist, of concentrated, distributed or body
            // kind.
            bool msrcFeatures = Features.Values.Contains(typeof(MultiplierConcentratedLoad)) ||
                                Features.Values.Contains(typeof(MultiplierDistributedLoad)) ||
                                Features.Values.Contains(typeof(MultiplierBodyLoad));
            // Shows whether any fixed-type loads exist, of concentrated, distributed or body kind.
            bool fixedFeatures = Features.Values.Contains(typeof(FixedConcentratedLoad)) ||
                                Features.Values.Contains(typeof(FixedDistributedLoad)) ||
                                Features.Values.Contains(typeof(FixedBodyLoad));

            if (msrcFeatures) 
            {
                // Multiplier loads in these analysis types produce only a warning.
                if (Type == EAnalysisType.PlasticCollapse || Type == EAnalysisType.StagedAnalysis || Type == EAnalysisType.StagedConsolidation || Type == EAnalysisType.GenericAnalysis || Type == EAnalysisType.ConsolidationAnalysis)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_40 + Type + Resources.Anl.Msg_39, EProgressIcon.Warning);
                }
            }

            // For strength reduction AP with the MSR load category, at least one multiplier load
            // is required.
            if (Type == EAnalysisType.StrengthReductionAP && ((ELoadCategory)Info.GetValue("LoadCategory")) == ELoadCategory.MSR && !msrcFeatures)
            {
                NoFatalErrors = false;
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_41 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
            }

            // For strength reduction AP with the MSC load category, the model must have weight.
            if (Type == EAnalysisType.StrengthReductionAP && ((ELoadCategory)Info.GetValue("LoadCategory")) == ELoadCategory.MSC && !HasWeight)
            {
                NoFatalErrors = false;
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_42 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
            }
            // Staged strength reduction always requires a multiplier load.
            if (Type == EAnalysisType.StagedStrengthReductionAS && !msrcFeatures)
            {
                NoFatalErrors = false;
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_41 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
            }

            // A generic analysis with no weight and no fixed loads has nothing to drive it and is
            // fatal.
            if (Type == EAnalysisType.GenericAnalysis &&  !HasWeight && !fixedFeatures)
            {
                NoFatalErrors = false;
                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_44 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
            }

            // The support checks below are skipped for the two seepage types.
            if (Type != EAnalysisType.SeepageVisualization && Type != EAnalysisType.SinglePhaseSeepage)
            {
                bool supportFeatures = Features.Values.Contains(typeof(Support));
                bool solidFeatures = Features.Values.Contains(typeof(Solid));
                bool plateBCFeatures = Features.Values.Contains(typeof(PlateBC));
                bool structFeatures = Features.Values.Contains(typeof(Plate)) ||
                                Features.Values.Contains(typeof(Pile)) ||
                                Features.Values.Contains(typeof(Nail)) ||
                                Features.Values.Contains(typeof(GeoGrid)) ||
                                Features.Values.Contains(typeof(Connector));

                // A valid model needs solids together with supports, or structures together with
                // PlateBC, or both. When neither pairing exists the flag is cleared, even if none
                // of the messages below is written, for example when only supports are present.
                bool allFeatures = (supportFeatures && solidFeatures) || (plateBCFeatures && structFeatures);

                NoFatalErrors &= allFeatures;

                // Solids with no supports are reported unless structures and PlateBC together make
                // a valid pairing.
                if (solidFeatures && !supportFeatures && !(structFeatures && plateBCFeatures))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_45 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }

                // Structures without PlateBC are reported unless solids and supports together make
                // a valid pairing.
                if (structFeatures && !plateBCFeatures && !(solidFeatures && supportFeatures))
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_46 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
            }

            if (Type != EAnalysisType.SinglePhaseSeepage)
            {
                // Shows whether any FlowBC or WaterTable feature exists. Seepage visualization
                // requires one of them.
                bool allFeatures = Features.Values.Contains(typeof(FlowBC)) || Features.Values.Contains(typeof(WaterTable));

                if (!allFeatures && Type == EAnalysisType.SeepageVisualization)
                {
                    Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_47 + Type + Resources.Anl.Msg_39, EProgressIcon.Invalid);
                    NoFatalErrors = false;
                }
                if (allFeatures)
                {
                    // Checks wetted, permeable flow boundaries at each end node. If the node
                    // touches a water table, the flow head must equal the node Y within 1e-8,
                    // otherwise it is fatal. Without a water table, a head below Y is only a
                    // warning. With Y = 10 and BeginFH = 9.5, it is fatal next to a water table
                    // and a warning otherwise.
                    foreach (FlowBC feat in Features.Keys.OfType<FlowBC>().Where(f => f.Type == EFlowBCType.Wetted && !(f.RelatedShape).Impermeable()))
                    {
                        Edge e = feat.RelatedShape as Edge;
                        if ((e.NodBgn.ContainsFeature(typeof(WaterTable)) || e.NodBgn.Edges.Any(ek => ek.Edge.ContainsFeature(typeof(WaterTable)))) &&
                            Math.Abs(feat.BeginFH - e.NodBgn.Position.Y) > 1e-8)
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_48 + e.ID + Resources.Anl.Msg_49 + e.NodBgn.ID, EProgressIcon.Invalid);
                            NoFatalErrors = false;
                        }
                        else if (feat.BeginFH - e.NodBgn.Position.Y < 0.0)
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_48 + e.ID + Resources.Anl.Msg_50 + e.NodBgn.ID, EProgressIcon.Warning);
                        }

                        // The end node follows the same rule as the begin node, using EndFH.
                        if ((e.NodEnd.ContainsFeature(typeof(WaterTable)) || e.NodEnd.Edges.Any(ek => ek.Edge.ContainsFeature(typeof(WaterTable)))) &&
                            Math.Abs(feat.EndFH - e.NodEnd.Position.Y) > 1e-8)
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_48 + e.ID + Resources.Anl.Msg_49 + e.NodEnd.ID, EProgressIcon.Invalid);
                            NoFatalErrors = false;
                        }
                        else if (feat.EndFH - e.NodEnd.Position.Y < 0.0)
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_48 + e.ID + Resources.Anl.Msg_50 + e.NodEnd.ID, EProgressIcon.Warning);
                        }
                    }
                    // A permeable edge that has exactly one face is fatal when the FlowBC side is
                    // the side where that face lies.
                    foreach (FlowBC feat in Features.Keys.OfType<FlowBC>())
                    {
                        Edge e = feat.RelatedShape as Edge;
                        EEdgeSide s = feat.Side;

                        if (!e.Impermeable() && e.GetFaces().Count == 1 &&
                            ((s == EEdgeSide.Left && e.GetLeftFace() != null) ||
                            (s == EEdgeSide.Right && e.GetRightFace() != null)))
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_51 + e.ID, EProgressIcon.Invalid);
                            NoFatalErrors = false;
                        }
                    }
                }
            }

            if (Type == EAnalysisType.StagedStrengthReductionAS)
            {
                object schemeObj = Info.GetValue("StepScheme");
                EStepScheme Scheme = schemeObj != null ? (EStepScheme)schemeObj : EStepScheme.Automatic;
                if (Scheme == EStepScheme.Manual)
                {
                    schemeObj = Info.GetValue("MEPtarget");
                    if ((schemeObj != null ? (EMEPtarget)schemeObj : EMEPtarget.RuntimeTarget) == EMEPtarget.RuntimeTarget)
                    {
                        if (!Features.Keys.Any(f => f is ResultPoint && (f as ResultPoint).Control == EYesNo.Yes))
                        {
                            Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_52, EProgressIcon.Invalid);
                            NoFatalErrors = false;
                        }
                    }
                }
            }
            if (Type != EAnalysisType.SinglePhaseSeepage)
            {
                if (Features.Values.Contains(typeof(FlowBC)) || Features.Values.Contains(typeof(WaterTable)))
                {
                    // For each FlowBC or WaterTable edge, a side counts as impermeable unless it
                    // has a face whose material is permeable, so missing faces and materials count
                    // as impermeable.
                    foreach (var feat in Features.Keys.Where(f => f is FlowBC || f is WaterTable))
                        if (feat.RelatedShape is Edge)
                        {
                            Edge edge = feat.RelatedShape as Edge;

                            bool bLeftImpermeable = true;
                            bool bRightImpermeable = true;
                            Face leftFace = edge.GetLeftFace();
                            Material leftMat = leftFace != null? leftFace.GetMaterial() : null;
                            if (leftMat != null && leftMat.IsImpermeable == false)
                                bLeftImpermeable = false;
                            Face rightFace = edge.GetRightFace();
                            Material rightMat = rightFace != null ? rightFace.GetMaterial() : null;
                            if (rightMat != null && rightMat.IsImpermeable == false)
                                bRightImpermeable = false;

                            // Warns once per such edge when the edge itself is not a flow edge and
                            // both sides are impermeable.
                            if (!edge.Flow() && bLeftImpermeable && bRightImpermeable)
                                Progress.WriteLine(EProgressPage.Analysis, Stage.Name + ": " + Resources.Anl.Msg_53, EProgressIcon.Warning);
                        }
                }
                // A missing PWPscheme defaults to Auto. Only a User scheme checks the pwps
                // property.
                object pwpsScheeObj = Info.GetValue("PWPscheme");
                if ((pwpsScheeObj != null ? (EAutoUser)pwpsScheeObj : EAutoUser.Auto) == EAutoUser.User)
                {
                    pwpsScheeObj = Info.GetProperty("pwps");
                    // Validation runs only when the pwps property exists and is typed as a
                    // material parameter. It is built from Info and checked against the stage
                    // faces.
                    if (pwpsScheeObj != null && (pwpsScheeObj as SynevanProperty).PropertyType == typeof(MaterialParameter))
                    {
                        MaterialParameter p = Tables.InitAsMaterialParameter(pwpsScheeObj as SynevanProperty, "pwps", Info, run);
                        NoFatalErrors &= G2Extensions.ParametersValid(p, Stage.Name, "Pore Pressure", "Seepage", Stage.Data.Faces, Type, Progress);
                    }
                }
            }

            foreach (var key in Materials.Keys)
            {
                // &= does not short-circuit, so ParametersValid runs for every material and each
                // one reports its own problems even after an earlier failure.
                NoFatalErrors &= G2Extensions.ParametersValid(key, Stage.Name, null, null, Materials[key], Type, Progress);
            }

            return NoFatalErrors;
        }
    }
}
