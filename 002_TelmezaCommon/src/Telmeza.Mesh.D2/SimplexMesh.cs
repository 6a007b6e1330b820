using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Synevan.Data;
using Synevan.Mesh;
using Synevan.Numeric;
using Synevan.Parameters;
using Synevan.Shapes;

namespace Telmeza.Mesh.D2
{
    /// <summary>
    /// Two dimensional simplex mesh of a stage geometry. The nodes, edges and faces of the graph become
    /// domains of the levels 0, 1 and 2 (Brp), the edges are divided into segments and the faces into
    /// triangles by advancing fronts (D2Domain). The mesh keeps the background of the result (Bck),
    /// which sizes the next mesh when the mesh is adapted.
    /// Coordinates and sizes of the mesh are the ones of the geometry multiplied by SclFct.
    /// </summary>
    public class SimplexMesh
    {
        #region Variables

        public Graph Graph { get; private set; }

        public int Dim;                     // dimension of the mesh
        public double SclFct;               // factor from the geometry to the mesh coordinates
        public double MinSze;               // lower bound of the sizes of the elements
        public double MaxSze;               // largest size of an element
        public double MaxRto;               // largest ratio of the sizes of neighbouring elements
        public double AngTol;               // fronts meeting at a smaller angle are closed first
        public double MinNewSze;            // range of the sizes of the elements along the edges
        public double MaxNewSze;
        public EYesNo SplitCorners;         // split the elements that have two edges on the boundary
        public Box GmtBox;                  // box of the geometry in mesh coordinates

        public BRep[] Brp;                  // domains of each level
        public Back Bck;                    // background: nodes, simplexes and sizes of the mesh
        public bool OK;

        public int Idle;                    // number of fronts that did not advance
        public int Checks;                  // number of validity checks of new nodes
        public int FrtTreCel;               // objects in a cell of the front tree
        public int FrtTreChl;               // children of a split cell of the front tree

        // tunables of the validity of new nodes
        public double FctNodNod;
        public double FctNodFrt;
        public double MaxCosChk;
        public double TotSuiAdj;
        public double SuiAdjFct;
        public double MinAngChk;

        private SynevanParameters info;     // settings of the stage
        private HashSet<Face> faces;
        private List<Edge> edges;
        private List<Node> nodes;
        private Dictionary<SynevanShape, D2Domain> domains;
        private Back joints;                // background with the joint elements while the joints are unsplit

        #endregion

        #region Constructor

        public SimplexMesh(Graph graph, SynevanParameters info)
        {
            Graph = graph;
            this.info = info;
            Dim = Para.n;

            FctNodNod = Para.FctNodNod;
            FctNodFrt = Para.FctNodFrt;
            MaxCosChk = Para.MaxCosChk;
            TotSuiAdj = Para.TotSuiAdj;
            SuiAdjFct = Para.SuiAdjFct;
            MinAngChk = Para.MinAngChk;
            MaxRto = Para.MaxRto;
            AngTol = Para.AngFct * Math.PI / 3;
            FrtTreCel = (int)Math.Pow(5, Dim);
            FrtTreChl = (int)Math.Pow(2, Dim);
            MinNewSze = double.MaxValue;
            MaxNewSze = 0;

            object val = info != null ? info.GetValue("SplitCorners") : null;
            SplitCorners = val is EYesNo ? (EYesNo)val : EYesNo.No;

            // meshed shapes: faces with a solid, their edges and nodes, and the shapes featured on their own
            faces = new HashSet<Face>(graph.Faces.Where(f => f.Type == FaceType.Face && f.ContainsFeature(typeof(Solid))));
            edges = new List<Edge>();
            foreach (var face in faces)
                foreach (var key in face.Edges.Concat(face.Holes.SelectMany(h => h.Edges)))
                    if (!edges.Contains(key.Edge)) edges.Add(key.Edge);
            foreach (var edge in graph.Edges.Where(e => !edges.Contains(e) && e.Features.Values.Any(f => f is SynevanFeature)).OrderBy(e => e.ID))
                edges.Add(edge);
            nodes = new List<Node>();
            foreach (var edge in edges.Where(e => !e.IsCircle))
            {
                if (!nodes.Contains(edge.NodBgn)) nodes.Add(edge.NodBgn);
                if (!nodes.Contains(edge.NodEnd)) nodes.Add(edge.NodEnd);
            }
            foreach (var node in graph.Nodes.Where(n => !nodes.Contains(n) && (n.Features.Values.Any(f => f is SynevanFeature) || faces.Any(f => f.ContainsPoint(n.Position, true, 0.0)))).OrderBy(n => n.ID))
                nodes.Add(node);

            // box and scale of the geometry
            var box = new Box(Dim);
            foreach (var node in nodes) box.Union(node.Position.ToArray());
            foreach (var edge in edges.Where(e => e.Type == EdgeType.Arc))
            {
                var crd = edge.GetIntermediatePoints(16, !edge.IsCircle);
                for (int i = 0; i < crd.GetLength(0); i++) box.Union(new[] { crd[i, 0], crd[i, 1] });
            }
            double diaLen = nodes.Count > 0 ? Math.Sqrt(box.DiagVec.DotProduct(box.DiagVec)) : 1.0;
            val = info != null ? info.GetValue("MeshScaling") : null;
            EScaling scaling = val is EScaling ? (EScaling)val : EScaling.LeaveUntouched;
            SclFct = scaling == EScaling.LeaveUntouched || diaLen <= 0 ? 1.0 : Math.Pow(10, -Math.Round(Math.Log10(diaLen)));
            GmtBox = nodes.Count > 0 ? box : new Box(Dim, new double[Dim], new double[Dim]);
            GmtBox.Scale(SclFct);

            // size from the number of elements wanted, limited by the largest size
            val = info != null ? info.GetValue("TargetElements") : null;
            int numElt = val is int ? (int)val : 1000;
            int lvl = faces.Count > 0 ? Dim : 1;
            double vol = faces.Count > 0 ? faces.Sum(f => Area(f)) : edges.Sum(e => e.Length);
            MaxSze = vol > 0 ? Math.Pow(VolumeFactor(lvl) * vol / Math.Max(1, numElt), 1.0 / lvl) : diaLen;
            val = info != null ? info.GetValue("MaxElementSize") : null;
            if (val is int) MaxSze = Math.Min(MaxSze, diaLen * (int)val / 100.0);
            MaxSze *= SclFct;
            MinSze = MaxSze * 1e-3;
        }

        #endregion

        #region Build

        /// <summary>
        /// Meshes the geometry. A previous mesh gives the sizes of the elements (adapted to its controls when it has any).
        /// </summary>
        /// <param name="oldMesh"></param>
        /// <returns></returns>
        public SimplexMesh Build(SimplexMesh oldMesh)
        {
            FormBReps();
            if (oldMesh != null && oldMesh.Bck != null)
            {
                oldMesh.UnsplitJoints();
                if (oldMesh.Bck.AdpCtr.Count > 0)
                    oldMesh.Bck.Adapt(this, oldMesh, info);
                Bck = oldMesh.Bck;
            }
            FormDomains();

            OK = true;
            for (int lvl = 1; lvl <= Dim && OK; lvl++)
            {
                foreach (var dom in Brp[lvl].Dom)
                {
                    if (dom.IsPrimitive())
                        FormPrimitive(dom);
                    else if (!dom.Build(lvl, this))
                        OK = false;
                    else if (lvl == 1)
                        dom.OrderSimplexes(this);
                    if (!OK) break;
                }
            }
            if (OK) FormBack();
            return this;
        }

        /// <summary>
        /// Representations of the simplexes of each level: pairs of nodes of its edges (NodSet),
        /// nodes of its faces (SmpSet), nodes of the faces of a front (FrtSet) and edges of a front (EdgSet)
        /// </summary>
        private void FormBReps()
        {
            Brp = new BRep[Dim + 1];
            DSimplex.VolFct = new Dictionary<int, double>();
            DSimplex.SmpHgt = new double[Dim + 1];
            DSimplex.SmpAng = new double[Dim + 1];
            for (int lvl = 0; lvl <= Dim; lvl++)
            {
                Brp[lvl] = new BRep();
                Brp[lvl].NodSet = lvl > 0 ? Comb.GetCnmCombinations(lvl + 1, 2) : new int[0][];
                Brp[lvl].SmpSet = lvl > 0 ? Comb.GetCnmCombinations(lvl + 1, lvl) : new int[0][];
                Brp[lvl].FrtSet = lvl > 1 ? Comb.GetCnmCombinations(lvl, lvl - 1) : new int[0][];
                Brp[lvl].EdgSet = lvl > 1 ? Comb.GetCnmCombinations(lvl, 2) : new int[0][];
                Brp[lvl].VolFct = VolumeFactor(lvl);
                DSimplex.VolFct[lvl] = Brp[lvl].VolFct;
                // height and angle of the regular simplex of unit edges
                DSimplex.SmpHgt[lvl] = lvl > 0 ? Math.Sqrt((lvl + 1) / (2.0 * lvl)) : 0.0;
                DSimplex.SmpAng[lvl] = lvl > 1 ? Math.Acos(1.0 / lvl) : Math.PI;
            }
        }

        /// <summary>
        /// Domains of the nodes, edges and faces, their children, parents and orientations
        /// </summary>
        private void FormDomains()
        {
            domains = new Dictionary<SynevanShape, D2Domain>();
            foreach (var node in nodes)
                AddNode(node);
            foreach (var edge in edges)
            {
                var dom = Brp[1].AddDomain(edge, this);
                dom.Prn.Add(dom);
                domains[edge] = dom;
                // children from the start to the end of the tangent of the edge; a circle starts and ends at a node of its own
                Node[] ends;
                if (edge.IsCircle)
                {
                    var node = new Node(edge.Center + edge.Radius * edge.Par[3].DirVector());
                    AddNode(node);
                    ends = new[] { node, node };
                }
                else if (edge.Tangent(MidPoint(edge)) * (edge.NodEnd.Position - edge.NodBgn.Position) >= 0)
                    ends = new[] { edge.NodBgn, edge.NodEnd };
                else
                    ends = new[] { edge.NodEnd, edge.NodBgn };
                foreach (var node in ends)
                {
                    var chl = domains[node];
                    dom.Chl.Add(chl);
                    dom.Orn.Add(1.0);
                    if (!chl.Sup.Contains(dom)) chl.Sup.Add(dom);
                    if (!chl.Prn.Contains(dom)) chl.Prn.Add(dom);
                }
            }
            foreach (var face in faces)
            {
                var dom = Brp[2].AddDomain(face, this);
                domains[face] = dom;
                foreach (var loop in new[] { face }.Concat(face.Holes))
                {
                    // the face is on the left of the loop when the loop turns anticlockwise around the face
                    bool lft = (LoopArea(loop) > 0) == (loop == face);
                    foreach (var key in loop.Edges)
                    {
                        var chl = domains[key.Edge];
                        dom.Chl.Add(chl);
                        dom.Orn.Add(Orientation(key.Edge, (key.Key > 0) == lft));
                        if (!chl.Sup.Contains(dom)) chl.Sup.Add(dom);
                    }
                }
                // nodes inside the face
                foreach (var node in nodes.Where(n => !n.HasEdges() && face.ContainsPoint(n.Position, true, 0.0)))
                {
                    var chl = domains[node];
                    dom.Chl.Add(chl);
                    dom.Orn.Add(1.0);
                    chl.Sup.Add(dom);
                }
            }

            // to mesh coordinates and sizes, or to the sizes of the background
            for (int lvl = 0; lvl <= Dim; lvl++)
                foreach (var dom in Brp[lvl].Dom)
                    dom.Scale(SclFct, Bck);
            for (int lvl = Dim; lvl > 0; lvl--)
                foreach (var dom in Brp[lvl].Dom)
                    dom.SizeToChildren(dom.MaxSze);
            for (int lvl = 1; lvl <= Dim; lvl++)
                foreach (var dom in Brp[lvl].Dom)
                {
                    dom.Vtx = dom.GetVertices(new HashSet<DNode>());
                    dom.UpdateNodalSize();
                }
        }

        /// <summary>
        /// Domain of a node with its vertex
        /// </summary>
        /// <param name="node"></param>
        private void AddNode(Node node)
        {
            var dom = Brp[0].AddDomain(node, this);
            var nod = new D2Node(node.Position.ToArray()) { Sze = dom.MaxSze };
            dom.Nod.Add(nod);
            dom.Vtx.Add(nod);
            dom.Smp.Add(new D2Simplex(new D2Node[] { nod }, Brp[0].NodSet) { Dom = dom, ID = node.ContainsFeature(typeof(MeshFan)) ? 1 : 0 });
            domains[node] = dom;
        }

        /// <summary>
        /// A primitive domain is one element between its vertices
        /// </summary>
        /// <param name="dom"></param>
        private void FormPrimitive(D2Domain dom)
        {
            if (dom.Lvl != 1 || dom.Chl.Count != 2) return;
            var vtx = dom.Chl.Select(c => c.Smp[0] as D2Simplex).ToArray();
            var smp = new D2Simplex(vtx.Select(v => v.Nod[0] as D2Node).ToArray(), Brp[1].NodSet) { Dom = dom };
            foreach (var v in vtx)
            {
                smp.Fce.Add(v);
                v.Sup.Add(smp);
            }
            dom.Smp.Add(smp);
        }

        /// <summary>
        /// Numbers the nodes level by level and the simplexes of each level, and forms the background of the mesh
        /// </summary>
        private void FormBack()
        {
            Bck = new Back(Dim) { SclFct = SclFct };

            int numNod = 0;
            for (int lvl = 0; lvl <= Dim; lvl++)
            {
                foreach (var dom in Brp[lvl].Dom)
                    foreach (var nod in dom.Nod)
                    {
                        nod.ID = numNod++;
                        Bck.NodCrd[nod.ID] = nod.Crd;
                        Bck.NodSze[nod.ID] = nod.Sze;
                        Bck.NodNbr[nod.ID] = new List<int>();
                        for (int i = 0; i <= Dim; i++) Bck.NodSmp[i][nod.ID] = new List<int>();
                    }
                Brp[lvl].TotNod = numNod;
            }

            // simplexes of a level: the ones of the domains of the level, and the interfaces of the domains above
            var smpLvl = new List<DSimplex>[Dim + 1];
            var smpSet = new HashSet<DSimplex>();
            for (int lvl = 0; lvl <= Dim; lvl++) smpLvl[lvl] = new List<DSimplex>();
            for (int lvl = 0; lvl <= Dim; lvl++)
                foreach (var dom in Brp[lvl].Dom)
                {
                    smpLvl[lvl].AddRange(dom.Smp.Where(s => smpSet.Add(s)));
                    if (lvl > 0) smpLvl[lvl - 1].AddRange(dom.Ifc.Where(s => smpSet.Add(s)));
                }
            for (int lvl = 0; lvl <= Dim; lvl++)
            {
                int numSmp = 0;
                foreach (var smp in smpLvl[lvl])
                {
                    smp.ID = numSmp++;
                    if (lvl > 0)
                    {
                        // anticlockwise triangles, size is the length, area
                        if (lvl == Dim && smp.Volume(-1) < 0) smp.SwapNodes();
                        smp.Sze = Math.Abs(smp.Volume(-1));
                    }
                    Bck.Smp[lvl][smp.ID] = smp;
                    foreach (var nod in smp.Nod)
                    {
                        Bck.NodSmp[lvl][nod.ID].Add(smp.ID);
                        if (lvl > 0)
                            foreach (var nbr in smp.Nod.Where(n => n != nod && !Bck.NodNbr[nod.ID].Contains(n.ID)))
                                Bck.NodNbr[nod.ID].Add(nbr.ID);
                    }
                }
                Brp[lvl].TotSmp = numSmp;
                Brp[lvl].TotIfc = Brp[lvl].Dom.Sum(d => d.Ifc.Count);
            }

            var box = GmtBox.Clone();
            box.Enlarge(MaxSze);
            Bck.Tre = Tree.MakeTree(Bck.Smp[Dim].Values, Dim, FrtTreCel, FrtTreChl, box);
        }

        #endregion

        #region Joints

        /// <summary>
        /// Takes the nodes and simplexes that the joint elements added to the background out of it (kept aside),
        /// so that the background holds the mesh only
        /// </summary>
        public void UnsplitJoints()
        {
            if (Bck == null || Brp == null || Bck.NodCrd.Count <= Brp[Dim].TotNod && Enumerable.Range(0, Dim + 1).All(l => Bck.Smp[l].Count <= Brp[l].TotSmp))
                return;
            joints = new Back(Dim) { NodCrd = Bck.NodCrd, NodNbr = Bck.NodNbr, NodSmp = Bck.NodSmp, Smp = Bck.Smp };
            int totNod = Brp[Dim].TotNod;
            Bck.NodCrd = Bck.NodCrd.Where(n => n.Key < totNod).ToDictionary(n => n.Key, n => n.Value);
            Bck.NodNbr = Bck.NodNbr.Where(n => n.Key < totNod).ToDictionary(n => n.Key, n => n.Value.Where(i => i < totNod).ToList());
            Bck.NodSmp = new Dictionary<int, List<int>>[Dim + 1];
            Bck.Smp = new Dictionary<int, DSimplex>[Dim + 1];
            for (int lvl = 0; lvl <= Dim; lvl++)
            {
                int totSmp = Brp[lvl].TotSmp;
                Bck.NodSmp[lvl] = joints.NodSmp[lvl].Where(n => n.Key < totNod).ToDictionary(n => n.Key, n => n.Value.Where(i => i < totSmp).ToList());
                Bck.Smp[lvl] = joints.Smp[lvl].Where(s => s.Key < totSmp).ToDictionary(s => s.Key, s => s.Value);
            }
        }

        /// <summary>
        /// Puts the nodes and simplexes of the joint elements back in the background
        /// </summary>
        public void SplitJoints()
        {
            if (joints == null) return;
            Bck.NodCrd = joints.NodCrd;
            Bck.NodNbr = joints.NodNbr;
            Bck.NodSmp = joints.NodSmp;
            Bck.Smp = joints.Smp;
            joints = null;
        }

        #endregion

        #region Results

        /// <summary>
        /// Results of the stage with the mesh of its shapes: for each level the points of the simplexes of the shapes
        /// that have results of that level
        /// </summary>
        public StageResults FormResult(Stage stage, StageResults result, Dictionary<SynevanFeature, Type> features, Dictionary<Material, HashSet<SynevanShape>> materials)
        {
            if (result == null) result = new StageResults();
            result.CloneData(stage, features, materials);
            double scl = 1.0 / SclFct;
            for (int lvl = Dim; lvl >= 0; lvl--)
            {
                var resTyp = (EResType)lvl;
                var doms = Brp[lvl].Dom.Where(d => d.Smp.Count > 0 && d.Shp.Clone != null && result.Data.Contains(d.Shp.Clone) &&
                    d.Shp.Features.Keys.Any(t => t.GetCustomAttributes(typeof(AssociatedResType), true).Any(a => (a as AssociatedResType).ResType == resTyp))).ToList();
                if (doms.Count == 0) continue;

                var block = new ResultBlock();
                int numPnt = doms.Sum(d => d.Smp.Count(s => s.ID < Brp[lvl].TotSmp) * (lvl + 1));
                block.Points = new Point[numPnt];
                block.Indexes = new int[numPnt];
                var idx = new Dictionary<int, int>();
                int p = 0;
                foreach (var dom in doms)
                {
                    var smps = dom.Smp.Where(s => s.ID < Brp[lvl].TotSmp).ToList();
                    var shpRes = new ShapeResults { Simplexes = new int[smps.Count, lvl + 1] };
                    for (int k = 0; k < smps.Count; k++)
                        for (int s = 0; s <= lvl; s++)
                        {
                            var nod = smps[k].Nod[s];
                            if (!idx.ContainsKey(nod.ID)) idx[nod.ID] = idx.Count;
                            shpRes.Simplexes[k, s] = p;
                            block.Indexes[p] = idx[nod.ID];
                            block.Points[p++] = new Point(nod.Crd[0] * scl, nod.Crd[1] * scl);
                        }
                    block.ShapeResults[dom.Shp.Clone] = shpRes;
                    shpRes.BuildTree(dom.Shp.Clone, block.Points);
                }
                result[resTyp] = block;
            }
            return result;
        }

        #endregion

        #region Sizes and geometry

        /// <summary>
        /// Sizes of the background refined by the refinement factor
        /// </summary>
        public double[] AutoRefine()
        {
            object val = info != null ? info.GetValue("MeshRefinementFactor") : null;
            double refRto = val is double ? (double)val : 1.0;
            return Bck.NodSze.Values.Select(s => s * refRto).ToArray();
        }

        /// <summary>
        /// Two simplexes intersect when an edge of one crosses an edge of the other, or a node of one is inside the other;
        /// common nodes do not count.
        /// </summary>
        public bool SimplexIntersection(D2Simplex one, D2Simplex two)
        {
            if (!one.Box.Overlaps(two.Box)) return false;
            var segOne = Segments(one);
            var segTwo = Segments(two);
            foreach (var a in segOne)
                foreach (var b in segTwo)
                {
                    if (a.Contains(b[0]) || a.Contains(b[1])) continue;
                    double d1 = Cross(b[0].Crd, b[1].Crd, a[0].Crd), d2 = Cross(b[0].Crd, b[1].Crd, a[1].Crd);
                    double d3 = Cross(a[0].Crd, a[1].Crd, b[0].Crd), d4 = Cross(a[0].Crd, a[1].Crd, b[1].Crd);
                    if (d1 * d2 < 0 && d3 * d4 < 0) return true;
                }
            foreach (var pair in new[] { new[] { one, two }, new[] { two, one } })
                if (pair[1].Nod.Length == Dim + 1)
                    foreach (var nod in pair[0].Nod.Where(n => !pair[1].Nod.Contains(n)))
                    {
                        var shp = pair[1].GetAreaCrd(nod.Crd);
                        if (shp != null && shp.Min() > 1e-12) return true;
                    }
            return false;
        }

        private static List<DNode[]> Segments(DSimplex smp)
        {
            var seg = new List<DNode[]>();
            for (int i = 0; i < smp.Nod.Length; i++)
                for (int j = i + 1; j < smp.Nod.Length; j++)
                    seg.Add(new[] { smp.Nod[i], smp.Nod[j] });
            return seg;
        }

        private static double Cross(double[] a, double[] b, double[] c)
        {
            return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        }

        /// <summary>
        /// Number of regular simplexes of unit edges in a unit volume
        /// </summary>
        private static double VolumeFactor(int lvl)
        {
            double vol = 1.0;
            for (int k = 1; k <= lvl; k++) vol *= Math.Sqrt((k + 1) / (2.0 * k)) / k;
            return 1.0 / vol;
        }

        private static Point MidPoint(Edge edge)
        {
            return edge.Type == EdgeType.Arc ? new Point(edge.GetIntermediatePoints(1)[0, 0], edge.GetIntermediatePoints(1)[0, 1]) :
                edge.NodBgn.Position + 0.5 * (edge.NodEnd.Position - edge.NodBgn.Position);
        }

        /// <summary>
        /// Orientation of an edge in a face, such that the fronts on it point out of the face
        /// </summary>
        /// <param name="edge"></param>
        /// <param name="left">the face is on the left of the edge going from its first to its last node</param>
        private static double Orientation(Edge edge, bool left)
        {
            // the normal of the edge points to the left of its direction, or to the right (a circle turning anticlockwise: to the right)
            // the fronts point along the orientated normal
            double side;
            if (edge.IsCircle)
                side = edge.Span > 0 ? -1.0 : 1.0;
            else
            {
                var dir = edge.NodEnd.Position - edge.NodBgn.Position;
                side = edge.Normal(MidPoint(edge), true, false) * new Vector(-dir.Y, dir.X) >= 0 ? 1.0 : -1.0;
            }
            return left ? -side : side;
        }

        /// <summary>
        /// Signed area of the loop of edges of a face (anticlockwise is positive)
        /// </summary>
        private static double LoopArea(Face loop)
        {
            var pnt = new List<Point>();
            foreach (var key in loop.Edges)
            {
                var edge = key.Edge;
                var lst = new List<Point>();
                if (edge.IsCircle || edge.Type == EdgeType.Arc)
                {
                    var crd = edge.GetIntermediatePoints(16, !edge.IsCircle);
                    for (int i = 0; i < crd.GetLength(0); i++) lst.Add(new Point(crd[i, 0], crd[i, 1]));
                }
                else
                {
                    lst.Add(edge.NodBgn.Position);
                    lst.Add(edge.NodEnd.Position);
                }
                if (key.Key < 0) lst.Reverse();
                pnt.AddRange(lst);
            }
            double area = 0;
            for (int i = 0; i < pnt.Count; i++)
            {
                var a = pnt[i];
                var b = pnt[(i + 1) % pnt.Count];
                area += 0.5 * (a.X * b.Y - b.X * a.Y);
            }
            return area;
        }

        /// <summary>
        /// Area of a face without its holes
        /// </summary>
        private static double Area(Face face)
        {
            return Math.Abs(LoopArea(face)) - face.Holes.Sum(h => Math.Abs(LoopArea(h)));
        }

        #endregion
    }
}
