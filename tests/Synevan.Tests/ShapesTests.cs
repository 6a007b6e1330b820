using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Shapes;
using Synevan.Utils;
using Xunit;

namespace Synevan.Tests
{
    [Collection("Graph")]
    public class ShapesTests
    {
        // A closed polyline as DxfImporter.InsertShapes puts it in a stage graph: all nodes first, then the edges.
        private static Graph InsertPolyline(Graph graph, params Point[] points)
        {
            var nodes = points.Select(p => new Node(p)).ToList();
            foreach (var node in nodes)
                graph.Insert(node);
            for (int i = 0; i < nodes.Count; i++)
                graph.Insert(new Edge(EdgeType.Line, nodes[i], nodes[(i + 1) % nodes.Count]));
            return graph;
        }

        private static Graph Rectangle()
        {
            return InsertPolyline(new Graph(), new Point(0, 0), new Point(10, 0), new Point(10, 5), new Point(0, 5));
        }

        private static List<Face> SoilFaces(Graph graph)
        {
            return graph.Faces.Where(f => f.Type == FaceType.Face).ToList();
        }

        [Fact]
        public void ClosedPolylineInsertedShapeByShapeEnclosesOneFace()
        {
            var graph = Rectangle();

            var face = Assert.Single(SoilFaces(graph));
            Assert.Equal(4, face.Edges.Count);
            Assert.Equal(new Rect(0, 0, 10, 5), face.Bounds);
            Assert.Same(face, graph.ContainsPoint(new Point(5, 2), typeof(Face)));
            Assert.Null(graph.ContainsPoint(new Point(15, 2), typeof(Face)));
        }

        [Fact]
        public void MovingShapesIsUndoneAndRedoneThroughTheUndoEngine()
        {
            var graph = Rectangle();
            var undo = new UndoEngine();
            var all = graph.Nodes.Cast<SynevanShape>().Concat(graph.Edges).Concat(SoilFaces(graph)).ToList();

            undo.StartSession();
            undo.PushMemento(graph, graph.MoveShapes(all, null, new Vector(1, 2)));
            Assert.Equal(new Rect(1, 2, 10, 5), Assert.Single(SoilFaces(graph)).Bounds);

            undo.Undo();
            Assert.Equal(new Rect(0, 0, 10, 5), Assert.Single(SoilFaces(graph)).Bounds);
            Assert.Equal(4, graph.Nodes.Count);

            undo.Redo();
            Assert.Equal(new Rect(1, 2, 10, 5), Assert.Single(SoilFaces(graph)).Bounds);
        }

        [Fact]
        public void LineAcrossAFaceSplitsItAndUndoJoinsItAgain()
        {
            var graph = Rectangle();
            var undo = new UndoEngine();

            undo.StartSession();
            var update = new GraphUpdate();
            graph.InsertLineEdge(new Point(4, -1), new Point(4, 6), ref update);
            undo.PushMemento(graph, update);

            Assert.Equal(new[] { new Rect(0, 0, 4, 5), new Rect(4, 0, 6, 5) },
                SoilFaces(graph).Select(f => f.Bounds).OrderBy(b => b.X));

            undo.Undo();
            Assert.Equal(new Rect(0, 0, 10, 5), Assert.Single(SoilFaces(graph)).Bounds);
        }

        [Fact]
        public void DeletingAnEdgeOpensTheFaceAndUndoClosesIt()
        {
            var graph = Rectangle();
            var undo = new UndoEngine();

            undo.StartSession();
            undo.PushMemento(graph, graph.Delete(graph.Edges.First()));
            Assert.Equal(3, graph.Edges.Count);
            Assert.Empty(SoilFaces(graph));

            undo.Undo();
            Assert.Equal(4, graph.Edges.Count);
            Assert.Single(SoilFaces(graph));
        }

        [Fact]
        public void FaceMovedInsideAnotherStaysItsHole()
        {
            var graph = InsertPolyline(new Graph(), new Point(0, 0), new Point(10, 0), new Point(10, 10), new Point(0, 10));
            InsertPolyline(graph, new Point(3, 3), new Point(5, 3), new Point(5, 5), new Point(3, 5));
            var inner = SoilFaces(graph).Single(f => f.Bounds.Width < 3);
            var shapes = inner.Edges.Select(k => k.Edge).Cast<SynevanShape>()
                .Concat(inner.GetNodes().Keys).Concat(new[] { inner }).ToList();

            graph.MoveShapes(shapes, null, new Vector(2, 1));

            var outer = SoilFaces(graph).Single(f => f.Bounds.Width > 3);
            var hole = Assert.Single(outer.Holes);
            Assert.Equal(new Rect(5, 4, 2, 2), hole.Bounds);
            Assert.Same(outer, hole.PrnFace);
            // every edge refers to faces of the graph (the parent face was replaced, not lost)
            Assert.All(graph.Edges, e => Assert.True((e.FceLft == null || graph.Faces.Contains(e.FceLft)) &&
                                                     (e.FceRgt == null || graph.Faces.Contains(e.FceRgt))));
        }
    }
}
