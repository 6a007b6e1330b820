/*
 * Tests classes of WelviRel that run without WPF. DXF text is parsed into shapes grouped by layer,
 * both from hand-written group code pairs and from a file written with netDxf. The sample
 * repository falls back to its cached welcome list when the feed read fails. A block of soil is
 * split along a water table, point results are interpolated in the simplex under a point, and the
 * undo engine reverts and reapplies feature changes recorded in one session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Shared;
using Synevan.Shared.Controls;
using Synevan.Utils;
using WelviRel.Data;
using Xunit;

namespace Synevan.Tests
{
    /// <summary>The classes of the WPF application WelviRel that load without WPF (under Mono).</summary>
    [Collection("Graph")]
    public class WelviRelTests
    {
        /// <summary>
        /// The DXF strings here separate group codes and values with spaces, which become the
        /// newlines DXF puts between them, so no value in them may contain a space.
        /// </summary>
        private static Dictionary<string, List<SynevanShape>> Import(string dxf)
        {
            return DxfImporter.Import(new MemoryStream(Encoding.ASCII.GetBytes(dxf.Replace(" ", "\n"))));
        }

        [Fact]
        public void DxfImportGivesTheShapesOfEachLayer()
        {
            // Group codes as DXF defines them: 0 starts an entity, 8 names its layer, 10/20 and
            // 11/21 are x and y, 40 is a radius, 50/51 are start and end angles in degrees, and 70
            // 1 marks the polyline closed.
            var layers = Import("0 SECTION 2 ENTITIES" +
                " 0 LINE 8 Soil 10 0 20 0 11 10 21 0" +
                " 0 ARC 8 Soil 10 5 20 0 40 5 50 0 51 180" +
                " 0 LWPOLYLINE 8 Wall 70 1 10 0 20 0 10 1 20 0 10 1 20 2" +
                " 0 CIRCLE 8 Wall 10 3 20 3 40 1" +
                " 0 POINT 8 Wall 10 7 20 8" +
                " 0 ENDSEC 0 EOF");

            Assert.Equal(new[] { "Soil", "Wall" }, layers.Keys.OrderBy(k => k));
            var soil = layers["Soil"];
            // Four nodes: the line's two ends and the arc's two ends are kept apart although they
            // coincide at (0, 0) and (10, 0).
            Assert.Equal(4, soil.OfType<Node>().Count());
            Assert.Equal(new[] { EdgeType.Line, EdgeType.Curve }, soil.OfType<Edge>().Select(e => e.Type).ToArray());
            Assert.Equal(new System.Windows.Point(10, 0), soil.OfType<Node>().ElementAt(1).Position);
            // counter-clockwise from 0° to 180° (no $ANGDIR, or $ANGDIR 0): the top half, an edge turning clockwise from (0,0)
            foreach (var header in new[] { "", "0 SECTION 2 HEADER 9 $ANGDIR 70 0 0 ENDSEC " })
            {
                // The arc has centre (5, 0) and radius 5, so its ends are (0, 0) and (10, 0), and
                // the edge begins at x = 0.
                var arc = Import(header + "0 SECTION 2 ENTITIES 0 ARC 8 Soil 10 5 20 0 40 5 50 0 51 180 0 ENDSEC 0 EOF")["Soil"].OfType<Edge>().Single();
                Assert.Equal(0, arc.NodBgn.Position.X, 6);
                Assert.Equal(10, arc.NodEnd.Position.X, 6);
                Assert.Equal(Math.PI / 2, arc.AngleBgn, 6);
            }

            var wall = layers["Wall"];
            // The polyline gives (0,0)-(1,0), (1,0)-(1,2) and the closing edge back to (0,0).
            Assert.Equal(3, wall.OfType<Edge>().Count(e => e.Type == EdgeType.Line)); // closed polyline of three vertices
            Assert.Contains(wall.OfType<Node>(), n => n.Position == new System.Windows.Point(7, 8));
        }

        [Fact]
        public void MalformedDxfIsRefused()
        {
            // "eight" stands where a group code is read, so parsing fails;
            // Assert.Throws<Exception> passes only for that exact type, not a subclass.
            Assert.Throws<Exception>(() => Import("0 SECTION 2 ENTITIES 0 LINE eight Soil 0 EOF"));
        }

        [Fact]
        public void DrawingWrittenAsDxfExporterWritesItReadsBack()
        {
            var dxf = new netDxf.DxfDocument();
            dxf.AddEntity(new netDxf.Entities.Line(new netDxf.Vector2(0, 0), new netDxf.Vector2(4, 3)));
            dxf.AddEntity(new netDxf.Entities.Arc(new netDxf.Vector2(0, 0), 2, 0, 90));
            dxf.AddEntity(new netDxf.Entities.Point(new netDxf.Vector2(1.5, -2)));
            // A GUID name keeps runs from sharing a file, and the finally block deletes it even
            // when an assertion fails.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dxf");
            dxf.Save(file, false);
            try
            {
                Dictionary<string, List<SynevanShape>> layers;
                using (var stream = File.OpenRead(file))
                    layers = DxfImporter.Import(stream);

                // No layer was given, so every entity lands on netDxf's default layer and the
                // import has a single key.
                var shapes = Assert.Single(layers).Value;
                var points = shapes.OfType<Node>().Select(n => n.Position).ToList();
                // Nodes 0 and 1 are the line's ends, 2 and 3 the arc's ends, (0, 2) and then (2,
                // 0), and 4 is the point.
                Assert.Equal(new System.Windows.Point(4, 3), points[1]);
                Assert.Equal(2, points[2].Y, 6); // the arc from (2,0) to (0,2), counter-clockwise
                Assert.Equal(2, points[3].X, 6);
                Assert.Equal(new System.Windows.Point(1.5, -2), points[4]);
                Assert.Equal(new[] { EdgeType.Line, EdgeType.Curve }, shapes.OfType<Edge>().Select(e => e.Type).ToArray());
            }
            finally
            {
                File.Delete(file);
            }
        }
    
        /// <summary>
        /// A logger that drops everything, enough for the repository to be built.
        /// </summary>
        private sealed class Log : ILogger
        {
            public void Info(object data) { }
            public void Error(Exception ex) { }
            public void Warn(object data) { }
            public void Flush() { }
        }

        // The feed's web client names the browser control (a WPF type), so under Mono every read of the feed
        // fails as a broken feed does: the repository must keep the cached list. The samples need no feed.
        [Fact]
        public void WelcomeFeedKeepsTheCachedListAndOrdersTheSamples()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // Written out of order and with a file that is not a .g2x, so the check below covers
            // both sorting and filtering.
            foreach (var name in new[] { "Step 10.g2x", "Step 2.g2x", "Step 1.g2x", "notes.txt" })
                File.WriteAllText(Path.Combine(dir, name), "");
            File.WriteAllText(Path.Combine(dir, "welcome.json"), "{\"Videos\":[{\"Key\":\"Footing\",\"YoutubeId\":\"abc\"}],\"LastModified\":\"Tue, 01 Dec 2026 10:00:00 GMT\"}");
            var listener = new HttpListener();
            // Next's upper bound is exclusive, so the port is 20000 to 59999; a port already in
            // use makes Start throw.
            var port = new Random().Next(20000, 60000);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Only one request is answered, with text that is not valid JSON, so a read that does
            // get through still fails.
            listener.BeginGetContext(r =>
            {
                var context = listener.EndGetContext(r);
                var body = Encoding.UTF8.GetBytes("{ broken");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            try
            {
                // The original file named here is never created, so the list can only come from
                // the cache file.
                var repository = new SampleRepository(new Log(), "http://127.0.0.1:" + port + "/feed.json")
                {
                    WelcomeCacheFile = Path.Combine(dir, "welcome.json"),
                    WelcomeOriginalFile = Path.Combine(dir, "none.json"),
                    SamplesFolder = dir,
                };

                var video = Assert.Single(repository.Info.Videos);
                Assert.Equal("abc", video.YoutubeId);
                Assert.Equal("Footing", video.Key);
                // Ordered by the number in the name, so Step 2 comes before Step 10, where plain
                // string order would put Step 10 first; notes.txt is left out.
                Assert.Equal(new[] { "Step 1.g2x", "Step 2.g2x", "Step 10.g2x" }, repository.Samples.Select(f => Path.GetFileName(f.Name)).ToArray());
            }
            finally
            {
                listener.Close();
                Directory.Delete(dir, true);
            }
        }
    
        // A block of soil as the canvas builds it: its nodes, then its edges, then a solid on the face they enclose.
        private static Graph SoilBlock()
        {
            // The block spans x 0 to 10 and y 0 to 5, as the water lines and face bounds asserted
            // below show.
            var graph = DataTests.Rectangle();
            var face = graph.Faces.Single(f => f.Type == FaceType.Face);
            face.Features[typeof(Solid)] = new Solid(face) { Material = new Material { Name = "Sand", MaterialTypeName = new MaterialType("Mohr-Coulomb", EMaterialCategory.Solids) } };
            return graph;
        }

        private static string Segment(SynevanShape edge)
        {
            // Both ends as Point.ToString joined by a dash, so a segment reads like "0,3-10,3".
            return ((Edge)edge).NodBgn.Position + "-" + ((Edge)edge).NodEnd.Position;
        }

        [Fact]
        public void WaterTableInsideOutsideAndOnTheSideOfTheSoil()
        {
            // inside: the water line splits the soil, both parts keep their solid
            var graph = SoilBlock();
            var water = new GraphUpdate();
            // Each case starts from a fresh block because forming changes the graph in place;
            // CollectWaterTable runs first and its result goes to the forming call.
            var holes = graph.CollectWaterTable(water, new GraphUpdate());
            // (4, 3) lies inside the soil, so a line at y = 3 crosses the full width and splits
            // the face in two.
            graph.FormWaterTableInside(water, new Dictionary<GraphUpdate, double>(), holes, new Point(4, 3));
            Assert.Equal("0,3-10,3", Segment(Assert.Single(water.newEdges)));
            Assert.Equal(2, graph.Faces.Count(f => f.Type == FaceType.Face && f.ContainsFeature(typeof(Solid))));

            // outside (above the ground): a new face of water over the soil, closed by the water line
            graph = SoilBlock();
            water = new GraphUpdate();
            holes = graph.CollectWaterTable(water, new GraphUpdate());
            // At (4, 7), 2 above the top at y = 5, the water closes a face from y = 5 to 7 with no
            // solid: Rect(0, 5, 10, 2).
            graph.FormWaterTableOutside(water, new GraphUpdate(), new Dictionary<GraphUpdate, double>(), holes, new Point(4, 7));
            Assert.Equal("0,7-10,7", Segment(Assert.Single(water.newEdges)));
            var above = graph.Faces.Where(f => f.Type == FaceType.Face && !f.ContainsFeature(typeof(Solid))).ToList();
            Assert.Equal(new Rect(0, 5, 10, 2), Assert.Single(above).Bounds);

            // on the side: only the water level, a node on the boundary
            graph = SoilBlock();
            water = new GraphUpdate();
            holes = graph.CollectWaterTable(water, new GraphUpdate());
            // (0, 3) lies on the left side, so only a node is added there: no edge and no new
            // face.
            graph.FormWaterTableOnside(water, new Dictionary<GraphUpdate, double>(), holes, new Point(0, 3));
            Assert.Equal(new Point(0, 3), ((Node)Assert.Single(water.newNodes)).Position);
            Assert.Empty(water.newEdges);
            Assert.Single(graph.Faces, f => f.Type == FaceType.Face);
        }

        [Fact]
        public void PointResultsAreInterpolatedInTheSimplexUnderThePoint()
        {
            var graph = SoilBlock();
            var face = graph.Faces.Single(f => f.Type == FaceType.Face);
            var points = new[] { new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(0, 5) };
            var block = new ResultBlock { Points = points, Indexes = new[] { 0, 1, 2, 3 } };
            var shape = new ShapeResults { Simplexes = new[,] { { 0, 1, 2 }, { 0, 2, 3 } } };
            // BuildTree is given the face and the points before any lookup, which searches the
            // simplexes for the one under a point.
            shape.BuildTree(face, points);
            block.ShapeResults[face] = shape;
            var set = new ResultSet("Displacements") { Units = " [m]" };
            set.Variables[0] = new ResultVariable("ux", EResVarType.Node, "Displacements", " [m]") { Values = new[] { 0.0, 1.0, 1.5, 0.5 } };  // ux = x / 10 + y / 10
            block.ResultSets[set.Name] = set;
            var results = new StageResults { Status = EAnalysisStatus.Succeeded };
            results[EResType.Solids] = block;

            var atPoint = new PointResults2D(results, EResType.Solids, 2);
            // (4, 3) lies in simplex {0, 2, 3}, above the diagonal y = x / 2. The field is linear,
            // so ux = 0.4 + 0.3 = 0.70 with 2 decimals.
            atPoint.CalculateResults(new Point(4, 3), null);
            // The set's key joins its name and units; lines[0] is the set's header, and each
            // variable follows indented by two spaces.
            var lines = atPoint["Displacements [m]"];
            Assert.Equal("Displacements", lines[0].Key);
            Assert.Equal(new KeyValuePair<string, string>("  ux [m]", "0.70"), lines[1]);

            // a node of the block, with no results of its own: the results of the face under it
            var atNode = new PointResults2D(results, EResType.Solids, 2);
            // (10, 5) is block point 2, so its value 1.5 comes back.
            atNode.CalculateResults(new Point(10, 5), graph.Nodes.Single(n => n.Position == new Point(10, 5)));
            Assert.Equal(new KeyValuePair<string, string>("  ux [m]", "1.50"), atNode["Displacements [m]"][1]);

            var outside = new PointResults2D(results, EResType.Solids, 2);
            outside.CalculateResults(new Point(14, 3), null);
            // (14, 3) lies outside every simplex, so no lines are produced.
            Assert.Empty(outside);
        }

        [Fact]
        public void MeshFanToolPlacesItsFeatureWhoseUndoAndRedoRemoveAndRedrawItsSymbols()
        {
            // MainWindow.FeatureOfTool finds the tool's feature by its AssociatedTool; WelviRelCanvas.AddFeature records it
            Assert.Equal(nameof(WelviRel.GUI.ETool.MeshFan), typeof(MeshFan).FirstAttribute<AssociatedToolAttribute>()?.ToolName);
            var node = new Node(new Point(1, 2));
            var feature = SynevanFeature.CreateFeature<SynevanFeature>(typeof(MeshFan), node);
            node.Features.Add(typeof(MeshFan), feature);
            var undo = new UndoEngine();
            // Mementos pushed after StartSession form one undo step.
            undo.StartSession();
            undo.PushMemento(feature, new FeatureUpdate(feature, FeatureUpdate.EOperation.Add));

            // MainWindow.PerformUndo removes the symbols of a FeatureRemove, PerformRedo those of a FeatureAdd
            Assert.Equal(FeatureUpdate.EOperation.FeatureRemove, ((FeatureUpdate)Assert.Single(undo.Undo())).Operation);
            Assert.False(node.ContainsFeature(typeof(MeshFan)));
            Assert.NotEqual(FeatureUpdate.EOperation.FeatureAdd, ((FeatureUpdate)Assert.Single(undo.Redo())).Operation);
            Assert.True(node.ContainsFeature(typeof(MeshFan)));
        }

        [Fact]
        public void UndoOfALoadOptionChangeGivesBackTheOldLoadAloneAndRedoTheNewOne()
        {
            var edge = new Edge(EdgeType.Line, new Node(new Point(0, 0)), new Node(new Point(2, 0)));
            var fixedLoad = new FixedDistributedLoad(edge);
            edge.Features[typeof(FixedDistributedLoad)] = fixedLoad;
            var undo = new UndoEngine();
            undo.StartSession();

            // as MainWindow.ChangeLoadOption swaps the load: the old one's removal (WelviRelCanvas.RemoveFeature), then the new one
            var multiplierLoad = fixedLoad.CloneAs(typeof(MultiplierDistributedLoad));
            edge.Features.Remove(typeof(FixedDistributedLoad));
            undo.PushMemento(fixedLoad, new FeatureUpdate(fixedLoad, FeatureUpdate.EOperation.Remove));
            edge.Features[multiplierLoad.GetType()] = multiplierLoad;
            undo.PushMemento(multiplierLoad, new FeatureUpdate(multiplierLoad, FeatureUpdate.EOperation.LoadOption));

            // Both mementos were pushed in one session, so a single Undo reverts both: the new
            // load goes and the old one returns, leaving exactly one Load on the edge.
            undo.Undo();
            Assert.Same(fixedLoad, Assert.Single(edge.Features.Values.OfType<Load>()));
            undo.Redo();
            Assert.Same(multiplierLoad, Assert.Single(edge.Features.Values.OfType<Load>()));
        }
    }
}
