/*
 * Models a planar region bounded by a list of edge keys, where a negative key puts the face on an
 * edge's left side, with nested hole faces linked back through PrnFace. The constructor and PlugIn
 * write the face into its edges' FceLft/FceRgt links, while UnPlug and Delete clear them.
 * Geometric queries such as point and face containment, distance and bounds work from the edges'
 * bounds and intersections and recurse into holes. Graph edits swap a face for a Shallow copy
 * through Graph.Remove and Graph.Add, so the GraphUpdate records the change, and Copy and CopyPart
 * memoize clones through Clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.ComponentModel;
using System.Globalization;
using Synevan.Localize;
using Synevan.Numeric;

namespace Synevan.Shapes
{
    public class Face : SynevanShape, IXmlSerializable, IComparable
    {
        /// <summary>
        /// Shared by all faces. Both constructors and CopyPart take the next value, Shallow keeps
        /// the old one, and BeginSerializationID resets the counter to 1.
        /// </summary>
        private static int NextSerializationID = 1;

        #region Properties -----------------------------
        [Browsable(false)]
        public FaceType Type { get; set; }

        // Defined one time only, directed in counter-clock-wise.
        [Browsable(false)]
        public EdgeList Edges { get; set; }

        [Browsable(false)]
        public Face PrnFace { get; set; } // Null if not a hole.

        [Browsable(false)]
        public HashSet<Face> Holes { get; set; }

        /// <summary>
        /// Set by BoundBox. ContainsFace, Includes and CompareTo use it as the size of the face.
        /// </summary>
        [Browsable(false)]
        public double Diag { get; set; } // Diagonal of bouding box.
        #endregion
        #region Virtual and overriden methods ----------
        /// <summary>
        /// A zero newID, the default, lets AssignID choose the ID; any other value is used as
        /// given.
        /// </summary>
        public override void ReplaceID(Graph graph, int newID = 0)
        {
            if (newID == 0)
                AssignID();
            else
                ID = newID;
        }

        /// <summary>
        /// An empty edge list counts as valid, because All is true over no items.
        /// </summary>
        public override bool IsValid()
        {
            return Edges.All((edgeKey) => edgeKey.Edge.IsValid());
        }

        public override string ToString()
        {
            return string.Format("[{0}] Surface -> Segments={1}",
                ID, Edges == null ? 0 : Edges.Count);
        }

        /// <summary>
        /// Takes the minimum over every outer edge, and closest comes from the nearest edge; hole
        /// edges are not measured. With no Edges list, or an empty one, the result is
        /// double.MaxValue and closest is the point itself.
        /// </summary>
        public override double DistanceToPoint(Point point, out Point closest)
        {
            if (Edges != null)
            {
                closest = point;
                double dist = double.MaxValue;
                foreach (var edgeKey in Edges)
                {
                    var edge = edgeKey.Edge;
                    Point pt;
                    var value = edge.DistanceToPoint(point, out pt);
                    if (value < dist) { dist = value; closest = pt; }
                }

                return dist;
            }

            closest = point;
            return double.MaxValue;
        }

        /// <summary>
        /// Returns the point's coordinates whatever local is; the face adds no transform of its
        /// own.
        /// </summary>
        public override double[] ProjectPoint(Point point, bool local = true)
        {
            return point.ToArray();
        }

        /// <summary>
        /// Delegates with holes included. The default gap of 0 turns on the on-boundary check with
        /// a 1e-10 tolerance, unlike the overload's own default gap of 1e-10.
        /// </summary>
        public override bool ContainsPoint(Point point, double gap = 0)
        {
            return ContainsPoint(point, true, gap);
        }

        public override bool CoincideWith(SynevanShape other)
        {
            // The faces must have the same number of holes. The count of hole pairs that contain
            // each other must equal that number, and then the outer faces must contain each other.
            if (!(other is Face) ||
                (this.Holes.Count != (other as Face).Holes.Count))
                return false;

            int contained = 0;
            foreach (var hole in this.Holes)
                foreach (var oHole in (other as Face).Holes)
                    if (hole.ContainsFace(oHole, false, -1e-08) &&
                        oHole.ContainsFace(hole, false, -1e-08))
                        contained++;

            if (contained != this.Holes.Count)
                return false;

            // A gap of -1e-08 loosens ContainsFace, so two faces with equal size and bounds can
            // each contain the other.
            if (ContainsFace(other as Face, true, -1e-08) &&
                (other as Face).ContainsFace(this, true, -1e-08))
                    return true;

            return false;
        }

        public override void CheckBox(Box box, bool local = true)
        {
        }

        public virtual bool IntersectsRectangle(Rect rect)
        {
            // This is a quick rejection against the face bounds. The rectangle is inflated by
            // 1e-08 so boxes that only touch still pass. After that only outer edges are tested,
            // not hole edges.
            if (!Bounds.IntersectsWith(Rect.Inflate(rect, 1e-08, 1e-08)))
                return false;

            foreach (var item in Edges)
                if (item.Edge.IntersectsRectangle(rect))
                    return true;

            return false;
        }
        #endregion
        #region Overriden properties -------------------
        /// <summary>
        /// Computed by BoundBox from the edge bounds and shifted by Move; CopyPart carries it over
        /// unchanged.
        /// </summary>
        public override Rect Bounds { get; protected set; }
        #endregion
        #region Overriden methods ----------------------
        public virtual void AssignSerializationID()
        {
            SerializationID = NextSerializationID++;
        }

        // -1 get all prior nodes and edges.
        // 0 get all.
        // +1 get all next nodes and edges.
        public override void AddMoveShapes(HashSet<SynevanShape> toMove, HashSet<SynevanShape> toDrag,
            HashSet<SynevanShape> given, int dir = -1)
        {
            #region -1 or 0, from nodes and edges to all prior
            // Only dir +1 is skipped entirely. Both -1 and 0 collect each boundary edge not in
            // given and then recurse with -1.
            if (dir != +1)
            {
                foreach (var item in Edges)
                {
                    var edge = item.Edge;
                    // No need to put them on DRAGGED: because Edge.AddMoveShapes
                    // puts nodes on DRAGGED and if edge is not added there are
                    // no edges uphill anyway.
                    if (!given.Contains(edge))
                    {
                        toMove.Add(edge);
                        edge.AddMoveShapes(toMove, toDrag, given, -1);
                    }
                }

                foreach (var hole in Holes)
                {
                    // A hole is handled through its first edge, so a hole's edge list must not be
                    // empty. The face chosen is whichever of that edge's two faces is not the hole
                    // itself.
                    var edge = hole.Edges.First.Value.Edge;
                    var face = edge.FceRgt == hole ?
                        edge.FceLft : edge.FceRgt;

                    // If hole is blocked by an external area,
                    // move that area, if not, move each edge.
                    if (face != null)
                    {
                        if (!given.Contains(face))
                        {
                            toMove.Add(face);
                            face.AddMoveShapes(toMove, toDrag, given, -1);
                        }
                    }
                    else
                    {
                        foreach (var item in hole.Edges)
                        {
                            if (!given.Contains(item.Edge))
                            {
                                toMove.Add(item.Edge);
                                item.Edge.AddMoveShapes(toMove, toDrag, given, -1);
                            }
                        }
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// A face reports a zero vector for its normal at any point, and Inward below does the
        /// same.
        /// </summary>
        public override Vector Normal(Point point, bool orn = true, bool chkSde = false)
        {
            return new Vector(0, 0);
        }

        public override Vector Inward(Point point)
        {
            return new Vector(0, 0);
        }

        /// <summary>
        /// Fills and returns the same dictionary through the recursive calls into edges and holes,
        /// so a caller can pass one in to gather nodes from several shapes.
        /// </summary>
        public virtual Dictionary<Node, string> GetNodes(Dictionary<Node, string> nodes = null)
        {
            if (nodes == null)
                nodes = new Dictionary<Node, string>();

            if (Edges != null)
            {
                foreach (var item in Edges)
                {
                    nodes = item.Edge.GetNodes(nodes);
                }
            }

            if (Holes != null)
            {
                foreach (var hole in Holes)
                {
                    nodes = hole.GetNodes(nodes);
                }
            }

            return nodes;
        }

        /// <summary>
        /// Only the parent link and the hole set are emptied. Edges, their face links and the
        /// holes' own PrnFace fields are left as they were.
        /// </summary>
        public override SynevanShape Clear()
        {
            PrnFace = null;
            Holes.Clear();

            return this;
        }

        /// <summary>
        /// Depth-first search over faces that share an edge. doneShapes marks each visited face so
        /// cycles through neighbouring faces end, and GetAllEdges makes the search cover hole edges
        /// too.
        /// </summary>
        public override bool IsConnectedTo(Edge edge, HashSet<SynevanShape> doneShapes = null)
        {
            if (doneShapes == null)
                doneShapes = new HashSet<SynevanShape>();
            doneShapes.Add(this);

            var pairs = this.GetAllEdges();
            foreach (var pair in pairs)
            {
                var key = pair.Key;
                if (key == edge)
                    return true;

                var faces = key.GetFaces().Where((f) => !doneShapes.Contains(f));
                foreach (var face in faces)
                {
                    if (face.IsConnectedTo(edge, doneShapes))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same search as the edge overload, but it walks the nodes gathered by GetNodes, including
        /// nodes of holes.
        /// </summary>
        public override bool IsConnectedTo(Node node, HashSet<SynevanShape> doneShapes = null)
        {
            if (doneShapes == null)
                doneShapes = new HashSet<SynevanShape>();
            doneShapes.Add(this);

            var nodes = this.GetNodes();
            foreach (var pair in nodes)
            {
                var key = pair.Key;
                if (key == node)
                    return true;

                var faces = key.GetFaces().Where((f) => !doneShapes.Contains(f));
                foreach (var face in faces)
                {
                    if (face.IsConnectedTo(node, doneShapes))
                        return true;
                }
            }

            return false;
        }
        #endregion
        #region Constructors ---------------------------
        /// <summary>
        /// Sets only the serialization ID; Edges, Holes and Bounds stay unset. Of the members here,
        /// GetEdges, GetNodes, ToString and DistanceToPoint check Edges for null.
        /// </summary>
        public Face()
        {
            AssignSerializationID();
        }

        public Face(FaceType type, EdgeList edgLst)
        {
            this.Type = type;
            this.Holes = new HashSet<Face>();
            this.Edges = edgLst;

            // Bounds must exist before MidPoint is taken as the box centre; for example, a box
            // from (0,0) to (4,2) gives (2,1).
            BoundBox();

            MidPoint = Bounds.BottomLeft + 0.5 * (Bounds.TopRight - Bounds.BottomLeft);
            foreach (var edgeKey in Edges)
            {
                var edge = edgeKey.Edge;
                // A positive key wires this face to the edge's right side, and any other key to
                // its left. An existing link is replaced only when it is empty, or when it is a
                // Hole and this face is a Face, so a Face wins over a Hole on the same side.
                if (edgeKey.Key > 0)
                {
                    if (edge.FceRgt == null ||
                        (edge.FceRgt.Type == FaceType.Hole &&
                        this.Type == FaceType.Face))
                        edge.FceRgt = this;
                }
                else
                {
                    if (edge.FceLft == null ||
                        (edge.FceLft.Type == FaceType.Hole &&
                        this.Type == FaceType.Face))
                        edge.FceLft = this;
                }
            }

            AssignSerializationID();
        }

        /// <summary>
        /// Orders by Diag and breaks ties with SerializationID. An equal face gives 0, and an
        /// argument that is not a Face throws InvalidCastException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Face)
            {
                Face other = (Face)obj;
                if (this.Equals(other))
                    return 0;
                else if (this.Diag > other.Diag ||
                    (this.Diag == other.Diag &&
                    this.SerializationID > other.SerializationID))
                    return 1;
                else
                    return -1;
            }

            throw new InvalidCastException();
        }


        public static void BeginSerializationID()
        {
            NextSerializationID = 1;
        }
        #endregion
        // A face cannot have repeated edges.
        public Dictionary<Edge, int> GetEdges()
        {
            // Counts how often each edge occurs; for example, an edge listed once with key 1 and
            // once with key -1 maps to 2.
            var ret = new Dictionary<Edge, int>();
            if (Edges != null)
            {
                foreach (var edgeKey in Edges)
                {
                    ret[edgeKey.Edge] = ret.ContainsKey(edgeKey.Edge) ?
                        ret[edgeKey.Edge] + 1 :
                        1;
                }
            }

            return ret;
        }

        // A face cannot have repeated edges.
        public IEnumerable<KeyValuePair<Edge, EEdgeSide>> GetAllEdges(bool holes = true)
        {
            // Keeps each occurrence as its own pair, outer edges first and then each hole's edges.
            // A negative key maps to LEFT, and any other key, including 0, maps to RIGHT.
            List<KeyValuePair<Edge, EEdgeSide>> ret = new List<KeyValuePair<Edge, EEdgeSide>>();
            if (Edges != null)
            {
                foreach (var edgeKey in Edges)
                {
                    ret.Add(new KeyValuePair<Edge, EEdgeSide>(edgeKey.Edge,
                        edgeKey.Key < 0 ? EEdgeSide.LEFT : EEdgeSide.RIGHT));
                }
            }

            if (holes)
            {
                foreach (var hole in Holes)
                {
                    if (hole.Edges != null)
                    {
                        foreach (var edgeKey in hole.Edges)
                        {
                            ret.Add(new KeyValuePair<Edge, EEdgeSide>(edgeKey.Edge,
                                edgeKey.Key < 0 ? EEdgeSide.LEFT : EEdgeSide.RIGHT));
                        }
                    }
                }
            }

            return ret;
        }

        public HashSet<Edge> GetTopEdges()
        {
            HashSet<Edge> ret = new HashSet<Edge>();
            // Returns the edges whose bounds have the greatest vertical centre, with ties taken
            // within 1e-08. A face with fewer than two edges gives an empty set.
            if (Edges != null && Edges.Count > 1)
            {
                double ykey = double.MinValue;
                foreach (var item in Edges)
                {
                    // A centre more than 1e-08 above the current best restarts the set, and one
                    // within 1e-08 of it joins. For example, centres 5, 5.000000005 and 3 keep the
                    // first two, since the second does not exceed 5 by 1e-08.
                    if (0.5 * (item.Edge.Bounds.Bottom + item.Edge.Bounds.Top) >
                        ykey + 1e-08)
                    {
                        var node = item.Edge;
                        ykey = 0.5 * (item.Edge.Bounds.Bottom + item.Edge.Bounds.Top);
                        ret.Clear();
                        ret.Add(node);
                        continue;
                    }
                    else if (0.5 * (item.Edge.Bounds.Bottom + item.Edge.Bounds.Top) >=
                        ykey - 1e-08)
                        ret.Add(item.Edge);
                }
            }

            return ret;
        }

        /// <summary>
        /// Uses ray parity: a point is inside when a ray to the right and a ray to the left both
        /// cross the outer boundary an odd number of times.
        /// </summary>
        public bool ContainsPoint(Point point, bool holes = true, double gap = 1e-10)
        {

            // With a gap of zero or below, a point within max(1e-10, -gap) of any outer or hole
            // edge counts as inside, so boundary points are contained. For example, a gap of -0.01
            // allows a distance of 0.01.
            if (gap <= 0)
            {
                // Verifies if it is on edge: out or <= precision.
                foreach (var edgeKey in Edges)
                {
                    Point closest;
                    var e = edgeKey.Edge;
                    if (e.DistanceToPoint(point, out closest) < Math.Max(1e-10, -gap))
                        return true;
                }

                if (holes)
                {
                    foreach (var hole in Holes)
                    {
                        foreach (var edgeKey in hole.Edges)
                        {
                            Point closest;
                            var e = edgeKey.Edge;
                            if (e.DistanceToPoint(point, out closest) < Math.Max(1e-10, -gap))
                                return true;
                        }
                    }
                }
            }

            // A point inside any hole, judged by that hole's own test with the same gap, is
            // outside this face. This check runs before the ray test because the rays only look at
            // outer edges.
            if (holes)
            {
                foreach (var hole in Holes)
                    if (hole.ContainsPoint(point, holes, gap))
                        return false;
            }

            // A point outside the bounding box returns false without casting rays.
            if (this.Bounds.Contains(point))
            {
                // Verifies if it is on node.
                int nodBgn = 0;
                int nodEnd = 0;
                int qtd1 = 0;
                int qtd2 = 0;
                int i = 0;
                int j = 0;
                double[] t1 = new double[5];
                double[] t2 = new double[5];
                double[] s1 = new double[5];
                double[] s2 = new double[5];
                Point[] inter = new Point[5];

                Point a = point;
                Point b, c;

                // If the point shares its Y within 1e-12 with any edge node, the ray origin moves
                // 1e-06 vertically away from MidPoint. For example, a point at Y 2 with MidPoint Y
                // 5 moves to 2 - 1e-06, and a point level with MidPoint moves by +1e-06.
                foreach (var edgeKey in Edges)
                {
                    var edge = edgeKey.Edge;
                    if (edge.NodBgn != null)
                        if (Math.Abs(edge.NodBgn.Position.Y - point.Y) < 1e-12)
                            nodBgn++;

                    if (edge.NodEnd != null)
                        if (Math.Abs(edge.NodEnd.Position.Y - point.Y) < 1e-12)
                            nodEnd++;

                    if (nodBgn + nodEnd > 0)
                    {
                        var dir = Math.Sign(point.Y - MidPoint.Y) * 1e-06;
                        dir = dir == 0 ? 1e-06 : dir;
                        a.Y = a.Y + dir;
                        break;
                    }
                }


                // aux is twice the box width along X, so both rays reach past the box from any
                // point inside it. For example, a width of 10 puts b at a + (20, 0) and c at a -
                // (20, 0).
                var aux = 2 * (Bounds.BottomRight - Bounds.BottomLeft);
                // b --> p -----a----------->--|
                b = a + aux;
                c = a - aux;
                foreach (var item in Edges)
                {
                    Edge edge = item.Edge;
                    switch (edge.Type)
                    {
                        case EdgeType.Line:
                            // A line edge is intersected as the segment from NodBgn to NodEnd,
                            // once with each ray.
                            LineLineIntersection(a, b, edge.NodBgn.Position, edge.NodEnd.Position, ref t1, ref s1, out qtd1, inter);
                            LineLineIntersection(a, c, edge.NodBgn.Position, edge.NodEnd.Position, ref t2, ref s2, out qtd2, inter);
                            break;
                        case EdgeType.Arc:
                            LineArcIntersection(a, b, edge.Par, ref t1, ref s1, out qtd1, inter);
                            LineArcIntersection(a, c, edge.Par, ref t2, ref s2, out qtd2, inter);
                            // For an arc, a result of exactly one intersection counts as none, and
                            // other counts are kept.
                            qtd2 = qtd2 == 1 ? 0 : qtd2;
                            qtd1 = qtd1 == 1 ? 0 : qtd1;
                            break;
                    }

                    // Results are read from index 1 up to the count. A hit counts only when both
                    // its t and its s lie in [0, 1].
                    for (int k = 1; k <= qtd1; k++)
                    {
                        if ((t1[k] < 0) || (t1[k] > 1) || (s1[k] < 0) || (s1[k] > 1))
                            continue;
                        i++;
                    }

                    for (int k = 1; k <= qtd2; k++)
                    {
                        if ((t2[k] < 0) || (t2[k] > 1) || (s2[k] < 0) || (s2[k] > 1))
                            continue;
                        j++;
                    }
                }

                // Both directions must have odd parity; an even count on either side rejects the
                // point.
                if ((i % 2 == 1) && (j % 2 == 1))
                    return true;
            }
            return false;
        }

        // Rather use a.Contain(b) than b.Contain(a), because the first one may not verify holes.
        public bool Includes(Face other)
        {
            // Cheap rejections come first: other may not be larger than this face in diagonal by
            // more than 1e-08, and it may not have more edges.
            if (Diag < other.Diag - 1e-08)
                return false;

            bool incldes = Edges.Count >= other.Edges.Count;
            if (!incldes)
                return incldes;

            // Every edge of other must then appear among this face's edges. Edges are matched by
            // ID only, so key signs and order are ignored.
            foreach (var item1 in other.Edges)
            {
                incldes = false;
                foreach (var item2 in Edges)
                {
                    if (item1.Edge.ID == item2.Edge.ID)
                    {
                        incldes = true;
                        break;
                    }
                }

                if (!incldes)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// True when both lists have the same length and each of this face's edge IDs appears in
        /// the other, whatever the key signs or order.
        /// </summary>
        public bool SameEdges(Face other)
        {
            bool include = Edges.Count == other.Edges.Count;
            if (!include)
                return include;

            foreach (var item1 in Edges)
            {
                include = false;
                foreach (var item2 in other.Edges)
                {
                    if (item1.Edge.ID == item2.Edge.ID)
                    {
                        include = true;
                        break;
                    }
                }

                if (!include)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The set merges points shared by neighbouring edges. When holes are asked for, they use
        /// their default step rather than the given one.
        /// </summary>
        public HashSet<Point> BoundingPoints(bool holes = false, double step = 0)
        {
            HashSet<Point> points = new HashSet<Point>();

            foreach (var item in Edges)
                points.UnionWith(item.Edge.BoundingPoints(step));

            if (holes)
            {
                foreach (var hole in Holes)
                    points.UnionWith(hole.BoundingPoints());
            }

            return points;
        }

        /// <summary>
        /// Detaches this face from its edges and holes, and if this is a hole passes its parent to
        /// ReplaceParent. With down true it also deletes edges left without any face. It returns
        /// true on every path.
        /// </summary>
        internal bool Delete(Graph graph, GraphUpdate update, bool? down = false,
            HashSet<SynevanShape> scope = null)
        {
            bool ret = true;

            // Unplugs faces and delete edges (if necessary).
            foreach (var item in Edges)
            {
                var edge = item.Edge;

                // A negative key clears the edge's left link, and any other key clears its right
                // link.
                if (item.Key < 0)
                    edge.FceLft = null;
                else
                    edge.FceRgt = null;
            }

            // The holes lose their parent link but stay in this face's Holes set.
            foreach (var hole in Holes)
                hole.PrnFace = null;

            if (PrnFace != null)// Means that it is a hole.
                ReplaceParent(null, graph, update);

            // Only true triggers edge deletion; false and null both keep the edges. An edge is
            // deleted only if it is still in the graph and has no face on either side, and each
            // result is added to update.
            if (down == true)
            {
                foreach (var item in Edges)
                {
                    var edge = item.Edge;

                    if (graph.Contains(edge))
                    {
                        if (edge.GetLeftFace() == null && edge.GetRightFace() == null)
                        {
                            update.Add(graph.Delete(edge, down));
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Undoes PlugIn: it clears this face from its edges, detaches its holes and leaves its
        /// parent's hole set. Its own Edges, Holes and PrnFace fields stay set, so a later PlugIn
        /// can restore the same links.
        /// </summary>
        internal bool UnPlug()
        {
            // Unplugs faces and edges.
            foreach (var item in Edges)
            {
                var edge = item.Edge;

                if (item.Key < 0)
                    edge.FceLft = null;
                else
                    edge.FceRgt = null;
            }

            foreach (var item in Holes)
            {
                item.PrnFace = null;
            }

            if (PrnFace != null)
                PrnFace.Holes.Remove(this);

            return true;
        }

        // Face must be inserted alone, so it is never filled yet.
        internal bool PlugIn()
        {
            // Plugs faces and edges.
            foreach (var item in Edges)
            {
                var edge = item.Edge;

                // Unlike the constructor, this overwrites any existing face link on that side of
                // the edge.
                if (item.Key < 0)
                    edge.FceLft = this;
                else
                    edge.FceRgt = this;
            }

            foreach (var item in Holes)
            {
                item.PrnFace = this;
            }

            if (PrnFace != null)
                PrnFace.Holes.Add(this);

            return true;
        }

        internal Face Copy()
        {
            // Clone memoizes the copy, so a face reached again by another path returns the same
            // object. An edge reuses its existing clone before being copied, so edges shared
            // between faces stay shared in the copy.
            if (Clone != null)
                return (Face)Clone;

            EdgeList newEdges = new EdgeList();
            foreach (var item in Edges.Where(item => item.Edge != null))
            {
                var edge = item.Edge;
                var oldEdge = (Edge)edge.Clone ?? edge.Copy();
                newEdges.Add(oldEdge, item.Key);
            }

            // The constructor wires the new edges' side links to newFace and gives it a new
            // serialization ID.
            var newFace = new Face(Type, newEdges);
            // Faces from a clone graph must have the same ID.
            newFace.ID = ID;

            // Clone is set before the holes are copied, so any later Copy call on this face
            // returns newFace instead of copying again.
            Clone = newFace;

            foreach (var hole in Holes)
            {
                if (hole != null)
                {
                    // Each hole is deep-copied and given the new face as its parent.
                    var newHole = hole.Copy();
                    newFace.Holes.Add(newHole);
                    newHole.PrnFace = newFace;
                }
            }

            newFace.CloneFeaturesFrom(this, false);

            return newFace;
        }

        // Shares structures with other clones, not with main graph.
        internal Face CopyPart(HashSet<SynevanShape> copy, bool include = true)
        {
            if (Clone != null)
                return (Face)Clone;

            // MemberwiseClone carries over Type, Bounds, Diag and MidPoint. Edges and Holes are
            // replaced with new collections so the clone does not share them with this face. No
            // constructor runs, so edge side links are not wired here.
            Face clone = MemberwiseClone() as Face;
            Clone = clone;
            clone.Edges = new EdgeList();

            foreach (var item in Edges)
            {
                if (item.Edge != null)
                {
                    Edge newEdge = item.Edge.CopyPart(copy, include);
                    clone.Edges.Add(newEdge, item.Key);
                }
            }

            // Faces from a clone graph must have the same ID.
            clone.ID = ID;
            // The ID is kept, while a new serialization ID is taken from the shared counter.
            clone.AssignSerializationID();

            clone.Holes = new HashSet<Face>();
            foreach (var hole in Holes)
            {
                if (hole != null)
                {
                    // Holes are copied with include false, so only the outer face is added to
                    // copy. Each hole clone then gets this clone as its parent, after its own
                    // CopyPart has cleared that link.
                    Face newHole = hole.CopyPart(copy, false);
                    clone.Holes.Add(newHole);
                    newHole.PrnFace = clone;
                }
            }

            clone.PrnFace = null;
            clone.CloneFeaturesFrom(this, true);

            // Holes are not added.
            if (include)
                copy.Add(clone);

            return clone;
        }

        /// <summary>
        /// Translates only the cached Bounds and MidPoint and recurses into the holes; edge
        /// geometry is not moved here.
        /// </summary>
        internal Face Move(Vector vector)
        {
            this.Bounds = Rect.Offset(this.Bounds, vector);
            this.MidPoint += vector;
            foreach (var hole in this.Holes)
                hole.Move(vector);

            return this;
        }

        public Face Rotate(bool holes = true)
        {
            // Recomputes Bounds and Diag from the edges' current bounds, and does the same for the
            // holes when holes is true. MidPoint is not updated.
            BoundBox();

            if (holes)
            {
                foreach (var hole in this.Holes)
                    hole.Rotate(true);
            }

            return this;
        }

        public Face Scale(bool holes = true)
        {
            // Same as Rotate: bounds are rebuilt from the edges' current bounds, and holes follow
            // when asked.
            BoundBox();

            if (holes)
            {
                foreach (var hole in this.Holes)
                    hole.Scale(true);
            }

            return this;
        }

        internal Face Shallow()
        {
            // Builds a new Face with the same ID and serialization ID and its own EdgeList and
            // Holes set, but holding the very same edge and hole objects. Edge side links and the
            // holes' PrnFace still point at this face, so changing the copy's collections leaves
            // the original untouched.
            var clone = MemberwiseClone() as Face;
            clone.ID = this.ID;
            clone.SerializationID = this.SerializationID;
            clone.Edges = new EdgeList();
            // Add(edge, key) appends, so the copy keeps this face's edge order and keys.
            foreach (var edgeKey in this.Edges)
                clone.Edges.Add(edgeKey.Edge, edgeKey.Key);

            clone.Holes = new HashSet<Face>();
            foreach (var hole in this.Holes)
                clone.Holes.Add(hole);

            // Features are copied only when Type is Face.
            if (clone.Type == FaceType.Face)
                clone.CloneFeaturesFrom(this, true);

            return clone;
        }

        internal void MoveInsertHole(Face newPrn, Graph graph, GraphUpdate update)
        {
            // Moves this hole from its current parent to newPrn. With an update, a parent not yet
            // in update.newFaces or update.oldFaces is first swapped in the graph for a Shallow
            // copy. The old face then keeps its hole set, and the copy takes the change.
            Face prnFace = this.PrnFace;
            Face oFace;
            bool update2 = true;
            if (prnFace != null)
            {
                // If this is already a listed hole of newPrn, nothing is detached, and update2
                // skips re-attaching.
                if (prnFace == newPrn && newPrn.Holes.Contains(this))
                    update2 = false;
                else if (update != null)
                {
                    if (!update.newFaces.Contains(prnFace) &&
                        !update.oldFaces.Contains(prnFace))
                    {
                        oFace = prnFace.Shallow();
                        graph.Remove(prnFace, update);
                        graph.Add(oFace, update);
                        // Storing the copy in Clone lets later calls in the same update find and
                        // edit it instead of making another.
                        prnFace.Clone = oFace;
                    }
                    else
                        oFace = prnFace.Clone as Face ?? prnFace;

                    // The hole leaves whichever face now stands for the parent, either the new
                    // copy or an earlier clone.
                    oFace.Holes.Remove(this);
                    PrnFace = null;
                }
                else
                {
                    // prnFace.Holes.Count may be zero
                    // if face was not inserted yet,
                    // but hole was added as refreshed
                    // - usually from moveable edge reattachment
                    // to faces.
                    PrnFace.Holes.Remove(this);
                    PrnFace = null;
                }
            }

            if (update2)
            {
                // Attaching mirrors detaching. With an update, newPrn is swapped for a shallow
                // copy or its recorded clone, and that face becomes the parent.
                if (update != null)
                {
                    if (!update.newFaces.Contains(newPrn) &&
                        !update.oldFaces.Contains(newPrn))
                    {
                        oFace = newPrn.Shallow();
                        graph.Remove(newPrn, update);
                        graph.Add(oFace, update);
                        newPrn.Clone = oFace;
                    }
                    else
                        oFace = newPrn.Clone as Face ?? newPrn;

                    PrnFace = oFace;
                    oFace.Holes.Add(this);
                }
                else
                {
                    PrnFace = newPrn;
                    newPrn.Holes.Add(this);
                }
            }
        }

        internal void ReplaceParent(Face newHol, Graph graph, GraphUpdate update)
        {
            // Needs a non-null PrnFace. The parent is replaced in the graph by a shallow copy
            // without this hole, and newHol, when given, is placed under that copy. This face's
            // own PrnFace field is not changed here.
            var cloneFace = this.PrnFace.Shallow();
            cloneFace.Holes.Remove(this);

            if (newHol != null)
                newHol.PrnFace = cloneFace;

            graph.Remove(this.PrnFace, update);
            graph.Add(cloneFace, update);
        }

        internal void ReplaceTwoEdgesByOne(Graph graph, GraphUpdate update, Edge newEdge, List<Edge> oldEdges)
        {
            // Splices newEdge into a shallow copy of this face where oldEdges[0] was, and drops
            // oldEdges[1] unless the new edge is a circle. It then swaps the copy into the graph
            // in place of this face.
            var newFace = this.Shallow();
            double key;
            // Find matches keys exactly, so only keys 1 and -1 are tried. The assignment inside
            // the call leaves key at the value of the last search that ran, for example -1 when
            // the first search fails.
            var node = newFace.Edges.Find(oldEdges[0], key = 1);
            if (node == null)
                node = newFace.Edges.Find(oldEdges[0], key = -1);

            // Nothing in the graph changes unless oldEdges[0] was found.
            if (node != null)
            {
                graph.Remove(this, update, false, true);
                // A shared start node or end node means newEdge runs the same way as oldEdges[0],
                // so the key is kept; otherwise it is negated. For example, key 1 becomes -1 when
                // newEdge starts at the old edge's end and ends elsewhere.
                key = newEdge.NodBgn == oldEdges[0].NodBgn || newEdge.NodEnd == oldEdges[0].NodEnd ? key : -key;
                var edgeKey = new EdgeKey(newEdge, key);
                // Inserting before the old node keeps the new edge at the same place in the
                // boundary order.
                edgeKey.Pos = newFace.Edges.AddBefore(node, edgeKey);
                newFace.Edges.Remove(node);

                if (!newEdge.IsCircle)
                {
                    node = newFace.Edges.Find(oldEdges[1], key = 1);
                    if (node == null)
                        node = newFace.Edges.Find(oldEdges[1], key = -1);

                    newFace.Edges.Remove(node);
                }

                graph.Add(newFace, update);
            }
        }

        /// <summary>
        /// Another face is contained only if all of these hold: no hole of this face contains it
        /// (when holes is true), it is smaller in diagonal by at least gap, its box lies within
        /// this box, shared edges have consistent keys, and all its bounding points pass
        /// ContainsPoint.
        /// </summary>
        public bool ContainsFace(Face face, bool holes, double gap = 1e-10)
        {
            if (holes)
            {
                // It exists a dummy face and a big hole contains a face,
                // so return not.
                if (Holes.Count > 0 &&
                    Holes.Any((hole) => hole.ContainsFace(face, false, gap)))
                    return false;
            }

            // If a face is below (by alpha) or lesser, return immediately.
            // Precision must be reduced.
            if (Diag < face.Diag + gap)
                return false;

            // Checks if boundaries are outside, at 4 limits of face: up, down,
            // left and right.
            Vector gapVect = new Vector(gap - 1e-12, gap - 1e-12);
            // gapVect moves the two corners of the other face's box outward for a positive gap and
            // inward for a negative one. So gap 1e-10 demands a margin just under 1e-10, while
            // -1e-08 lets boxes that match within about 1e-08 pass.
            if (!(Bounds.Contains(face.Bounds.BottomRight + gapVect) &&
                 Bounds.Contains(face.Bounds.TopLeft - gapVect)))
                return false;

            // For faces that are the same but are defined by opposite orientation.
            Dictionary<Edge, double> otherEdges = new Dictionary<Edge, double>(),
                thisEdges = new Dictionary<Edge, double>();
            // An edge listed twice in one boundary is dropped from the map, so only edges that
            // bound the face on one side are compared.
            foreach (var item in Edges)
                if (!thisEdges.ContainsKey(item.Edge))
                    thisEdges[item.Edge] = item.Key;
                else
                    thisEdges.Remove(item.Edge);

            foreach (var item in face.Edges)
                if (!otherEdges.ContainsKey(item.Edge))
                    otherEdges[item.Edge] = item.Key;
                else
                    otherEdges.Remove(item.Edge);

            // invert flips the expected key sign when the two faces have different Types.
            double invert = Type == face.Type ? 1 : -1;
            double cross;
            // Whether edges are contiguous and opposite, one should find
            // this situation only in one iteration.
            foreach (var itemThis in thisEdges)
            {
                foreach (var itemOther in otherEdges)
                {
                    // When this edge contains the other's edge, this key must equal the other key
                    // times cross times invert. For example, with the same Types, keys 1 and 1 and
                    // a cross of -1 fail, since 1 is not -1.
                    if (itemThis.Key.ContainsEdge(itemOther.Key, out cross) &&
                        itemThis.Value != itemOther.Value * cross * invert)
                        return false;
                }
            }

            // In case of circle, center is not taken into account.
            return face.BoundingPoints(holes).All((point) => ContainsPoint(point, holes, gap));
        }

        /// <summary>
        /// Takes the union of the edge bounds and sets Diag to the length of its diagonal. For
        /// example, edge boxes spanning (0,0) to (3,4) give a Diag of 5.
        /// </summary>
        void BoundBox()
        {
            Point orig = new Point(double.MaxValue, double.MaxValue);
            Point extr = new Point(double.MinValue, double.MinValue);

            foreach (var item in Edges)
            {
                orig.X = Math.Min(orig.X, item.Edge.Bounds.TopLeft.X);
                orig.Y = Math.Min(orig.Y, item.Edge.Bounds.TopLeft.Y);
                extr.X = Math.Max(extr.X, item.Edge.Bounds.BottomRight.X);
                extr.Y = Math.Max(extr.Y, item.Edge.Bounds.BottomRight.Y);
            }
            Bounds = new Rect(orig, extr);
            Diag = (Bounds.TopRight - Bounds.BottomLeft).Length;
        }

        /// <summary>
        /// Goes through Copy, so a face that was already copied returns its stored Clone.
        /// </summary>
        public Face GetClone()
        {
            return Copy();
        }
        #region IXmlSerializable -----------------------
        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {

        }

        /// <summary>
        /// Writes the face ID as an attribute, then the signed edge IDs joined by commas, outer
        /// boundary first and then each hole's edges. A negative key adds a leading minus. For
        /// example, edge 4 with key 1, edge 7 with key -1 and a hole edge 9 with key 1 give 4,-7,9.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            List<string> names = new List<string>();
            foreach (var item in Edges)
            {
                names.Add(((item.Key < 0) ? "-" : "") + item.Edge.ID.ToString(CultureInfo.InvariantCulture));
            }

            foreach (var hole in Holes)
            {
                foreach (var item in hole.Edges)
                {
                    names.Add(((item.Key < 0) ? "-" : "") + item.Edge.ID.ToString(CultureInfo.InvariantCulture));
                }
            }

            writer.WriteAttributeString("ID", this.ID.ToString(CultureInfo.InvariantCulture));
            writer.WriteString(string.Join(",", names));
        }
        #endregion
    }
}
