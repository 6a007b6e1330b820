/*
 * Models a graph vertex: a point with a list of attached edges keyed by angle, and a flag marking
 * it as a connector that Connect can attach to an edge at a parameter. Node answers geometric
 * queries against its Position. It walks its edges for connectivity, movement and face tracing,
 * and rebuilds the graph around itself on deletion through Graph and GraphUpdate. NodeLink records
 * such an attachment inside an edge's MidNodes. SerializationContext is a static, stack-scoped map
 * from type name and id to objects, with a table of types from loaded assemblies whose names start
 * with synevan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Synevan.Localize;
using Synevan.Numeric;
using Synevan.Utils;
using KP = System.Collections.Generic.KeyValuePair<double, Synevan.Shapes.NodeLink>;
using NL = Synevan.Shapes.NodeLink;

namespace Synevan.Shapes
{
    public class Node: SynevanShape, IXmlSerializable
    {
        [LocalizedCategory("Cat_General", "...")]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public Point Position { get; set; } = new Point(0, 0);
        [Browsable(false)] [ReadOnly(true)]
        public bool IsConnector { get; private set; }
        [Browsable(false)]
        public EdgeList Edges { get; set; }

        /// <summary>
        /// Shared across all Node instances; BeginSerializationID resets it to 1 before a new
        /// numbering.
        /// </summary>
        private static int NextSerializationID = 1;
        
        #region Base
        public override void ReplaceID(Graph graph, int newID = 0)
        {
            // An ID of 0 means no explicit value, so a fresh one is taken from AssignID.
            if (newID == 0)
                AssignID();
            else
                ID = newID;
        }
        
        public override bool IsValid()
        {
            // A coordinate equal to double.MinValue or double.MaxValue, or an infinity, makes the
            // node invalid.
            if (Position.X <= double.MinValue | Position.Y <= double.MinValue)
                return false;
            if (Position.X >= double.MaxValue | Position.Y >= double.MaxValue)
                return false;
            return true;
        }
        
        public override string ToString()
        {
            // A node with ID 3 at (1, 2.5) gives "[3] 1.0000,2.5000".
            return string.Format("[{0}] {1:F4},{2:F4}", ID, Position.X, Position.Y);
        }
        
        public override double DistanceToPoint(Point point, out Point closest)
        {
            // A node is its own nearest point, so the distance is just the length of Position -
            // point.
            closest = Position;
            return (Position-point).Length;
        }
               
        public override double[] ProjectPoint(Point point, bool local=true)
        {
            // A node has no local parameters, so the local projection is empty; the global one is
            // its coordinates.
            if (local)
                return new double[]{};
            else
                return Position.ToArray();
        }
        
        public override bool ContainsPoint(Point point, double gap=0)
        {
            Point closest;
            // Uses a fixed tolerance of 1e-10 on the distance, tighter than the 1e-8 used by
            // Equals.
            return DistanceToPoint(point, out closest) < 1e-10;
        }
        
        public override void CheckBox(Box box, bool local = true)
        { }
        
        /// <summary>
        /// A zero-size rectangle at Position. The setter discards any value, so the bounds always
        /// follow Position.
        /// </summary>
        public override Rect Bounds
        {
            get { return new Rect(Position, Position); }
            protected set { }
        }
        
        /// <summary>
        /// Nodes are equal when their positions lie within 1e-8 of each other, whatever their IDs,
        /// edges or connector flags. For example, (0,0) and (5e-9,0) are equal.
        /// </summary>
        public override bool Equals(object node)
        {
            Node n = node as Node;
            if (n == null)
                return false;
            if ((Position - n.Position).Length < 1e-8)
                return true;
            return false;
        }
        
        public override int GetHashCode()
        {
            return Position.GetHashCode();
        }
        
        public override bool CoincideWith(SynevanShape other)
        {
            if (!(other is Node))
                return false;
            if ((Position - (other as Node).Position).Length < 1e-8)
                return true;
            return false;
        }
        
        public virtual bool IntersectsRectangle(Rect rectangle)
        {
            // Inflating by 1e-8 counts points on the border, or up to 1e-8 outside it, as inside.
            Rect rect = Rect.Inflate(rectangle, 1e-8, 1e-8);
            return rect.Contains(Position);
        }

        protected virtual void AssignSerializationID()
        {
            // Post-increment: right after BeginSerializationID, the next node gets 1 and the
            // counter moves to 2.
            SerializationID = NextSerializationID++;
        }

        public override void AddMoveShapes(HashSet<SynevanShape> toMove, HashSet<SynevanShape> toDrag, HashSet<SynevanShape> given, int dir=1)
        {
            // With dir -1 nothing is added. A plain node drags every attached edge not in given
            // and lets each edge add its own shapes. A mid node drags only its connector edges and
            // does not recurse. toMove is only passed on, never filled here.
            if (dir != -1)
            {
                if (!IsMidNode())
                {
                    // Node moving: start side: we add all child edges
                    foreach(EdgeKey key in Edges)
                        if (!given.Contains(key.Edge))
                        {
                            if (toDrag != null)
                                toDrag.Add(key.Edge);
                            key.Edge.AddMoveShapes(toMove, toDrag, given);
                        }
                }
                else
                {
                    // Node moving: end side: we add all child connectors
                    foreach(EdgeKey key in Edges)
                        if (toDrag != null)
                            if (key.Edge.IsConnector  &&  !given.Contains(key.Edge))
                                toDrag.Add(key.Edge);
                }
            }
        }
        #endregion
        
        #region Abstract
        /// <summary>
        /// A point has no direction, so both vectors are zero.
        /// </summary>
        public override Vector Normal(Point point, bool orn = true, bool chkSde = false) { return new Vector(0, 0); }
        public override Vector Inward(Point point) { return new Vector(0, 0); }
        #endregion
        
        #region Virtual
        public virtual Dictionary<Node,string> GetNodes(Dictionary<Node,string> nodes = null)
        {
            // Adds itself under an empty string and returns the dictionary, so one dictionary can
            // be passed through several shapes.
            if (nodes == null)
                nodes = new Dictionary<Node,string>();
            nodes[this] = "";
            return nodes;
        }

        public override SynevanShape Clear()
        {
            Edges.Clear();
            return this;
        }
        
        public override bool IsConnectedTo(Edge edge, HashSet<SynevanShape> doneShapes = null)
        {
            return edge.IsConnectedTo(this);
        }
        
        public override bool IsConnectedTo(Node node, HashSet<SynevanShape> doneShapes = null)
        {
            // Depth-first search over the edges' end nodes. doneShapes marks visited nodes so
            // cycles end, and a node reached a second time answers false rather than searching
            // again.
            if (doneShapes == null)
                doneShapes = new HashSet<SynevanShape>();
            if (!doneShapes.Add(this))
                return false;
            
            if (this == node)
                return true;
            else
                foreach(EdgeKey key in Edges)
                {
                    // Both ends are tried, including this node itself, which stops at once because
                    // it is already in doneShapes.
                    if (key.Edge.NodBgn.IsConnectedTo(node, doneShapes))
                        return true;
                    else if (key.Edge.NodEnd.IsConnectedTo(node, doneShapes))
                        return true;
                }
            return false;
        }
        #endregion        

        public Node() 
        {
            Edges = new EdgeList();
            AssignSerializationID();
        }
        
        public Node(Point pnt, bool isConnector = false)
            : this()
        {
            Position = pnt;
            IsConnector = isConnector;
            // this() has already assigned a serialization ID, so this call takes a second one.
            // After BeginSerializationID, new Node(p) ends with SerializationID 2.
            AssignSerializationID();
        }
        
        public static void BeginSerializationID()
        {
            NextSerializationID = 1;
        }

        public bool HasEdges()
        {
            // True when at least one attached edge is not a connector; HasConnectors tests the
            // opposite case.
            foreach(var current in Edges)
                if (!current.Edge.IsConnector)
                    return true;
            return false;
        }

        public bool HasConnectors()
        {
            foreach(var current in Edges)
                if (current.Edge.IsConnector)
                    return true;
            return false;
        }
        
        /// <summary>
        /// Determines whether or not this node is a dummy node.
        /// </summary>
        /// <returns>
        ///     A Dummy is a node with two edges attached and of the same type (line or arc).
        /// </returns>
        public bool IsDummy(bool checkFeatures = false, HashSet<SynevanShape> checkScope = null)
        {
            // Requires exactly two entries whose angle keys differ by π within 1e-6, e.g. keys 0.3
            // and 0.3+π. The && stops before the array is indexed when the count is not 2.
            EdgeKey[] array = Edges.ToArray();
            bool r = Edges.Count == 2 && Math.Abs(array[1].Key - array[0].Key - Math.PI) < 1e-6;
            
            if (r)
            {
                Edge edge0 = array[0].Edge;
                Edge edge1 = array[1].Edge;
                
                // Both edges must also be of the same EdgeType, and must be both connectors or
                // both not.
                r &= edge0.Type == edge1.Type  &&  edge0.IsConnector == edge1.IsConnector;
                // With checkFeatures, the edges must also share features and the node may carry at
                // most one feature.
                if (r  &&  checkFeatures)
                    r = edge0.SameFeatures(edge1, false) &&  Features.Count <= 1;
                
                // The check avoids spurious Dummy evaluation when extracting parts of a graph
                if (r  && checkScope != null)
                {
                    bool a = checkScope.Contains(edge0);
                    bool b = checkScope.Contains(edge1);
                    // True when both edges lie in the scope or both lie outside it.
                    r = a && b || !a && !b;
                }
            }
            return r;
        }
        
        public bool IsMidNode()
        {
            // A connector that also carries at least one regular edge.
            return IsConnector  &&  HasEdges();
        }
        
        public List<Face> GetFaces()
        {
            var faces = new List<Face>();
            foreach(var key in Edges)
            {
                var edge = key.Edge;
                // Union drops duplicates, so a face bordered by two of these edges is listed once.
                faces = faces.Union(edge.GetFaces()).ToList();
            }
            return faces;
        }
        
        internal bool Delete(Graph graph, GraphUpdate update, bool? down = null, HashSet<SynevanShape> scope = null)
        {
            bool result = true;
            // A null down counts as true.
            bool bDown = down == null || down.Value;

            Edge merged = null;
            // Snapshot of the entries, taken before anything is removed.
            EdgeKey[] list = Edges.ToArray();
            // Only a dummy node is dissolved: its two edges are merged into one edge that passes
            // over this node.
            if (bDown  &&  IsDummy())
                merged = list[0].Edge.Merge(list[1].Edge, this, true);

            if (merged != null)
            {
                // The merged edge takes the place of both originals in their faces before it is
                // added and the originals are removed.
                merged.InsertInFaces(graph, update, new List<Edge>() { list[0].Edge, list[1].Edge });
                graph.Add(merged, update, false);

                graph.Remove(list[0].Edge, update, true);
                // When the merge closes a circle, the second edge is not removed separately.
                if (!merged.IsCircle)
                    graph.Remove(list[1].Edge, update, true, false, true);
            }
            else
            {
                // A connector removes the connector edges still in the graph. For regular edges it
                // only drops its own entries from their MidNodes, iterating a ToArray copy so
                // entries can be removed inside the loop.
                if (IsConnector)
                {
                    foreach(var key in list)
                    {
                        var oldEdge = key.Edge;
                        if (oldEdge.IsConnector)
                        {
                            if (graph.Contains(oldEdge))
                                result &= graph.Remove(oldEdge, update, true);
                        }
                        else
                            foreach (var current in oldEdge.MidNodes.ToArray())
                                if (current.Value.Node == this)
                                    oldEdge.MidNodes.Remove(current.Key);
                    }
                }
                else
                    foreach(var oldEdge in list)
                        if (graph.Contains(oldEdge.Edge))
                            result &= graph.Remove(oldEdge.Edge, update, true, false, true);
                // A plain node removes every attached edge still in the graph. Whatever those
                // removals return, this branch ends with false, so Delete reports true only when
                // the node was merged away.
                result = false;
            }
            return result;
        }
        
        internal bool UnPlug()
        {
            // Only a connector hanging on exactly one edge is unplugged. Its own Edges entry stays
            // so PlugIn can reconnect it, and the method always returns true.
            if (IsConnector && Edges.Count == 1)
            {
                Edge theEdge = Edges.First.Value.Edge;
                foreach(var current in theEdge.MidNodes.ToArray())
                    if (current.Value.Node == this)
                        theEdge.MidNodes.Remove(current.Key);
            }
            return true;
        }
        
        internal bool PlugIn()
        {   // Connect back connector to original edges
            // Entries with Par -1 are skipped. The others pass their existing list node Pos, so
            // Connect adds no new entry to this node's list.
            if (IsConnector)
                foreach(var current in Edges.ToArray())
                    if (current.Par != -1)
                        Connect(current.Edge, current.Par, current.Pos);
            return true;
        }
        
        internal Node Copy()
        {
            // Reuses the object already stored in Clone when it is a Node, so repeated copies of
            // this node share one result.
            Node node = Clone as Node;
            if (node == null)
            {
                node = new Node(new Point(Position.X, Position.Y), IsConnector);
                Clone = node;
            }
            node.ID = ID;

            foreach(var key in Edges)
            {
                if (key.Edge == null)
                    continue;
                var edge = key.Edge;
                var clone = edge.Clone as Edge ?? edge.Copy();
                // The copied edge's begin or end link is pointed at the new node's list entry only
                // where this entry was the original's begin or end link. An edge with both ends
                // here gets both.
                if (edge.LnkBgn == key.Pos)
                    clone.LnkBgn = node.Edges.Add(clone, key.Key);
                if (edge.LnkEnd == key.Pos)
                    clone.LnkEnd = node.Edges.Add(clone, key.Key);
            }
            node.CloneFeaturesFrom(this);
            return node;
        }
        
        internal Node CopyPart(HashSet<SynevanShape> copy, bool include=true)
        {
            // A node already cloned returns that clone, so repeated calls share one copy.
            if (Clone != null)
                return (Node)Clone;
        
            // MemberwiseClone copies fields shallowly, so Edges is replaced with an empty list and
            // a new serialization ID is taken.
            Node node = (Node)MemberwiseClone();
            Clone = node;
            node.ID = ID;
            node.AssignSerializationID();
            node.Edges = new EdgeList();
            node.CloneFeaturesFrom(this, true);
            if (include)
                copy.Add(node);
            return node;
        }
        
        internal Node Move(Vector vector)
        {
            Position += vector;
            Bounds = Rect.Offset(Bounds, vector);
            return this;
        }
        
        internal Node Rotate(double angle, Point center)
        {
            Position = center + (Position-center).Rotate(angle);
            return this;
        }
        
        internal Node Scale(double factor, Point center)
        {
            // Moving by (center - P)(1 - factor) lands at center + factor(P - center). For P
            // (2,0), center (0,0) and factor 3, the vector is (4,0) and the new position is (6,0).
            Vector vector = (center - Position) * (1-factor); 
            Move(vector);
            return this;
        }

        internal void Connect(Edge edge, double par, LinkedListNode<EdgeKey> pos = null)
        {
            // MidNodes is created on first use.
            if (edge.MidNodes == null)
                edge.MidNodes = new SortedDictionary<double,NodeLink>();
            
            double locAngle = 0;
            // For a line, the local angle is the edge's begin direction. For an arc, it is the
            // direction of the radius from Center turned by π/2. Any other type keeps 0.
            switch (edge.Type)
            {
            case EdgeType.Line:
                locAngle = edge.AngleBgn;
                break;
            case EdgeType.Arc:
                locAngle = ((Position - edge.Center).Rotate(Math.PI / 2)).DirAngle();
                break;
            }
            
            Edge eratedge = null;  // Not-null only if an edge has to be split
            // Without pos, a new entry is added to this node's list at the computed angle and par;
            // with pos, the existing entry is reused.
            NodeLink link = new NodeLink(this,
                                         pos == null?
                                         Edges.Add(edge, Position, locAngle, ref eratedge, par) : pos,
                                         locAngle);
            if (link == null)
                throw new Exception("Error in Node.Connect: Link is NULL");

            // When an entry already exists at the same par, it is kept and this new link is not
            // stored.
            if (!edge.MidNodes.ContainsKey(par))
            {
                edge.MidNodes.Add(par, link);
            }
        }
        
        internal void TraceFaces(Graph graph = null, GraphUpdate update = null, HashSet<Face> newFaces = null)
        {
            // Also returns when no regular edge is attached.
            if (IsConnector || !HasEdges())
                // connectors on a surface are not related, because they're not association's roots
                return;
            
            LinkedListNode<EdgeKey> node1 = null;
            foreach(var key1 in Edges)
            {
                // node1 advances in step with the foreach, so it always points at key1's list
                // node.
                node1 = node1 == null ? Edges.First : node1.Next;
                var edge1 = key1.Edge;
                if (edge1.IsConnector)
                    continue;
                
                var current = edge1;
                LinkedListNode<EdgeKey> node = node1;
                Node from = this;
                int orn = current.Orientation(key1.Key, from);
                // A walk starts only from an edge whose LeftWallFree check passes for this
                // orientation.
                if (!current.LeftWallFree(orn))
                    continue;
                EdgeList edges = new EdgeList();
                int first = orn;
                double angle = 0;
                int i = 0;
                // Walks edge by edge with NextEdgeTogo, recording each edge with its orientation,
                // until the starting edge is met again with its starting orientation. Arc spans
                // Par[4] add to angle, signed by orientation, and NextEdgeTogo may add to it as
                // well.
                do
                {
                    if (current.Type == EdgeType.Arc)
                        angle += Math.Sign(orn) * current.Par[4];
                    edges.Add(current, orn);
                    current = current.NextEdgeTogo(ref from, ref node, orn, ref angle);
                    orn = current.Orientation(node.Value.Key, from);
                    i++;
                } while (!(current == edge1 && orn == first));
                // The angle is averaged over the i edges walked. A total of 2π over 4 edges gives
                // π/2, below π, so a Face is made; at π or more a Hole is made.
                angle /= i;

                if (angle < Math.PI)
                {
                   // The graph and newFaces each get their own Face object, built from the same
                   // edge list.
                   if (graph != null)
                       graph.Add(new Face(FaceType.Face, edges), update);
                   if (newFaces != null)
                       newFaces.Add(new Face(FaceType.Face, edges));
                }
                else
                {
                   if (graph != null)
                       graph.Add(new Face(FaceType.Hole, edges), update);
                   if (newFaces != null)
                       newFaces.Add(new Face(FaceType.Hole, edges));
                }
            }
        }
        
        public XmlSchema GetSchema()
        {
            // IXmlSerializable allows null here.
            return null;
        }
        
        public void ReadXml(XmlReader reader)
        {
            // A missing ID attribute reads as 0, and IsConnector is true only for "1". Content is
            // "x,y,z" in invariant culture; only x and y are read, so "1.5,2,0" gives (1.5, 2).
            ID = int.Parse(reader.GetAttribute("ID") ?? "0");
            IsConnector = reader.GetAttribute("IsConnector") == "1";
            var a = reader.ReadString().Split(',');
            Position = new Point(double.Parse(a[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                                 double.Parse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
            // Consumes the end tag left by ReadString.
            reader.Read();
        }
        
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteAttributeString("ID", ID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("IsConnector", IsConnector ? "1" : "0");
            // The third value is always 0, matching the x,y,z form that ReadXml reads.
            writer.WriteString(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                                             "{0},{1},{2}",
                                             Position.X, Position.Y, 0));
        }
    }
    
    /// <summary>
    /// An attachment stored in an edge's MidNodes: the node, its entry in that node's edge list,
    /// and the local angle computed by Connect.
    /// </summary>
    public class NodeLink
    {
        public Node Node { get; set; }
        public double Angle { get; set; }
        public LinkedListNode<EdgeKey> Link { get; set; }

        public NodeLink(Node node, LinkedListNode<EdgeKey> link, double angle)
        {
            Node = node;
            Link = link;
            Angle = angle;
        }
    }

    /// <summary>
    /// A static map from type full name and integer id to objects, kept as a stack of scopes. Every
    /// lookup and insertion uses only the top scope.
    /// </summary>
    public static class SerializationContext
    {
        static SerializationContext()
        {
            // Runs once, on first use of the class, so only assemblies already loaded at that
            // moment are scanned.
            LoadRuntimeTypes();
        }

        private static readonly Stack<Dictionary<string, Dictionary<int, object>>> MapStack
            = new Stack<Dictionary<string, Dictionary<int, object>>>();
        public static Dictionary<string, Type> RuntimeTypes { get; private set; }

        public static void Clear()
        {
            // Leaves exactly one empty scope.
            MapStack.Clear();
            MapStack.Push(new Dictionary<string, Dictionary<int, object>>());
        }

        public static void Add(Type type, int id, object obj)
        {
            // Add, Get and ContainsValue call Clear when the stack is empty, so they work before
            // any explicit setup.
            if (MapStack.Count == 0)
                Clear();
            var current = MapStack.Peek();

            if (!current.ContainsKey(type.FullName))
                current.Add(type.FullName, new Dictionary<int, object>());

            // A null obj still registers the type name but stores nothing. A repeated id
            // overwrites the earlier object.
            if (obj != null)
                current[type.FullName][id] = obj;
        }

        public static object Get(Type type, int id)
        {
            if (MapStack.Count == 0)
                Clear();
            var tc = MapStack.Peek();
            // Returns null both for an unknown type and for an unknown id.
            if (!tc.ContainsKey(type.FullName))
                return null;

            object obj;
            tc[type.FullName].TryGetValue(id, out obj);
            return obj;
        }
        
        public static bool ContainsValue(Type type, object obj)
        {
            if (MapStack.Count == 0)
                Clear();
            var tc = MapStack.Peek();
            if (!tc.ContainsKey(type.FullName))
                return false;
            // Scans every object stored for the type.
            return tc[type.FullName].ContainsValue(obj);
        }

        public static void Push()
        {
            // Starts a fresh, empty scope that hides the outer ones until Pop.
            MapStack.Push(new Dictionary<string, Dictionary<int, object>>());
        }

        public static void Pop()
        {
            // Discards the top scope and its objects; popping an empty stack throws
            // InvalidOperationException.
            MapStack.Pop();
        }

        private static void LoadRuntimeTypes()
        {
            // Collects types from loaded assemblies whose full name starts with "synevan" in any
            // letter case, skipping those in the global assembly cache.
            Dictionary<string, Type> types = new Dictionary<string, Type>();
            // ASSUMPTION: all assemblies created using Synevan start with "synevan"
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(
                a => a.FullName.StartsWith("synevan", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (assembly.GlobalAssemblyCache)
                    continue;

                // If an assembly's types cannot be listed, the exception is swallowed and the scan
                // goes on.
                try
                {
                    foreach (Type type in assembly.GetTypes())
                    {
                        // Types named under System. or Microsoft. are left out. A later assembly
                        // overwrites a full name already seen.
                        if (type.FullName.StartsWith("System.") || type.FullName.StartsWith("Microsoft."))
                            continue;

                        types[type.FullName] = type;
                    }
                } catch {}
            }

            RuntimeTypes = types;
        }
    }
}
