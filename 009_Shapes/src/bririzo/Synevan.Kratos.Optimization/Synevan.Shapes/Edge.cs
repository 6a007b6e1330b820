/*
 * Models one edge of a planar shape graph: a straight segment or a circular arc between a begin
 * and an end node, or a full circle when both nodes are null. Geometry lives in Par, a unit
 * direction for lines or center, radius, start angle and sweep for arcs (built with a negative,
 * clockwise sweep). Center, Radius, Span, the end angles, MidPoint, Bounds and Diag are derived
 * from Par, and MidPoint is computed before the bounding box because BoundBox reads it. The edge
 * registers itself in each end node's angle-sorted edge list through LnkBgn/LnkEnd, in its mid
 * nodes' lists, and beside its left and right faces. Graph edits split, merge, delete and re-plug
 * edges and patch the faces' edge loops, while traversal helpers walk the sorted node lists to
 * follow face walls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using Synevan.Numeric;
using Synevan.Localize;

namespace Synevan.Shapes {
    /// <summary>
    /// Implements IXmlSerializable, and every constructor draws a fresh SerializationID from the
    /// static counter shared by all edges.
    /// </summary>
    public class Edge : SynevanShape, IXmlSerializable {

        /// <summary>
        /// Parameterless form: only the serialization ID is set, and ReadXml supplies type, nodes
        /// and geometry afterwards.
        /// </summary>
        public Edge()
            : base() {

            this.AssignSerializationID();
        }

        /// <summary>
        /// Each end may be a Point, which becomes a new Node with this edge's connector flag, a
        /// Node used as is, or null for a full circle. IsConnector is set before Initialize because
        /// the new nodes read it. For arcs points[0] is the center, and for a full circle points[1]
        /// is a point fixing the radius.
        /// </summary>
        public Edge(EdgeType type, object objBgn, object objEnd, List<Point> points = null, bool isConnector = false)
            : base() {

            this.Type = type;
            this.IsConnector = isConnector;
            this.Initialize(objBgn, objEnd, points);
            this.AssignSerializationID();
        }

        /// <summary>
        /// Builds the edge from a ready parameter array, as Split, Merge and Copy do; the Par
        /// setter copies par, so the caller may keep reusing its array.
        /// </summary>
        public Edge(EdgeType type, object objBgn, object objEnd, double[] par, bool isConnector)
            : base() {

            this.Type = type;
            this.IsConnector = isConnector;
            this.Initialize(objBgn, objEnd, par);
            this.AssignSerializationID();
        }

        #region Publics to move to base

        /// <summary>
        /// Private setter, yet Initialize and Stretch can switch an Arc to a Line.
        /// </summary>
        [Browsable(false)]
        public EdgeType Type { get; private set; }
        /// <summary>
        /// Null together with NodEnd marks a full circle, see IsCircle.
        /// </summary>
        [Browsable(false)]
        public Node NodBgn { get; set; }
        [Browsable(false)]
        public Node NodEnd { get; set; }
        /// <summary>
        /// For arcs this is Par[3] - π/2, the clockwise tangent at the start; for lines it equals
        /// AngleEnd.
        /// </summary>
        [Browsable(false)]
        public double AngleBgn { get; private set; } // Edge direction angle at NodBgn; positive CCW; (0 .. 2*PI), radians
        [Browsable(false)]
        public double AngleEnd { get; private set; } // Edge direction angle at NodEnd; positive CCW; (0 .. 2*PI), radians
        /// <summary>
        /// Set by BoundBox; Move offsets it directly.
        /// </summary>
        public override Rect Bounds { get; protected set; }
        /// <summary>
        /// Arc center, kept equal to Par[0..1] by the transforms.
        /// </summary>
        [Browsable(false)]
        public Point Center { get; private set; }
        /// <summary>
        /// Arc radius, kept equal to Par[2].
        /// </summary>
        [Browsable(false)]
        public double Radius { get; private set; }
        /// <summary>
        /// Arcs built by ArcPara, CirclePara and Split carry a negative sweep; a full circle has
        /// -2π.
        /// </summary>
        [Browsable(false)]
        public double Span { get; private set; } // Angular sweep in radians; + CCW; - CW
        /// <summary>
        /// Nodes created from Points inherit this flag, and NextEdgeTogo skips connector edges when
        /// walking a node.
        /// </summary>
        [Browsable(false), ReadOnly(true)]
        public bool IsConnector { get; private set; }
        /// <summary>
        /// Raw left-side face, which may be a hole; GetLeftFace resolves it to a Face or the hole's
        /// parent.
        /// </summary>
        [Browsable(false)]
        public Face FceLft { get; set; }
        [Browsable(false)]
        public Face FceRgt { get; set; }
        /// <summary>
        /// Nodes on the edge's interior, keyed by fraction along the edge: Update and Stretch place
        /// each at NodBgn + key × chord for lines, or rotate the begin radius through key × Span
        /// for arcs.
        /// </summary>
        [Browsable(false)]
        public SortedDictionary<double, NodeLink> MidNodes { get; set; }
        /// <summary>
        /// Lines use Diag, which for the two-point box of a segment equals the chord; arcs use
        /// R·|Span|, so R 2 and Span -π/2 give π.
        /// </summary>
        [LocalizedCategory("Cat_General", "..."), LocalizedDisplayName("Nme_Length", ".")]
        [ReadOnly(true)]
        public double Length {
            get {
                switch (this.Type) {
                    case EdgeType.Line:
                        return this.Diag;
                    case EdgeType.Arc:
                        return this.Radius * Math.Abs(this.Span);
                }
                return this.Diag;
            }
        }
        /// <summary>
        /// Lines hold [dirX, dirY] as a unit vector; arcs hold [centerX, centerY, radius, start
        /// angle, sweep]. The setter stores a copy, but the getter returns the stored array, so
        /// writes such as Par[3] += a change this edge in place.
        /// </summary>
        [Browsable(false)]
        public double[] Par {
            get { return _Par; }
            set { _Par = value.Clone() as double[]; }
        }
        /// <summary>
        /// Only both nodes being null counts; an arc whose ends are one and the same node is not a
        /// circle here.
        /// </summary>
        [Browsable(false)]
        public bool IsCircle {
            get { return this.NodBgn == null && this.NodEnd == null; }
        }
        #endregion

        #region Internals to move to base

        /// <summary>
        /// Set by BoundBox; for a line it equals the length, and CompareTo sorts by it.
        /// </summary>
        [Browsable(false)]
        internal double Diag { get; set; } // Diag is the segment diagonal
        /// <summary>
        /// This edge's entry in NodBgn's angle-sorted list, set by AddLinks; its Key is the
        /// outgoing angle that Orientation and NextEdgeTogo compare.
        /// </summary>
        [Browsable(false)]
        internal LinkedListNode<EdgeKey> LnkBgn { get; set; }
        /// <summary>
        /// Same for NodEnd, keyed by the angle pointing back into the edge from that end.
        /// </summary>
        [Browsable(false)]
        internal LinkedListNode<EdgeKey> LnkEnd { get; set; }
        #endregion

        /// <summary>
        /// Rebuilds the geometry with the ends exchanged through the point-list Initialize,
        /// recomputing Par, angles, MidPoint and bounds, then lets each feature implementing
        /// IInvertEdgeFeature invert itself to the new direction.
        /// </summary>
        public void SwapNodes() {

            Initialize(this.NodEnd, this.NodBgn, new List<Point>());

            foreach (SynevanFeature feature in this.Features.Values) {
                if (feature is IInvertEdgeFeature) {
                    ((IInvertEdgeFeature)feature).Invert();
                }
            }
        }

        // Public methods

        public double GetIntersectionWithPoint(Point point) {

            // Sentinel kept for edge types other than Line or Arc.
            double param = double.MaxValue;

            switch (this.Type) {
                case EdgeType.Line:
                    param = SynevanShape.PointLineIntersection(point, this.NodBgn.Position, this.NodEnd.Position);
                    break;
                case EdgeType.Arc:
                    param = SynevanShape.PointArcIntersection(point, this.Par);
                    break;
            }

            // Negated range test, so a NaN parameter also yields double.MaxValue; the end values 0
            // and 1 pass.
            if (!(param >= 0 & param <= 1)) { return double.MaxValue; }

            return param;
        }

        public SortedDictionary<double, Point> GetIntersectionsWithLine(Point p1, Point p2) {

            // The helpers fill u1, u2 and points from index 1 up to numP, and index 0 is never
            // read; both parameter arrays start at double.MaxValue.
            int numP = 0;
            double[] u1 = new double[5];
            double[] u2 = new double[5];
            Point[] points = new Point[5];
            SortedDictionary<double, Point> vals = new SortedDictionary<double, Point>();

            u1.Init(double.MaxValue);
            u2.Init(double.MaxValue);

            switch (this.Type) {
                case EdgeType.Line:
                    SynevanShape.LineLineIntersection(p1, p2, this.NodBgn.Position, this.NodEnd.Position, ref u1, ref u2, out numP, points);
                    break;
                case EdgeType.Arc:
                    SynevanShape.LineArcIntersection(p1, p2, this.Par, ref u1, ref u2, out numP, points);
                    break;
            }

            // Keeps hits whose two parameters both lie in [0,1] with a 1e-8 margin, so 1.000000005
            // passes and 1.0001 does not. Results are sorted by u1, and a repeated u1 keeps the
            // last point.
            for (int i = 1; i <= numP; i++) {
                if (u1[i] < -1e-8 | u1[i] > 1 + 1e-8) { continue; }
                if (u2[i] < -1e-8 | u2[i] > 1 + 1e-8) { continue; }
                vals[u1[i]] = points[i];
            }

            return vals;
        }

        public double[,] GetIntermediatePoints(int midPoints, bool addEnds = false) {

            // Each output row is x, y and an angle: arcs use GetRightTurnAngle of the direction
            // from Center to the point, lines use AngleBgn. With addEnds the two nodes form the
            // first and last rows.
            List<Point> points = new List<Point>();

            if (addEnds) { points.Add(this.NodBgn.Position); }

            if (midPoints > 0) {

                switch (this.Type) {
                    case EdgeType.Line: {
                            Vector lineDir = new Vector(this.Par[0], this.Par[1]);
                            // Diag equals the segment length, so the points are evenly spaced: a
                            // 5-long line with midPoints 4 gives points 1, 2, 3 and 4 from NodBgn.
                            Vector step = lineDir * this.Diag / (midPoints + 1);

                            for (int i = 1; i <= midPoints; i++) {
                                Point p = NodBgn.Position + (double)i * step;

                                points.Add(p);
                            }
                        } break;
                    case EdgeType.Arc: {
                            // Angles advance from Par[3] in equal parts of Span; Span -π with one
                            // mid point puts it at Par[3] - π/2.
                            double angStep = Span / (midPoints + 1);
                            double angStart = Par[3];

                            // A full circle has no node marking its start, so the start point
                            // itself is added as an extra row.
                            if (IsCircle) { points.Add(Center + Radius * angStart.DirVector()); }

                            for (int i = 1; i <= midPoints; i++) {

                                angStart += angStep;

                                Point p = Center + Radius * angStart.DirVector();

                                points.Add(p);
                            }
                        } break;
                }
            }
            if (addEnds) { points.Add(this.NodEnd.Position); }

            double[,] targets = new double[points.Count, 3];

            for (int i = 0; i < points.Count; i++) {

                targets[i, 0] = points[i].X;
                targets[i, 1] = points[i].Y;
                targets[i, 2] = Type == EdgeType.Arc ? Numeric.Extensions.GetRightTurnAngle(Center.DirectionToPoint(points[i])) : AngleBgn;
            }

            return targets;
        }

        public List<Face> GetFaces() {

            // Collects the resolved left face, then the right; when both resolve to one face it
            // appears twice.
            List<Face> faces = new List<Face>();

            Face faceL = this.GetLeftFace();

            if (faceL != null) { faces.Add(faceL); }

            Face faceR = this.GetRightFace();

            if (faceR != null) { faces.Add(faceR); }

            return faces;
        }

        public Face GetLeftFace() {

            // FceLft itself when it is a Face, else its parent when that is a Face; a null FceLft
            // or any other case gives null.
            if (this.FceLft != null) {

                if (this.FceLft.Type == FaceType.Face) { return this.FceLft; }
                if (this.FceLft.PrnFace != null && this.FceLft.PrnFace.Type == FaceType.Face) { return this.FceLft.PrnFace; }
            }

            return null;
        }

        public Face GetRightFace() {

            // Mirror of GetLeftFace for FceRgt.
            if (this.FceRgt != null) {

                if (this.FceRgt.Type == FaceType.Face) { return this.FceRgt; }
                if (this.FceRgt.PrnFace != null && this.FceRgt.PrnFace.Type == FaceType.Face) { return this.FceRgt.PrnFace; }
            }

            return null;
        } 

        public int CompareTo(object obj) {

            // Shorter Diag sorts first, ties break by ID, and Equals edges compare as 0; anything
            // but an Edge throws InvalidCastException.
            if (obj is Edge) {

                if (this.Equals(obj)) { return 0; }

                if ((this.Diag > ((Edge)obj).Diag) || (this.Diag == ((Edge)obj).Diag && ID > ((Edge)obj).ID)) { return 1; }
                else { return -1; }
            }
            else {
                throw new InvalidCastException();
            }
        }

        public EEdgeSide CheckOrientation(EEdgeSide side) {

            // Switches side only when the requested side resolves to a face and the other does
            // not: Left with only a left face gives Right, while faces on both or neither side
            // return the request unchanged.
            EEdgeSide newSide = side;

            Face faceL = this.GetLeftFace();
            Face faceR = this.GetRightFace();

            if (side == EEdgeSide.Left) {
                if (faceL != null && faceR == null) { newSide = EEdgeSide.Right; }
            }
            else {
                if (faceR != null && faceL == null) { newSide = EEdgeSide.Left; }
            }

            return newSide;
        }

        public Vector Tangent(Point point) {

            // Lines return the stored unit direction whatever the point; arcs turn the outward
            // normal by -π/2, which points along the clockwise sweep.
            switch (Type) {
                case EdgeType.Line:
                    return new Vector(Par[0], Par[1]);
                case EdgeType.Arc:
                    return this.Normal(point).Rotate(-Math.PI / 2);
                default:
                    return new Vector(0, 0);
            }
        }

        public double[][] FormLCS(int dim, Point pnt, bool orn = true, bool chkSde = false) {

            // Row 1 is the normal chosen by orn and chkSde, row 0 that normal turned by -π/2,
            // which follows the edge direction when orn is true. Only rows 0 and 1 are replaced
            // with two-element arrays; rows from index 2 stay as Jag.NewDoubleJagged made them.
            Vector localY = this.Normal(pnt, orn, chkSde);
            Vector localX = localY.Rotate(-Math.PI / 2);

            double[][] lcs = Jag.NewDoubleJagged(dim, dim);

            lcs[0] = localX.ToArray();
            lcs[1] = localY.ToArray();

            return lcs;
        }

        public Vector CorectEdge(Point pnt, Vector vec, double step) {

            // Lines need no correction and get the zero vector.
            Vector fix = new Vector();

            switch (this.Type) {
                case EdgeType.Arc: {

                        Vector nrm = this.Normal(pnt);

                        // rat is the sine and ctc the cosine of half the angle a chord of length
                        // step spans on the circle; R 10 and step 2 give rat 0.1, ctc ≈ 0.99499,
                        // so fix = vec·0.00501 − nrm·0.1, a small shift along vec plus an inward
                        // push.
                        double rat = 0.5 * step / this.Radius;
                        double ctc = Math.Sqrt(1 - rat * rat);

                        fix = vec * (1 - ctc) - nrm * rat;
                    }
                    break;
            }

            return fix;
        }

        public double BackToEdge(ref Point point) {

            // Moves point onto the edge along the normal and returns the signed offset removed.
            // For a line del is the signed distance left of NodBgn→NodEnd, matching the left
            // normal: with (0,0)-(10,0) the point (3,2) gives del 2 and becomes (3,0). For an arc
            // del is distance from Center minus Radius, positive outside.
            Vector nrm = this.Normal(point);
            double del = double.MaxValue;

            switch (this.Type) {
                case EdgeType.Line:
                    Point P1 = this.NodBgn.Position;
                    Vector V1 = this.NodEnd.Position - P1;
                    Vector V2 = point - P1;
                    del = Vector.Determinant(V1, V2) / V1.Length;
                    break;
                case EdgeType.Arc:
                    del = (point - this.Center).Length - this.Radius;
                    break;
            }

            point = point - nrm * del;

            return del;
        }

        public bool ContainsEdge(Edge edge, out double orn) {

            // orn stays 0 on any failure. An end of edge that is null is not tested for
            // containment.
            orn = 0;

            if (edge == null) { return false; }
            if (this.Type != edge.Type) { return false; }

            if (edge.NodBgn != null && !this.ContainsPoint(edge.NodBgn.Position)) { return false; }
            if (edge.NodEnd != null && !this.ContainsPoint(edge.NodEnd.Position)) { return false; }

            switch (this.Type) {
                case EdgeType.Line:
                    // Containment already makes the lines collinear, so only direction is left:
                    // equal angles give 1, others -1.
                    orn = Math.Abs(this.AngleBgn - edge.AngleBgn) < 1e-8 ? 1 : -1;
                    break;
                case EdgeType.Arc:
                    // An end node of this arc that lies on edge must be the very node edge has at
                    // that same end.
                    if (this.NodBgn != null && edge.ContainsPoint(this.NodBgn.Position) && this.NodBgn != edge.NodBgn) { return false; }
                    if (this.NodEnd != null && edge.ContainsPoint(this.NodEnd.Position) && this.NodEnd != edge.NodEnd) { return false; }

                    // Same center plus the midpoint test confirms the covered part of the circle;
                    // arcs always report orn 1.
                    if ((this.Center - edge.Center).Length > 1e-8) { return false; }
                    if (!this.ContainsPoint(edge.MidPoint)) { return false; }

                    orn = 1;
                    break;
            };

            return true;
        }

        public HashSet<Point> BoundingPoints(double step = 0) {

            // Samples arc points every step radians from Par[3] while the angle stays above Par[3]
            // + Par[4]; the default step -π/2 counts down with the negative sweep. Start π with
            // sweep -π gives angles π and π/2. Ends and midpoint are added for non-circles, and
            // the set drops exact duplicates.
            HashSet<Point> points = new HashSet<Point>();

            if (this.Type == EdgeType.Arc) {

                step = step != 0 ? step : -Math.PI / 2;

                for (double ang = this.Par[3]; ang > this.Par[3] + this.Par[4]; ang += step) {

                    points.Add(this.Center + new Vector(this.Radius * Math.Cos(ang), this.Radius * Math.Sin(ang)));
                }
            }

            if (!IsCircle) {
                points.Add(this.NodBgn.Position);
                points.Add(this.NodEnd.Position);
                points.Add(this.MidPoint);
            }

            return points;
        }

        // Internal methods

        internal bool AddLinks(ref Edge twin) { // twin will be returned if the link already exists

            // Inserts this edge into each end node's list, keyed by Angle(false) at the begin and
            // Angle(true) at the end; a null link from Edges.Add stops the method with false.
            if (this.NodBgn != null) {
                this.LnkBgn = this.NodBgn.Edges.Add(this, this.NodBgn.Position, this.Angle(false), ref twin);
                if (this.LnkBgn == null) { return false; }
            }

            if (this.NodEnd != null) {
                this.LnkEnd = this.NodEnd.Edges.Add(this, this.NodEnd.Position, this.Angle(true), ref twin);
                if (this.LnkEnd == null) { return false; }
            }

            return true;
        }

        internal void Split(SortedDictionary<double, Node> list, List<Edge> addEdges, GraphUpdate update = null) {

            // Cuts the edge at the nodes in list, whose keys are ascending fractions along the
            // edge; par is a working copy reused for every piece since the constructor copies it.
            double[] par = this.Par.Clone() as double[];

            bool isCircle = this.IsCircle;

            KeyValuePair<double, Node>[] nodes = list.ToArray();

            // Each node pairs with the next; a full circle also pairs the last with the first, so
            // k nodes give k pieces, while an open edge gives one piece fewer than its nodes.
            for (int i = 0; i < list.Count; i++) {
                int i2 = i + 1;
                if (i2 == list.Count) {
                    if (!isCircle) { break; }
                    i2 = 0;
                }

                Node nodBgn = nodes[i].Value;
                Node nodEnd = nodes[i2].Value;

                if (this.Type == EdgeType.Arc) {
                    // A piece's start angle is the original start advanced by key × sweep and
                    // normalized, with a result near 0 stored as 2π.
                    par[3] = (this.Par[3] + nodes[i].Key * this.Par[4]).NormalizedAngle();
                    if (par[3] < 1e-8) { par[3] = 2 * Math.PI; }
                    // A piece's sweep is the key gap times the original sweep, made negative. On a
                    // circle with keys 0.25 and 0.75 the first piece gets -π; the wrapping piece
                    // 0.75→0.25 gets +π, turned into -π. A piece from one node back to itself is a
                    // full -2π loop.
                    par[4] = (nodes[i2].Key - nodes[i].Key) * this.Par[4];
                    if (par[4] >= 0d) { par[4] = par[4] - 2d * Math.PI; }
                    if (nodBgn == nodEnd) { par[4] = -2 * Math.PI; }
                }

                Edge edge = new Edge(this.Type, nodBgn, nodEnd, par, this.IsConnector);
                edge.CloneFeaturesFrom(this);

                Edge twin = null;
                // A piece that links is collected. A duplicate is dropped, and with an update its
                // features are recorded under the existing twin, provided it holds synevan
                // features and the twin has no entry yet.
                if (edge.AddLinks(ref twin)) { addEdges.Add(edge); }
                else if (update != null && twin != null && !update.ReplaceFeatures.ContainsKey(twin) && edge.ContainsSynevanFeature()) {
                    update.ReplaceFeatures[twin] = edge.Features;
                }

                SortedDictionary<double, Node> toSplit = new SortedDictionary<double, Node>();

                // Mid nodes of the original that are not ends of the piece and lie in its bounds
                // grown by 1e-8 are passed to Graph.NodeEdgeIntersections with the piece and a
                // fresh dictionary.
                if (this.MidNodes != null) {
                    foreach (NodeLink link in this.MidNodes.Values) {
                        Node mid = link.Node;
                        if (mid != edge.NodBgn && mid != edge.NodEnd) {

                            if (Rect.Inflate(edge.Bounds, 1e-8, 1e-8).Contains(mid.Position)) {
                                Graph.NodeEdgeIntersections(mid, edge, toSplit);
                            }
                        }
                    }
                }
            }
        }

        internal Edge Merge(Edge other, Node comNod, bool inherit = true) {

            // Joins this edge and other, which share comNod, into one edge between their far
            // nodes; null comes back for different types or when the result cannot link because it
            // already exists.
            double[] par = this.Par.Clone() as double[];

            Node nod0 = null;
            Node nod1 = null;

            if (!this.Type.Equals(other.Type)) { return null; }

            switch (this.Type) {
                case EdgeType.Line:
                    // Takes each edge's node away from comNod. When comNod is this edge's begin
                    // and other's end, the chain runs other→this, so the ends are swapped to keep
                    // that direction.
                    nod0 = this.NodEnd == comNod ? this.NodBgn : this.NodEnd;
                    nod1 = other.NodEnd == comNod ? other.NodBgn : other.NodEnd;

                    if (nod0 == this.NodEnd && nod1 == other.NodBgn) {

                        nod0 = other.NodBgn;
                        nod1 = this.NodEnd;
                    }

                    // Starting at this edge's end means the merged line runs against this edge, so
                    // the copied direction is negated.
                    if (nod0 == this.NodEnd) { par.Multiply(-1); }

                    break;
                case EdgeType.Arc:
                    if (this.NodBgn != this.NodEnd) {
                        // The chain starts at the edge not beginning at comNod and ends at the one
                        // not ending there; the start angle comes from the first edge and the
                        // sweeps add, -π/2 plus -π/3 giving -5π/6.
                        nod0 = (this.NodEnd == comNod ? this.NodBgn : other.NodBgn);
                        nod1 = (other.NodEnd == comNod ? this.NodEnd : other.NodEnd);

                        par[3] = nod0 == this.NodBgn ? this.Par[3] : other.Par[3];
                        par[4] = this.Par[4] + other.Par[4];
                    }
                    else {
                        // When this arc starts and ends at one node, nod0 and nod1 stay null, so
                        // the result is a full circle with start 2π and sweep -2π.
                        par[3] = 2 * Math.PI;
                        par[4] = -2 * Math.PI;
                    }
                    break;
            }

            Edge edge = new Edge(this.Type, nod0, nod1, par, this.IsConnector);

            // Only features common to both inputs are carried over.
            if (inherit) {
                edge.CommonFeaturesFrom(new List<SynevanShape>(new SynevanShape[] { this, other }));
            }

            SortedDictionary<double, Node> toSplit = new SortedDictionary<double, Node>();

            if (this.MidNodes != null) {
                foreach (NodeLink link in this.MidNodes.Values) {
                    Node node = link.Node;

                    if (node != edge.NodBgn && node != edge.NodEnd) {
                        if (Rect.Inflate(edge.Bounds, 1e-8, 1e-8).Contains(node.Position)) {
                            Graph.NodeEdgeIntersections(node, edge, toSplit);
                        }
                    }
                }
            }
            // When other equals this, its mid nodes were already handled in the loop above.
            if (!this.Equals(other) && other.MidNodes != null) {
                foreach (NodeLink link in other.MidNodes.Values) {
                    Node node = link.Node;
                    if (node != edge.NodBgn && node != edge.NodEnd) {
                        if (Rect.Inflate(edge.Bounds, 1e-8, 1e-8).Contains(node.Position)) {
                            Graph.NodeEdgeIntersections(node, edge, toSplit);
                        }
                    }
                }
            }

            Edge twin = null;
            if (edge.AddLinks(ref twin)) { return edge; }
            else {
                return null;
            }
        }

        internal void DeleteInFaces(Graph graph, GraphUpdate update, List<Edge> newEdges) {

            // Replaces this edge in the loops of its adjacent faces with newEdges. Each face is
            // shallow-copied, the copy edited, and the graph swaps the old face for the copy.
            double param;

            LinkedListNode<EdgeKey> link;
            Face faceLV = null;
            // With the same face on both sides, one copy is made, and it is swapped in the graph
            // only during the right-side pass, so the face is removed and added once.
            bool isSame = this.FceLft == this.FceRgt;

            Face faceL = this.FceLft;
            if (faceL != null) {
                faceLV = faceL.Shallow();
                // A copied hole with a parent has that parent relinked to the copy before editing.
                if (faceLV.Type == FaceType.Hole && faceLV.PrnFace != null) {
                    faceL.ReplaceParent(faceLV, graph, update);
                }
                // The assignment inside the call sets param to -1, the key sign of this edge in
                // its left face's loop, and each new piece gets the same sign.
                link = faceLV.Edges.Find(this, param = -1d);
                if (link != null) {
                    if (!isSame) { graph.Remove(faceL, update, false, true); }
                    foreach (Edge edge in newEdges) {
                        EdgeKey key = new EdgeKey(edge, param);
                        // With sign -1 each piece goes right after the link, which reverses them:
                        // e1, e2, e3 end up as e3, e2, e1. With sign 1 each goes just before it,
                        // keeping their order.
                        key.Pos = (param > 0 ? faceLV.Edges.AddBefore(link, key) : faceLV.Edges.AddAfter(link, key));
                    }
                    // The old link is removed only after every piece has been anchored to it.
                    faceLV.Edges.Remove(link);
                    if (!isSame) { graph.Add(faceLV, update); }
                }
            }

            Face faceR = this.FceRgt;
            if (faceR != null) {
                // Both sides being one face reuses the left copy, so both sets of pieces land in
                // one loop.
                Face faceRV = isSame ? faceLV : faceR.Shallow();
                if (faceRV != faceLV && faceRV.Type == FaceType.Hole && faceRV.PrnFace != null) {
                    faceR.ReplaceParent(faceRV, graph, update);
                }
                // Right face uses key sign 1, so pieces go before the link in their own order.
                link = faceRV.Edges.Find(this, param = 1);
                if (link != null) {
                    graph.Remove(faceR, update, false, true);
                    foreach (Edge edge in newEdges) {
                        EdgeKey key = new EdgeKey(edge, param);
                        key.Pos = (param > 0 ? faceRV.Edges.AddBefore(link, key) : faceRV.Edges.AddAfter(link, key));
                    }
                    faceRV.Edges.Remove(link);
                    graph.Add(faceRV, update);
                }
            }
        }

        internal void InsertInFaces(Graph graph, GraphUpdate update, List<Edge> oldEdges) {

            // Reverses DeleteInFaces for a merge: in each face of oldEdges[0] the first old edge
            // is replaced by this edge and the second removed. Two old edges are needed unless
            // this edge is a circle, where only oldEdges[0] is read.
            double param = 0;
            LinkedListNode<EdgeKey> link;
            Face faceLV = null;
            bool isSame = oldEdges[0].FceLft == oldEdges[0].FceRgt;

            Face faceL = oldEdges[0].FceLft;
            if (faceL != null) {
                faceLV = faceL.Shallow();
                if (faceLV.Type == FaceType.Hole && faceLV.PrnFace != null) {
                    faceL.ReplaceParent(faceLV, graph, update);
                }
                link = faceLV.Edges.Find(oldEdges[0], param = -1d);
                if (link != null) {
                    if (!isSame) { graph.Remove(faceL, update, false, true); }

                    // In the left loop this edge gets -1 when it starts where one of the old edges
                    // started, else 1; a circle always gets -1.
                    param = this.IsCircle ? -1d : this.NodBgn == oldEdges[0].NodBgn || this.NodBgn == oldEdges[1].NodBgn ? -1 : 1;
                    EdgeKey key0 = new EdgeKey(this, param);
                    key0.Pos = faceLV.Edges.AddBefore(link, key0);
                    faceLV.Edges.Remove(link);

                    if (!this.IsCircle) {
                        // Sign for finding oldEdges[1]: -1 when the old edges chain head to tail,
                        // else 1; a missing entry is just skipped.
                        param = oldEdges[0].NodEnd == oldEdges[1].NodBgn || oldEdges[1].NodEnd == oldEdges[0].NodBgn ? -1 : 1;
                        link = faceLV.Edges.Find(oldEdges[1], param);
                        if (link != null) { faceLV.Edges.Remove(link); }
                    }

                    if (!isSame) { graph.Add(faceLV, update); }
                }
            }

            Face faceR = oldEdges[0].FceRgt;
            if (faceR != null) {
                Face faceRV = isSame ? faceLV : faceR.Shallow();
                if (faceRV != faceLV && faceRV.Type == FaceType.Hole && faceRV.PrnFace != null) {
                    faceR.ReplaceParent(faceRV, graph, update);
                }
                link = faceRV.Edges.Find(oldEdges[0], param = 1);
                if (link != null) {
                    graph.Remove(faceR, update, false, true);

                    // The right loop uses the opposite signs from the left one.
                    param = this.IsCircle ? 1d : this.NodBgn == oldEdges[0].NodBgn || this.NodBgn == oldEdges[1].NodBgn ? 1 : -1;
                    EdgeKey key0 = new EdgeKey(this, param);
                    key0.Pos = faceRV.Edges.AddBefore(link, key0);
                    faceRV.Edges.Remove(link);

                    if (!this.IsCircle) {
                        param = oldEdges[0].NodEnd == oldEdges[1].NodBgn || oldEdges[1].NodEnd == oldEdges[0].NodBgn ? 1 : -1;
                        link = faceRV.Edges.Find(oldEdges[1], param);
                        if (link != null) { faceRV.Edges.Remove(link); }
                    }
                    graph.Add(faceRV, update);
                }
            }
        }

        internal bool UnPlug() {

            // Removes this edge's links from its end nodes and mid nodes but keeps LnkBgn, LnkEnd
            // and each mid-node Link set; it always returns true.
            if (!this.IsCircle) {

                if (this.LnkBgn != null) { this.NodBgn.Edges.Remove(this.LnkBgn); }
                if (this.LnkEnd != null) { this.NodEnd.Edges.Remove(this.LnkEnd); }
            }

            if (this.MidNodes != null) {

                foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {

                    Node node = entry.Value.Node;
                    LinkedListNode<EdgeKey> link = entry.Value.Link;

                    if (link != null) {
                        // A mid-node link is removed only while the node's list still holds that
                        // entry.
                        if (node.Edges.Contains(link.Value)) {
                            node.Edges.Remove(link);
                        }
                    }
                }
            }

            return true;
        }

        internal bool PlugIn() {

            // Re-registers the edge at its end nodes and mid nodes; the AddLinks result is not
            // checked and the method always returns true.
            Edge twin = null;

            if (!this.IsCircle) { AddLinks(ref twin); }

            if (this.MidNodes != null) {

                foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {

                    Node node = entry.Value.Node;

                    // Reuses the stored angle and passes the fraction key too; a duplicate leaves
                    // the previous Link in place.
                    LinkedListNode<EdgeKey> link = node.Edges.Add(this, node.Position, entry.Value.Angle, ref twin, entry.Key);
                    if (link != null) { entry.Value.Link = link; }
                }
            }

            return true;
        }

        internal double Angle(bool endNod) {

            // Angle of the edge leaving the given node, used as its key in that node's list. For
            // arcs the radius vector (x, y) becomes (y, -x), the clockwise tangent; at the end
            // node the vector is negated to point back into the edge, so a line along +x gives 0
            // at its begin and π at its end.
            Vector term;
            switch (Type) {
                case EdgeType.Line:
                    term = new Vector(Par[0], Par[1]);
                    break;
                case EdgeType.Arc:
                    term = endNod ? (Vector)NodEnd.Position : (Vector)NodBgn.Position;
                    Vector vect = term - (Vector)Center;
                    vect.Normalize();
                    term.X = vect.Y;
                    term.Y = -vect.X;
                    break;
                default:
                    term = new Vector();
                    break;
            };

            if (endNod) { term = -term; }

            return term.DirAngle();
        }

        internal bool OnRight(Edge other, double ang, Point pnt) {

            // Tie-break for two edges leaving pnt in direction ang; nTerm is the right-hand
            // normal, so a negative dot product puts a center on the left. Line with line is true;
            // line with arc is true when the arc's center is left; arc with line when this center
            // is right. For two arcs with this center right it is true unless other's center is
            // also right with a radius not larger; otherwise only when other's center is left with
            // a smaller radius.
            bool onRight = false;
            Vector vTerm = ang.DirVector();
            Vector nTerm = new Vector(vTerm.Y, -vTerm.X);

            switch (Type) {
                case EdgeType.Line:
                    switch (other.Type) {
                        case EdgeType.Line:
                            onRight = true;
                            break;
                        case EdgeType.Arc:
                            if ((other.Center - pnt) * nTerm < 0) {
                                onRight = true;
                            }
                            break;
                    }
                    break;
                case EdgeType.Arc:
                    switch (other.Type) {
                        case EdgeType.Line:
                            if ((Center - pnt) * nTerm > 0) { onRight = true; }
                            break;
                        case EdgeType.Arc:
                            double r1 = other.Radius;
                            double u1 = (other.Center - pnt) * nTerm;

                            double r0 = Radius;

                            if ((Center - pnt) * nTerm > 0) {
                                if (u1 < 0) { onRight = true; }
                                else if (r1 > r0) { onRight = true; }
                            }
                            else if (u1 < 0 && r1 < r0) { onRight = true; }
                            break;
                    }
                    break;
            }

            return onRight;
        }

        internal bool RightWallFree(int orn) {

            // Blocked when orn > 0 and a left face is set, or orn < 0 and a right face is set; orn
            // 0 is always free.
            bool onRightLFree = true;

            if (orn > 0 & FceLft != null) { onRightLFree = false; }
            if (orn < 0 & FceRgt != null) { onRightLFree = false; }

            return onRightLFree;
        }

        internal bool LeftWallFree(int orn) {

            // Mirror of RightWallFree: a right face blocks orn > 0 and a left face blocks orn < 0.
            bool onLeftRFree = !(orn > 0 & FceRgt != null);
            if (orn < 0 & FceLft != null) { onLeftRFree = false; }

            return onLeftRFree;
        }

        internal int Orientation(double key, Node node) {

            // 1 when node and key match the begin link, -1 for the end link, 0 otherwise; a loop
            // matching both gets -1. Both links must be set, since & reads LnkBgn and LnkEnd
            // either way, and keys compare exactly.
            int orn = 0;
            if (node == NodBgn & LnkBgn.Value.Key == key) { orn = 1; }
            if (node == NodEnd & LnkEnd.Value.Key == key) { orn = -1; }

            return orn;
        }

        internal Edge NextEdgeTogo(ref Node curNod, ref LinkedListNode<EdgeKey> curLnk, int curOrn, ref double angle, bool rightWall = false) {

            // Moves to the node this edge reaches for orientation curOrn, then takes the
            // neighbouring entry in that node's angle-sorted list: previous for rightWall, next
            // otherwise, wrapping around and skipping connector edges. The turn is added to angle.
            double delAng = 0;

            if (curOrn > 0) {
                curLnk = LnkEnd;
                curNod = NodEnd;
            }
            else {
                curLnk = LnkBgn;
                curNod = NodBgn;
            }

            LinkedListNode<EdgeKey> link;
            double angBeg = curLnk.Value.Key;
            link = curLnk;

            // With keys 0.5, 2.0 and 4.0 and arrival at 2.0, the next entry is 4.0 (turn 2.0) and
            // the previous is 0.5 (turn 1.5); arriving at 4.0, next wraps to 0.5 with turn -3.5.
            do {
                if (rightWall) {

                    link = link.Previous;
                    if (link == null) { link = curNod.Edges.Last; }

                    delAng = angBeg - link.Value.Key;
                }
                else {
                    link = link.Next;
                    if (link == null) { link = curNod.Edges.First; }

                    delAng = link.Value.Key - angBeg;
                }
            } while (link.Value.Edge.IsConnector);

            // Wrapped turns gain 2π, so -3.5 becomes about 2.78; values within 1e-8 below zero
            // stay as they are.
            if (delAng < -1e-8) { delAng += 2 * Math.PI; }

            // Landing on this same edge again counts as a full 2π turn.
            if (this == link.Value.Edge) { delAng = 2d * Math.PI; }

            curLnk = link;
            angle += delAng;

            return curLnk.Value.Edge;
        }

        internal bool Delete(Graph graph, GraphUpdate update, bool trace, bool? down = true, HashSet<SynevanShape> scope = null) {

            // status is the AND of the two face removals; node handling never changes it.
            bool status = true;

            // down null counts as true, so only down == false disables node cleanup.
            bool recursive = down == null || down == true;

            if (FceLft != null) { status &= graph.Remove(FceLft, update, true); }
            if (FceRgt != null) { status &= graph.Remove(FceRgt, update, true); }

            if (!IsCircle) {
                if (NodBgn != null) {
                    if (LnkBgn != null) { NodBgn.Edges.Remove(LnkBgn); }

                    // With cleanup, an end node with no edges left, or a mid node with at most
                    // one, is deleted; otherwise a traced non-connector edge adds the node to
                    // update.Trace unless it is an old node or already traced.
                    bool delDummy = recursive && (NodBgn.Edges.Count == 0 || (NodBgn.IsMidNode() && NodBgn.Edges.Count <= 1));
                    bool trackDummy = trace && !IsConnector && !update.oldNodes.Contains(NodBgn) && !update.Trace.Contains(NodBgn);

                    if (delDummy) {
                        if (graph.Contains(NodBgn)) { graph.Remove(NodBgn, update, true, false, true, down); }
                    }
                    else if (trackDummy) {
                        update.Trace.Add(NodBgn);
                    }

                    // A node that IsDummy reports for scope is taken out of Trace and deleted from
                    // the graph, even if it was traced just above.
                    if (recursive && NodBgn.IsDummy(true, scope)) {
                        if (update.Trace.Contains(NodBgn)) { update.Trace.Remove(NodBgn); }
                        if (graph.Contains(NodBgn)) { graph.Remove(NodBgn, update, true, false, true, down); }
                    }
                }

                if (NodEnd != null) {
                    if (LnkEnd != null) { NodEnd.Edges.Remove(LnkEnd); }

                    bool delDummy = recursive && (NodEnd.Edges.Count == 0 || NodEnd.IsMidNode() && NodEnd.Edges.Count <= 1);
                    bool trackDummy = trace && !IsConnector && !update.oldNodes.Contains(NodEnd) && !update.Trace.Contains(NodEnd);

                    if (delDummy) {
                        if (graph.Contains(NodEnd)) { graph.Remove(NodEnd, update, true, false, true, down); }
                    }
                    else if (trackDummy) {
                        update.Trace.Add(NodEnd);
                    }

                    if (recursive && NodEnd.IsDummy(true, scope)) {
                        if (update.Trace.Contains(NodEnd)) { update.Trace.Remove(NodEnd); }
                        if (graph.Contains(NodEnd)) { graph.Remove(NodEnd, update, true, false, true, down); }
                    }
                }
            }

            if (MidNodes != null) {
                foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {

                    Node node = entry.Value.Node;
                    LinkedListNode<EdgeKey> link = entry.Value.Link;

                    if (link != null) {
                        if (node.Edges.Contains(link.Value)) {
                            node.Edges.Remove(entry.Value.Link);
                        }
                    }
                }
            }

            return status;
        }

        internal Edge Copy() {

            // Deep copy memoized through Clone: a copied edge returns its copy, and node copies
            // stay in each node's Clone, so edges sharing a node share its copy. The copy keeps
            // the ID; its end links are not registered, while mid nodes get a link in their copied
            // node's list.
            if (Clone != null) { return Clone as Edge; }

            Edge copy = null;
            Edge twin = null;

            if (IsCircle) {
                copy = new Edge(Type, null, null, Par, IsConnector);
            }
            else {
                // Missing end copies are new Nodes at the same position and connector flag,
                // holding no edges yet.
                if (NodBgn.Clone == null) { NodBgn.Clone = new Node(NodBgn.Position, NodBgn.IsConnector); }
                if (NodEnd.Clone == null) { NodEnd.Clone = new Node(NodEnd.Position, NodEnd.IsConnector); }

                copy = new Edge(Type, NodBgn.Clone, NodEnd.Clone, Par, IsConnector);
            }
            copy.ID = ID;

            if (MidNodes != null) {

                copy.MidNodes = new SortedDictionary<double, NodeLink>();

                foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {

                    Node node = entry.Value.Node;
                    if (node.Clone == null) { node.Clone = new Node(node.Position, node.IsConnector); }

                    NodeLink link = new NodeLink(node.Clone as Node, (node.Clone as Node).Edges.Add(copy, (node.Clone as Node).Position, entry.Value.Angle, ref twin), entry.Value.Angle);

                    copy.MidNodes.Add(entry.Key, link);
                }
            }

            copy.CloneFeaturesFrom(this);
            Clone = copy;

            return copy;
        }

        internal Edge CopyPart(HashSet<SynevanShape> copy, bool include = true) {

            // Shallow copy memoized through Clone, which is set before mid nodes are copied, so a
            // node's CopyPart that reaches this edge again gets this copy. The copy keeps ID and
            // faces, gets a new SerializationID, and uses node clones where they exist, else the
            // original nodes.
            if (Clone != null) { return Clone as Edge; }

            Edge other = (Edge)MemberwiseClone();

            Clone = other;
            other.ID = ID;
            other.AssignSerializationID();
            other.NodBgn = NodBgn == null ? null : (NodBgn.Clone as Node == null ? NodBgn : NodBgn.Clone as Node);
            other.NodEnd = NodEnd == null ? null : (NodEnd.Clone as Node == null ? NodEnd : NodEnd.Clone as Node);
            other.FceLft = FceLft;
            other.FceRgt = FceRgt;
            // Links are not carried over; the copy starts unlinked.
            other.LnkBgn = null;
            other.LnkEnd = null;

            if (MidNodes != null) {

                other.MidNodes = new SortedDictionary<double, NodeLink>();

                foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {

                    Node node = entry.Value.Node;
                    if (node.Clone == null) { node.Clone = node.CopyPart(copy, include); }

                    // Copied mid-node entries keep key and angle but get no link.
                    NodeLink link = new NodeLink(node.Clone as Node, null, entry.Value.Angle);

                    other.MidNodes.Add(entry.Key, link);
                }
            }

            // MemberwiseClone shares the _Par array; going through the setter gives the copy its
            // own array, so in-place edits such as Move do not reach the source.
            other.Par = this.Par;

            other.CloneFeaturesFrom(this, true);

            // Only with include is the copy added to the caller's set.
            if (include) { copy.Add(other); }

            return other;
        }

        internal Edge Move(Vector vector) {

            // Translates derived geometry only: MidPoint, Bounds and, for arcs, Center and
            // Par[0..1]. Node positions are not touched, and a line's Par is a direction that
            // translation leaves alone.
            this.MidPoint += vector;
            this.Bounds = Rect.Offset(this.Bounds, vector);

            switch (this.Type) {
                case EdgeType.Line:
                    break;
                case EdgeType.Arc:
                    this.Center += vector;
                    this.Par[0] += vector.X;
                    this.Par[1] += vector.Y;
                    break;
            }

            return this;
        }

        internal Edge Rotate(double angle, Point center) {

            // Both end angles get a single 2π wrap: AngleBgn 5.5 plus 1.0 gives 6.5, above 2π ≈
            // 6.283, so it becomes about 0.217.
            this.AngleBgn += angle;
            this.AngleEnd += angle;

            this.AngleBgn = AngleBgn - (AngleBgn > 2 * Math.PI + 1e-8 ? 2 * Math.PI : 0);
            this.AngleEnd = AngleEnd - (AngleEnd > 2 * Math.PI + 1e-8 ? 2 * Math.PI : 0);

            switch (this.Type) {
                case EdgeType.Line:

                    double[] par;
                    // The direction is rebuilt from the current node positions, so those must
                    // already be rotated for Par to match.
                    Edge.LinePara(this.NodBgn.Position, this.NodEnd.Position, out par);
                    this.Par = par;

                    break;
                case EdgeType.Arc:

                    // The center rotates about center and the start angle moves by angle with the
                    // same single wrap; radius and sweep stay.
                    this.Center = center + (this.Center - center).Rotate(angle);
                    this.Par[0] = this.Center.X;
                    this.Par[1] = this.Center.Y;
                    this.Par[3] += angle;
                    this.Par[3] -= this.Par[3] > 2 * Math.PI + 1e-8 ? 2 * Math.PI : 0;

                    break;
            }

            this.MidPoint = center + (this.MidPoint - center).Rotate(angle);

            // BoundBox reads node positions and the new MidPoint, so it runs last.
            this.BoundBox();

            return this;
        }

        internal Edge Scale(double factor, Point center) {

            // Scales about center: arcs scale Center and Radius into Par[0..2], keeping start
            // angle and sweep; lines only move MidPoint, since Par is a unit direction. Node
            // positions are not changed here.
            switch (this.Type) {
                case EdgeType.Line:
                    break;
                case EdgeType.Arc:

                    this.Center = center + factor * (this.Center - center);
                    this.Radius = this.Radius * factor;
                    this.Par[0] = this.Center.X;
                    this.Par[1] = this.Center.Y;
                    this.Par[2] = this.Radius;

                    break;
            }

            this.MidPoint = center + factor * (this.MidPoint - center);

            this.BoundBox();

            return this;
        }

        public Edge Stretch(Vector offset, bool beginNode) {

            // Moves one end node by offset and keeps the other fixed; full circles and loops on
            // one node return unchanged.
            if (IsCircle || NodBgn == NodEnd) { return this; }

            double[] par;

            // dlt runs from the fixed node to the moving one before the move and dlt1 after it;
            // radRat is the ratio of their lengths.
            Vector dlt = beginNode ? NodBgn.Position - NodEnd.Position : NodEnd.Position - NodBgn.Position;
            Vector dlt1 = dlt + offset;

            double radRat = dlt1.Length / dlt.Length;

            if (radRat > 10000) { this.Type = EdgeType.Line; } // Special handling for a very large radius arc

            switch (this.Type) {
                case EdgeType.Line:
                    if (beginNode) { NodBgn.Position += offset; }
                    else { NodEnd.Position += offset; }

                    LinePara(NodBgn.Position, NodEnd.Position, out par);

                    this.Par = par;
                    this.AngleBgn = this.AngleEnd = new Vector(Par[0], Par[1]).DirAngle();

                    if (this.MidNodes != null) {
                        foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {
                            Node mp = entry.Value.Node;
                            double fac = entry.Key;
                            // Mid nodes keep their fraction along the segment, so key 0.5 stays at
                            // the midpoint.
                            mp.Position = NodBgn.Position + fac * (NodEnd.Position - NodBgn.Position);
                        }
                    }

                    break;
                case EdgeType.Arc:

                    // The arc gets the chord's rotation and scaling about the fixed node: the
                    // vector from that node to Center is scaled by radRat and turned by delAng.
                    // Fixed (0,0), moving (2,0), offset (2,0) give radRat 2 and delAng 0, so a
                    // center (1,-1) moves to (2,-2) and the sweep is kept.
                    double delAng = dlt1.DirAngle() - dlt.DirAngle();
                    Vector delVec = beginNode ? this.Center - NodEnd.Position : this.Center - NodBgn.Position;

                    delVec *= radRat;
                    delVec = delVec.Rotate(delAng);

                    if (beginNode) {
                        Center = NodEnd.Position + delVec;
                        NodBgn.Position += offset;
                    }
                    else {
                        Center = NodBgn.Position + delVec;
                        NodEnd.Position += offset;
                    }

                    // ArcPara rebuilds start angle and sweep from the new nodes and center; end
                    // angles, Radius and Span follow from it.
                    Edge.ArcPara(NodBgn.Position, NodEnd.Position, Center, out par);

                    Par = par;
                    AngleBgn = (Par[3] - Math.PI / 2).NormalizedAngle();
                    AngleEnd = (Par[3] + Par[4] - Math.PI / 2).NormalizedAngle();
                    Radius = Par[2];
                    Span = Par[4];

                    if (this.MidNodes != null) {
                        foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {
                            Node mp = entry.Value.Node;
                            double fac = entry.Key;
                            Vector vect = NodBgn.Position - Center;
                            mp.Position = Center + vect.Rotate(fac * Span);
                        }
                    }

                    break;
            }

            // MidPoint first, because BoundBox reads it.
            CalculateMidPoint();
            BoundBox();

            return this;
        }

        public Edge Update() {

            // Re-derives geometry after node positions change. Lines recompute direction and end
            // angles; arcs keep the size of their sweep and find a new center for the moved chord.
            double[] par;

            switch (Type) {
                case EdgeType.Line:
                    LinePara(NodBgn.Position, NodEnd.Position, out par);
                    Par = par;
                    AngleBgn = AngleEnd = new Vector(Par[0], Par[1]).DirAngle();

                    if (MidNodes != null) {
                        foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {
                            Node mp = entry.Value.Node;
                            double fac = entry.Key;
                            mp.Position = NodBgn.Position + fac * (NodEnd.Position - NodBgn.Position);
                        }
                    }

                    break;
                case EdgeType.Arc:

                    Vector dlt = NodEnd.Position - NodBgn.Position;

                    // hlfSpan is half the sweep for minor arcs or half the missing angle for major
                    // ones; the center sits dist from the chord midpoint, right of the chord for
                    // minor arcs and left for major ones. Chord (0,0)→(2,0) with Span -π/2 gives
                    // hlfSpan π/4, dist 1, term (0,-1), center (1,-1).
                    double abSpan = Math.Abs(Span);
                    double hlfSpan = abSpan > Math.PI ? 0.5 * (2 * Math.PI - abSpan) : 0.5 * abSpan;
                    double dist = 0.5 * dlt.Length / Math.Tan(hlfSpan);

                    Vector term = abSpan > Math.PI ? dlt.Rotate(Math.PI / 2) : dlt.Rotate(-Math.PI / 2);
                    term.Normalize();

                    Center = NodBgn.Position + 0.5 * dlt + dist * term;

                    // ArcPara then re-derives the sweep from the new center and nodes.
                    Edge.ArcPara(NodBgn.Position, NodEnd.Position, Center, out par);

                    Par = par;
                    AngleBgn = (Par[3] - Math.PI / 2).NormalizedAngle();
                    AngleEnd = (Par[3] + Par[4] - Math.PI / 2).NormalizedAngle();
                    Radius = Par[2];
                    Span = Par[4];

                    if (this.MidNodes != null) {
                        foreach (KeyValuePair<double, NodeLink> entry in this.MidNodes) {
                            Node mp = entry.Value.Node;
                            double fac = entry.Key;
                            Vector vect = NodBgn.Position - Center;
                            mp.Position = Center + vect.Rotate(fac * Span);
                        }
                    }

                    break;
            }

            CalculateMidPoint();
            BoundBox();

            return this;
        }

        // Helpers

        private void Initialize(object objBgn, object objEnd, List<Point> points) {

            // A Point end becomes a new Node with this edge's connector flag; a Node or null is
            // taken as is.
            this.NodBgn = (objBgn is Point ? new Node((Point)objBgn, this.IsConnector) : (Node)objBgn);
            this.NodEnd = (objEnd is Point ? new Node((Point)objEnd, this.IsConnector) : (Node)objEnd);

            if (this.Type == EdgeType.Arc) {
                // Only an infinite center coordinate exceeds double.MaxValue, and it turns the arc
                // into a line between the nodes.
                if (Math.Abs(points[0].X) > double.MaxValue || Math.Abs(points[0].Y) > double.MaxValue) {
                    this.Type = EdgeType.Line;
                }
            }

            double[] par;
            switch (this.Type) {
                case EdgeType.Line:
                    Edge.LinePara(this.NodBgn.Position, this.NodEnd.Position, out par);
                    this.Par = par;
                    this.AngleBgn = this.AngleEnd = new Vector(Par[0], Par[1]).DirAngle();
                    break;
                case EdgeType.Arc:

                    // Full circle: points[0] is the center and points[1] fixes the radius.
                    if (this.IsCircle) {
                        Edge.CirclePara(points[0], points[1], out par);
                        this.Par = par;
                    }
                    else {
                        // Loop on one node: a full circle through that node with radius from
                        // points[0].
                        if (this.NodBgn == this.NodEnd) {
                            Edge.CirclePara(points[0], this.NodBgn.Position, out par);
                            this.Par = par;
                            // Written through the getter into the stored array, replacing
                            // CirclePara's 2π start with the node's angle about the center.
                            this.Par[3] = (this.NodBgn.Position - points[0]).DirAngle();
                            this.AngleBgn = (this.Par[3] - Math.PI / 2).NormalizedAngle();
                            this.AngleEnd = (this.Par[3] + this.Par[4] - Math.PI / 2).NormalizedAngle();
                        }
                        else {
                            // Ordinary arc: points[0] is the center, and ArcPara gives a clockwise
                            // sweep from NodBgn to NodEnd.
                            Edge.ArcPara(this.NodBgn.Position, this.NodEnd.Position, points[0], out par);
                            this.Par = par;
                            this.AngleBgn = (this.Par[3] - Math.PI / 2).NormalizedAngle();
                            this.AngleEnd = (this.Par[3] + this.Par[4] - Math.PI / 2).NormalizedAngle();
                        }
                    }

                    this.Center = new Point(this.Par[0], this.Par[1]);
                    this.Radius = this.Par[2];
                    this.Span = par[4];

                    break;
            }

            this.Par = Par;

            // CalculateMidPoint must come before BoundBox, which reads MidPoint for arcs.
            this.CalculateMidPoint();
            this.BoundBox();
        }

        private void Initialize(object objBgn, object objEnd, double[] par) {

            // Same node handling as the point-list Initialize; here the parameters are taken as
            // given.
            this.NodBgn = (objBgn is Point ? new Node((Point)objBgn, this.IsConnector) : (Node)objBgn);
            this.NodEnd = (objEnd is Point ? new Node((Point)objEnd, this.IsConnector) : (Node)objEnd);

            this.Par = par;

            switch (this.Type) {
                case EdgeType.Line:
                    this.AngleBgn = this.AngleEnd = new Vector(par[0], par[1]).DirAngle();
                    break;
                case EdgeType.Arc:

                    this.Center = new Point(par[0], par[1]);
                    this.Radius = par[2];
                    this.Span = par[4];

                    // A full circle has no end nodes, so its end angles keep their previous
                    // values.
                    if (!this.IsCircle) {
                        this.AngleBgn = (par[3] - Math.PI / 2).NormalizedAngle();
                        this.AngleEnd = (par[3] + par[4] - Math.PI / 2).NormalizedAngle();
                    }

                    break;
            }

            this.CalculateMidPoint();
            this.BoundBox();
        }

        private void BoundBox() {

            // Starts from an inverted empty box that each present node widens.
            Point minPt = new Point(double.MaxValue, double.MaxValue);
            Point maxPt = new Point(double.MinValue, double.MinValue);

            if (this.NodBgn != null) {
                minPt.X = Math.Min(minPt.X, this.NodBgn.Position.X);
                minPt.Y = Math.Min(minPt.Y, this.NodBgn.Position.Y);
                maxPt.X = Math.Max(maxPt.X, this.NodBgn.Position.X);
                maxPt.Y = Math.Max(maxPt.Y, this.NodBgn.Position.Y);
            }
            if (this.NodEnd != null) {
                minPt.X = Math.Min(minPt.X, this.NodEnd.Position.X);
                minPt.Y = Math.Min(minPt.Y, this.NodEnd.Position.Y);
                maxPt.X = Math.Max(maxPt.X, this.NodEnd.Position.X);
                maxPt.Y = Math.Max(maxPt.Y, this.NodEnd.Position.Y);
            }

            // An arc can bulge past its chord, so MidPoint and every axis extreme at 0, π/2, π and
            // 3π/2 that AngleInArc puts on the arc are added. Center (0,0), radius 1, from π/2
            // clockwise to 0 gives the box (0,0)-(1,1).
            if (this.Type == EdgeType.Arc) {

                minPt.X = Math.Min(minPt.X, MidPoint.X);
                minPt.Y = Math.Min(minPt.Y, MidPoint.Y);
                maxPt.X = Math.Max(maxPt.X, MidPoint.X);
                maxPt.Y = Math.Max(maxPt.Y, MidPoint.Y);

                for (double ang = 0; ang + 1e-8 < Math.PI * 2; ang += Math.PI / 2) {

                    if (SynevanShape.AngleInArc(ang, this.Par[3], this.Par[4])) {

                        Vector vect = new Vector(this.Radius * Math.Cos(ang), this.Radius * Math.Sin(ang));
                        Point pnt = this.Center + vect;

                        minPt.X = Math.Min(minPt.X, pnt.X);
                        minPt.Y = Math.Min(minPt.Y, pnt.Y);
                        maxPt.X = Math.Max(maxPt.X, pnt.X);
                        maxPt.Y = Math.Max(maxPt.Y, pnt.Y);
                    }
                }
            }

            this.Bounds = new Rect(minPt, maxPt);
            // For a line the box diagonal is exactly the segment length.
            this.Diag = (Bounds.TopRight - Bounds.BottomLeft).Length;
        }

        private void CalculateMidPoint() {

            // Lines take the halfway point; arcs take start angle plus half the sweep, so start
            // π/2 with Span -π/2 gives angle π/4.
            switch (Type) {
                case EdgeType.Line:

                    MidPoint = NodBgn.Position + 0.5 * (NodEnd.Position - NodBgn.Position);

                    break;
                case EdgeType.Arc:

                    double angm = Par[3] + 0.5 * Span;
                    MidPoint = Center + Radius * angm.DirVector();

                    break;
                default:

                    MidPoint = new Point();

                    break;
            }
        }

        // Static methods

        private static bool LinePara(Point p1, Point p2, out double[] par) {

            // Unit direction from p1 to p2 stored as [x, y]; false marks a degenerate direction.
            par = new double[2];

            Vector vect = p2 - p1;
            vect.Normalize();

            if (vect.Length < 1e-8) { return false; }

            par[0] = vect.X;
            par[1] = vect.Y;

            return true;
        }

        private static bool CirclePara(Point p1, Point p2, out double[] par) {

            // Center p1 and radius |p2 - p1|; start 2π with sweep -2π is one full clockwise turn.
            // False when the radius is below 1e-8, with par partly filled.
            par = new double[5];

            par[0] = p1.X;
            par[1] = p1.Y;

            par[2] = (p2 - p1).Length;
            if (par[2] < 1e-8) { return false; }

            par[3] = 2 * Math.PI;
            par[4] = -2 * Math.PI;

            return true;
        }

        private static bool ArcPara(Point p1, Point p2, Point pC, out double[] par) {

            // Rejects a point within 1e-8 of the center or of the other point; the radius is taken
            // from p1 alone.
            par = new double[5];

            Vector vect1 = p1 - pC;
            if (vect1.Length < 1e-8) { return false; }

            Vector vect2 = p2 - pC;
            if (vect2.Length < 1e-8) { return false; }

            Vector vectL = p2 - p1;
            if (vectL.Length < 1e-8) { return false; }

            par[0] = pC.X;
            par[1] = pC.Y;

            par[2] = vect1.Length;

            double ang0 = vect1.DirAngle();
            par[3] = ang0;

            // The sweep is made negative, clockwise from p1 to p2: π/2 to 0 gives -π/2, 0 to π/2
            // gives π/2 - 2π = -3π/2, and equal angles give -2π.
            double delAng = vect2.DirAngle() - ang0;
            par[4] = delAng < 0 ? delAng : delAng - 2 * Math.PI;

            return true;
        }

        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema() { return null; }

        public void ReadXml(System.Xml.XmlReader reader) {

            // Reads attributes ID, Type and IsConnector ("1" is true) and a comma-separated body:
            // begin and end node IDs, then for arcs center x, y and radius in invariant culture.
            // Node IDs are looked up in SerializationContext.
            List<Point> pnts = new List<Point>();

            this.ID = int.Parse(reader.GetAttribute("ID") ?? "0");
            // A missing Type attribute leaves an empty string, which Enum.Parse rejects with an
            // exception.
            this.Type = (EdgeType)Enum.Parse(typeof(EdgeType), reader.GetAttribute("Type") ?? "");
            this.IsConnector = reader.GetAttribute("IsConnector") == "1";

            string[] strings = reader.ReadString().Split(',');

            int ibgn = int.Parse(strings[0]);
            int iend = int.Parse(strings[1]);

            if (this.Type == EdgeType.Line) {

                // Lines need no extra points, so pnts stays empty.
                this.Initialize(SerializationContext.Get(typeof(Node), ibgn), SerializationContext.Get(typeof(Node), iend), pnts);
            }
            else if (this.Type == EdgeType.Arc) {

                Point pc = new Point(double.Parse(strings[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture),
                                  double.Parse(strings[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture));
                List<Point> pts = new List<Point>(new Point[] { pc });

                // Node IDs 0 and 0 mark a full circle; a second point at (cx + r, cy) gives the
                // radius, so center (2,3) with r 1.5 adds (3.5,3).
                if (ibgn == 0 && iend == 0) {
                    double rd = double.Parse(strings[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
                    pts.Add(new Point(pc.X + rd, pc.Y));

                    this.Initialize(null, null, pts);
                }
                else {
                    this.Initialize(SerializationContext.Get(typeof(Node), ibgn), SerializationContext.Get(typeof(Node), iend), pts);
                }
            }

            // Advances the reader past the element body.
            reader.Read();
        }

        public void WriteXml(System.Xml.XmlWriter writer) {

            // Mirrors ReadXml: circles write 0 for both node IDs, arcs append center and radius,
            // lines write only the node IDs.
            writer.WriteAttributeString("ID", ID.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteAttributeString("Type", Type.ToString());
            writer.WriteAttributeString("IsConnector", IsConnector ? "1" : "0");

            if (Type == EdgeType.Arc)
                writer.WriteString(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                                                 "{0},{1},{2},{3},{4}", this.IsCircle ? 0 : NodBgn.ID, this.IsCircle ? 0 : NodEnd.ID, Center.X, Center.Y, Radius));
            else {
                writer.WriteString(string.Format("{0},{1}", NodBgn.ID, NodEnd.ID));
            }
        }

        #endregion

        private double[] _Par; // Local copy of data

        /// <summary>
        /// Shared by all edges; constructors and CopyPart each take the next value.
        /// </summary>
        private static int NextSerializationID = 1;

        public virtual void AssignSerializationID() {
            this.SerializationID = NextSerializationID++;
        }

        /// <summary>
        /// Restarts numbering at 1.
        /// </summary>
        public static void BeginSerializationID() {
            NextSerializationID = 1;
        }

        public virtual bool IntersectsRectangle(Rect rect) {

            // Cheap bounds test against the rectangle grown by 1e-8, then each side tested as a
            // segment; only meeting a side counts, so an edge wholly inside returns false.
            if (!this.Bounds.IntersectsWith(Rect.Inflate(rect, 1e-8, 1e-8))) { return false; }

            if (this.GetIntersectionsWithLine(rect.TopLeft, rect.TopRight).Count > 0) { return true; }
            if (this.GetIntersectionsWithLine(rect.BottomLeft, rect.BottomRight).Count > 0) { return true; }
            if (this.GetIntersectionsWithLine(rect.TopLeft, rect.BottomLeft).Count > 0) { return true; }
            if (this.GetIntersectionsWithLine(rect.TopRight, rect.BottomRight).Count > 0) { return true; }

            return false;
        }

        public override void AddMoveShapes(HashSet<SynevanShape> toMove, HashSet<SynevanShape> toDrag, HashSet<SynevanShape> given, int dir = -1) {

            // dir -1 marks the top-level call and recursive calls pass 1; only recursive calls
            // drag adjacent Face-type faces not in given and recurse into them.
            if (dir != -1) {
                if (FceRgt != null && FceRgt.Type == FaceType.Face && !given.Contains(FceRgt)) {
                    if (toDrag != null) { toDrag.Add(FceRgt); }
                    FceRgt.AddMoveShapes(toMove, toDrag, given, 1);
                }

                if (FceLft != null && FceLft.Type == FaceType.Face && !given.Contains(FceLft)) {
                    if (toDrag != null) { toDrag.Add(FceLft); }
                    FceLft.AddMoveShapes(toMove, toDrag, given, 1);
                }
            }

            // While dragging, mid nodes of a non-connector edge move with it.
            if (toDrag != null && !IsConnector && MidNodes != null) {
                foreach (var link in MidNodes.Values) {
                    if (given.Contains(link.Node)) { continue; }
                    toMove.Add(link.Node);
                    link.Node.AddMoveShapes(toMove, toDrag, given, 1);
                }
            }

            // Recursive calls stop here; only the top-level call adds end nodes.
            if (dir == 1) { return; }

            // Connector edges move an end only when nothing is dragged or that node is a connector
            // with no edges; other edges move both ends, and full circles have none.
            if (IsConnector) {
                if (toDrag == null || ((!NodBgn.HasEdges()) && NodBgn.IsConnector)) {
                    if (!given.Contains(NodBgn)) {
                        toMove.Add(NodBgn);
                        NodBgn.AddMoveShapes(toMove, toDrag, given, 1);
                    }
                }
                if (toDrag == null || ((!NodEnd.HasEdges()) && NodEnd.IsConnector)) {
                    if (!given.Contains(NodEnd)) {
                        toMove.Add(NodEnd);
                        NodEnd.AddMoveShapes(toMove, toDrag, given, 1);
                    }
                }
            }
            else if (!this.IsCircle) {
                if (!given.Contains(NodBgn)) {
                    toMove.Add(NodBgn);
                    NodBgn.AddMoveShapes(toMove, toDrag, given, 1);
                }
                if (!given.Contains(NodEnd)) {
                    toMove.Add(NodEnd);
                    NodEnd.AddMoveShapes(toMove, toDrag, given, 1);
                }
            }
        }

        public override Vector Normal(Point point, bool orn = true, bool chkSde = false) {

            // Lines use the left normal AngleBgn + π/2, arcs the outward radius direction at
            // point; orn false flips it. With chkSde orn is flipped whenever CheckOrientation
            // moves the side, so orn true with only a left face yields the right-hand normal.
            Vector nrm = new Vector(0, 0);

            switch (this.Type) {
                case EdgeType.Line:
                    nrm = (this.AngleBgn + Math.PI / 2).DirVector();
                    break;
                case EdgeType.Arc:
                    nrm = point - this.Center;
                    nrm.Normalize();
                    break;
            }

            EEdgeSide side = orn ? EEdgeSide.Left : EEdgeSide.Right;
            if (chkSde) { orn = side == this.CheckOrientation(side) ? orn : !orn; }
            if (!orn) { return -nrm; }

            return nrm;
        }

        public override Vector Inward(Point point) {

            // Direction into the edge from the given end: near NodBgn the start direction,
            // otherwise the reversed end direction. Full circles and other types give the zero
            // vector.
            Vector inwd = new Vector(0, 0);
            switch (this.Type) {
                case EdgeType.Line:
                    inwd = point.CloseTo(this.NodBgn.Position) ? new Vector(Par[0], Par[1]) : new Vector(-Par[0], -Par[1]);
                    break;
                case EdgeType.Arc:
                    if (!this.IsCircle) {
                        inwd = point.CloseTo(this.NodBgn.Position) ? this.AngleBgn.DirVector() : -this.AngleEnd.DirVector();
                    }
                    break;
            }

            return inwd;
        }
        public virtual Dictionary<Node, string> GetNodes(Dictionary<Node, string> nodes = null) {

            // Labels B, E and M only when the method makes the dictionary itself; into a caller's
            // dictionary it writes empty labels. For a loop the E label overwrites B.
            bool take = nodes == null;

            if (nodes == null) {
                nodes = new Dictionary<Node, string>();
            }

            if (NodBgn != null) { nodes[NodBgn] = take ? "B" : ""; }
            if (NodEnd != null) { nodes[NodEnd] = take ? "E" : ""; }

            if (MidNodes != null) {
                foreach (NodeLink link in MidNodes.Values) {
                    nodes[link.Node] = take ? "M" : "";
                }
            }

            return nodes;
        }

        public override SynevanShape Clear() {

            // Drops face, link and mid-node references; nodes and geometry stay.
            FceLft = null;
            FceRgt = null;
            LnkBgn = null;
            LnkEnd = null;
            MidNodes = null;

            return this;
        }

        public override bool IsConnectedTo(Edge edge, HashSet<SynevanShape> doneShapes = null) {

            // Depth-first search over edges sharing an end node; doneShapes marks visited edges so
            // cycles end.
            if (doneShapes == null) { doneShapes = new HashSet<SynevanShape>(); }

            doneShapes.Add(this);

            if (this == edge) { return true; }

            if (NodBgn != null) {
                foreach (EdgeKey key in NodBgn.Edges.Where(k => !doneShapes.Contains(k.Edge))) {
                    if (key.Edge.IsConnectedTo(edge, doneShapes)) { return true; }
                }
            }

            if (NodEnd != null) {
                foreach (EdgeKey key in NodEnd.Edges.Where(k => !doneShapes.Contains(k.Edge))) {
                    if (key.Edge.IsConnectedTo(edge, doneShapes)) { return true; }
                }
            }

            return false;
        }

        public override bool IsConnectedTo(Node node, HashSet<SynevanShape> doneShapes = null) {

            // Same search, succeeding at the first edge that ends at node.
            if (doneShapes == null) { doneShapes = new HashSet<SynevanShape>(); }

            doneShapes.Add(this);

            if (NodBgn == node) { return true; }
            if (NodEnd == node) { return true; }

            if (NodBgn != null) {
                foreach (EdgeKey key in NodBgn.Edges.Where(k => !doneShapes.Contains(k.Edge))) {
                    if (key.Edge.IsConnectedTo(node, doneShapes)) { return true; }
                }
            }

            if (NodEnd != null) {
                foreach (EdgeKey key in NodEnd.Edges.Where(k => !doneShapes.Contains(k.Edge))) {
                    if (key.Edge.IsConnectedTo(node, doneShapes)) { return true; }
                }
            }

            return false;
        }

        public override double DistanceToPoint(Point point, out Point closest) {

            switch (Type) {
                case EdgeType.Line: {
                        
                        // A segment shorter than 1e-10 measures to A. Otherwise the projection
                        // parameter is clamped: A(0,0), B(4,0) and point (5,3) give u1 1.25, so
                        // the closest point is B at about 3.16.
                        Point A = NodBgn.Position;
                        Point B = NodEnd.Position;
                        Vector dlt1 = B - A;
                        if (dlt1.Length < 1e-10) {
                            closest = A;
                            return (closest - point).Length;
                        }

                        double u1 = (point - A) * dlt1 / dlt1.LengthSquared;
                        closest = (u1 < 0 ? A : (u1 > 1 ? B : A + u1 * dlt1));
                        return (closest - point).Length;
                    }
                case EdgeType.Arc: {

                        Vector dlt2 = point - Center;

                        // Inside the arc's angular range the closest point is the radial
                        // projection at Radius from Center; outside it, the nearer end node.
                        if (SynevanShape.AngleInArc(dlt2.DirAngle(), Par[3], Span)) {
                            closest = Center + dlt2 * Radius / dlt2.Length;
                            return (closest - point).Length;
                        }

                        Point A = NodBgn.Position;
                        Point B = NodEnd.Position;
                        double lnA = (A - point).Length;
                        double lnB = (B - point).Length;

                        if (lnA < lnB) {
                            closest = A;
                            return lnA;
                        }

                        closest = B;
                        return lnB;
                    }
                default:
                    // Unknown types report the point itself at double.MaxValue.
                    closest = point;
                    return double.MaxValue;
            }
        }

        public override double[] ProjectPoint(Point point, bool local = true) {

            // Local mode returns the projection's edge parameter as a one-element array, otherwise
            // the projected point's coordinates; unknown types give double.MinValue values.
            double u1 = double.MinValue;
            Point global = new Point(double.MinValue, double.MinValue);

            switch (Type) {
                case EdgeType.Line:
                    u1 = SynevanShape.LinePointParametric(point, NodBgn.Position, NodEnd.Position);
                    global = SynevanShape.LinePointGlobal(u1, NodBgn.Position, NodEnd.Position);
                    break;
                case EdgeType.Arc:
                    u1 = SynevanShape.ArcPointParametric(point - Center, Par[3], Par[4]);
                    global = SynevanShape.ArcPointGlobal(u1, Par);
                    break;
            }

            if (local) { return new double[1].Init(u1); }
            else { return global.ToArray(); }
        }

        public override bool ContainsPoint(Point point, double gap = 0d) {
            // On the edge means within 1e-8 by DistanceToPoint.
            Point pnt;
            return DistanceToPoint(point, out pnt) < 1e-8;
        }

        public override bool CoincideWith(SynevanShape other) {

            // Coincident means each edge contains the other.
            if (!(other is Edge)) { return false; }

            double orn;
            if (this.ContainsEdge(other as Edge, out orn)) {
                if ((other as Edge).ContainsEdge(this, out orn)) { return true; }
            }

            return false;
        }

        public override void CheckBox(Box box, bool local = true) {

            // For arcs in local mode, a box wider than 0.6 in its first coordinate is rewritten:
            // Bot 0.1 and Top 0.9 become Top 0.1 and Bot 0.9.
            if (local && this.Type == EdgeType.Arc && box.Top[0] - box.Bot[0] > 0.6) {
                box.Top[0] = box.Bot[0];
                box.Bot[0] = 1d - box.Bot[0];
            }
        }

        public override void ReplaceID(Graph graph, int newID = 0) {

            // 0 requests a new ID from AssignID; any other value is taken as is.
            if (newID == 0) { this.AssignID(); }
            else { this.ID = newID; }
        }

        public override bool Equals(object obj) {

            // Requires equal type and connector flag, with end nodes matching in either order.
            // Arcs also need center and radius equal within 1e-8; two full circles need only that,
            // and other arcs must also match both end angles.
            Edge edge = obj as Edge;
            if (edge == null) { return false; }
            if (this.Type != edge.Type) { return false; }
            if (this.IsConnector != edge.IsConnector) { return false; }

            bool isSame = this.NodBgn != null && edge.NodBgn != null && this.NodEnd != null && edge.NodEnd != null;
            if (isSame) {
                isSame = (this.NodBgn.Equals(edge.NodBgn) && this.NodEnd.Equals(edge.NodEnd)) ||
                         (this.NodBgn.Equals(edge.NodEnd) && this.NodEnd.Equals(edge.NodBgn));
            }

            switch (this.Type) {
                case EdgeType.Line:
                    return isSame;
                case EdgeType.Arc:
                    bool sameRC = (this.Center - edge.Center).Length < 1e-8 && Math.Abs(this.Radius - edge.Radius) < 1e-8;
                    if (this.IsCircle && edge.IsCircle) {
                        return sameRC;
                    }
                    if (!sameRC) {
                        return false;
                    }

                    isSame = isSame && (Math.Abs(AngleBgn - edge.AngleBgn) < 1e-8 && Math.Abs(AngleEnd - edge.AngleEnd) < 1e-8);
                    return isSame;
            }

            return false;
        }

        public override int GetHashCode() {
            // XOR ignores order, so swapped nodes hash the same, as Equals allows; circles hash by
            // type only.
            int code = Type.GetHashCode();

            if (!IsCircle) {
                code = code ^ NodBgn.GetHashCode() ^ NodEnd.GetHashCode() ^ IsConnector.GetHashCode();
            }

            return code;
        }

        public override bool IsValid() {

            // Invalid when shorter than 1e-8, when a node is invalid, when a line or zero-radius
            // arc starts and ends at one node, or when any Par value is infinite or at
            // ±double.MaxValue.
            if (Length < 1e-8) { return false; }
            if (!IsCircle) {
                if (!NodBgn.IsValid()) { return false; }
                if (!NodEnd.IsValid()) { return false; }

                if (NodBgn == NodEnd && !(Type == EdgeType.Arc && Radius > 1e-8)) { return false; }
            }
            foreach (double d in Par) {
                if (d <= double.MinValue || d >= double.MaxValue) { return false; }
            }

            return true;
        }

        public override string ToString() {
            // Expects both nodes set; prints ID, type and both node IDs and positions to two
            // decimals.
            return string.Format("[{0}] Segment/{5} -> Start [{6}]={1:N2},{2:N2}, End [{7}]={3:N2},{4:N2}", ID,
                                  NodBgn.Position.X, NodBgn.Position.Y, NodEnd.Position.X, NodEnd.Position.Y,
                                  Type == EdgeType.Arc ? "Arc" : "Line", NodBgn.ID, NodEnd.ID);
        }
    }
}
