/*
 * Tests the G2 engine by placing on G2Analysis, G2FEM, G2Output and the static tables the state
 * that the setup steps would leave there, often through reflection on non-public fields. They then
 * call the code that reads that state and check its numbers against hand-derived values. Several
 * tests write shared static tables such as FElement.DofTyp, FENode.Dof and Tables.SclFct, so each
 * test sets the entries it needs before use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Synevan.Analysis.G2;
using Synevan.Data;
using Synevan.G2Cmd;
using Synevan.Numeric;
using Synevan.Parameters;
using Telmeza.Extensions;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Xunit;
using Anl = Synevan.Localize.Resources.Anl;

namespace Synevan.Tests
{
    /// <summary>
    /// The G2 engine (004): G2Analysis.PerformAnalysis as the programs call it, up to the licence gate, and behind the
    /// gate the visible code that the protected bodies (PreRun, Init, G2FEM.Init, G2Output.InitVarDic ...) would reach.
    /// The state those bodies would set up is set here, through reflection where it is not public.
    /// </summary>
    public class G2Tests
    {
        /// <summary>
        /// The flags reach both public and non-public instance members, which lets the helpers
        /// below read and write private fields and properties.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private static void Set(object obj, string name, object value)
        {
            // Fields are tried first, then properties. If the name matches neither, GetProperty
            // returns null and the call throws NullReferenceException.
            var field = obj.GetType().GetField(name, Members);
            if (field != null) field.SetValue(obj, value);
            else obj.GetType().GetProperty(name, Members).SetValue(obj, value);
        }

        private static T Get<T>(object obj, string name)
        {
            var field = obj.GetType().GetField(name, Members);
            return (T)(field != null ? field.GetValue(obj) : obj.GetType().GetProperty(name, Members).GetValue(obj));
        }

        // An analysis of a stage as PreRun and Init would leave it: stage, parameters, phases, mesh
        private static G2Analysis Analysis(Stage stage, EAnalysisType type, SimplexMesh mesh = null)
        {
            // Every analysis built here uses constant-strain elements and an empty phase list for
            // its own type.
            var analysis = new G2Analysis(type) { Element = EFECode.ConstStrain };
            Set(analysis, "Stage", stage);
            Set(analysis, "Info", stage.Parameters);
            Set(analysis, "Mesh", mesh);
            Set(analysis, "Analyses", new SortedList<EAnalysisType, List<EAnalysisPhase>> { { type, new List<EAnalysisPhase>() } });
            return analysis;
        }

        // The licence refusal of PerformAnalysis is checked through SybeLix's Main (SybeLixTests).
        [Fact]
        public void PerformAnalysisRefusesAnAnalysisTypeOfAnotherApplicationBeforeTheGate()
        {
            var stage = TelmezaMeshTests.RectangleStage("solid");
            stage.Name = "Stage 1";
            // Feasibility is a type this engine refuses. The call must return null and log the
            // stage name in quotes.
            stage.AnalysisType = EAnalysisType.Feasibility;
            stage.RunFlag = ERunFlag.ToRun;
            var log = new System.IO.StringWriter();

            Assert.Null(G2Analysis.PerformAnalysis(new[] { stage }, new SynevanParameters(), new ConsoleProgressLogger(false) { LogWriter = log }));
            Assert.Contains("'Stage 1'", log.ToString());
        }

        [Fact]
        public void FemOfAMeshedStageSharesDisplacementNodesAndItsEquilibriumIsTheStrainOperator()
        {
            var stage = TelmezaMeshTests.RectangleStage("solid", 30);
            stage.Dimensionality = EDimensionality.PlaneStrain;
            var mesh = TelmezaMeshTests.Mesh(stage);
            var fem = new G2FEM(Analysis(stage, EAnalysisType.Elastoplastic, mesh));
            int n = mesh.Dim;
            var typ = EFEType.Solid;

            // as G2FEM.Init sets up: linear displacements, constant stresses on triangles
            FElement.DofTyp[typ] = new List<EFEDofType> { EFEDofType.u, EFEDofType.e };
            FElement.Are[typ] = new Dictionary<EFEDofType, List<double[]>> { { EFEDofType.u, Lagrange.GetAreaCrd(n, 1.0) }, { EFEDofType.e, Lagrange.GetAreaCrd(n, 0.0) } };
            FENode.Family = new Dictionary<EFEType, Dictionary<EFEDofType, EElementFamily>> { { typ, new Dictionary<EFEDofType, EElementFamily> { { EFEDofType.u, EElementFamily.Lagrange }, { EFEDofType.e, EElementFamily.Lagrange } } } };

            // as G2FEM.Build forms the elements of a solid domain
            var formElement = typeof(G2FEM).GetMethod("FormElement", Members);
            var analyses = new SortedList<EAnalysisType, List<EAnalysisPhase>> { { EAnalysisType.Elastoplastic, new List<EAnalysisPhase>() } };
            foreach (D2Domain dom in mesh.Brp[n].Dom.Where(d => d.Smp.Count > 0 && d.Shp.ContainsFeature(typeof(Solid))))
            {
                dom.FEType = typ;
                fem.SetElementDictionary(dom, typ, analyses);
                // The simplices are copied with ToList before the elements are formed.
                foreach (D2Simplex smp in dom.Smp.ToList())
                    formElement.Invoke(fem, new object[] { n, dom, smp, dom.Shp.FeatureOfType<Solid>().Material, null, null });
            }

            var elt = Get<Dictionary<D2Domain, SortedDictionary<EFEType, List<G2FElement>>>>(fem, "Elt").Values.SelectMany(e => e[typ]).ToList();
            var nod = Get<Dictionary<EFEType, Dictionary<EFEDofType, List<G2FENode>>>>(fem, "Nod")[typ];
            Assert.Equal(mesh.Bck.Smp[n].Count, elt.Count);
            Assert.Equal(mesh.Bck.NodCrd.Count, nod[EFEDofType.u].Count);   // continuous displacements
            Assert.Equal(elt.Count, nod[EFEDofType.e].Count);               // one stress node per element
            Assert.All(elt, e => Assert.Equal("Soil", e.Mat.Name));

            // the equilibrium block of an element applied to a linear displacement field gives volume times strain
            var dofSts = new Dictionary<EFEDof, int> { { EFEDof.xx, 0 }, { EFEDof.yy, 1 }, { EFEDof.xy, 2 } };
            int[,] dfm = fem.InitDfm(EFEType.FiniteElement2DTriaStandard, n, new Dictionary<EFEDofType, Dictionary<EFEDof, int>> { { EFEDofType.Stress, dofSts } }, EDimensionality.PlaneStrain);
            // This field has constant strains. εxx = ∂ux/∂x = 0.3, εyy = ∂uy/∂y = 0.5, and the
            // engineering shear is ∂ux/∂y + ∂uy/∂x = 0.1 − 0.2 = −0.1. These are the values
            // asserted below, scaled by the element size.
            Func<double[], double[]> u = x => new[] { 0.3 * x[0] + 0.1 * x[1], -0.2 * x[0] + 0.5 * x[1] };
            foreach (var e in elt.Take(5))
            {
                var strain = new double[3];
                // A simplex of dimension n has n + 1 vertices, so k runs over all of them.
                for (int k = 0; k <= n; k++)
                {
                    var B = e.FormBSolidAnl(EDimensionality.PlaneStrain, EFECode.ConstStrain, n, 0, k, e.Crd, new double[n, 3], dofSts, dfm, false, true, true);
                    var uk = u(e.Crd[k]);
                    for (int i = 0; i < 3; i++)
                        strain[i] += B[0, i] * uk[0] + B[1, i] * uk[1];
                }
                Assert.Equal(0.3 * e.Smp.Sze, strain[0], 9);
                Assert.Equal(0.5 * e.Smp.Sze, strain[1], 9);
                Assert.Equal(-0.1 * e.Smp.Sze, strain[2], 9);
            }
        }

        [Fact]
        public void StressResultSetHoldsComponentsAndDerivesPrincipalValuesAndVectors()
        {
            var stage = new Stage(null) { Dimensionality = EDimensionality.PlaneStrain };
            var analysis = Analysis(stage, EAnalysisType.Elastoplastic);
            Set(analysis, "Fem", new G2FEM(analysis));
            var vars = Get<Dictionary<string, double[]>>(analysis, "Var");
            vars["σ"] = new double[0];
            vars["hˢ"] = new double[0];
            // The stress degrees of freedom are xx, yy, zz and xy at positions 0 to 3, which is
            // the plane-strain layout that InitStressDic reads.
            FENode.Dof = new SortedDictionary<EFEType, Dictionary<EFEDofType, Dictionary<EFEDof, int>>> { { EFEType.Solid, new Dictionary<EFEDofType, Dictionary<EFEDof, int>> {
                { EFEDofType.Stress, new Dictionary<EFEDof, int> { { EFEDof.xx, 0 }, { EFEDof.yy, 1 }, { EFEDof.zz, 2 }, { EFEDof.xy, 3 } } } } } };
            FENode.MatVar = new Dictionary<EFEDof, string>();
            var output = new G2Output(analysis);
            var block = new ResultBlock();

            output.InitStressDic(block, Anl.Out_FinalStresses, EFEType.Solid, 2);

            // total and (with pore pressures) effective stresses: components, derived values, four references and the vectors
            var set = block.ResultSets[Anl.Out_FinalStresses];
            var vectors = set.Variables.Values.Where(v => v.Refs != null).ToList();
            Assert.Equal(new[] { Anl.Out_TotalStresses, Anl.Out_EffectiveStresses }, vectors.Select(v => v.Category));
            Assert.All(vectors, v => Assert.Equal(4, v.Refs.Count(r => r.Name == "Ref" && r.Category == v.Category)));
            var total = vectors[0];

            // Every component and derived variable starts as NaN at two points, so any value the
            // routine does not write stays NaN.
            foreach (var v in set.Variables.Values.Where(v => v.Refs == null))
                v.Values = Vec.Init(new double[2], double.NaN);
            Func<string, ResultVariable> named = name => set.Variables.Values.First(v => v.Name.ToLowerInvariant() == name);
            foreach (int p in new[] { 0, 1 })
            {
                // Both points get the same state: σxx = −30, σyy = −10, σzz = −20 and σxy = 10.
                named("σ[xx]").Values[p] = -30; named("σ[yy]").Values[p] = -10; named("σ[zz]").Values[p] = -20; named("σ[xy]").Values[p] = 10;
            }

            output.FormDependentNodeResult(EResType.Solids, set, 0, false);
            output.FormDependentNodeResult(EResType.Solids, set, 1, true);   // a point of a grey zone

            // The in-plane radius is √(((−30) − (−10))/2)² + 10²) = √200 ≈ 14.14 around a centre
            // of −20, so σ1 = −20 − r and σ3 = −20 + r. σzz = −20 is the middle value σ2. The mean
            // stress is p = (−30 − 10 − 20)/3 = −20, and q = √(½(r² + r² + (2r)²)) = √(3r²) =
            // √600.
            double r = Math.Sqrt(200);
            Assert.Equal(-20 - r, named("σ[1]").Values[0], 9);
            Assert.Equal(-20.0, named("σ[2]").Values[0], 9);
            Assert.Equal(-20 + r, named("σ[3]").Values[0], 9);
            Assert.Equal(2 * r, named("|σ[1]-σ[3]|").Values[0], 9);
            Assert.Equal(-20.0, named("p").Values[0], 9);
            Assert.Equal(Math.Sqrt(600), named("q").Values[0], 9);
            // principal vectors: σ1 along (cos 22.5°, -sin 22.5°) up to sign, σ3 normal to it
            double[] refs = total.Refs.Select(v => v.Values[0]).ToArray();
            // The length of each vector is the magnitude of its principal stress: |−20 − r| = 20 +
            // r for σ1, and |−20 + r| = 20 − r for σ3.
            Assert.Equal(20 + r, Math.Sqrt(refs[0] * refs[0] + refs[1] * refs[1]), 9);
            Assert.Equal(Math.Tan(-Math.PI / 8), refs[1] / refs[0], 9);
            Assert.Equal(20 - r, Math.Sqrt(refs[2] * refs[2] + refs[3] * refs[3]), 9);
            Assert.Equal(0.0, refs[0] * refs[2] + refs[1] * refs[3], 9);
            // Point 1 was formed with the flag set to true, and its derived values stay NaN.
            Assert.True(double.IsNaN(named("σ[1]").Values[1]) && double.IsNaN(named("p").Values[1]));
            Assert.True(double.IsNaN(named("σ′[1]").Values[0]));               // no effective components given
        }

        [Fact]
        public void ReactionsAtRotationNodesAreScaledAsMoments()
        {
            FENode.Dof = new SortedDictionary<EFEType, Dictionary<EFEDofType, Dictionary<EFEDof, int>>> { { EFEType.Beam, new Dictionary<EFEDofType, Dictionary<EFEDof, int>> {
                { EFEDofType.Rotation, new Dictionary<EFEDof, int> { { EFEDof.θz, 0 } } } } } };
            // The node belongs to a rotation degree of freedom and has Str set to 1.
            var nod = new G2FENode(EFEDofType.Rotation) { Str = 1 };
            var vars = new Dictionary<string, double[]> { { "Rᵢ", new[] { 1.0, 1.0, 1.0 } } };
            var sclFct = new Dictionary<string, double> { { "Stress", 1.0 }, { "Force", 10.0 }, { "Moment", 100.0 } };   // as Tables.SetSclFct for millimetres

            typeof(G2FENodeStatic).GetMethod("ScaleVars", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] {
                nod, vars, new[] { "Rᵢ" }, EFEType.Beam, EFECode.ConstStrain, EFEDofType.Rotation, sclFct, EScalingAction.Scale, EMappingScheme.GaussPoint, 1.0, 1.0 });

            // Only index 1 changes, and it is multiplied by the Moment factor 100 instead of the
            // Force factor 10.
            Assert.Equal(new[] { 1.0, 100.0, 1.0 }, vars["Rᵢ"]);
        }

        // A material as the project holds it, its parameters taken as PreRun takes them (Tables.MatPar)
        private static Material Material(string type, EMaterialCategory category, EDrainage? drainage = null)
        {
            // Drainage is added only when given, so a material built without it tests the default
            // rule. Every material gets a dry unit weight of 18 and a saturated unit weight of 20.
            var material = new Material { Name = type, Category = category, MaterialTypeName = new MaterialType(type, category) };
            if (drainage != null)
            {
                material.Parameters.AddProperty(new SynevanProperty("Drainage", typeof(EDrainage), material.Parameters));
                material.Parameters.SetValue("Drainage", drainage.Value);
            }
            foreach (var gamma in new[] { Tuple.Create("GammaDry", 18.0), Tuple.Create("GammaSat", 20.0) })
            {
                material.Parameters.AddProperty(new SynevanProperty(gamma.Item1, typeof(double), material.Parameters));
                material.Parameters.SetValue(gamma.Item1, gamma.Item2);
            }
            return material;
        }

        [Fact]
        public void MaterialRulesFollowTheMaterialTypeAndItsDrainage()
        {
            var undrained = Material("Mohr-Coulomb", EMaterialCategory.Soil, EDrainage.Undrained);
            var drained = Material("Mohr-Coulomb", EMaterialCategory.Soil);
            var tresca = Material("Tresca", EMaterialCategory.Soil, EDrainage.Drained);
            var elastic = Material("Linear Elastic", EMaterialCategory.Soil);
            var plate = Material("Plate", EMaterialCategory.Plates);
            // All scale factors are 1, so InitMaterialParameters leaves the parameter values
            // unchanged.
            Tables.SclFct = new Dictionary<string, double> { { "Gamma", 1 }, { "Stress", 1 }, { "Length", 1 }, { "Force", 1 }, { "Moment", 1 }, { "Work", 1 } };
            Tables.InitMaterialParameters(new[] { undrained, drained, tresca, elastic, plate }, new SynevanParameters(), Tables.SclFct, 1);

            Assert.Equal(EDrainage.Undrained, undrained.Drainage());
            Assert.False(undrained.DrainedUndrained());
            Assert.Equal(EDrainage.Drained, drained.Drainage());             // no drainage parameter: drained
            Assert.True(drained.DrainedUndrained());
            Assert.Equal(EDrainage.Undrained, tresca.Drainage());            // total stress model, whatever its parameter
            Assert.Equal(EDrainage.Undrained, plate.Drainage());             // not a soil
            Assert.True(plate.DrainedUndrained());
            Assert.False(drained.AlwaysOneIterate());
            Assert.True(elastic.AlwaysOneIterate());
            Assert.True(plate.AlwaysOneIterate());
            // At saturation 0.5 the weight lies halfway between dry and saturated: 18 + 0.5 × (20
            // − 18) = 19.
            Assert.Equal(19.0, drained.GetWeight(0.5, new[] { 0.0, 0.0 }), 9);   // dry and saturated weights by saturation
        }

        [Fact]
        public void FixedEndAnchorAtZeroInclinationAlongItsConnectorIsAcceptedAsAligned()
        {
            var stage = TelmezaMeshTests.RectangleStage("solid");
            stage.Name = "Stage 1";
            Synevan.Shapes.GraphUpdate update = null;
            // The connector runs horizontally from (2, 2) to (6, 2), so the edge is picked as the
            // one with zero height at y = 2.
            stage.Data.InsertLineEdge(new System.Windows.Point(2, 2), new System.Windows.Point(6, 2), ref update);
            var edge = stage.Data.Edges.Single(e => e.Bounds.Height == 0 && e.Bounds.Y == 2);
            var material = Material("Anchor", EMaterialCategory.Connectors);
            material.Parameters.AddProperty(new SynevanProperty("Spacing", typeof(double), material.Parameters));
            material.Parameters.SetValue("Spacing", 1.0);
            Tables.SclFct = new Dictionary<string, double> { { "Gamma", 1 }, { "Stress", 1 }, { "Length", 1 }, { "Force", 1 }, { "Moment", 1 }, { "Work", 1 } };
            Tables.InitMaterialParameters(new[] { material }, new SynevanParameters(), Tables.SclFct, 1);
            var connector = new Connector(edge) { Material = material };
            edge.Features[typeof(Connector)] = connector;
            var node = stage.Data.Nodes.Single(n => n.Position == new System.Windows.Point(6, 2));   // along the connector from (2, 2): 0°
            var anchor = new FixedEndAnchor(node) { InclinationAngle = 0.0, Material = material };
            node.Features[typeof(FixedEndAnchor)] = anchor;
            var analysis = Analysis(stage, EAnalysisType.SinglePhaseSeepage);
            var log = new System.IO.StringWriter();
            Set(analysis, "Graph", stage.Data);
            Set(analysis, "Progress", new ConsoleProgressLogger(false) { LogWriter = log });
            Set(analysis, "Features", new Dictionary<Synevan.Shapes.SynevanFeature, Type> { { anchor, typeof(FixedEndAnchor) }, { connector, typeof(Connector) } });
            Set(analysis, "Materials", new Dictionary<Material, HashSet<Synevan.Shapes.SynevanShape>>());

            // The log is passed as the failure message, so a failing check shows why DataValid
            // refused.
            Assert.True((bool)typeof(G2Analysis).GetMethod("DataValid", Members).Invoke(analysis, null), log.ToString());
            Assert.Contains("Fixed End Anchor was aligned", log.ToString());
        }

        [Fact]
        public void StrengthReductionAnalysisSchedulesTheStrengthReductionPhase()
        {
            // The new stage has no previous stage, and with no features no material asks for
            // initial stress. The phase list should therefore hold a single phase.
            var analysis = Analysis(new Stage(null), EAnalysisType.SRM2D);
            Set(analysis, "Features", new Dictionary<Synevan.Shapes.SynevanFeature, Type>());

            Assert.True((bool)typeof(G2Analysis).GetMethod("InitAnalysesList", Members).Invoke(analysis, null));
            Assert.Equal(new[] { EAnalysisPhase.StrengthReduction }, Get<SortedList<EAnalysisType, List<EAnalysisPhase>>>(analysis, "AnalysesIni")[EAnalysisType.SRM2D].ToArray());
        }

        [Fact]
        public void StochasticParameterIsCollectedAndSetsTheRunsOfTheAnalysis()
        {
            var material = new Material { Name = "Clay", MaterialTypeName = new MaterialType("Tresca", EMaterialCategory.Soil) };
            foreach (var name in new[] { "cu", "Gamma" })
                material.Parameters.AddProperty(new SynevanProperty(name, typeof(MaterialParameter), material.Parameters));
            var cu = new MaterialParameter();
            cu.Data[EMaterialParameterDependency.RandomLocation].Type = EMaterialParameterType.Normal;
            material.Parameters.SetValue("cu", cu);
            material.Parameters.SetValue("Gamma", new MaterialParameter());
            var stage = new Stage(null);
            var analysis = Analysis(stage, EAnalysisType.LimitAnalysis);
            // runNum starts at int.MaxValue, so any change made by CheckStochastic is visible.
            Set(analysis, "runNum", int.MaxValue);
            var collected = new Dictionary<MaterialParameter, HashSet<Synevan.Shapes.SynevanShape>>();
            var face = TelmezaMeshTests.RectangleStage("solid").Data.Faces.First();
            var props = material.Parameters.GetProperties();

            // A parameter with no random distribution still returns 1, but it is not collected and
            // leaves runNum as it was.
            Assert.Equal(1, props["Gamma"].CheckStochastic(material, analysis, new ConsoleProgressLogger(false), collected, new[] { face }, 100));
            Assert.Empty(collected);                                          // a constant parameter changes nothing
            Assert.Equal(int.MaxValue, Get<int>(analysis, "runNum"));

            // A Normal distribution on the random-location dependency makes cu stochastic. It is
            // collected together with the face, and runNum takes the 100 passed in.
            Assert.Equal(1, props["cu"].CheckStochastic(material, analysis, new ConsoleProgressLogger(false), collected, new[] { face }, 100));
            Assert.Equal(new[] { face }, collected[cu]);                     // a random one is collected with its shapes
            Assert.Equal(100, Get<int>(analysis, "runNum"));                 // and the analysis runs the project's number of runs
        }
    }
}
