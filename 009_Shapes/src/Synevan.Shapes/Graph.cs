/*
 * Holds a planar cross-section as sets of nodes, edges and faces (holes included) plus reserved ID
 * sets, and records each edit as a GraphUpdate of removed and added shapes that Undo and Redo
 * replay. Move, rotate, scale and invert share one path: CopyPart copies the selection while it is
 * still linked, Delete removes the originals, the copies are transformed, and the private Insert
 * adds them back; paste copies and inserts without deleting. Insert splits crossing edges,
 * retraces faces from touched nodes, reattaches holes, carries features onto new faces and
 * reconciles IDs. Shapes' Clone links are scratch state during copying and are reset afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Utils;

namespace Synevan.Shapes
{
    /// <summary>
    /// Describes the cross-sectional shape.
    /// </summary>
    public class Graph : IUndoRedo, IXmlSerializable
    {
        /// <summary>
        /// Gets a collection of unique <see cref="Node"/>s.
        /// </summary>
        public HashSet<Node> Nodes { get; private set; }

        /// <summary>
        /// Gets a collection of unique <see cref="Edge"/>s.
        /// </summary>
        public HashSet<Edge> Edges { get; private set; }

        /// <summary>
        /// Gets a collection of unique faces.
        /// </summary>
        public SortedSet<Face> Faces { get; private set; }
        
        /// <summary>
        /// Gets a list of unique reserved node IDs excluding those of current nodes, should any.
        /// </summary>
        public HashSet<int> NodeIDs { get; private set; }

        /// <summary>
        /// Gets a list of unique reserved edge IDs excluding those of current edges, should any.
        /// </summary>
        public HashSet<int> EdgeIDs { get; private set; }

        /// <summary>
        /// Gets a list of unique reserved shape IDs excluding those of current faces, should any.
        /// </summary>
        public HashSet<int> FaceIDs { get; private set; }

        /// <summary>
        /// Gets the rectangular bounds of the entire graph system in data units.
        /// </summary>
        public Rect Bounds { get; set; }

        /// <summary>
        /// Gets a boolean indicating whether the graph contains any shapes.
        /// </summary>
        [ReadOnly(true)]
        public bool IsEmpty
        {
            // Faces holds hole faces as well as filled ones, so a graph left with only hole faces
            // still reports false here.
            get { return (Nodes.Count + Edges.Count + Faces.Count) == 0; }
        }

        /// <summary>
        /// Graph's default constructor.
        /// </summary>
        public Graph()
        {
            // All six sets start empty; Faces is a SortedSet, so its order comes from Face's own
            // comparison, and UpdateHoles and FaceCross walk faces in that order.
            Nodes = new HashSet<Node>();
            Edges = new HashSet<Edge>();
            Faces = new SortedSet<Face>();
			NodeIDs = new HashSet<int>();
            EdgeIDs = new HashSet<int>();
            FaceIDs = new HashSet<int>();
            // Bounds stays a zero-size rectangle until Copy or WriteXml assigns it; GetProbLines
            // reads it, so with it unset a probe without maxDistance has zero length and finds
            // nothing.
            Bounds = new Rect();
        }

        /// <summary>
        /// Finds the bounding rectangular limits of entire graph system.
        /// </summary>
        /// <param name="nodes">Look at <see cref="Node"/> positions.</param>
        /// <param name="edges">Look at arc boundaries of <see cref="Edge"/>s.</param>
        /// <param name="faces">Look at <see cref="Face"/> boundaries.</param>
        /// <returns>Rect</returns>
        public Rect FindBounds(bool nodes = true, bool edges = true, bool faces = true)
        {
            // The extremes start reversed so that the first shape scanned sets both corners; each
            // later shape can only widen them.
            Point min = new Point(double.MaxValue, double.MaxValue);
            Point max = new Point(double.MinValue, double.MinValue);

            if (nodes == true)
            {
                foreach (Node nod in Nodes)
                {
                    min.X = Math.Min(min.X, nod.Bounds.TopLeft.X);
                    min.Y = Math.Min(min.Y, nod.Bounds.TopLeft.Y);
                    max.X = Math.Max(max.X, nod.Bounds.BottomRight.X);
                    max.Y = Math.Max(max.Y, nod.Bounds.BottomRight.Y);
                }
            }
            if (edges == true)
            {
                foreach (Edge edg in Edges)
                {
                    min.X = Math.Min(min.X, edg.Bounds.TopLeft.X);
                    min.Y = Math.Min(min.Y, edg.Bounds.TopLeft.Y);
                    max.X = Math.Max(max.X, edg.Bounds.BottomRight.X);
                    max.Y = Math.Max(max.Y, edg.Bounds.BottomRight.Y);
                }
            }
            if (faces == true)
            {
                // Only faces of type Face are scanned; hole faces do not widen the result.
                foreach (Face fce in Faces.Where(v => v.Type == FaceType.Face))
                {
                    min.X = Math.Min(min.X, fce.Bounds.TopLeft.X);
                    min.Y = Math.Min(min.Y, fce.Bounds.TopLeft.Y);
                    max.X = Math.Max(max.X, fce.Bounds.BottomRight.X);
                    max.Y = Math.Max(max.Y, fce.Bounds.BottomRight.Y);
                }
            }
            // Rect(Point, Point) builds the rectangle spanning the two corners; nodes at (0,0) and
            // (4,3) alone yield X 0, Y 0, width 4, height 3.
            return new Rect(min, max);
        }

        /// <summary>
        /// Returns the first shape which contains a point.
        /// </summary>
        /// <param name="point">Data point location.</param>
        /// <param name="shape">Shape type for object to evaluate.</param>
        /// <param name="typLst">List of object types to evaluate.</param>
        /// <returns><see cref="SynevanShape"/>, <see cref="null"/></returns>
        public SynevanShape ContainsPoint(Point point, Type shape = null, List<Type> typLst = null)
        {
            // Kinds are tested in the order nodes, edges, faces and the first hit is returned, so
            // a node on an edge wins over the edge, and an edge wins over a face it bounds. With
            // shape set to one of the three types only that kind is scanned; any other type yields
            // null.
            if (shape == null || shape == typeof(Node))
            {
                // Nodes are matched with zero tolerance and are not filtered by typLst; within one
                // kind, set enumeration order decides which of several overlapping shapes comes
                // back.
                foreach (Node nod in Nodes)
                {
                    if (nod.ContainsPoint(point, 0.0))
                    {
                        return nod;
                    }
                }
            }
            if (shape == null || shape == typeof(Edge))
            {
                foreach (Edge edg in Edges)
                {
                    // An edge counts only if it contains the point and also passes FeaturedWith
                    // for the given type list.
                    if ((edg.ContainsPoint(point, 0.0) && edg.FeaturedWith(typLst)))
                    {
                        return edg;
                    }
                }
            }
            if (shape == null || shape == typeof(Face))
            {
                // Holes are skipped, and faces are tested with a slightly negative tolerance of
                // -1e-10.
                foreach (Face face in Faces.Where(face => face.Type == FaceType.Face))
                {
                    if ((face.ContainsPoint(point, true, -1e-10) && face.FeaturedWith(typLst)))
                    {
                        return face;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the current graph.
        /// </summary>
        /// <param name="clear">Clears the clone object that links shapes to their copies.</param>
        /// <param name="serialize">Adds shapes to the serialization context for reference.</param>
        /// <returns><see cref="Graph"/></returns>
        public Graph Copy(bool clear = true, bool serialize = false)
        {
            // Clone links are cleared before copying so no link left from an earlier copy is
            // picked up by the shapes' Copy methods.
            Graph copy = new Graph();
            ClearClones();
            // Faces, then edges, then nodes are copied into the new graph's sets; the reserved ID
            // sets are copied entry by entry.
            foreach (Face fce in Faces)
                copy.Faces.Add(fce.Copy());
            foreach (Edge edg in Edges)
                copy.Edges.Add(edg.Copy());
            foreach (Node nod in Nodes)
                copy.Nodes.Add(nod.Copy());
            foreach (int id in FaceIDs)
                copy.FaceIDs.Add(id);
            foreach (int id in EdgeIDs)
                copy.EdgeIDs.Add(id);
            foreach (int id in NodeIDs)
                copy.NodeIDs.Add(id);
            // The copy's bounds come from nodes and edges only, the same choice WriteXml makes.
            copy.Bounds = copy.FindBounds(true, true, false);
            // With clear false the Clone links set during copying stay in place, so the caller can
            // still go from each original to its copy.
            if (clear == true)
                ClearClones();
            // With serialize true the originals, not the copies, are registered in
            // SerializationContext under their IDs.
            if (serialize == true)
            {
                foreach (Face fce in Faces)
                    SerializationContext.Add(typeof(Face), fce.ID, fce);
                foreach (Edge edg in Edges)
                    SerializationContext.Add(typeof(Edge), edg.ID, edg);
                foreach (Node nod in Nodes)
                    SerializationContext.Add(typeof(Node), nod.ID, nod);
            }
            return copy;
        }

        /// <summary>
        /// Clears the clone for all shapes.
        /// </summary>
        /// <remarks>The clone object links shapes to their copies and is used to speed up shape copying.</remarks>
        public void ClearClones()
        {
            foreach (Face fce in Faces)
                fce.Clone = null;
            foreach (Edge edg in Edges)
                edg.Clone = null;
            foreach (Node nod in Nodes)
                nod.Clone = null;
        }

        /// <summary>
        /// Copies an external list of shapes.
        /// </summary>
        /// <param name="original">List of shapes.</param>
        /// <returns>List of <see cref="SynevanShape"/></returns>
        public List<SynevanShape> Copy(List<SynevanShape> original)
        {
            // CopyPart is called without rubbers, so the rubber and connector buckets are empty or
            // null; the null check skips RubEdges and RubFaces, and the result is in effect the
            // Shapes bucket flattened into a list.
            List<SynevanShape> copy = new List<SynevanShape>();
            Dictionary<string, HashSet<SynevanShape>> elements = CopyPart(original);
            foreach (HashSet<SynevanShape> instance in elements.Values)
                if (instance != null)
                    copy.AddRange(instance.ToList());
            return copy;
        }

        /// <summary>
        /// Grows the rubber selection with the mid-nodes of rubber edges and with each other edge
        /// attached to such a node, appending them to the caller's list and returning them as
        /// connectors. Clone is set to the shape itself as a visited marker and reset to null at
        /// the end, so Clone must be null on entry. Example: rubber edge E with mid-node N that
        /// also touches edges A and B adds N, A and B to both lists.
        /// </summary>
        private List<SynevanShape> ConnectorRubbers(List<SynevanShape> rubbers)
        {
            List<SynevanShape> connectors = new List<SynevanShape>();
            // With rubbers null an empty list is returned, never null, which CopyPart relies on.
            if (rubbers != null)
            {
                // A snapshot is walked, so shapes appended below are not themselves expanded and
                // the list can grow during the loop.
                foreach (SynevanShape rub in rubbers.ToArray())
                {
                    if (rub is Edge)
                    {
                        Edge edg = rub as Edge;
                        if (edg.MidNodes != null)
                        {
                            foreach (NodeLink i in edg.MidNodes.Values)
                            {
                                Node nod = i.Node;
                                // The marker check stops a node shared by two rubber edges, or an
                                // edge shared by two such nodes, from being added twice.
                                if (nod.Clone == null)
                                {
                                    rubbers.Add(nod);
                                    connectors.Add(nod);
                                    nod.Clone = nod;
                                    foreach (EdgeKey nei in i.Node.Edges)
                                    {
                                        Edge edg2 = nei.Edge;
                                        // The rubber edge that owns the mid-node is skipped, since
                                        // it is already in the list.
                                        if ((edg2 != edg) && (edg2.Clone == null))
                                        {
                                            rubbers.Add(edg2);
                                            connectors.Add(edg2);
                                            edg2.Clone = edg2;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Markers are cleared only on the shapes added here; the rubbers passed in were
                // never marked.
                foreach (SynevanShape shape in connectors)
                {
                    if (shape is Node)
                        (shape as Node).Clone = null;
                    else if (shape is Edge)
                        (shape as Edge).Clone = null;
                }
            }
            return connectors;
        }


        /// <summary>
        /// Identifies faces that can hold potential holes.
        /// </summary>
        /// <param name="shapes">List of graph shapes.</param>
        /// <returns>Dictionary <see cref="Face"/></returns>
        public HashSet<Face> GetHoleFaces(IEnumerable<SynevanShape> shapes = null)
        {
            // Collects regions that are open now, bounded by edges lacking a face on at least one
            // side, so Insert can later refuse to fill them. Circle edges become single-edge faces
            // directly; other edges give their end nodes, from which faces are traced into
            // oldFaces. The extra shapes let a paste include regions formed by edges not yet in
            // the graph.
            HashSet<Node> nodes = new HashSet<Node>();
            HashSet<Face> oldFaces = new HashSet<Face>();
            foreach (Edge edg in Edges)
            {
                // Connector edges are ignored, and an edge with faces on both sides cannot bound
                // an open region.
                if ((edg.IsConnector == false) && !(edg.FceLft != null && edg.FceRgt != null))
                {
                    if (edg.IsCircle)
                    {
                        EdgeList head = new EdgeList();
                        // A circle needs no tracing: its single edge with direction 1 already
                        // closes a face.
                        head.Add(edg, 1.0);
                        Face fce = new Face(FaceType.Face, head);
                        oldFaces.Add(fce);
                    }
                    else
                    {
                        nodes.Add(edg.NodBgn);
                        nodes.Add(edg.NodEnd);
                    }
                }
            }
            if (shapes != null)
            {
                foreach (SynevanShape shape in shapes)
                {
                    if (shape is Edge)
                    {
                        Edge edg = shape as Edge;
                        if ((edg.IsConnector == false) && !(edg.FceLft != null && edg.FceRgt != null))
                        {
                            if (edg.IsCircle)
                            {
                                EdgeList head = new EdgeList();
                                head.Add(edg, 1.0);
                                Face fce = new Face(FaceType.Face, head);
                                oldFaces.Add(fce);
                            }
                            else
                            {
                                nodes.Add(edg.NodBgn);
                                nodes.Add(edg.NodEnd);
                            }
                        }
                    }
                }
            }
            foreach (Node nod in nodes)
            {
                // TraceFaces gets no graph and no update here and only collects the faces it finds
                // into oldFaces.
                nod.TraceFaces(null, null, oldFaces);
            }
            // Tracing links the temporary faces into the edges' left and right slots; they are
            // cleared again so real edges do not keep pointing at faces that are not in Faces.
            foreach (Face old in oldFaces)
            {
                foreach (EdgeKey nei in old.Edges)
                {
                    if (nei.Edge.FceLft == old)
                        nei.Edge.FceLft = null;
                    if (nei.Edge.FceRgt == old)
                        nei.Edge.FceRgt = null;
                }
            }
            return oldFaces;
        }

        /// <summary>
        /// Moves the shape with the given offset vector.
        /// </summary>
        /// <param name="shapes"></param>
        /// <param name="rubbers"></param>
        /// <param name="offset"></param>
        public GraphUpdate MoveShapes(List<SynevanShape> shapes, List<SynevanShape> rubbers, Vector offset)
        {
            // Hole faces are gathered before anything is deleted so they describe the state before
            // the move; the copy is taken before Delete while the selection is still linked to its
            // neighbours.
            HashSet<Face> holeFaces = GetHoleFaces();
            Dictionary<string, HashSet<SynevanShape>> elements = CopyPart(shapes, rubbers);
            // Originals are deleted with down false, and deleting the rubbers is folded into the
            // same update so one undo step reverses the whole move.
            GraphUpdate update = Delete(shapes, false);
            if ((rubbers != null) && (rubbers.Count > 0))
            {
                GraphUpdate update2 = Delete(rubbers, false);
                update.Add(update2);
            }
            // Only the Shapes bucket is offset; connector edges are updated in place and added,
            // while rubber edges and faces are refreshed and whatever Update or Scale(false)
            // returns is added.
            Move(elements["Shapes"].ToList(), offset);
            foreach (SynevanShape con in elements["Connectors"])
            {
                if (con is Edge)
                    (con as Edge).Update();
                elements["Shapes"].Add(con);
            }
            if (rubbers != null)
            {
                foreach (SynevanShape rub in elements["RubEdges"])
                {
                    elements["Shapes"].Add((rub as Edge).Update());
                }
                foreach (SynevanShape rub in elements["RubFaces"])
                {
                    elements["Shapes"].Add((rub as Face).Scale(false));
                }
            }
            // MidNodes are cleared on every edge about to be inserted, so mid-node links from
            // before the move are not carried over.
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    (shape as Edge).MidNodes = null;
            }
            // A connector node the graph no longer holds has its stale edge links dropped before
            // reinsertion.
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    foreach (Node nod in (shape as Edge).GetNodes().Keys)
                    {
                        if (nod.IsConnector && !Contains(nod))
                            nod.Edges.Clear();
                    }
            }
            // Insert parses dependants, keeps clones, replaces features and assigns IDs; the hole
            // faces gathered first stop regions that were open before the move from being filled.
            GraphUpdate update3 = Insert(elements["Shapes"].ToList(), holeFaces, true, false, true, true);
            update.Add(update3);
            return update;
        }

        /// <summary>
        /// Inverts an edge.
        /// </summary>
        /// <param name="shapes"></param>
        /// <param name="rubbers"></param>
        public GraphUpdate InvertEdge(IList<SynevanShape> shapes, List<SynevanShape> rubbers)
        {
            // Follows the delete-and-reinsert path of MoveShapes, but gathers no hole faces and
            // the edge copies only swap their end nodes.
            Dictionary<string, HashSet<SynevanShape>> elements = CopyPart(shapes, rubbers);
            GraphUpdate update = Delete(shapes, false);
            if ((rubbers != null) && rubbers.Any())
            {
                GraphUpdate upd = Delete(rubbers, false);
                update.Add(upd);
            }
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    (shape as Edge).SwapNodes();
            }
            if (rubbers != null)
            {
                foreach (SynevanShape rub in elements["RubEdges"])
                {
                    elements["Shapes"].Add((rub as Edge).Update());
                }
                foreach (SynevanShape rub in elements["RubFaces"])
                {
                    // Rubber faces are refreshed with Rotate(false) here, as in RotateShapes.
                    elements["Shapes"].Add((rub as Face).Rotate(false));
                }
            }
            GraphUpdate upd2 = Insert(elements["Shapes"].ToList(), null, true, false, true, true);
            update.Add(upd2);
            return update;
        }

        /// <summary>
        /// Rotates the shape by the specified angle.
        /// </summary>
        /// <param name="shapes"></param>
        /// <param name="rubbers"></param>
        /// <param name="center"></param>
        /// <param name="angle"></param>
        public GraphUpdate RotateShapes(IList<SynevanShape> shapes, List<SynevanShape> rubbers, Point center, double angle)
        {
            // The angle arrives in degrees and is converted to radians, so 90 becomes π/2, about
            // 1.5708, before it reaches Rotate.
            angle = angle * Math.PI / 180.0;
            HashSet<Face> holeFaces = GetHoleFaces();
            Dictionary<string, HashSet<SynevanShape>> elements = CopyPart(shapes, rubbers);
            GraphUpdate update = Delete(shapes, false);
            if ((rubbers != null) && rubbers.Count > 0)
            {
                GraphUpdate update2 = Delete(rubbers, false);
                update.Add(update2);
            }
            // Nodes, then edges, then faces of the copy are rotated about center; connectors and
            // rubbers are refreshed afterwards instead of rotated.
            Rotate(elements["Shapes"].ToList(), angle, center);
            foreach (SynevanShape con in elements["Connectors"])
            {
                if (con is Edge)
                    (con as Edge).Update();
                elements["Shapes"].Add(con);
            }
            if (rubbers != null)
            {
                foreach (SynevanShape rub in elements["RubEdges"])
                {
                    elements["Shapes"].Add((rub as Edge).Update());
                }
                foreach (SynevanShape rub in elements["RubFaces"])
                {
                    elements["Shapes"].Add((rub as Face).Rotate(false));
                }
            }
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    (shape as Edge).MidNodes = null;
            }
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    foreach (Node nod in (shape as Edge).GetNodes().Keys)
                    {
                        if (nod.IsConnector && !Contains(nod))
                            nod.Edges.Clear();
                    }
            }
            GraphUpdate update3 = Insert(elements["Shapes"].ToList(), holeFaces, true, false, true, true);
            update.Add(update3);
            return update;

        }

        /// <summary>
        /// Scales the shape by the given factor.
        /// </summary>
        /// <param name="shapes"></param>
        /// <param name="rubbers"></param>
        /// <param name="center"></param>
        /// <param name="factor"></param>
        /// <returns></returns>
        public GraphUpdate ScaleShapes(List<SynevanShape> shapes, List<SynevanShape> rubbers, Point center, double factor)
        {
            // Follows MoveShapes step for step, with scaling about center in place of the offset.
            HashSet<Face> holeFaces = GetHoleFaces();
            Dictionary<string, HashSet<SynevanShape>> elements = CopyPart(shapes, rubbers);
            GraphUpdate update = Delete(shapes, false);
            if ((rubbers != null) && rubbers.Count > 0)
            {
                GraphUpdate upd2 = Delete(rubbers, false);
                update.Add(upd2);
            }
            // Nodes, edges and faces of the copy are scaled in that order; rubber faces are then
            // refreshed by Scale(false).
            Scale(elements["Shapes"].ToList(), factor, center);
            foreach (SynevanShape con in elements["Connectors"])
            {
                if (con is Edge)
                    (con as Edge).Update();
                elements["Shapes"].Add(con);
            }
            if (rubbers != null)
            {
                foreach (SynevanShape rub in elements["RubEdges"])
                {
                    elements["Shapes"].Add((rub as Edge).Update());
                }
                foreach (SynevanShape rub in elements["RubFaces"])
                {
                    elements["Shapes"].Add((rub as Face).Scale(false));
                }
            }
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    (shape as Edge).MidNodes = null;
            }
            foreach (SynevanShape shape in elements["Shapes"])
            {
                if (shape is Edge)
                    foreach (Node nod in (shape as Edge).GetNodes().Keys)
                    {
                        if (nod.IsConnector && !Contains(nod))
                            nod.Edges.Clear();
                    }
            }
            GraphUpdate update2 = Insert(elements["Shapes"].ToList(), holeFaces, true, false, true, true);
            update.Add(update2);
            return update;

        }

        /// <summary>
        /// Pastes the list of cloned shapes.
        /// </summary>
        /// <param name="shapes">List of shapes to be copied.</param>
        /// <param name="offset">Offset data distance vector.</param>
        public GraphUpdate Paste(IEnumerable<SynevanShape> shapes, Vector offset)
        {
            // The copies are moved before hole faces are gathered, so open regions among the
            // pasted edges are found at their new position.
            List<SynevanShape> copies = Copy(shapes.ToList());
            Move(copies, offset);
            HashSet<Face> holeFaces = GetHoleFaces(copies);
            List<SynevanShape> trace = new List<SynevanShape>();
            // A snapshot is walked because mid-nodes are removed from copies inside the loop.
            foreach (SynevanShape shape in copies.ToArray())
            {
                if ((shape is Edge) && (shape as Edge).MidNodes != null)
                {
                    Edge edg = shape as Edge;
                    foreach (NodeLink item in edg.MidNodes.Values)
                    {
                        Node nod = item.Node;
                        // Mid-nodes are kept out of the main insert; only those carrying features
                        // are set aside for a second pass so their features are kept.
                        copies.Remove(nod);
                        if (nod.Features.Count > 0)
                            trace.Add(nod);
                    }
                    edg.MidNodes = null;
                }
            }
            // Faces that would close an open region among the pasted edges are suppressed through
            // holeFaces, as in MoveShapes.
            GraphUpdate update = Insert(copies, holeFaces, true, false, true, true);
            // Mid-nodes with features are inserted afterwards without parsing or feature
            // replacement, and that update is merged into the paste's update.
            if (trace.Count > 0)
                update.Add(Insert(trace, null, false, false, false, true));
            return update;
        }

        /// <summary>
        /// Inserts a line edge between two points to create a new node and an edge.
        /// </summary>
        /// <param name="pntBgn">Begin point data.</param>
        /// <param name="pntEnd">End point data.</param>
        /// <param name="update">Graph update object to reference.</param>
        public List<SynevanShape> InsertLineEdge(Point pntBgn, Point pntEnd, ref GraphUpdate update)
        {
            // Each end point is resolved through Nodes.Retrieve with a fresh non-connector node as
            // the probe; if the node found is a connector, Replace swaps it for a plain node at
            // the same position before the edge is built.
            List<SynevanShape> trace = new List<SynevanShape>();
            Node bgnNod = Nodes.Retrieve(new Node(pntBgn, false));
            if (bgnNod.IsConnector)
            {
                Replace(new Node(bgnNod.Position, false), ref update);
            }
            Node endNod = Nodes.Retrieve(new Node(pntEnd, false));
            if (endNod.IsConnector)
            {
                Replace(new Node(endNod.Position, false), ref update);
            }
            // Edges.Retrieve is asked for a line edge between the two resolved nodes.
            Edge newEdge = Edges.Retrieve(new Edge(EdgeType.Line, bgnNod, endNod, (List<Point>)null, false));
            trace.Add(bgnNod);
            trace.Add(endNod);
            trace.Add(newEdge);
            // Insert runs without parsing because both nodes and the edge are listed explicitly;
            // IDs are assigned.
            GraphUpdate update2 = Insert(trace, null, false, false, false, true);
            if (update != null)
                update.Add(update2);
            // If the insert created edges, the line may have been split where it crossed existing
            // edges, and only the pieces lying within newEdge are returned: a line crossing one
            // existing edge comes back as two pieces. Otherwise the line itself is returned.
            if (update2.newEdges.Count > 0)
            {
                return update2.newEdges.Where<SynevanShape>(edge => newEdge.Contains(edge)).ToList<SynevanShape>();
            }
            return new List<SynevanShape>() { newEdge };

        }

        /// <summary>
        /// Parses a list of shapes.
        /// </summary>
        /// <param name="shapes">List of <see cref="SynevanShape"/> objects.</param>
        /// <param name="clear">Option to clear shape clones.</param>
        /// <returns>List of <see cref="SynevanShape"/> objects</returns>
        public List<SynevanShape> Parse(List<SynevanShape> shapes, bool clear = false)
        {
            // The HashSet drops duplicates, so a node shared by several listed edges or faces
            // appears once, and the result follows the set's enumeration order. Nodes add nothing
            // beyond themselves, edges add their nodes, faces add their nodes and edges.
            HashSet<SynevanShape> parse = new HashSet<SynevanShape>();
            foreach (SynevanShape shape in shapes)
            {
                parse.Add(shape);
                if (shape is Edge)
                {
                    foreach (Node nod in (shape as Edge).GetNodes().Keys)
                    {
                        parse.Add(nod);
                    }
                    continue;
                }
                if (shape is Face)
                {
                    Face fce = shape as Face;
                    foreach (Node nod in fce.GetNodes().Keys)
                    {
                        parse.Add(nod);
                    }
                    foreach (EdgeKey nei in fce.Edges)
                    {
                        parse.Add(nei.Edge);
                    }
                }
            }
            return parse.ToList();
        }

        /// <summary>
        /// Inserts a list of shapes.
        /// </summary>
        /// <param name="shape">An <see cref="SynevanShape"/> to be inserted.</param>
        /// <param name="parse">Parse shape for dependant objects.</param>
        /// <param name="clear">Clears shape clones for all shapes.</param>
        /// <param name="replace">Replaces features of shape.</param>
        /// <param name="assignID">Assign IDs based on lowest available value.</param>
        /// <returns>Graph update.</returns>
        public GraphUpdate Insert(SynevanShape shape, bool parse = false, bool clear = false, bool replace = false, bool assignID = true)
        {
            // Parsing is done here when asked, so the private Insert gets parse false; oldHoles is
            // null, so no region is kept from being filled.
            List<SynevanShape> insert = parse ? Parse(new List<SynevanShape>() { shape }, false) : new List<SynevanShape>() { shape };
            return Insert(insert, null, false, clear, replace, assignID);
        }

        /// <summary>
        /// Deletes a list of shapes.
        /// </summary>
        /// <param name="shapes">List of shapes.</param>
        /// <param name="down">Traces the shape down if <see cref="true"/>, or up if <see cref="false"/>.</param>
        /// <param name="refresh">Boolean option to refresh feature faces.</param>
        /// <param name="delFill">Deletes a fill (non-feature) face.</param>
        /// <returns><see cref="GraphUpdate"/> object</returns>
        public GraphUpdate Delete(IList<SynevanShape> shapes, bool? down = null, bool refresh = true, bool delFill = false)
        {
            // An empty or null list yields an empty update and leaves the ID sets untouched.
            GraphUpdate update = new GraphUpdate();
            if (shapes == null || shapes.Count == 0) return update;
            // The deleted edges serve as the scope handed to each edge removal.
            HashSet<SynevanShape> oldFaceList = new HashSet<SynevanShape>(shapes.Where(shape => shape is Edge));
            bool edited = false;
            // Faces are removed first, then edges, then nodes, so dependants go before the shapes
            // they are built on.
            foreach (SynevanShape shape in shapes)
            {
                if (shape is Face && Contains(shape))
                    edited |= Remove(shape, update, true, false, down: down);
            }
            foreach (SynevanShape shape in shapes)
            {
                if (shape is Edge)
                {
                    if (Contains(shape))
                    {
                        edited |= Remove(shape, update, true, false, down: down, scope: oldFaceList);
                    }
                    else
                    {
                        // Looking for a corresponding new edge inside of an old edge
                        if (update.newEdges.Count > 0)
                        {
                            SynevanShape edge = update.newEdges.FirstOrDefault(edge1 => edge1.Contains(shape as Edge));
                            if (edge != null)
                                edited |= Remove(edge, update, true, false, down: down);
                        }
                    }
                }
            }
            foreach (SynevanShape shape in shapes)
            {
                if (shape is Node && Contains(shape))
                    edited |= !Remove(shape, update, true, false, down: down);
            }
            // Faces are retraced, holes reassigned and features carried over only when some
            // removal reported a change; refresh false skips only the feature step.
            if (edited)
            {
                UpdateFaces(update);
                UpdateHoles(update);
                if (refresh) FaceCross(update, delete: true);
            }
            if (delFill)
            {
                // With delFill set, new filled faces without features are removed by a further
                // Delete whose update is merged; that call keeps delFill false.
                List<SynevanShape> filled = update.newFaces.Where(face => ((Face)face).Type == FaceType.Face && face.Features.Count == 0).ToList();
                update.Add(Delete(filled));
            }
            // IDs are reconciled even when nothing was edited, so the IDs of removed shapes are
            // released.
            UpdateIDs(update);
            return update;
        }

        /// <summary>
        /// Deletes a shape from the graph.
        /// </summary>
        /// <param name="shape">SynevanShape.</param>
        /// <param name="down">Traces the shape down if <see cref="true"/>, or up if <see cref="false"/>.</param>
        /// <returns><see cref="GraphUpdate"/></returns>
        public GraphUpdate Delete(SynevanShape shape, bool? down = true)
        {
            // Unlike the list overload, down defaults to true here; a shape the graph does not
            // hold yields an empty update.
            GraphUpdate update = new GraphUpdate();
            if (Contains(shape))
            {
                bool edited = Remove(shape, update, true, false, down: down);
                // && binds tighter than ||, so edges and faces always trigger face updates while
                // nodes trigger them only when Remove returned false.
                if (shape is Edge || shape is Face || shape is Node && !edited)
                {
                    UpdateFaces(update);
                    UpdateHoles(update);
                    FaceCross(update, delete: true);
                }
            }
            UpdateIDs(update);
            return update;
        }

        /// <summary>
        /// Determines if a shape object already exists in the graph.
        /// </summary>
        /// <param name="shape">SynevanShape.</param>
        /// <returns><see cref="bool"/></returns>
        public bool Contains(object shape)
        {
            // Nodes are matched through Retrieve, so a probe equal to a stored node is found;
            // unsupported types, and null, throw ArgumentException.
            if (shape is Node)
                return Nodes.Contains((Node)Retrieve(shape as Node));
            if (shape is Edge)
            {
                Edge edg = shape as Edge;
                // For non-circle edges the end nodes are replaced by the graph's matching node
                // instances as a side effect, so an edge tested here is relinked to the graph even
                // when false is returned.
                if (!edg.IsCircle)
                {
                    edg.NodBgn = Retrieve(edg.NodBgn) as Node;
                    edg.NodEnd = Retrieve(edg.NodEnd) as Node;
                }
                // Edges are compared with Equals in a linear scan rather than through the set's
                // hashing.
                foreach (Edge edg2 in Edges)
                {
                    if (edg.Equals(edg2)) return true;
                }
                return false;
            }
            if (shape is Face)
                return Faces.Contains(shape as Face);
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets a similar shape.
        /// </summary>
        /// <param name="shape"></param>
        /// <returns></returns>
        public SynevanShape GetSimilar(SynevanShape shape)
        {
            // Each kind is searched linearly with CoincideWith and the first match is returned;
            // unlike Contains, an unsupported type just yields null.
            if (shape is Node)
            {
                foreach (Node nod in Nodes)
                {
                    if (shape.CoincideWith(nod))
                        return nod;
                }
            }
            if (shape is Edge)
            {
                foreach (Edge edg in Edges)
                {
                    if (shape.CoincideWith(edg))
                        return edg;
                }
            }
            if (shape is Face)
            {
                foreach (Face fce in Faces)
                {
                    if (shape.CoincideWith(fce))
                        return fce;
                }
            }
            return null;
        }

        /// <summary>
        /// Undo a graph update.
        /// </summary>
        /// <param name="obj">GraphUpdate to undo.</param>
        public void Undo(object obj)
        {
            // Anything other than a GraphUpdate is ignored.
            if (obj is GraphUpdate)
            {
                GraphUpdate update = obj as GraphUpdate;
                // New shapes are detached without cascading deletion (delete false, unplug true),
                // faces before edges before nodes; old shapes are then restored and plugged in
                // with nodes first, so each shape returns after those it is built on. No update is
                // passed, so nothing is recorded.
                foreach (SynevanShape face in update.newFaces)
                    Remove(face, null, false, true);
                foreach (SynevanShape edge in update.newEdges)
                    Remove(edge, null, false, true);
                foreach (SynevanShape node in update.newNodes)
                    Remove(node, null, false, true);
                foreach (SynevanShape nod in update.oldNodes)
                    Add(nod, null, true);
                foreach (SynevanShape edg in update.oldEdges)
                    Add(edg, null, true);
                foreach (SynevanShape fce in update.oldFaces)
                    Add(fce, null, true);
                // Hole placement is recomputed over the whole graph, then the reserved ID sets are
                // rolled back.
                UpdateHoles(null);
                UndoIDs(update);
            }
        }

        /// <summary>
        /// Redo a graph update.
        /// </summary>
        /// <param name="obj">GraphUpdate to redo.</param>
        public void Redo(object obj)
        {
            if (obj is GraphUpdate)
            {
                GraphUpdate update = obj as GraphUpdate;
                // Mirror of Undo: old shapes are detached faces first, and new shapes restored
                // nodes first.
                foreach (SynevanShape face in update.oldFaces)
                    Remove(face, null, false, true);
                foreach (SynevanShape edge in update.oldEdges)
                    Remove(edge, null, false, true);
                foreach (SynevanShape node in update.oldNodes)
                    Remove(node, null, false, true);
                foreach (SynevanShape nod in update.newNodes)
                    Add(nod, null, true);
                foreach (SynevanShape edg in update.newEdges)
                    Add(edg, null, true);
                foreach (SynevanShape fce in update.newFaces)
                    Add(fce, null, true);
                UpdateHoles(null);
                RedoIDs(update);
            }
        }

        /// <summary>
        /// Gets a dictionary of the side and bottom external line edges.
        /// </summary>
        /// <returns>Dictionary key <see cref="string"/>, value <see cref="HashSet{Edge}"/></returns>
        public Dictionary<string, HashSet<Edge>> GetExternalEdges()
        {
            // Bounds come from faces only. A line edge is side when both ends lie within 1e-8 of
            // the left bound, or both of the right, and bottom when both ends lie on bounds.Top,
            // the smallest Y of a System.Windows Rect. With faces spanning X 0 to 10 and Y 0 to 5,
            // edge (0,0)-(0,5) is side and (0,0)-(10,0) is bottom; arc edges are never listed.
            Rect bounds = FindBounds(false, false, true);
            Dictionary<string, HashSet<Edge>> sideBars = new Dictionary<string, HashSet<Edge>>();
            sideBars["side"] = new HashSet<Edge>();
            sideBars["bottom"] = new HashSet<Edge>();
            foreach (Edge edg in Edges)
            {
                if (edg.Type == EdgeType.Line)
                {
                    // The single & and | evaluate both operands but give the same result as && and
                    // ||.
                    if ((Math.Abs(edg.NodBgn.Position.X - bounds.Left) < 1e-8 & Math.Abs(edg.NodEnd.Position.X - bounds.Left) < 1e-8) | (Math.Abs(edg.NodBgn.Position.X - bounds.Right) < 1e-8 & Math.Abs(edg.NodEnd.Position.X - bounds.Right) < 1e-8))
                        sideBars["side"].Add(edg);
                    if ((Math.Abs(edg.NodBgn.Position.Y - bounds.Top) < 1e-8))
                        if (Math.Abs(edg.NodEnd.Position.Y - bounds.Top) < 1e-8)
                            sideBars["bottom"].Add(edg);
                }
            }
            return sideBars;
        }

        /// <summary>
        /// Snaps and inserts a straight edge into the current graph.
        /// </summary>
        /// <param name="pntBgn">Begin point data.</param>
        /// <param name="pntEnd">End point data.</param>
        /// <param name="pntRef">Reference point to snap.</param>
        /// <param name="update">Graph update to reference.</param>
        /// <returns>List of <see cref="SynevanShape"/> objects.</returns>
        public IEnumerable<SynevanShape> FitEdge(Point pntBgn, Point pntEnd, Point pntRef, ref GraphUpdate update)
        {
            // Snaps a rubber-band line to existing edges: only the stretch around pntRef between
            // the nearest crossings on either side is inserted, not the whole line.
            HashSet<SynevanShape> trace = new HashSet<SynevanShape>();
            bool newSegment = true;
            // gp is pntRef's parameter along the line, 0 at pntBgn and 1 at pntEnd, measured in X
            // unless the line is vertical, then in Y: begin (0,0), end (10,0) and reference (4,0)
            // give gp 0.4.
            double gp = (pntEnd.X != pntBgn.X) ? (pntRef.X - pntBgn.X) / (pntEnd.X - pntBgn.X) : (pntRef.Y - pntBgn.Y) / (pntEnd.Y - pntBgn.Y);
            Point bgn = pntBgn;
            Point end = pntEnd;
            SortedDictionary<double, Point> tempCross = CrossSectionPoints(pntBgn, pntEnd, false);
            double bgnLim = 0.0;
            double endLim = 1.0;
            // Keys arrive in ascending order, so bgn ends at the last crossing before gp and end
            // at the first crossing after it, and crossings below 0 or above 1 are ignored. With
            // crossings at 0.2, 0.7 and 0.9 and gp 0.4, the stretch runs from 0.2 to 0.7.
            foreach (double cr in tempCross.Keys)
            {
                if ((cr >= bgnLim) && (cr < (gp - 1e-8)))
                {
                    bgn = tempCross[cr];
                    bgnLim = cr;
                }
                if ((cr <= endLim) && (cr > (gp + 1e-8)))
                {
                    end = tempCross[cr];
                    endLim = cr;
                }
                if (Math.Abs(gp - cr) < 1e-8)
                    newSegment = false; // no need to break an existing edge into two aux edges, because the ref point coincides with one of existing nodes
            }
            // Equal limits occur when pntRef lies beyond the line, e.g. gp 2 with a crossing at
            // exactly 1.0: both limits are 1.0, and only a node at that crossing is inserted, and
            // only when an update is given.
            if (Math.Abs(endLim - bgnLim) < 1e-8)
            {
                //make a node only
                if (update != null)
                    update.Add(Insert(Nodes.Retrieve(new Node(bgn, false))));
            }
            else if (newSegment)
                trace.UnionWith(InsertLineEdge(bgn, end, ref update));
            else
            {
                // insert two aux lines to form three edges so that the rubber band can stop at ref point
                if (Math.Abs(gp - bgnLim) > 1e-8)
                    trace.UnionWith(InsertLineEdge(bgn, pntRef, ref update));
                // As with the first part, this part is skipped when pntRef sits on the limit, so
                // no zero-length edge is made.
                if (Math.Abs(endLim - gp) > 1e-8)
                    trace.UnionWith(InsertLineEdge(pntRef, end, ref update));
            }
            // The result holds the edges actually inserted, possibly split pieces; the node-only
            // case returns an empty set.
            return trace;
        }

        /// <summary>
        /// Returns a collection of cross section coordinate points.
        /// </summary>
        /// <param name="pntBgn">Begin point data.</param>
        /// <param name="pntEnd">End point data.</param>
        /// <param name="bounds"></param>
        public SortedDictionary<double, Point> CrossSectionPoints(Point pntBgn, Point pntEnd, bool bounds = false)
        {
            // Keys are parameters along pntBgn to pntEnd; a crossing reported by two edges at the
            // same parameter, such as a shared node, is kept once because the later write
            // overwrites the earlier.
            SortedDictionary<double, Point> data = new SortedDictionary<double, Point>();
            // A segment of length 1e-8 or less yields an empty result, even with bounds true.
            if (Synevan.Numeric.Extensions.DistanceToPoint(pntBgn, pntEnd) > 1e-08)
            {
                foreach (Edge edg in Edges.Where(edge => !edge.IsConnector))
                {
                    SortedDictionary<double, Point> pnts = edg.GetIntersectionsWithLine(pntBgn, pntEnd);
                    foreach (double key in pnts.Keys)
                        data[key] = pnts[key];
                }
                // With bounds true the end points are forced in at 0 and 1, so consecutive values
                // divide the whole segment into pieces between crossings.
                if (bounds == true)
                {
                    data[0.0] = pntBgn;
                    data[1.0] = pntEnd;
                }
            }
            return data;
        }

        /// <summary>
        /// Gets a collection of external edges.
        /// </summary>
        /// <param name="node"></param>
        /// <param name="clockwise"></param>
        /// <returns></returns>
        public HashSet<Edge> GetExternalEdges(Node node, bool clockwise)
        {
            // Follows the boundary of the first hole face that contains node, starting at node in
            // the direction chosen by clockwise and stopping at the smallest Y reached by the
            // candidate edges, and returns the edges passed; with no such hole an empty set is
            // returned.
            HashSet<Edge> edges = new HashSet<Edge>();
            Dictionary< Edge, double> hash = new Dictionary<Edge, double>(); // hash<edge, 1> opposit-up; hash<edge, -1> same-up 
            Face hole = Faces.FirstOrDefault(face => face.Type == FaceType.Hole && face.GetNodes().ContainsKey(node));
            if (hole == null)
                return edges;
            foreach (EdgeKey item in hole.Edges)
            {
                Edge edg = item.Edge;
                // Edges with both ends at greater Y than node are left out, and an edge met twice
                // on the hole boundary, once in each direction, cancels out.
                if (!((edg.NodBgn.Position.Y > node.Position.Y) && (edg.NodEnd.Position.Y > node.Position.Y)))
                {
                    if (hash.ContainsKey(edg))
                    {
                        hash.Remove(edg);
                    }
                    else
                        hash[edg] = item.Key;
                }
            }
            if (hash.Count == 0)
                return edges;
            // topy is the lowest Y among the remaining edges' lower ends; the appended MaxValue
            // keeps Min from failing on an empty sequence.
            double topy = hash.Keys.Select(edge => Math.Min(edge.NodBgn.Position.Y, edge.NodEnd.Position.Y)).Concat(new[] { double.MaxValue }).Min();
            Edge aux0 = null;
            Node node0 = null;
            foreach (Edge edg in hash.Keys)
            {
                if ((edg.NodBgn == node) || (edg.NodEnd == node))
                {
                    Node nod = (edg.NodBgn == node) ? edg.NodEnd : edg.NodBgn;
                    // The wanted direction key depends on orientation and on which end node is:
                    // clockwise with node as begin asks for -1, clockwise with node as end asks
                    // for 1, and counter-clockwise reverses both.
                    int updn = clockwise ? ((edg.NodBgn == node) ? -1 : 1) : ((edg.NodBgn == node) ? 1 : -1);
                    if (hash[edg] == updn)
                    {
                        edges.Add(aux0 = edg);
                        node0 = nod;
                        break;
                    }
                }
            }
            if (aux0 != null)
                hash.Remove(aux0);
            // If the first edge already reaches the hole's top bound, the walk ends after that one
            // edge.
            if (node0 != null && Math.Abs(node0.Position.Y - hole.Bounds.Top) < 1e-8)
                return edges;
            // Each pass either removes one edge from hash or stops, so the walk ends; it also
            // stops on reaching a node at topy or when no remaining edge touches the current node.
            while (true)
            {
                aux0 = null;
                foreach (Edge edg in hash.Keys)
                {
                    if ((edg.NodBgn == node0) || (edg.NodEnd == node0))
                    {
                        Node nod = (edg.NodBgn == node0) ? edg.NodEnd : edg.NodBgn;
                        edges.Add(aux0 = edg);
                        node0 = (Math.Abs(nod.Position.Y - topy) < 1e-8) ? null : nod;
                        break;
                    }
                }
                if (aux0 != null)
                    hash.Remove(aux0);
                if (node0 == null || aux0 == null)
                    break;
            }
            return edges;

        }

        /// <summary>
        /// Creates a list of unique features found in all shapes.
        /// </summary>
        /// <returns>Dictionary <see cref="SynevanFeature"/>, <see cref="Type"/>></returns>
        public Dictionary<SynevanFeature, Type> FormFeaturesList()
        {
            // Features from all nodes, edges and faces are gathered with their runtime types; keys
            // are unique, so a feature held by several shapes is listed once, and non-feature
            // entries in the Features dictionaries are skipped by OfType.
            Dictionary<SynevanFeature, Type> list = new Dictionary<SynevanFeature, Type>();
            foreach (Node nod in Nodes)
                foreach (SynevanFeature feat in nod.Features.Values.OfType<SynevanFeature>())
                    list[feat] = feat.GetType();
            foreach (Edge edg in Edges)
                foreach (SynevanFeature feat in edg.Features.Values.OfType<SynevanFeature>())
                    list[feat] = feat.GetType();
            foreach (Face fce in Faces)
                foreach (SynevanFeature feat in fce.Features.Values.OfType<SynevanFeature>())
                    list[feat] = feat.GetType();
            return list;
        }

        /// <summary>
        /// Gets probe line segments through a point along the normal of a section edge, with the faces they lie in.
        /// </summary>
        /// <param name="point">Reference point.</param>
        /// <param name="section">Section object.</param>
        /// <param name="excludeEdges"></param>
        /// <param name="maxDistance">Maximum distance to evaluate from reference point in both directions.</param>
        public Dictionary<Edge, Face> GetProbLines(Point point, Edge section, List<Edge> excludeEdges, double maxDistance = double.NaN)
        {
            // Builds a probe line along section's normal at point, cuts it at every edge crossing,
            // and maps each piece to the face found at its midpoint, or to null when none is
            // found.
            Dictionary<Edge, Face> preEdges= new Dictionary<Edge, Face>();
            Vector normal = section.Normal(point);
            double maxx = double.IsNaN(maxDistance) || (maxDistance < 1e-12) ? Math.Max(Bounds.Height, Bounds.Width) : maxDistance; // макс диаметр bounds, далее удлиняю в обе стороны
            // Example: point (0,0), unit normal (0,1) and maxx 10 give a probe from (0,-10) to
            // (0,10).
            Point pntBgn = point - (maxx * normal);
            Point pntEnd = point + (maxx * normal);
            // Values come out in parameter order, so neighbouring points bound one piece: with
            // crossings at y 0 and 3 the pieces are (0,-10)-(0,0), (0,0)-(0,3) and (0,3)-(0,10).
            List<Point> crossPoints = CrossSectionPoints(pntBgn, pntEnd, true).Values.ToList();
            if (crossPoints.Count > 0)
            {                
                for (int i = 0; i < (crossPoints.Count - 1); i++)
                {
                    pntBgn = crossPoints[i];
                    pntEnd = crossPoints[i + 1];
                    // Neighbouring points closer than 1e-12 form no piece.
                    if (pntBgn.DistanceToPoint(pntEnd) >= 1e-12)
                    {
                        // Without a maxDistance only pieces with an end at point itself are kept,
                        // the two on either side when point lies on a crossing; in the example
                        // above the third piece is dropped.
                        if ((double.IsNaN(maxDistance) || maxDistance < 1e-12))
                        {
                            double dmin = pntBgn.DistanceToPoint(point);
                            double dmax = pntEnd.DistanceToPoint(point);
                            if ((dmin > 1e-12) && (dmax > 1e-12)) continue;
                        }

                        // The midpoint is the average of the end points taken as vectors; the face
                        // lookup goes through ContainsPoint restricted to faces, and the cast
                        // gives null when nothing is returned.
                        preEdges[new Edge(EdgeType.Line, pntBgn, pntEnd, new List<Point>())] = ContainsPoint((Point)(0.5 * ((Vector)pntBgn + (Vector)pntEnd)), typeof(Face)) as Face;
                    }
                }
            }
            return preEdges;
        }

        #region Private methods

        // Updates shape ID
        internal void UpdateIDs(GraphUpdate update, bool assignID = true)
        {
            // IDs of removed shapes are released first, so maxx is the highest ID still reserved,
            // and BaseShape.UpdateID is told it before any AssignID call. A new shape keeps its ID
            // only if it is free and, when assignID is set, between 1 and maxx. Example: NodeIDs
            // {1,2,5} with node 5 removed gives maxx 2; a new node with ID 2 (taken), 0 or 7 is
            // reassigned, while with assignID false ID 7 is kept.
            int maxx;
            // Update node IDs
            foreach (SynevanShape nod in update.oldNodes)
                NodeIDs.Remove(nod.ID);
            maxx = NodeIDs.Count > 0 ? NodeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Node), maxx);
            foreach (SynevanShape nod in update.newNodes)
            {
                int id = nod.ID;
                if ((assignID && (id < 1 || id > maxx)) || NodeIDs.Contains(id))
                    nod.AssignID();
                NodeIDs.Add(nod.ID);
            }
            // Update edge IDs
            foreach (SynevanShape edg in update.oldEdges)
                EdgeIDs.Remove(edg.ID);
            maxx = EdgeIDs.Count > 0 ? EdgeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Edge), maxx);
            foreach (SynevanShape edg in update.newEdges)
            {
                int id = edg.ID;
                if ((assignID && (id < 1 || id > maxx)) || EdgeIDs.Contains(id))
                    edg.AssignID();
                EdgeIDs.Add(edg.ID);
            }
            // Update face IDs
            foreach (SynevanShape fce in update.oldFaces)
                FaceIDs.Remove(fce.ID);
            maxx = FaceIDs.Count > 0 ? FaceIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Face), maxx);
            // Face IDs ignore assignID: a new face outside 1 to maxx, or with a taken ID, is
            // reassigned in every case.
            foreach (SynevanShape fce in update.newFaces)
            {
                int id = fce.ID;
                if ((id < 1 || id > maxx) || FaceIDs.Contains(id))
                    fce.AssignID();
                FaceIDs.Add(fce.ID);
            }
        }

        // Undoes shape IDs
        internal void UndoIDs(GraphUpdate update)
        {
            // Reverses UpdateIDs for an undone update: the new shapes' IDs are released, the old
            // ones reserved again, and each type's counter reset to the highest ID left, or 0 when
            // none remain.
            int maxx;
            // Update node IDs
            foreach (SynevanShape nod in update.newNodes)
                NodeIDs.Remove(nod.ID);
            foreach (SynevanShape nod in update.oldNodes)
                NodeIDs.Add(nod.ID);
            maxx = NodeIDs.Count > 0 ? NodeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Node), maxx);
            // Update edge IDs
            foreach (SynevanShape edg in update.newEdges)
                EdgeIDs.Remove(edg.ID);
            foreach (SynevanShape edg in update.oldEdges)
                EdgeIDs.Add(edg.ID);
            maxx = EdgeIDs.Count > 0 ? EdgeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Edge), maxx);
            // Update face IDs
            foreach (SynevanShape fce in update.newFaces)
                FaceIDs.Remove(fce.ID);
            foreach (SynevanShape fce in update.oldFaces)
                FaceIDs.Add(fce.ID);
            maxx = FaceIDs.Count > 0 ? FaceIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Face), maxx);
        }

        // Redoes shape IDs
        internal void RedoIDs(GraphUpdate update)
        {
            // Replays UpdateIDs for a redone update without calling AssignID, so each shape keeps
            // the ID it already holds.
            int maxx;
            // Update node IDs
            foreach (SynevanShape nod in update.oldNodes)
                NodeIDs.Remove(nod.ID);
            foreach (SynevanShape nod in update.newNodes)
                NodeIDs.Add(nod.ID);
            maxx = NodeIDs.Count > 0 ? NodeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Node), maxx);
            // Update edge IDs
            foreach (SynevanShape edg in update.oldEdges)
                EdgeIDs.Remove(edg.ID);
            foreach (SynevanShape edg in update.newEdges)
                EdgeIDs.Add(edg.ID);
            maxx = EdgeIDs.Count > 0 ? EdgeIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Edge), maxx);
            // Update face IDs
            foreach (SynevanShape fce in update.oldFaces)
                FaceIDs.Remove(fce.ID);
            foreach (SynevanShape fce in update.newFaces)
                FaceIDs.Add(fce.ID);
            maxx = FaceIDs.Count > 0 ? FaceIDs.Max() : 0;
            BaseShape.UpdateID(typeof(Face), maxx);
        }

        // Add a node, an edge, or a face to the graph system
        public bool Add(object shape, GraphUpdate update, bool plugin = true)
        {
            // Adds the shape to its set and records it in update when one is given; plugin decides
            // whether PlugIn runs. A shape already in the set leaves the set unchanged but is
            // still recorded and plugged in; unsupported types throw.
            if (shape is Node)
            {
                Node nod = shape as Node;
                Nodes.Add(nod);
                if (update != null)
                    update.Add(nod);
                if (plugin)
                    nod.PlugIn();
                return true;
            }
            if (shape is Edge)
            {
                Edge edg = shape as Edge;
                Edges.Add(edg);
                if (update != null)
                    update.Add(edg);
                if (plugin)
                    edg.PlugIn();
                return true;
            }
            if (shape is Face)
            {
                Face fce = shape as Face;
                Faces.Add(fce);
                if (update != null)
                    update.Add(fce);
                if (plugin)
                    fce.PlugIn();
                return true;
            }
            throw new ArgumentException();
        }

        // Remove a node, an edge, or a face from the graph system
        public bool Remove(object shape, GraphUpdate update, bool delete = true, bool unplug = false, bool trace = true, bool? down = null, HashSet<SynevanShape> scope = null)
        {
            // res starts true and takes the shape's own Delete result when delete is set; with
            // delete false, as in Undo and Redo, the shape is only taken out of its set, and
            // unplugged if asked.
            bool res = true;
            if (shape is Node)
            {
                Node nod = shape as Node;
                Nodes.Remove(nod);
                if (update != null)
                    update.Remove(nod);
                if (delete)
                    res = nod.Delete(this, update, down: down, scope: scope);
                if (unplug)
                    nod.UnPlug();
            }
            else if (shape is Edge)
            {
                Edge edg = shape as Edge;
                Edges.Remove(edg);
                if (update != null)
                    update.Remove(edg);
                if (delete)
                    res = edg.Delete(this, update, trace, down: down, scope: scope);
                if (unplug)
                    edg.UnPlug();
            }
            else if (shape is Face)
            {
                Face fce = shape as Face;
                Faces.Remove(fce);
                if (update != null)
                    update.Remove(fce);
                if (delete)
                    res = fce.Delete(this, update, down: down, scope: scope);
                if (unplug)
                    fce.UnPlug();
            }
            else
                throw new ArgumentException();
            return res;
        }
        
        // Inserts a list of data shapes
        private GraphUpdate Insert(List<SynevanShape> shapes, IEnumerable<Face> oldHoles = null, bool parse = false, bool clear = false, bool replace = false, bool assignID = true)
        {
            // actual holds the shapes the caller listed; dependants added by Parse are inserted
            // only when new, and existing shapes get their features replaced only if the caller
            // listed them.
            GraphUpdate update = new GraphUpdate();
            HashSet<SynevanShape> actual = new HashSet<SynevanShape>(shapes);
            List<SynevanShape> insert = parse ? Parse(shapes) : new List<SynevanShape>(shapes);
            // Nodes go in first, so UpdateNodes can split edges under them and the later Contains
            // calls relink edge ends to stored nodes.
            foreach (SynevanShape item in insert.Where(shape => shape is Node))
            {
                // Shapes failing IsValid are skipped without notice.
                if (!item.IsValid()) continue;
                if (Contains(item))
                {
                    if (actual.Contains(item))
                        Replace(item, ref update, replace);
                }
                else
                    UpdateNodes(update, clear ? item.Clear() as Node : item as Node);
            }
            // An incoming edge that contains a piece just produced by a node split passes its
            // features to that piece through Replace.
            foreach (SynevanShape nprint in insert.Where(shape => shape is Edge))
            {
                foreach (SynevanShape newEdge in update.newEdges)
                {
                    if (nprint.Contains(newEdge))
                        Replace(nprint, ref update, replace, newEdge);
                }
            }
            foreach (SynevanShape item in insert.Where(shape => shape is Edge))
            {
                if (!item.IsValid()) continue;
                if (Contains(item))
                {
                    if (actual.Contains(item))
                        Replace(item, ref update, replace);
                }
                else
                    UpdateEdges(ref update, clear ? item.Clear() as Edge : item as Edge);
            }
            // Listed faces are not added to the graph; they only serve as templates whose features
            // FaceCross copies onto the faces traced from the new edges.
            HashSet<Face> fces = new HashSet<Face>();
            foreach (SynevanShape item in insert.Where(shape => shape is Face))
            {
                fces.Add(clear ? (Face)item.Clear() : (Face)item);
            }
            // Face tracing runs after all nodes and edges are in, since it starts from the nodes
            // collected in update.Trace.
            UpdateFaces(update);
            UpdateHoles(update);
            if (update != null)
                FaceCross(update, fces, oldHoles, true);
            // IDs are settled last, after FaceCross may have removed faces from the update.
            UpdateIDs(update, assignID);
            return update;
        }

        // Replaces features
        private void Replace(SynevanShape shape, ref GraphUpdate update, bool replaceFeatures = false, SynevanShape oldShape = null)
        {
            // Feature changes are only queued in update.ReplaceFeatures, keyed by the stored
            // shape, and are applied elsewhere; faces are not handled here.
            if (shape is Node)
            {
                Node nod = shape as Node;
                Node oldNode = oldShape == null ? Retrieve(shape) as Node : oldShape as Node;
                // When the connector flags differ, a stored connector is swapped for the incoming
                // node through ReplaceNode, while a stored plain node has its own features merged
                // with the incoming ones queued.
                if (nod.IsConnector != oldNode.IsConnector)
                {
                    if (oldNode.IsConnector)
                        ReplaceNode(oldNode, nod, ref update);
                    else
                    {
                        Dictionary<Type, object> features = new Dictionary<Type, object>(oldNode.Features);
                        foreach (Type key in shape.Features.Keys)
                            features.Add(key, shape.Features[key]);
                        update.ReplaceFeatures[oldNode] = features;
                    }
                }
                else if (replaceFeatures)
                    update.ReplaceFeatures[oldNode] = shape.Features;
            }
            else if (shape is Edge)
            {
                Edge edg = oldShape == null ? Retrieve(shape) as Edge : oldShape as Edge;
                if (replaceFeatures)
                    update.ReplaceFeatures[edg] = shape.Features;
            }
        }

        /// <summary>
        /// Connector edges on the old node are copied before the node is deleted, and the copies
        /// are reinserted after the new node goes in, so they attach to it.
        /// </summary>
        internal void ReplaceNode(Node oldNod, Node newNod, ref GraphUpdate update)
        {
            HashSet<SynevanShape> revit = new HashSet<SynevanShape>();
            foreach (EdgeKey item in oldNod.Edges.Where(item => item.Edge.IsConnector))
            {
                item.Edge.CopyPart(revit);
            }
            // Clone links set by Edge.CopyPart are cleared so later copies start fresh.
            foreach (Face fce in Faces)
                fce.Clone = null;
            foreach (Edge edg in Edges)
                edg.Clone = null;
            foreach (Node nod in Nodes)
                nod.Clone = null;
            update.Add(Delete(oldNod, false));
            update.Add(Insert(newNod));
            update.Add(Insert(revit.ToList(), null, false, false, false, true));
        }

        // Copies a part of the graph for pasting
        internal Dictionary<string, HashSet<SynevanShape>> CopyPart(IList<SynevanShape> shapes, List<SynevanShape> rubbers = null)
        {
            // Returns named buckets: Shapes for copies of the selection and their dependants,
            // Rubbers for dependants of rubber copies, RubEdges and RubFaces for the rubber copies
            // themselves (null when rubbers is null), and Connectors for copies of the connectors
            // ConnectorRubbers finds.
            if (shapes == null)
                return null;
            // ConnectorRubbers appends connectors to rubbers, so they are skipped in the Shapes
            // and RubEdges copies below and copied into Connectors instead.
            List<SynevanShape> connectors = ConnectorRubbers(rubbers);
            Dictionary<string, HashSet<SynevanShape>> copies = new Dictionary<string, HashSet<SynevanShape>>();
            copies["Shapes"] = new HashSet<SynevanShape>();
            copies["Rubbers"] = new HashSet<SynevanShape>();
            copies["RubEdges"] = (rubbers != null) ? new HashSet<SynevanShape>() : null;
            copies["RubFaces"] = (rubbers != null) ? new HashSet<SynevanShape>() : null;
            copies["Connectors"] = new HashSet<SynevanShape>();
            // Selected nodes, then edges, then faces are copied into the one Shapes set, where an
            // entry cannot repeat.
            foreach (SynevanShape shape in shapes)
                if ((shape is Node) && !connectors.Contains(shape))
                    (shape as Node).CopyPart(copies["Shapes"]);
            foreach (SynevanShape shape in shapes)
                if ((shape is Edge) && !connectors.Contains(shape))
                    (shape as Edge).CopyPart(copies["Shapes"]);
            foreach (SynevanShape shape in shapes)
                if (shape is Face)
                    (shape as Face).CopyPart(copies["Shapes"]);
            if (rubbers != null)
            {
                foreach (SynevanShape shape in rubbers)
                    if ((shape is Edge) && !connectors.Contains(shape))
                        copies["RubEdges"].Add((shape as Edge).CopyPart(copies["Rubbers"]));
                foreach (SynevanShape shape in rubbers)
                    if (shape is Face)
                        copies["RubFaces"].Add((shape as Face).CopyPart(copies["Rubbers"]));
            }
            if (connectors != null)
            {
                // Connectors are copied only if the graph still holds them.
                foreach (SynevanShape shape in connectors)
                    if ((shape is Node) && Contains(shape))
                        copies["Connectors"].Add((shape as Node).CopyPart(copies["Rubbers"]));
                foreach (SynevanShape shape in connectors)
                    if ((shape is Edge) && Contains(shape))
                        copies["Connectors"].Add((shape as Edge).CopyPart(copies["Rubbers"]));
            }
            // Every Clone link, including those of selected shapes the graph does not hold, is
            // cleared so copying state does not leak into the next operation.
            foreach (Face fce in Faces)
                fce.Clone = null;
            foreach (Edge edg in Edges)
                edg.Clone = null;
            foreach (Node nod in Nodes)
                nod.Clone = null;
            foreach (SynevanShape shape in shapes)
                shape.Clone = null;
            return copies;
        }

        // Moves a part of the graph
        private void Move(List<SynevanShape> shapes, Vector offset)
        {
            // Faces move first, then edges, then nodes. A non-circle edge moves only when both its
            // end nodes are in the list; an edge with one end selected is not moved here.
            foreach (SynevanShape shape in shapes)
                if (shape is Face)
                    (shape as Face).Move(offset);
            foreach (SynevanShape shape in shapes)
                if (shape is Edge)
                {
                    Edge edg = shape as Edge;
                    if (edg.IsCircle || shapes.Contains(edg.NodBgn) && shapes.Contains(edg.NodEnd))
                        edg.Move(offset);
                }
            foreach (SynevanShape shape in shapes)
                if (shape is Node)
                    (shape as Node).Move(offset);
        }

        // Rotates a part of the graph
        private void Rotate(IList<SynevanShape> shapes, double angle, Point center)
        {
            // Nodes and edges are rotated about center; faces take no angle and are refreshed with
            // Rotate(true) after their edges have turned.
            foreach (SynevanShape shape in shapes)
                if (shape is Node)
                    (shape as Node).Rotate(angle, center);
            foreach (SynevanShape shape in shapes)
                if (shape is Edge)
                    (shape as Edge).Rotate(angle, center);
            foreach (SynevanShape shape in shapes)
                if (shape is Face)
                    (shape as Face).Rotate(true);
        }

        // Scales a part of the graph
        private void Scale(IList<SynevanShape> shapes, double factor, Point center)
        {
            // Same order as Rotate: nodes and edges are scaled about center, then faces are
            // refreshed with Scale(true).
            foreach (SynevanShape shape in shapes)
                if (shape is Node)
                    (shape as Node).Scale(factor, center);
            foreach (SynevanShape shape in shapes)
                if (shape is Edge)
                    (shape as Edge).Scale(factor, center);
            foreach (SynevanShape shape in shapes)
                if (shape is Face)
                    (shape as Face).Scale(true);
        }

        // Retreives a shape from the graph
        private object Retrieve(object shape)
        {
            // Delegates to the set's Retrieve for the shape's type; unsupported types throw.
            if (shape is Node)
                return Nodes.Retrieve(shape as Node);
            if (shape is Edge)
                return Edges.Retrieve(shape as Edge);
            if (shape is Face)
                return Faces.Retrieve(shape as Face);
            throw new ArgumentException();
        }

        // Updates node links in the graph
        private void UpdateNodes(GraphUpdate update, Node newNod)
        {
            // Adds the node without plugging it in; a node that already has edges is not checked
            // against existing edges.
            SortedDictionary<double, Node> newLst = new SortedDictionary<double, Node>();
            List<Edge> newEdgs = new List<Edge>();
            List<Edge> oldEdgs = new List<Edge>();

            Add(newNod, update, false);

            if (newNod.Edges.Count == 0)
            {
                // Edges whose slightly inflated bounds hold the node are tested, and the first
                // edge the node lies on is split there before the scan stops, so one node splits
                // at most one edge. Example: node N at (5,0) on edge A(0,0)-B(10,0) gives {0: A,
                // 0.5: N, 1: B} and two new edges.
                foreach (Edge oldEdg in Edges)
                {
                    Rect rect = Rect.Inflate(oldEdg.Bounds, 1e-08, 1e-08);
                    if (rect.Contains(newNod.Position))
                    {
                        // A connector node on a plain edge is attached through Connect instead and
                        // leaves newLst empty, so that edge is not split.
                        NodeEdgeIntersections(newNod, oldEdg, newLst);
                        if (newLst.Count > 0)
                        {
                            if ((oldEdg.NodBgn != null) && !newLst.ContainsKey(0.0))
                                newLst.Add(0.0, oldEdg.NodBgn);
                            if ((oldEdg.NodEnd != null) && !newLst.ContainsKey(1.0))
                                newLst.Add(1.0, oldEdg.NodEnd);
                            oldEdg.Split(newLst, newEdgs, null);
                            oldEdgs.Add(oldEdg);
                            // DeleteInFaces is given the pieces before the old edge itself is
                            // removed.
                            oldEdg.DeleteInFaces(this, update, newEdgs);
                            break;
                        }
                    }
                }
            }

            // Old edges are removed and pieces added only after the scan, so Edges is not changed
            // while it is enumerated.
            foreach (Edge oldEdg in oldEdgs)
            {
                Remove(oldEdg, update, true, false, down: false);
            }
            foreach (Edge newEdg in newEdgs)
            {
                Add(newEdg, update, false);
            }
            newEdgs.Clear();
            oldEdgs.Clear();
        }

        // Updates edge links in the graph
        private void UpdateEdges(ref GraphUpdate update, Edge newEdg)
        {
            // newLst gathers split points on newEdg from every old edge and node, while oldLst
            // holds those of one old edge at a time and is cleared after each split.
            SortedDictionary<double, Node> newLst = new SortedDictionary<double, Node>();
            SortedDictionary<double, Node> oldLst = new SortedDictionary<double, Node>();
            List<Edge> newEdgs = new List<Edge>();
            List<Edge> oldEdgs = new List<Edge>();
            newEdg.FceLft = null;   // So that Remove methods do not delete newEdg instance
            newEdg.FceRgt = null;   // So that Remove methods do not delete newEdg instance

            // find mid nodes inside newEdg
            foreach (Node old in Nodes.Where(nod => nod.IsMidNode() && !newEdg.IsConnector && newEdg.ContainsPoint(nod.Position)).ToList<Node>())
            {
                if (Nodes.Contains(old))
                    Replace(new Node(old.Position, false), ref update);
            }

            foreach (Edge oldEdg in Edges)
            {
                // Only plain edges are intersected with each other here; connector edges neither
                // split nor get split in this loop.
                if (!newEdg.IsConnector && !oldEdg.IsConnector)
                {
                    Rect rect2 = newEdg.Bounds;
                    if (rect2.IntersectsWith(Rect.Inflate(oldEdg.Bounds, 1e-08, 1e-08)))
                    {
                        EdgeEdgeIntersections(update, newEdg, oldEdg, newLst, oldLst);
                        if (oldLst.Count > 0)
                        {
                            if ((oldEdg.NodBgn != null) && !oldLst.ContainsKey(0.0))
                                oldLst.Add(0.0, oldEdg.NodBgn);
                            if ((oldEdg.NodEnd != null) && !oldLst.ContainsKey(1.0))
                                oldLst.Add(1.0, oldEdg.NodEnd);
                            // Each old edge is split at the crossings on it, with its own end
                            // nodes added at 0 and 1; this split passes no update, unlike the
                            // split of newEdg.
                            oldEdg.Split(oldLst, newEdgs, null);
                            oldEdgs.Add(oldEdg);
                            oldLst.Clear();
                        }
                    }
                }
            }
            // Existing nodes lying on newEdg, other than its own ends, become split points; a
            // connector edge only picks up connector nodes.
            foreach (Node oldNod in Nodes)
            {
                if ((oldNod != newEdg.NodBgn) && (oldNod != newEdg.NodEnd))
                {
                    if ((newEdg.IsConnector == oldNod.IsConnector) || !newEdg.IsConnector)
                    {
                        Rect rect3 = Rect.Inflate(newEdg.Bounds, 1e-08, 1e-08);
                        if (rect3.Contains(oldNod.Position))
                        {
                            NodeEdgeIntersections(oldNod, newEdg, newLst);
                        }
                    }
                }
            }
            Edge overlapper = null;
            if (newLst.Count > 0)
            {
                if ((newEdg.NodBgn != null) && !newLst.ContainsKey(0.0))
                    newLst.Add(0.0, newEdg.NodBgn);
                if ((newEdg.NodEnd != null) && !newLst.ContainsKey(1.0))
                    newLst.Add(1.0, newEdg.NodEnd);
                // With split points, newEdg is replaced by its pieces and unplugged; otherwise it
                // goes in whole if AddLinks accepts it, and nothing is added when AddLinks returns
                // false.
                newEdg.Split(newLst, newEdgs, update);
                newEdg.UnPlug();
            }
            else if (newEdg.AddLinks(ref overlapper))
            {
                // The ends of a whole plain edge are queued so faces are traced from them.
                if (!newEdg.IsConnector && (newEdg.NodBgn != null) && !newLst.ContainsKey(0.0))
                    newLst.Add(0.0, newEdg.NodBgn);
                if (!newEdg.IsConnector && (newEdg.NodEnd != null) && !newLst.ContainsKey(1.0))
                    newLst.Add(1.0, newEdg.NodEnd);
                newEdgs.Add(newEdg);
            }
            foreach (Edge oldEdg in oldEdgs)
            {
                Remove(oldEdg, update, true, false, down: false);
            }
            foreach (Edge newEdg1 in newEdgs)
            {
                Add(newEdg1, update, false);
            }
            newEdgs.Clear();
            oldEdgs.Clear();
            // Every split point and end is queued in update.Trace, which drives face tracing in
            // UpdateFaces.
            foreach (KeyValuePair<double, Node> kvp in newLst)
            {
                update.Trace.Add( kvp.Value);   
            }
        }

        // Updates a face for all nodes affected in the graph
        private void UpdateFaces(GraphUpdate update)
        {
            // A new circle edge missing a right face gets a Face with direction 1, and one missing
            // a left face gets a Hole with direction -1, so a lone circle yields both an inner
            // face and an outer hole.
            foreach (Edge edg in update.newEdges)
            {
                if (edg.IsCircle)
                {
                    if (edg.FceRgt == null)
                    {
                        EdgeList head = new EdgeList();
                        int direction = 1;
                        head.Add(edg, direction);
                        Add(new Face(FaceType.Face, head), update, false);
                    }
                    if (edg.FceLft == null)
                    {
                        EdgeList head = new EdgeList();
                        int direction = -1;
                        head.Add(edg, direction);
                        Add(new Face(FaceType.Hole, head), update, false);
                    }
                }
            }
            // All other faces are rebuilt by tracing from the nodes queued during insertion.
            foreach (Node nod in update.Trace)
            {
                nod.TraceFaces(this, update, null);
            }
        }

        // Update holes
        private void UpdateHoles(GraphUpdate update)
        {
            // Faces are copied to an array because MoveInsertHole may change Faces.
            Face[] fces = Faces.ToArray();
            for (int i = 0; i < fces.Length; i++)
            {
                Face fce = fces[i];
                if (fce.Type == FaceType.Hole)
                {
                    double minDiag = double.MaxValue;
                    // Only faces after the hole in sorted order are candidates, and the first
                    // containing face of type Face receives the hole. A containing hole sets
                    // minDiag, and the scan stops at a face whose Diag exceeds it by more than
                    // 1e-8: hole H inside hole H2 (Diag 5) is not handed to a face F with Diag 8.
                    for (int j = i + 1; j < fces.Length; j++)
                    {
                        Face outer = fces[j];
                        if ((outer.Diag - minDiag) > 1e-08)
                            break;
                        if (outer.ContainsFace(fce, false))
                        {
                            if (outer.Type == FaceType.Face)
                            {
                                fce.MoveInsertHole(outer, this, update);
                                break;
                            }
                            minDiag = outer.Diag;
                        }
                    }
                }
            }
            // Clone links on the update's removed faces are reset after hole placement.
            if (update != null)
                foreach (SynevanShape fce in update.oldFaces)
                    fce.Clone = null;
        }

        // Faces cross check
        private void FaceCross(GraphUpdate update, IEnumerable<Face> oldFaces = null, IEnumerable<Face> oldHoles = null, bool insert = false, bool delete = false)
        {
            // On insert, each new featureless filled face takes features from the first removed
            // face with features that has the same edges or contains it; listed template faces
            // then apply theirs even over existing features; and a new face with the same edges as
            // a region open before the edit is removed.
            if (insert)
            {
                SortedSet<Face> newList = new SortedSet<Face>();
                SortedSet<Face> oldList = new SortedSet<Face>();
                SortedSet<Face> oldFaceList = new SortedSet<Face>();
                SortedSet<Face> oldHoleList = new SortedSet<Face>();
                foreach (SynevanShape item in update.newFaces)
                    newList.Add((Face)item);
                foreach (SynevanShape item in update.oldFaces)
                    oldList.Add((Face)item);
                if (oldFaces != null)
                    foreach (Face item in oldFaces)
                        oldFaceList.Add(item);
                if (oldHoles != null)
                    foreach (Face item in oldHoles)
                        oldHoleList.Add(item);
                // newList is a separate copy, so removing a face from update inside the loop does
                // not disturb the iteration.
                foreach (Face newFce in newList)
                {
                    if (newFce.Type == FaceType.Face)
                    {
                        if (newFce.Features.Count == 0)
                        {
                            foreach (Face oldFce in oldList)
                            {
                                if ((oldFce.Type == FaceType.Face) && (oldFce.Features.Count > 0))
                                {
                                    if ((oldFce.SameEdges(newFce)) || (oldFce.ContainsFace(newFce, true, -1e-8)))
                                    {
                                        newFce.CloneFeaturesFrom(oldFce, false);
                                        break;
                                    }
                                }
                            }
                        }
                        foreach (Face oldFce in oldFaceList)
                        {
                            if ((oldFce.Type == FaceType.Face) && (oldFce.Features.Count > 0))
                            {
                                if ((oldFce.SameEdges(newFce)) || (oldFce.ContainsFace(newFce, true, -1e-8)))
                                {
                                    newFce.CloneFeaturesFrom(oldFce, true);
                                    break;
                                }
                            }
                        }                        
                        foreach (Face oldFce in oldHoleList)
                        {
                            if ((oldFce.Type == FaceType.Face) && (oldFce.SameEdges(newFce)))
                            {
                                // The face is removed under the same update, which keeps the
                                // region open as it was before the edit.
                                Remove(newFce, update, true, false);
                                break;
                            }
                        }
                        
                    }
                }
            }
            // On delete, each new featureless filled face passes the old filled faces it contains
            // to CommonFeaturesFrom; deleting the edge between two faces hands both old faces to
            // the merged one.
            if (delete)
            {
                SortedSet<Face> newList = new SortedSet<Face>();
                SortedSet<Face> oldList = new SortedSet<Face>();
                foreach (Face item in update.newFaces.OfType<Face>())
                    newList.Add(item);
                foreach (Face item in update.oldFaces.OfType<Face>())
                    oldList.Add(item);
                foreach (Face newFace in newList)
                {
                    if (newFace.Type == FaceType.Face && newFace.Features.Count == 0)
                    {
                        List<SynevanShape> fill = oldList.Where(oldFace => oldFace.Type == FaceType.Face && newFace.ContainsFace(oldFace, true, -1e-8)).ToList<SynevanShape>();
                        newFace.CommonFeaturesFrom(fill);
                    }
                }
            }
        }

        /// <summary>
        /// Checks for cross section intersections between two edges.
        /// </summary>
        /// <param name="update"></param>
        /// <param name="newEdg">New edge.</param>
        /// <param name="oldEdg">Old edge.</param>
        /// <param name="newLst">List of new nodes.</param>
        /// <param name="oldLst">List of old nodes.</param>
        public void EdgeEdgeIntersections(GraphUpdate update, Edge newEdg, Edge oldEdg, SortedDictionary<double, Node> newLst, SortedDictionary<double, Node> oldLst)
        {
            // i1 holds parameters on oldEdg, i2 on newEdg and brk the crossing points; slots 1 to
            // num are used and index 0 is not, with unused slots left at MaxValue. A type pair the
            // switch does not handle leaves num at 0.
            int num = 0; // number of intersection pnts
            int cnt = 0; // number of pnts in box
            double[] i1 = new double[5];
            double[] i2 = new double[5];
            Point[] brk = new Point[5];

#pragma warning disable
            double rad = 1e-06;
#pragma warning restore

            Vec.Init(i2, double.MaxValue);
            Vec.Init(i1, double.MaxValue);

            switch (oldEdg.Type)
            {
                case EdgeType.Line:
                    switch (newEdg.Type)
                    {
                        case EdgeType.Line:
                            SynevanShape.LineLineIntersection(oldEdg.NodBgn.Position, oldEdg.NodEnd.Position,
                                                newEdg.NodBgn.Position, newEdg.NodEnd.Position,
                                                ref i1, ref i2, out num, brk);
                            break;
                        case EdgeType.Arc:
                            SynevanShape.LineArcIntersection(oldEdg.NodBgn.Position, oldEdg.NodEnd.Position,
                                                newEdg.Par, // CENTER<X,Y>, RADIUS
                                                ref i1, ref i2, out num, brk);
                            break;
                    }
                    break;
                case EdgeType.Arc:
                    switch (newEdg.Type)
                    {
                        case EdgeType.Line:
                            // The line-arc routine takes the line first, so for an old arc the
                            // arrays are passed swapped to keep i1 on oldEdg.
                            SynevanShape.LineArcIntersection(newEdg.NodBgn.Position, newEdg.NodEnd.Position,
                                                oldEdg.Par, // CENTER<X,Y>, RADIUS
                                                ref i2, ref i1, out num, brk);
                            break;
                        case EdgeType.Arc:
                            SynevanShape.ArcArcIntersection(oldEdg, newEdg,
                                                // CENTER<X,Y>, RADIUS
                                                ref i1, ref i2, out num, brk);
                            break;
                    }
                    break;
            }

            // Crossings within 1e-6 of both edges' ranges are compacted into slots 1 to cnt;
            // writing in place works because cnt never exceeds k.
            for (int k = 1; k <= num; k++)
            {
                if (!((i1[k] < (0 - 1e-6)) | (i1[k] > (1 + 1e-6))))
                {
                    if (!((i2[k] < (0 - 1e-6)) | (i2[k] > (1 + 1e-6))))
                    {
                        cnt++;
                        i1[cnt] = i1[k];
                        i2[cnt] = i2[k];
                        brk[cnt] = brk[k];
                    }
                }
            }
            // Faces on both sides of a cut old edge are removed, so faces are rebuilt by tracing
            // after the split.
            if (cnt > 0)
            {
                if (oldEdg.FceLft != null)
                    Remove(oldEdg.FceLft, update, true, false);
                if (oldEdg.FceRgt != null)
                    Remove(oldEdg.FceRgt, update, true, false);
                // For a non-circle old edge, nod goes to oldLst and splits oldEdg at i1, and cut
                // goes to newLst and splits newEdg at i2. Example: old (0,0)-(10,0) and new
                // (5,-5)-(5,5) cross at i1 0.5 and i2 0.5, so one new node at (5,0) is both.
                if (oldEdg.IsCircle == false)
                {
                    for (int k = 1; k <= cnt; k++)
                    {
                        Node nod = null;
                        Node cut = null;

                        //  Act1: (oldEdg in action) brk lies inside oldEdg
                        if ((i1[k] > (0 + 1e-6)) & (i1[k] < (1 - 1e-6)))
                        {
                            //  Act1: (1) brk connects with newEdg
                            if ((Math.Abs(i2[k]) < 1e-6) & (!newEdg.IsCircle))
                                nod = newEdg.NodBgn;
                            else if ((Math.Abs(i2[k] - 1.0) < 1e-6) & (!newEdg.IsCircle))
                                nod = newEdg.NodEnd;
                            else if ((i2[k] > (0 + 1e-6)) & (i2[k] < (1 - 1e-6)) | newEdg.IsCircle)
                            {
                                //  Act1: (2) brk lies inside newEdg
                                Add(nod = new Node(brk[k], false), update, false);
                                // A crossing inside both edges creates one plain node shared by
                                // both splits, while a crossing at a new edge's end reuses that
                                // end node to split only oldEdg.
                                cut = nod;
                            }
                        }
                        else if (Math.Abs(i1[k]) < 1e-6)
                        {
                            //  Act2: (oldEdg not in action) brk cpincides with oldEdg.NodBgn
                            if ((i2[k] > ((0 - 1e-6)) & (i2[k] < (1 + 1e-6))) && ((i2[k] > (0 + 1e-6)) & (i2[k] < (1 - 1e-6))) | newEdg.IsCircle)
                                cut = oldEdg.NodBgn;
                        }
                        else if (Math.Abs(i1[k] - 1.0) < 1e-6)
                        {
                            //  Act3: (oldEdg not in action) brk cpincides with oldEdg.NodEnd
                            if ((i2[k] > ((0 - 1e-6)) & (i2[k] < (1 + 1e-6))) && ((i2[k] > (0 + 1e-6)) & (i2[k] < (1 - 1e-6))) | newEdg.IsCircle)
                                cut = oldEdg.NodEnd;
                        }
                        // ContainsValue stops the same node being listed twice for one edge.
                        if ((nod != null) & (!oldLst.ContainsValue(nod)))
                            oldLst.Add(i1[k], nod);
                        if ((cut != null) & (!newLst.ContainsValue(cut)))
                            newLst.Add(i2[k], cut);
                    }
                }
                else
                {
                    // A cut circle is split at every crossing, and nodes created here take
                    // newEdg's connector flag.
                    for (int k = 1; k <= cnt; k++)
                    {
                        Node nod = null;
                        Node cut = null;
                        if (!newEdg.IsCircle)
                        {
                            // A crossing inside the new line splits both edges; at an end of the
                            // new line only the circle is split, at that end node.
                            if ((i2[k] > (0 + 1e-6)) & (i2[k] < (1 - 1e-6)))
                            {
                                //  Act4: (tst36, newEdg in action) brk lies inside newEdg
                                Add(nod = new Node(brk[k], newEdg.IsConnector), update, false);
                                cut = nod;
                            }
                            //  Act5: (tst37, newEdg in action) brk cpincides with newEdg.NodBgn
                            else if (Math.Abs(i2[k]) < 1e-6)
                                nod = newEdg.NodBgn;
                            //  Act6: (tst38, newEdg in action) brk cpincides with newEdg.NodEnd
                            else if (Math.Abs(i2[k] - 1.0) < 1e-6)
                                nod = newEdg.NodEnd;
                        }
                        else
                        {
                            //'  Act7: (tst39, newEdg in action) break oldEdge (lft) and newEdge (rgt)
                            Add(nod = new Node(brk[k], newEdg.IsConnector), update, false);
                            // Two circles get a fresh node at every crossing, splitting both.
                            cut = nod;
                        }
                        if ((nod != null) & (!oldLst.ContainsValue(nod)))
                            oldLst.Add(i1[k], nod);
                        if ((cut != null) & (!newLst.ContainsValue(cut)))
                            newLst.Add(i2[k], cut);
                    }
                }
            }
        }

        /// <summary>
        /// Checks for cross section intersections between an edge and a node.
        /// </summary>
        /// <param name="node">Node object.</param>
        /// <param name="edge">Edge object.</param>
        /// <param name="nodLst">List of nodes.</param>
        internal static void NodeEdgeIntersections(Node node, Edge edge, SortedDictionary<double, Node> nodLst)
        {
            // GetIntersectionWithPoint yields the node's parameter on the edge, or MaxValue when
            // the node is not on it.
            double t = edge.GetIntersectionWithPoint(node.Position);
            if (t < double.MaxValue)
            {
                // A connector node on a plain edge is attached with Connect at t rather than
                // becoming a split point.
                if ((node.IsConnector) & (!edge.IsConnector))
                {
                    node.Connect(edge, t);
                }
                else if (!nodLst.ContainsValue(node))
                {
                    nodLst.Add(t, node);
                }
            }
        }

        // Locate face from a list of element ID
        private Face LocateFace(HashSet<int> idList)
        {
            // Edges are scanned in set order and the first left or right face matching the list is
            // returned, or null if none matches.
            foreach (Edge edge in Edges)
            {
                if (MatchFace(edge.FceLft, idList))
                    return edge.FceLft;
                if (MatchFace(edge.FceRgt, idList))
                    return edge.FceRgt;
            }
            return null;
        }

        private bool MatchFace(Face face, HashSet<int> idList)
        {
            if (face == null || face.Type != FaceType.Face) return false;
            // Each boundary entry's signed ID, edge ID times its direction key, must be in idList:
            // a face using edge 3 forward and edge 7 backward needs 3 and -7. Extra IDs in the
            // list do not prevent a match, and holes never match.
            return face.Edges.All(edge => idList.Contains((int)(edge.Edge.ID * edge.Key)));
        }
        
        #endregion

        #region Serializeable members

        /// <summary>
        /// Returns a schema object for XML data serialization.
        /// </summary>
        /// <returns><see cref="XmlSchema"/></returns>
        public XmlSchema GetSchema()
        {
            // Returning null is the usual IXmlSerializable choice when no schema is provided.
            return null;
        }

        /// <summary>
        /// Produces a graph object from an XML formatted file.
        /// </summary>
        /// <param name="reader">XML reader object.</param>
        public void ReadXml(XmlReader reader)
        {
            // Feature types are keyed by short class name, against which each stored feature's
            // Type attribute is looked up.
            Dictionary<string, Type> types = SerializationContext.RuntimeTypes.Values.Where(t => t.IsSubclassOf(typeof(SynevanFeature))).ToDictionary(t => t.Name);
            // The wrapper element's name is taken before moving to content, and reading stops at
            // its end tag.
            string parent = reader.Name;
            reader.MoveToContent();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Empty elements are skipped, so an empty Nodes or Faces element adds nothing.
                    // Sections are handled in document order: faces are matched against those
                    // traced while edges were inserted, and features look up shapes registered by
                    // earlier sections.
                    if (!reader.IsEmptyElement)
                    {
                        string element = reader.Name;
                        switch (element)
                        {
                            case "Bounds":
                                // The reader steps onto the text node, parses it with Rect.Parse,
                                // then steps past it.
                                reader.Read();
                                Bounds = Rect.Parse(reader.Value);
                                reader.Read();
                                break;
                            case "Nodes":
                                reader.Read();
                                // Node.ReadXml has to advance the reader past each Node element
                                // for this loop to end.
                                while (reader.Name == "Node")
                                {
                                    Node node = new Node();
                                    node.ReadXml(reader);
                                    // Nodes are inserted without assigning IDs, so stored IDs
                                    // survive unless already taken, and are registered so later
                                    // sections can find them by ID.
                                    Insert(node, false, false, false, false);
                                    SerializationContext.Add(typeof(Node), node.ID, node);
                                }
                                break;
                            case "Edges":
                                reader.Read();
                                while (reader.Name == "Edge")
                                {
                                    Edge edge = new Edge();
                                    edge.ReadXml(reader);
                                    // Each edge insertion splits edges, traces faces and fills ID
                                    // sets like any other insert, so traced faces exist by the
                                    // time Faces is read.
                                    Insert(edge, false, false, false, false);
                                    SerializationContext.Add(typeof(Edge), edge.ID, edge);
                                }
                                break;
                            case "Faces":
                                // FaceIDs is emptied because faces traced during edge insertion
                                // already reserved IDs there.
                                FaceIDs.Clear();
                                reader.Read();
                                while (reader.Name == "Face")
                                {
                                    int id = int.Parse(reader.GetAttribute("ID") ?? "0");
                                    // Each Face element's text is a comma-separated list of signed
                                    // edge IDs, used to find the traced face it describes.
                                    HashSet<int> list = new HashSet<int>(reader.ReadString().Split(',').Select(int.Parse));
                                    Face face = LocateFace(list);
                                    if (face != null)
                                    {
                                        // A matched face takes its stored ID and is registered for
                                        // the features sections.
                                        face.ReplaceID(this, id);
                                        SerializationContext.Add(typeof(Face), face.ID, face);
                                    }
                                    reader.Read();
                                }
                                // Filled faces with no stored counterpart are deleted; ToList
                                // materialises the query before Delete changes Faces.
                                IEnumerable<Face> oldFaces = Faces.Where(face1 => face1.Type == FaceType.Face && !SerializationContext.ContainsValue(typeof(Face), face1));
                                Delete(oldFaces.ToList<SynevanShape>().Cast<SynevanShape>().ToList(), false);
                                // FaceIDs is rebuilt from the surviving filled faces and the face
                                // counter set to their highest ID; holes whose ID is taken are
                                // passed to ReplaceID with 0 before being reserved.
                                foreach (Face fc in Faces.Where(f => f.Type == FaceType.Face))
                                    FaceIDs.Add(fc.ID);
                                int maxFaceID = FaceIDs.Count > 0 ? FaceIDs.Max() : 0;
                                BaseShape.UpdateID(typeof(Face), maxFaceID);
                                foreach (Face hole in Faces.Where(f => f.Type == FaceType.Hole).ToArray())
                                {
                                    if (FaceIDs.Contains(hole.ID))
                                        hole.ReplaceID(this, 0);
                                    FaceIDs.Add(hole.ID);
                                }
                                break;
                            case "Node.Features":
                            case "Edge.Features":
                            case "Face.Features":
                                // A subtree reader bounds the section; the two Reads move onto the
                                // section element and then its first child.
                                XmlReader featuresReader = reader.ReadSubtree();
                                featuresReader.Read();
                                featuresReader.Read();
                                while (featuresReader.Name == "Feature")
                                {
                                    int id = int.Parse(featuresReader.GetAttribute("ID") ?? "0");
                                    string strType = featuresReader.GetAttribute("Type") ?? "";
#pragma warning disable
                                    // Features stored under the names Beam and BeamBC are created
                                    // as Plate and PlateBC.
                                    if (strType == "Beam") strType = "Plate";
                                    if (strType == "BeamBC") strType = "PlateBC";
#pragma warning restore
                                    Type type;
                                    // An unknown type name leaves type null; that feature is then
                                    // skipped, but the reader still advances.
                                    types.TryGetValue(strType, out type);
                                    // The feature's ID attribute names the owning shape, looked up
                                    // in the context filled by the Nodes, Edges and Faces
                                    // sections.
                                    SynevanShape shape = null;
                                    if (element == "Node.Features")
                                    {
                                        shape = SerializationContext.Get(typeof(Node), id) as Node;
                                    }
                                    else if (element == "Edge.Features")
                                    {
                                        shape = SerializationContext.Get(typeof(Edge), id) as Edge;
                                    }
                                    else if (element == "Face.Features")
                                    {
                                        shape = SerializationContext.Get(typeof(Face), id) as Face;
                                    }
                                    // The reader moves past the Feature start tag before the
                                    // feature reads its content.
                                    featuresReader.Read();
                                    // A feature is created only for a found shape and a concrete
                                    // type, and one whose type the shape already holds is dropped.
                                    if ((shape != null) && (type != null) && !type.IsAbstract)
                                    {
                                        SynevanFeature feature = SynevanFeature.CreateFeature<SynevanFeature>(type, shape);
                                        feature.ReadXml(featuresReader);
                                        if (!shape.Features.ContainsKey(type))
                                        {
                                            shape.Features.Add(type, feature);
                                        }
                                    }
                                    // The trailing Reads step over any leftover text and the end
                                    // tag so the loop meets the next Feature.
                                    if (featuresReader.HasValue)
                                        featuresReader.Read();
                                    featuresReader.Read();
                                }
                                break;
                        }
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == parent)
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the current graph object with XML Writer format.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            // Bounds is recomputed from nodes and edges and stored on the graph before writing;
            // invariant culture keeps it readable by Rect.Parse in ReadXml.
            Bounds = FindBounds(true, true, false);
            writer.WriteElementString("Bounds", Bounds.ToString(CultureInfo.InvariantCulture));
            writer.WriteStartElement("Nodes");
            writer.WriteComment("Node #, X, Y");
            foreach (Node nod in Nodes)
            {
                writer.WriteStartElement("Node");
                nod.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Edges");
            writer.WriteComment("Edge #, Type, Begin, End, CenterX, CenterY, Radius");
            foreach (Edge edg in Edges)
            {
                writer.WriteStartElement("Edge");
                edg.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteStartElement("Faces");
            writer.WriteComment("Face #, [Edge list]");
            // Only filled faces are written, each as its signed edge list; hole faces are not
            // written.
            foreach (Face fce in Faces)
            {
                if (fce.Type == FaceType.Face)
                {
                    writer.WriteStartElement("Face");
                    fce.WriteXml(writer);
                    writer.WriteEndElement();
                }
            }
            writer.WriteEndElement();
            // Features are grouped by owner kind; each feature's own WriteXml has to supply the ID
            // and Type attributes that ReadXml uses to find its owner and class.
            writer.WriteStartElement("Node.Features");
            foreach (Node nod in Nodes)
                foreach (Object item in nod.Features.Values)
                    if (item is SynevanFeature)
                    {
                        writer.WriteStartElement("Feature");
                        (item as SynevanFeature).WriteXml(writer);
                        writer.WriteEndElement();
                    }
            writer.WriteEndElement();
            writer.WriteStartElement("Edge.Features");
            foreach (Edge edg in Edges)
                foreach (Object item in edg.Features.Values)
                    if (item is SynevanFeature)
                    {
                        writer.WriteStartElement("Feature");
                        (item as SynevanFeature).WriteXml(writer);
                        writer.WriteEndElement();
                    }
            writer.WriteEndElement();
            writer.WriteStartElement("Face.Features");
            foreach (Face fce in Faces)
                foreach (Object item in fce.Features.Values)
                    if (item is SynevanFeature)
                    {
                        writer.WriteStartElement("Feature");
                        (item as SynevanFeature).WriteXml(writer);
                        writer.WriteEndElement();
                    }
            writer.WriteEndElement();
        }

        #endregion
    }
}
