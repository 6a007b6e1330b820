using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;
using Telmeza.Conic;
using Telmeza.Fem;
using Telmeza.Mesh.D2;
using Telmeza.Transform;
using Xunit;

namespace Synevan.Tests
{
    /// <summary>
    /// The mesher as G2Analysis.Run drives it: new SimplexMesh(stage.Data, parameters).Build(null), then FormResult.
    /// </summary>
    public class TelmezaMeshTests
    {
        // a 10 x 5 rectangle with a solid; "hole": a 2 x 2 square cut out; "two materials": the square is a second solid;
        // "circular hole": a circle of radius 1 cut out
        internal static Stage RectangleStage(string variant, int targetElements = 0)
        {
            var stage = new Stage(null);
            GraphUpdate update = null;
            AddLoop(stage.Data, new[] { new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(0, 5) }, ref update);
            if (variant == "hole" || variant == "two materials")
                AddLoop(stage.Data, new[] { new Point(3, 1), new Point(5, 1), new Point(5, 3), new Point(3, 3) }, ref update);
            if (variant == "circular hole")
                stage.Data.Insert(new Edge(EdgeType.Arc, null, null, new List<Point> { new Point(4, 2), new Point(5, 2) }), true);
            var faces = stage.Data.Faces.Where(f => f.Type == FaceType.Face).OrderByDescending(f => f.Diag).ToList();
            faces[0].Features[typeof(Solid)] = new Solid(faces[0]) { Material = new Material { ID = 1, Name = "Soil" } };
            if (variant == "two materials")
                faces[1].Features[typeof(Solid)] = new Solid(faces[1]) { Material = new Material { ID = 2, Name = "Rock" } };
            if (targetElements > 0)
            {
                stage.Parameters.AddProperty(new SynevanProperty("TargetElements", typeof(int), stage.Parameters));
                stage.Parameters.SetValue("TargetElements", targetElements);
            }
            return stage;
        }

        private static void AddLoop(Graph graph, Point[] pnt, ref GraphUpdate update)
        {
            for (int i = 0; i < pnt.Length; i++)
                graph.InsertLineEdge(pnt[i], pnt[(i + 1) % pnt.Length], ref update);
        }

        internal static SimplexMesh Mesh(Stage stage)
        {
            return new SimplexMesh(stage.Data, stage.Parameters).Build(null);
        }

        private static double Area(DSimplex t)
        {
            var a = t.Nod[0].Crd; var b = t.Nod[1].Crd; var c = t.Nod[2].Crd;
            return 0.5 * ((b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]));
        }

        [Theory]
        [InlineData("solid", 50.0, 6, 1)]
        [InlineData("hole", 46.0, 6, 1)]
        [InlineData("two materials", 50.0, 6, 2)]
        [InlineData("circular hole", 50.0 - Math.PI, 1, 1)]    // the circle becomes a polygon
        public void StageGeometryBecomesATriangleMeshThatCoversItAndFollowsItsEdges(string variant, double area, int digits, int solids)
        {
            var stage = RectangleStage(variant);
            var mesh = Mesh(stage);

            Assert.True(mesh.OK);
            var triangles = mesh.Bck.Smp[mesh.Dim].Values.ToList();
            Assert.All(triangles, t => Assert.True(Area(t) > 0));
            Assert.Equal(area, triangles.Sum(t => Area(t)) / (mesh.SclFct * mesh.SclFct), digits);
            // no triangle in the hole; each inner edge of the mesh between two triangles
            if (variant == "hole")
                Assert.DoesNotContain(triangles, t => t.Cnt[0] > 3 * mesh.SclFct && t.Cnt[0] < 5 * mesh.SclFct && t.Cnt[1] > 1 * mesh.SclFct && t.Cnt[1] < 3 * mesh.SclFct);
            if (variant == "circular hole")
                Assert.DoesNotContain(triangles, t => Math.Pow(t.Cnt[0] / mesh.SclFct - 4, 2) + Math.Pow(t.Cnt[1] / mesh.SclFct - 2, 2) < 0.8);
            var sides = triangles.SelectMany(t => new[] { 0, 1, 2 }.Select(i => Math.Min(t.Nod[i].ID, t.Nod[(i + 1) % 3].ID) + "-" + Math.Max(t.Nod[i].ID, t.Nod[(i + 1) % 3].ID)))
                .GroupBy(s => s).ToDictionary(g => g.Key, g => g.Count());
            Assert.All(sides.Values, n => Assert.InRange(n, 1, 2));

            // nodes of the segments of an edge lie on the edge, and the boundary of the mesh is made of these segments
            var segments = new HashSet<string>();
            foreach (var dom in mesh.Brp[1].Dom)
                foreach (var seg in dom.Smp)
                {
                    foreach (var nod in seg.Nod)
                    {
                        Point closest;
                        Assert.True(dom.Shp.DistanceToPoint(new Point(nod.Crd[0] / mesh.SclFct, nod.Crd[1] / mesh.SclFct), out closest) < 1e-9);
                    }
                    segments.Add(Math.Min(seg.Nod[0].ID, seg.Nod[1].ID) + "-" + Math.Max(seg.Nod[0].ID, seg.Nod[1].ID));
                }
            Assert.All(sides.Where(s => s.Value == 1), s => Assert.Contains(s.Key, segments));

            // the result of the mesh: the triangles of each solid in the copy of the geometry
            var features = stage.Data.FormFeaturesList();
            var result = mesh.FormResult(stage, null, features, stage.GetUsedMaterials(features));
            var block = result[EResType.Solids];
            Assert.Equal(solids, block.ShapeResults.Count);
            Assert.Equal(triangles.Count, block.ShapeResults.Values.Sum(s => s.Simplexes.GetLength(0)));
            Assert.All(block.ShapeResults.Keys, shape => Assert.True(result.Data.Contains(shape)));
            Assert.Equal(solids, result.Materials.Count);
        }

        [Fact]
        public void FinerSizeSettingGivesMoreTriangles()
        {
            var coarse = Mesh(RectangleStage("hole", 100));
            var fine = Mesh(RectangleStage("hole", 400));

            Assert.True(coarse.OK && fine.OK);
            Assert.True(fine.Brp[2].TotSmp > 2 * coarse.Brp[2].TotSmp);
            Assert.True(fine.Brp[1].TotSmp > coarse.Brp[1].TotSmp);
        }

        [Fact]
        public void MeshBuiltFromAPreviousMeshRefinesWhereItsAdaptivityControlVaries()
        {
            var stage = RectangleStage("solid", 200);
            foreach (var par in new[] { Tuple.Create("MaxElementSize", typeof(int), (object)10), Tuple.Create("MeshRefinementFactor", typeof(double), (object)0.25),
                                        Tuple.Create("MeshCoarseningFactor", typeof(double), (object)2.0), Tuple.Create("AutoRefine", typeof(EYesNo), (object)EYesNo.No) })
            {
                stage.Parameters.AddProperty(new SynevanProperty(par.Item1, par.Item2, stage.Parameters));
                stage.Parameters.SetValue(par.Item1, par.Item3);
            }
            var previous = Mesh(stage);
            // a control that varies steeply at the corner (0, 0) only
            var control = new Telmeza.Extensions.AdaptControl(EAdaptivityOption.Gradient, 1.0, previous.Bck.NodCrd.Count);
            foreach (var nod in previous.Bck.NodCrd)
                control.Var[nod.Key] = Math.Exp(-(nod.Value[0] * nod.Value[0] + nod.Value[1] * nod.Value[1]) / (previous.SclFct * previous.SclFct));
            previous.Bck.AdpCtr["u"] = control;

            var mesh = new SimplexMesh(stage.Data, stage.Parameters).Build(previous);

            Func<SimplexMesh, int> atCorner = m => m.Bck.Smp[m.Dim].Values.Count(t => t.Cnt[0] < 2 * m.SclFct && t.Cnt[1] < 2 * m.SclFct);
            Assert.True(mesh.OK);
            Assert.True(atCorner(mesh) > 2 * atCorner(previous));
            Assert.Equal(50.0, mesh.Bck.Smp[mesh.Dim].Values.Sum(t => Area(t)) / (mesh.SclFct * mesh.SclFct), 6);
        }

        [Fact]
        public void JointsSplitIntoTheBackgroundAreTakenOutAndPutBack()
        {
            var mesh = Mesh(RectangleStage("solid", 50));
            var dom = mesh.Brp[1].Dom[0];
            int numNod = mesh.Bck.NodCrd.Count, numSeg = mesh.Bck.Smp[1].Count;

            // a joint element on a segment of an edge, as G2FEM splits it
            var seg = dom.Smp[0] as D2Simplex;
            seg.Split(2, dom, mesh, mesh.Bck, false);
            Assert.True(mesh.Bck.NodCrd.Count > numNod);

            mesh.UnsplitJoints();
            Assert.Equal(numNod, mesh.Bck.NodCrd.Count);
            Assert.Equal(numSeg, mesh.Bck.Smp[1].Count);
            Assert.All(mesh.Bck.NodSmp[1].Values.SelectMany(s => s), s => Assert.True(s < numSeg));

            mesh.SplitJoints();
            Assert.True(mesh.Bck.NodCrd.Count > numNod);
        }
    }

    /// <summary>
    /// Conic transforms of material parameters, and finite element relations on a mesh
    /// </summary>
    public class TelmezaFemTests
    {
        [Fact]
        public void MohrCoulombAndTrescaConeTransformsHoldTheStressesOfTheirYieldCriteria()
        {
            double c = 10, phi = 30 * Math.PI / 180;
            var K = new SortedList<object, Dictionary<ECone, Cone>>();
            var A = new SortedList<object, Dictionary<ECone, CoordList>>();
            var RA = new SortedList<object, Dictionary<int, double>>();
            var T = new SortedList<object, Dictionary<ECone, CoordList>>();
            var RT = new SortedList<object, Dictionary<int, double>>();
            var typ = EFEDofType.DisplacementGradient;
            Transforms.ArrangeTransforms(typ, 3, K, A, RA, T, RT);
            var nod = new FENode(typ);
            Transforms.NodCon = new Dictionary<FENode, Dictionary<ECone, List<int>>> { { nod, new Dictionary<ECone, List<int>>() } };
            Transforms.NodPos = new Dictionary<FENode, Dictionary<ECone, List<int>>> { { nod, new Dictionary<ECone, List<int>>() } };
            var dofSts = new Dictionary<EFEDof, int> { { EFEDof.dSxx, 0 }, { EFEDof.dSyy, 1 }, { EFEDof.dSxy, 2 } };
            int row = 0;

            // stresses as affine functions of the variables of a quadratic cone: sigma = T.q - RT
            Transforms.TransformConeMC(K[typ], 2, true, EDimensionality.Plane, nod, c, null, phi, A[typ], RA[typ], T[typ], RT[typ],
                new Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>>(), new Dictionary<ECone, Dictionary<EFEDof, double>>(),
                new Dictionary<ECone, Dictionary<EFEDof, double>>(), ref row, 0, new Dictionary<ECone, int>(), dofSts, dofSts.Keys.ToList());

            Assert.Equal(new[] { 3 }, K[typ][ECone.Q].Con);
            Func<double[], double[]> stress = q =>
            {
                var s = new double[3];
                var lst = T[typ][ECone.Q];
                for (int k = 0; k < lst.Cmp.Count; k++) s[lst.Row[k]] += lst.Cmp[k] * q[lst.Col[k]];
                foreach (var r in RT[typ]) s[r.Key] -= r.Value;
                return s;
            };
            // Mohr-Coulomb in plane strain, tension positive
            Func<double[], double> yield = s => Math.Sqrt(Math.Pow(s[0] - s[1], 2) + 4 * s[2] * s[2]) - 2 * c * Math.Cos(phi) + (s[0] + s[1]) * Math.Sin(phi);

            Assert.Equal(0.0, yield(stress(new[] { 5.0, 3.0, 4.0 })), 9);      // on the cone: q0 = |(q1, q2)|
            Assert.True(yield(stress(new[] { 8.0, 3.0, 4.0 })) < 0);            // inside the cone
            Assert.Equal(0.0, yield(stress(new[] { 0.0, 0.0, 0.0 })), 9);      // apex: isotropic tension limit

            // generalized Tresca in plane stress, without an out-of-plane stress: the first cone row takes the
            // mean in-plane stress with alpha / (2 + alpha), and no out-of-plane term lands on that column
            double kt = 10, alpha = 0.5;
            var gt = EFEDofType.Stress;
            Transforms.ArrangeTransforms(gt, 3, K, A, RA, T, RT);
            var dofPlaneStress = new Dictionary<EFEDof, int> { { EFEDof.Txx, 0 }, { EFEDof.Tyy, 1 }, { EFEDof.Txy, 2 } };
            row = 0;
            Transforms.TransformConeGT(K[gt], 2, true, EDimensionality.PlaneStress, nod, kt, alpha, A[gt], RA[gt], T[gt], RT[gt],
                new Dictionary<ECone, Dictionary<EFEDof, Dictionary<int, double>>>(), new Dictionary<ECone, Dictionary<EFEDof, double>>(),
                new Dictionary<ECone, Dictionary<EFEDof, double>>(), ref row, 0, new Dictionary<ECone, int>(), dofPlaneStress, dofPlaneStress.Keys.ToList());
            var F = A[gt][ECone.F];
            Assert.Equal(alpha / (2 + alpha), Enumerable.Range(0, F.Cmp.Count).Where(i => F.Row[i] == 0 && F.Col[i] == 0).Sum(i => F.Cmp[i]), 12);
        }

        [Fact]
        public void PlaneStressInvariantsKeepTheInPlaneShear()
        {
            // pure shear tau = 1 in plane stress (sxx, syy, sxy): q = sqrt(3) tau, principal stresses tau, 0, -tau
            double I1 = 0, J2 = 0, p = 0, q = 0, lode = 0, s1 = 0, s2 = 0, s3 = 0;
            new[] { 0.0, 0.0, 1.0 }.GetStressInvariants(EDimensionality.PlaneStress, ref I1, ref J2, ref p, ref q, ref lode, ref s1, ref s2, ref s3);

            Assert.Equal(Math.Sqrt(3.0), q, 9);
            Assert.Equal(0.0, p, 9);
            Assert.Equal(new[] { 1.0, 0.0, -1.0 }, new[] { s1, s2, s3 }.OrderByDescending(s => s).Select(s => Math.Round(s, 9)));
        }

        [Fact]
        public void ElementsOnNeighbouringTrianglesAreCoupledAtTheirCommonNodes()
        {
            var mesh = TelmezaMeshTests.Mesh(TelmezaMeshTests.RectangleStage("solid", 50));
            var lvl = mesh.Dim;
            var typ = EFEType.Solid;
            FENode.Family = new Dictionary<EFEType, Dictionary<EFEDofType, EElementFamily>> { { typ, new Dictionary<EFEDofType, EElementFamily> { { EFEDofType.Any, EElementFamily.Lagrange } } } };
            Lagrange.GetAreaCrd(lvl, 1.0);

            // linear elements on the triangles, their nodes at the vertices
            var elt = new Dictionary<DSimplex, FElement>();
            foreach (var smp in mesh.Bck.Smp[lvl].Values)
            {
                var fe = new FEJoint(lvl, typ, null, smp.ToJagged()) { Smp = smp };
                fe.Nod[EFEDofType.Any] = Enumerable.Range(0, lvl + 1).Select(i => new FENode(EFEDofType.Any) { Elt = fe, Lcl = i }).ToArray();
                elt[smp] = fe;
            }

            // couple each element with the elements across its sides
            var cpl = new Dictionary<FENode, List<FECoupling>>();
            foreach (var smp in elt.Keys)
                foreach (var nbr in elt.Keys.Where(o => o != smp && o.Nod.Count(n => smp.Nod.Contains(n)) == 2))
                    elt[smp].CoupleNodes(lvl, mesh.Dim, cpl, elt[nbr], EFEDofType.Any, 1);

            var inner = mesh.Bck.Smp[lvl].Values.SelectMany(t => new[] { 0, 1, 2 }.Select(i => new[] { t.Nod[i], t.Nod[(i + 1) % 3] }))
                .GroupBy(s => Math.Min(s[0].ID, s[1].ID) + "-" + Math.Max(s[0].ID, s[1].ID)).Count(g => g.Count() == 2);
            Assert.Equal(4 * inner, cpl.Values.Sum(l => l.Count));
            Assert.All(cpl, c => Assert.All(c.Value, k => Assert.Equal(c.Key.Crd, k.CplNod.Crd)));
        }
    }
}
