/*
 * Meshes one geometric shape (node, edge or face) by an advancing front built from the simplexes
 * of its child domains, and holds the size rules that steer it. Build repeats FormFront, then, per
 * front, SetNewNode (which uses GetSize, GetIdealPoint and candidate checks), UpdateMesh and
 * UpdateFront until the front is empty. Below level 2, each pass takes two consecutive children,
 * and AdjustSize may roll a pass back and rerun it with lengths stored in mesh.Brp[lvl].Len. Sizes
 * come from MeshSize features and arcs, a background tree, those stored lengths, or growth away
 * from vertex sizes. Scale moves sizes and coordinates into mesh units.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Synevan.Numeric;
using Synevan.Shapes;
using Synevan.Data;
using Synevan.Mesh;

namespace Telmeza.Mesh.D2
{
    /// <summary>
    /// D2Domain is a domain created from geometrical shapes
    /// </summary>
    public class D2Domain : DDomain
    {

        /// <summary>
        /// Orientation factors indexed in parallel with Chl: FormFront passes Orn[i] to the normals
        /// of the fronts built from child i, so both lists must stay aligned.
        /// </summary>
        public List<double> Orn { get; set; }
        /// <summary>
        /// Parent domains whose shapes give normals in ParentNormals; Correction, BackToDomain and
        /// CheckStep cast each parent shape to Edge, so at those levels every parent must be an
        /// edge.
        /// </summary>
        public List<D2Domain> Prn { get; set; }

        /// <summary>
        /// CheckSize casts this shape by level: to Node at level 0, to Edge at level 1 and to Face
        /// at level 2.
        /// </summary>
        public SynevanShape Shp { get; set; }

        /// <summary>
        /// Nodes owned by this domain: SetNewNode appends only nodes it creates, Scale scales them,
        /// and Clear truncates the list back to a start count.
        /// </summary>
        public List<D2Node> Nod { get; set; }
        /// <summary>
        /// Nodes that act as size sources: SizeFromGeometry grows sizes away from them,
        /// UpdateNodalSize caps them by their mutual distances, and Clear caps them by MaxSze.
        /// </summary>
        public HashSet<DNode> Vtx { get; set; }

        /// <summary>
        /// TakeToResults reads the AssociatedResType attribute declared on this enum member.
        /// </summary>
        public EFEType FEType { get; set; }

        /// <summary>
        /// Domain of a geometrical shape, numbered by its position in the mesh representation of its level.
        /// Sizes are in the units of the geometry until the domain is scaled to the mesh.
        /// </summary>
        /// <param name="shape">node, edge or face</param>
        /// <param name="mesh"></param>
        /// <param name="getSze">apply the size limits of the shape</param>
        public D2Domain(SynevanShape shape, SimplexMesh mesh, bool getSze = true)
            : base(mesh.Brp[shape.Lvl].Dom.Count, shape.Lvl)
        {
            // The base number is the count of domains already registered at this shape's level in
            // mesh.Brp, so it depends on the order in which domains are constructed.
            Shp = shape;
            Orn = new List<double>();
            Prn = new List<D2Domain>();
            Nod = new List<D2Node>();
            Vtx = new HashSet<DNode>();
            // Converts the global limit to geometry units, e.g. mesh.MaxSze 10 with SclFct 100
            // gives 0.1; CheckSize then tightens it in the same units because sclFct defaults to
            // 1.
            MaxSze = mesh.MaxSze / mesh.SclFct;
            if (getSze) this.CheckSize(mesh);
        }

        public bool TakeToResults(EResType resTyp)
        {
            // Feature keys are types. The check only applies when some feature type carries an
            // AssociatedResType equal to resTyp; with no such feature, the domain is always taken.
            if (Shp.Features.Keys.Any(t => t.GetCustomAttributes(typeof(AssociatedResType), true).Count() > 0 && t.FirstAttribute<AssociatedResType>().ResType ==
                resTyp))
            {
                // Looks up the enum field named by the current FEType value and compares its
                // AssociatedResType with the requested one.
                return this.FEType.GetType().GetField(this.FEType.ToString()).FirstAttribute<AssociatedResType>().ResType == resTyp;
            }
            else
                return true;
        }

        /// <summary>
        /// Check size
        /// </summary>
        /// <param name="mesh"></param>
        /// <param name="sclFct"></param>
        /// <returns></returns>
        public double CheckSize(SimplexMesh mesh, double sclFct = 1)
        {
            // Every rule takes a minimum, so MaxSze can only shrink here; sclFct converts the
            // geometric limits when the domain is already in mesh units.
            switch (Lvl)
            {
                // A node is limited only by its own MeshSize feature.
                case 0:
                    var pnt = Shp as Node;
                    if (pnt.ContainsFeature(typeof(MeshSize)))
                        MaxSze = Math.Min(MaxSze, sclFct * pnt.FeatureOfType<MeshSize>().MaxSize);
                    break;
                case 1:
                    var ln = Shp as Edge;
                    if (ln.ContainsFeature(typeof(MeshSize)))
                        MaxSze = Math.Min(MaxSze, sclFct * ln.FeatureOfType<MeshSize>().MaxSize);
                    // An arc is limited to a twelfth of its full circle and to half its length;
                    // radius 1 gives 2π/12 ≈ 0.524, and a 0.6 long arc then gets 0.3.
                    if (ln.Type == EdgeType.Arc)
                        MaxSze = Math.Min(Math.Min(MaxSze, sclFct * 2 * Math.PI * ln.Radius / 12), sclFct * ln.Length / 2);
                    // Halving the length forces at least two segments on each edge, so a corner
                    // can later be split at the midpoint nodes.
                    if (mesh.SplitCorners == EYesNo.Yes)
                        MaxSze = Math.Min(MaxSze, sclFct * ln.Length / 2);
                    // A fan of 60 degrees or less at either end node also forces at least two
                    // segments.
                    if (ln.NodBgn != null && ln.NodBgn.ContainsFeature(typeof(MeshFan)) && ln.NodBgn.FeatureOfType<MeshFan>().FanAngle <= 60.0)
                        MaxSze = Math.Min(MaxSze, sclFct * ln.Length / 2);
                    if (ln.NodEnd != null && ln.NodEnd.ContainsFeature(typeof(MeshFan)) && ln.NodEnd.FeatureOfType<MeshFan>().FanAngle <= 60.0)
                        MaxSze = Math.Min(MaxSze, sclFct * ln.Length / 2);
                    break;
                case 2:
                    var fc = Shp as Face;
                    if (fc.ContainsFeature(typeof(MeshSize)))
                        MaxSze = Math.Min(MaxSze, sclFct * fc.FeatureOfType<MeshSize>().MaxSize);
                    // A face bounded by a single arc edge (a full circle) uses the same
                    // twelfth-of-circumference limit as arcs.
                    if (fc.Edges.Count == 1 && fc.Edges.First.Value.Edge.Type == EdgeType.Arc)
                        MaxSze = Math.Min(MaxSze, sclFct * 2 * Math.PI * fc.Edges.First.Value.Edge.Radius / 12);
                    break;
            }
            return MaxSze;
        }

        /// <summary>
        /// Size to children
        /// </summary>
        /// <param name="maxSze"></param>
        public void SizeToChildren(double maxSze)
        {
            // Walks the whole subtree, capping each descendant's MaxSze and its nodes' sizes at
            // maxSze.
            foreach (D2Domain dom in Chl)
            {
                dom.MaxSze = Math.Min(dom.MaxSze, maxSze);
                foreach (var nod in dom.Nod)
                    nod.Sze = Math.Min(nod.Sze, maxSze);
                dom.SizeToChildren(maxSze);
            }
            // With exactly one node, MaxSze is replaced by that node's size rather than capped.
            if (Nod.Count == 1) MaxSze = Nod[0].Sze;
        }

        public void UpdateNodalSize()
        {
            // Checks each unordered pair once; vertices at (0,0) and (3,4) with sizes 10 both end
            // up with size 5.
            var vtx = Vtx.ToArray();
            for (int i = 0; i < vtx.Length; i++)
            {
                var atI = vtx[i] as D2Node;
                for (int j = i + 1; j < vtx.Length; j++)
                {
                    var atJ = vtx[j] as D2Node;
                    var dif = Vec.Minus(atI.Crd, atJ.Crd, null);
                    var len = Math.Sqrt(dif.DotProduct(dif));
                    atI.Sze = Math.Min(atI.Sze, len);
                    atJ.Sze = Math.Min(atJ.Sze, len);
                }
            }
        }

        /// <summary>
        /// Scale
        /// </summary>
        /// <param name="sclFct"></param>
        /// <param name="back"></param>
        /// <param name="nodScl"></param>
        /// <param name="szeScl"></param>
        /// <returns></returns>
        public D2Domain Scale(double sclFct, Back back, bool nodScl = true, bool szeScl = true)
        {
            double backSze;
            // The background is used only when it exists and has a search tree.
            bool withBackg = back != null && back.Tre != null;
            // szeScl scales MaxSze and node sizes, nodScl scales coordinates; the two are
            // independent, so either can be applied alone.
            if (szeScl) MaxSze *= sclFct;
            foreach (var nod in this.Nod)
            {
                if (szeScl) nod.Sze *= sclFct;
                if (nodScl) nod.Crd = Vec.Multiply(nod.Crd, sclFct);
                if (withBackg)
                {
                    // The lookup happens after the coordinates are scaled, so the background is
                    // queried in mesh units; a returned size of 0 leaves the scaled size
                    // unchanged.
                    backSze = back.FindBackSize(nod.Crd);
                    if (backSze != 0) nod.Sze = backSze;
                }
            }
            foreach (DSimplex smp in this.Smp)
            {
                // When coordinates moved, each simplex box is rebuilt from its nodes; otherwise
                // the existing box is only scaled by the factor.
                if (nodScl)
                {
                    smp.Box.Reset();
                    foreach (DNode nod in smp.Nod) smp.Box.Union(nod.Crd);
                }
                else
                    smp.Box.Scale(sclFct);
            }
            // Returns this domain so calls can be chained.
            return this;
        }

        public bool IntersectsWith(D2Domain other, SimplexMesh mesh)
        {
            // The shape bounds act as a cheap rejection; only when they overlap are all simplex
            // pairs tested through mesh.SimplexIntersection, stopping at the first hit.
            if (Shp.Bounds.IntersectsWith(other.Shp.Bounds))
            {
                for (int i = 0; i < this.Smp.Count; i++)
                {
                    var atI = this.Smp[i] as D2Simplex;
                    for (int j = 0; j < other.Smp.Count; j++)
                    {
                        var atJ = other.Smp[j] as D2Simplex;
                        if (mesh.SimplexIntersection(atI, atJ))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Determine if a domain uses the primitive element
        /// </summary>
        /// <returns></returns>
        public bool IsPrimitive()
        {
            // A Connector or FixedEndAnchor feature marks the domain as primitive; Build then
            // succeeds without meshing it.
            if (this.Shp.ContainsFeature(typeof(Connector)))
                return true;
            if (this.Shp.ContainsFeature(typeof(FixedEndAnchor)))
                return true;
            return false;
        }

        /// <summary>
        /// Reorder Line Simplexes compatible with Loft surface
        /// </summary>
        /// <param name="mesh"></param>
        public void OrderSimplexes(SimplexMesh mesh)
        {
            // Only edge domains are reordered.
            if (this.Lvl != 1) return;
            SortedDictionary<double, DSimplex> dicSmp = new SortedDictionary<double, DSimplex>();
            foreach (D2Simplex s in this.Smp)
            {
                // Each simplex center is brought back to geometry units and projected onto the
                // shape; its first parameter becomes the sort key.
                double[] prj = this.Shp.ProjectPoint(Vec.Divide(s.Cnt, mesh.SclFct).ToPoint(), true);
                // The SortedDictionary orders the simplexes by ascending parameter; equal
                // parameters keep only the simplex stored last.
                dicSmp[prj[0]] = s;
            }
            this.Smp = dicSmp.Values.ToList();
        }

        /// <summary>
        /// Build
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public bool Build(int lvl, SimplexMesh mesh)
        {
            // A primitive domain reports success without generating simplexes.
            if (this.IsPrimitive()) return true;

            D2Node curNod = null;
            Front curFrt = null;
            D2Simplex curSmp = null, fanIfc = null;
            int curChlNmb = 0, strChlNmb = 0;
            // Counts taken before meshing mark where the current pass starts, so AdjustSize and
            // Clear can drop only what this pass added.
            int strSmp = this.Smp.Count;
            int strIfc = this.Ifc.Count;
            int strNod = this.Nod.Count;
            // Clears prescribed lengths so the first pass sizes from background or geometry;
            // AdjustSize fills them only for a rerun.
            mesh.Brp[lvl].Len = null;
            double maxSze, totVol, newSze;
            double[] lstSze = new double[2], lstVol = new double[2];
            FrontKeeper frt = new FrontKeeper();
            // Below level 2, the loop repeats while AdjustSize asks for a rerun or the last child
            // has not yet been reached. AdjustSize is evaluated first, so it runs after every
            // pass. Level 2 makes a single pass.
            do
            {
                Tree frtTre = null;
                // The front tree is rebuilt for every pass from the children chosen by curChlNmb.
                this.FormFront(lvl, frt, ref frtTre, ref curChlNmb, mesh);
                bool found = true;
                totVol = 0;
                newSze = 0;
                maxSze = 0;
                // Passes !found so the keeper knows the previous front got no node when choosing
                // the next one.
                while ((curFrt = frt.Next(curFrt, mesh, !found)) != null)
                {
                    // newSze receives the proposed step length from GetIdealPoint, which
                    // StoreVolume records beside the actual simplex size.
                    curNod = this.SetNewNode(lvl, frt, frtTre, curFrt, ref fanIfc, ref newSze, ref found, mesh) as D2Node;
                    if (found)
                    {
                        // maxSze collects the largest simplex size created in this pass.
                        curSmp = this.UpdateMesh(lvl, curNod, curFrt, mesh, ref maxSze);
                        // A front that ends up with too few neighbors aborts the whole Build with
                        // false.
                        if (!this.UpdateFront(lvl, curNod, curFrt, curSmp, frt, frtTre, mesh))
                            return false;
                        // On edges, the last simplex's absolute size and the proposed step are
                        // kept as the last two samples for AdjustSize.
                        if (lvl == 1) this.StoreVolume(ref totVol, lstVol, lstSze,
                            Math.Abs(this.Smp.Last().Sze), newSze);
                        // Each use of a fan lowers its remaining element count, never below 1.
                        if (fanIfc != null) fanIfc.ID = Math.Max(1, fanIfc.ID - 1);

                    }
                    else
                        mesh.Idle++;
                    // The pass ends once no front is left.
                    if (frt.Count == 0) break;
                }
            } while (lvl < 2 && (this.AdjustSize(lvl, ref strChlNmb, ref curChlNmb, this.Smp, totVol,
          lstSze, lstVol, mesh, ref strSmp, ref strIfc, ref strNod) || strChlNmb != this.Chl.Count - 1));
            // Corner splitting runs only on the domain at the mesh dimension and only when
            // requested.
            if (Lvl == mesh.Dim && mesh.SplitCorners == EYesNo.Yes) this.SplitCorners(mesh);
            // An empty result counts as failure.
            return (this.Smp.Count > 0);
        }

        /// <summary>
        /// Split Corners
        /// </summary>
        /// <param name="mesh"></param>
        public void SplitCorners(SimplexMesh mesh)
        {
            // For each level-0 descendant, the simplexes with its first simplex as a face are the
            // edges meeting at that vertex.
            foreach (DDomain vtx in this.GetChildren(0, new HashSet<DDomain>()))
            {
                var atVtx = vtx.Smp[0].Sup.ToArray();
                for (int i = 0; i < atVtx.Length; i++)
                {
                    var supI = atVtx[i].Sup.ToList();
                    for (int j = i + 1; j < atVtx.Length; j++)
                    {
                        var supJ = atVtx[j].Sup.ToList();
                        foreach (var sI in supI)
                        {
                            foreach (var sJ in supJ)
                            {
                                // A simplex supported by two of those edges is a corner element.
                                // The Contains test restricts splitting to this domain's simplexes
                                // and skips ones already replaced.
                                if (sI == sJ && this.Smp.Contains(sI))
                                {
                                    // The pieces from Split are added first; then the old simplex
                                    // is detached from its faces and removed.
                                    this.Smp.AddRange((sI as D2Simplex).Split(0, this, mesh));
                                    foreach (var ifc in sI.Fce) ifc.Sup.Remove(sI);
                                    this.Smp.Remove(sI);
                                }
                            }
                        }
                    }
                }
            }
        }

        #region volume based adaptive meshing

        /// <summary>
        /// Adjust Size
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="domIni"></param>
        /// <param name="domNmb"></param>
        /// <param name="smp"></param>
        /// <param name="totVol"></param>
        /// <param name="lstSze"></param>
        /// <param name="lstVol"></param>
        /// <param name="mesh"></param>
        /// <param name="smpStr"></param>
        /// <param name="ifcStr"></param>
        /// <param name="nodStr"></param>
        /// <returns></returns>
        public bool AdjustSize(int lvl, ref int domIni, ref int domNmb, List<DSimplex> smp, double totVol, double[] lstSze, double[] lstVol, SimplexMesh mesh, ref int smpStr, ref int ifcStr, ref int nodStr)
        {
            // Decides whether the last pass is redone with corrected lengths (true) or accepted
            // (false), and updates the start counters and the child index to match.
            bool bRtr = false;
            int curSmp = smp.Count;
            double[] trySze = new double[lstVol.Length];
            // Needs two stored samples, which means at least two simplexes; with fewer, the pass
            // is always accepted.
            if (lstVol[0] > 0)
            {
                // prvVol sums proposed minus actual sizes of the last two samples, and corVol
                // rescales the total. Example: totVol 9, lstSze {1.2, 1.5}, lstVol {1.0, 1.0}
                // gives prvVol 0.7 and corVol = 9/9.7 ≈ 0.928.
                double prvVol = (lstSze.Minus(lstVol, trySze).Sum());
                double corVol = totVol / (prvVol + totVol);
                // A correction of more than 1% triggers a rerun.
                if (Math.Abs(corVol - 1) > 0.01)
                {
                    // One prescribed length per simplex plus one; GetSize reads entry Smp.Count
                    // while the pass is redone.
                    mesh.Brp[lvl].Len = new double[curSmp + 1];
                    // The final entry keeps the last proposed step unchanged.
                    mesh.Brp[lvl].Len[curSmp] = lstSze[1];
                    int cSmp = smp.Count - 1;
                    // The last two entries come from the stored proposed sizes, scaled by corVol,
                    // with the sign of the matching simplex size.
                    for (int i = curSmp - 1; i >= curSmp - 2; i--)
                    {
                        mesh.Brp[lvl].Len[i] = lstSze[2 - curSmp + i] * corVol * Math.Sign(smp[cSmp--].Sze);
                    }
                    // Earlier entries use the absolute size of each existing simplex times corVol,
                    // again keeping its sign.
                    for (int i = curSmp - 3; i >= 0; i--)
                    {
                        mesh.Brp[lvl].Len[i] = Math.Abs(smp[cSmp].Sze) * corVol * Math.Sign(smp[cSmp--].Sze);
                    }
                    bRtr = true;
                }
            }
            if (bRtr)
            {
                // A rerun removes everything the pass added, resets the sample buffers and moves
                // the child index back to the pass start.
                this.Clear(double.MaxValue, smpStr, ifcStr, nodStr);
                lstSze.Init();
                lstVol.Init();
                domNmb = domIni;
            }
            else
            {
                // On acceptance the next pass starts from the current child and the current
                // counts, and the prescribed lengths are dropped.
                domIni = domNmb;
                smpStr = this.Smp.Count;
                ifcStr = this.Ifc.Count;
                nodStr = this.Nod.Count;
                mesh.Brp[lvl].Len = null;
                if (mesh.Bck == null)
                {
                    // Without a background, the mesh keeps a running range of the last sample
                    // sizes.
                    mesh.MaxNewSze = Math.Max(mesh.MaxNewSze, lstVol[1]);
                    mesh.MinNewSze = Math.Min(mesh.MinNewSze, lstVol[1]);
                }
            }
            return bRtr;
        }

        /// <summary>
        /// Keeps a two-entry history (index 1 newest) of simplex sizes and proposed sizes, and
        /// accumulates the total size.
        /// </summary>
        public void StoreVolume(ref double totVol, double[] lstVol, double[] lstSze, double smpVol, double eltSze)
        {
            lstVol[0] = lstVol[1];
            lstSze[0] = lstSze[1];
            lstVol[1] = smpVol;
            lstSze[1] = eltSze;
            totVol += smpVol;
        }
        #endregion

        #region Regular meshing

        /// <summary>
        /// Forms the front from the simplexes of the child domains
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="frt"></param>
        /// <param name="curChlNmb"></param>
        /// <param name="mesh"></param>
        public void FormFront(int lvl, FrontKeeper frt, ref Tree frtTre, ref int curChlNmb, SimplexMesh mesh)
        {
            // Builds the front from child simplexes, records the size range, builds a search tree
            // over it and hands it to the keeper.
            LinkedList<Front> chlFrt = new LinkedList<Front>();
            // Resets the static counter of Front before new fronts are created.
            Front.nmb = 0;
            // The bounding box is collected only when no tree is passed in; Build always passes
            // null.
            Box frtBox = frtTre == null ? new Box(2) : null;
            int sta = curChlNmb;
            // On level 1, only two consecutive children are used, e.g. with three vertex children
            // the passes take (0,1) and then (1,2); other levels take all children from sta on.
            int end = lvl == 1 ? Math.Min(curChlNmb + 1, this.Chl.Count - 1) : this.Chl.Count - 1;
            for (int i = sta; i <= end; i++)
            {
                var child = this.Chl[i] as D2Domain;
                double ori = this.Orn[i];
                // Reorders the child's parent list to follow the order of this domain's parents.
                child.SyncParents(lvl, this);
                foreach (D2Simplex smp in child.Smp)
                {
                    // Each child simplex is tagged with its child domain; GetSize later treats
                    // such fronts with a size ratio of 1.
                    smp.Dom = child;
                    Front fnt = new Front(smp);
                    chlFrt.AddLast(fnt);
                    frt.Min = Math.Min(fnt.Smp.Sze, frt.Min);
                    frt.Max = Math.Max(fnt.Smp.Sze, frt.Max);
                    if (frtTre == null) frtBox.Union(fnt.Box);
                    // The normal is oriented by the child's Orn factor and parents; on edges it is
                    // checked further, flagging the first child of the pass.
                    fnt.Normal(lvl, ori, child.Prn, mesh.SclFct);
                    if (lvl == 1) fnt.CheckNormal(child.Prn, mesh.SclFct, child.Shp, i == sta);
                }
            }
            // The next accepted pass starts at the last child used here, so consecutive segments
            // share a vertex.
            curChlNmb = end;
            chlFrt.FindNeighbors(lvl);
            // Enlarging by mesh.MaxSze keeps candidate nodes near the border inside the tree's
            // box.
            frtBox.Enlarge(mesh.MaxSze);
            frtTre = Tree.MakeTree((chlFrt).ToArray(), 2, mesh.FrtTreCel, mesh.FrtTreChl, frtBox);
            frt.Init(lvl, chlFrt, mesh);
        }

        /// <summary>
        /// Updates the Neighbor List Searches for new connections. 
        /// Update Front takes the neighbors out of the neighbors list.
        /// Simplexes are placed in a loft surface and added to domain.
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="newNod"></param>
        /// <param name="curFrt"></param>
        /// <param name="curSmp"></param>
        /// <param name="mesh"></param>
        /// <returns></returns>
        public bool UpdateFront(int lvl, D2Node newNod, Front curFrt, D2Simplex curSmp, FrontKeeper frt, Tree frtTre, SimplexMesh mesh)
        {
            // Replaces the consumed front with new fronts at the new node and links faces and
            // supports. It returns false when a new front gets fewer than lvl neighbors.
            Front fnt = null;
            D2Simplex ifc = null;
            // With one front left, a single interface is made from the new node alone, and the
            // current front stays in the keeper with its ID sign and normal reversed.
            if (frt.Count == 1)
            { // check current node for other connections
                D2Node[] endNod = new D2Node[lvl];
                endNod[0] = newNod;
                ifc = new D2Simplex(endNod, mesh.Brp[lvl - 1].NodSet);
                this.Ifc.Add(ifc);
                fnt = new Front(ifc);
                curSmp.Fce.Add(ifc);
                ifc.Sup.Add(curSmp);
                fnt.Normal(lvl, 1, Prn, mesh.SclFct, curSmp.Cnt);
                // A negative front ID marks reversed orientation; the new front inherits that sign
                // and flips its normal to match.
                fnt.ID = curFrt.ID < 0 ? -fnt.ID : fnt.ID;
                fnt.Nor = curFrt.ID < 0 ? fnt.Nor.Negate() : fnt.Nor;
                curFrt.Nor.Negate();
                curFrt.ID = -curFrt.ID;
                fnt.MakeNeighbors(curFrt);
                frt.Add(fnt, frtTre, mesh);
            }
            else
            {
                // Otherwise, one interface is made per neighbor, joining the new node to the nodes
                // the neighbor shares with the current front.
                var neibrs = new List<Front>();
                foreach (var oldFnt in curFrt.Nbr)
                {
                    var oldSmp = oldFnt.Key as D2Simplex;
                    var keeFnt = oldFnt.Value.Frt;
                    // numCon is lvl - 1 at most: one shared node on level 2 and none on level 1,
                    // where oldSmp becomes null.
                    var numCon = Math.Min(lvl - 1, oldSmp.Nod.Length);
                    oldSmp = numCon == 0 ? null : oldSmp;
                    D2Node[] ifcNod = new D2Node[lvl];
                    ifcNod[0] = newNod;
                    for (int i = 0; i < numCon; i++) ifcNod[i + 1] = oldSmp.Nod[i] as D2Node;
                    // If the neighbor front already contains the new node, the new simplex closes
                    // against it; it becomes a face and that front leaves the keeper.
                    if (keeFnt.Smp.Nod.Contains(newNod))
                    { // frame is complete
                        curSmp.Fce.Add(keeFnt.Smp);
                        keeFnt.Smp.Sup.Add(curSmp);
                        frt.Remove(keeFnt, frtTre);
                    }
                    else
                    {
                        ifc = new D2Simplex(ifcNod, mesh.Brp[lvl - 1].NodSet);
                        this.Ifc.Add(ifc);
                        if (lvl > 1)
                        {
                            // On faces, the interface inherits the front simplex ID, raised by one
                            // when positive and no fan is active.
                            ifc.ID = curFrt.Smp.ID;
                            if (ifc.ID > 0 && frt.Fan.Count == 0)
                            {
                                ifc.ID = curFrt.Smp.ID + 1;
                            }
                        }
                        fnt = new Front(ifc);
                        curSmp.Fce.Add(ifc);
                        ifc.Sup.Add(curSmp);
                        fnt.Normal(lvl, 1, Prn, mesh.SclFct, curSmp.Cnt);
                        // Orientation sign and normal flip follow the current front, as in the
                        // single-front case.
                        fnt.ID = curFrt.ID < 0 ? -fnt.ID : fnt.ID;
                        fnt.Nor = curFrt.ID < 0 ? fnt.Nor.Negate() : fnt.Nor;
                        fnt.MakeNeighbors(keeFnt, oldSmp);
                        neibrs.Add(fnt);
                    }
                }
                // New fronts are linked to each other and to fronts already at the new node before
                // being added.
                var alrFrt = newNod.Frt.ToArray();
                FrontExtensions.UpdateNeighbors(lvl, neibrs, alrFrt);
                foreach (var keeFnt in neibrs)
                {
                    if (keeFnt.Nbr.Count < lvl)
                        return false;
                    frt.Add(keeFnt, frtTre, mesh);
                }
                // The current front is removed; afterwards, the last inner front whose simplex
                // contains the new node is removed as well.
                frt.Remove(curFrt, frtTre); curFrt = null;
                foreach (var islFnt in frt.Inn.Where(front => front.Smp.Nod.Contains(newNod)))
                    curFrt = islFnt;
                if (curFrt != null)
                    frt.Remove(curFrt, frtTre);
            }
            return true;
        }

        /// <summary>
        /// Creates a new Simplex connection from the current front.
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="curNod"></param>
        /// <param name="curFrt"></param>
        /// <param name="mesh"></param>
        /// <param name="newSze"></param>
        /// <returns></returns>
        public D2Simplex UpdateMesh(int lvl, D2Node curNod, Front curFrt, SimplexMesh mesh, ref double newSze)
        {
            // Builds the new simplex from the chosen node followed by the front nodes, using the
            // node set of that node count, e.g. a two-node front gives a three-node simplex.
            int ind = curFrt.Smp.Nod.Length;
            var ids = new D2Node[ind + 1];
            // A node without an ID takes the ID of the front simplex.
            if (curNod.ID == 0) curNod.ID = curFrt.Smp.ID;
            ids[0] = curNod;
            for (int i = 1; i <= ind; i++) ids[i] = curFrt.Smp.Nod[i - 1] as D2Node;
            D2Simplex smp = new D2Simplex(ids, mesh.Brp[curFrt.Smp.Nod.Length].NodSet);
            // newSze is a running maximum over calls, not the size of this simplex alone.
            newSze = Math.Max(newSze, smp.Sze);
            smp.Fce.Add(curFrt.Smp);
            curFrt.Smp.Sup.Add(smp);
            this.Smp.Add(smp);
            return smp;
        }

        /// <summary>
        /// Clears new simplexes.
        /// </summary>
        /// <param name="smpStr"></param>
        /// <param name="ifcStr"></param>
        /// <param name="nodStr"></param>
        public void Clear(double newSze = double.MaxValue, int smpStr = 0, int ifcStr = 0, int nodStr = 0)
        {
            // Removes simplexes from the end down to smpStr, so indices stay valid, clearing their
            // nodes' front lists and detaching them from their faces. Defaults clear everything.
            for (int i = this.Smp.Count - 1; i >= smpStr; i--)
            {
                var smp = this.Smp[i] as D2Simplex;
                foreach (D2Node nod in smp.Nod)
                {
                    if (nod.Frt != null) nod.Frt.Clear();
                }
                foreach (var fnt in smp.Fce)
                    (fnt as D2Simplex).Sup.Remove(smp);
                this.Smp.RemoveAt(i);
            }
            // Interfaces and nodes are truncated to their start counts in the same way.
            for (int i = this.Ifc.Count - 1; i >= ifcStr; i--)
                this.Ifc.RemoveAt(i);
            for (int i = this.Nod.Count - 1; i >= nodStr; i--)
                this.Nod.RemoveAt(i);
            // A finite newSze also caps MaxSze and every vertex size.
            if (newSze < double.MaxValue)
            {
                MaxSze = Math.Min(MaxSze, newSze);
                foreach (D2Node p in this.Vtx)
                    p.Sze = Math.Min(p.Sze, MaxSze);
            }
        }

        /// <summary>
        /// Creates and sets a new node from the Front List.
        /// Tries ideal element regular triangle/quad.
        /// Second check with geometric neibrs.
        /// Third check half step, +Front angle.
        /// Forth case smooths existing node.
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="curFrt"></param>
        /// <param name="mesh"></param>
        /// <param name="fanIfc"></param>
        /// <param name="proSze"></param>
        /// <param name="found"></param>
        /// <returns></returns>
        public DNode SetNewNode(int lvl, FrontKeeper frt, Tree frtTre, Front curFrt, ref D2Simplex fanIfc, ref double proSze, ref bool found, SimplexMesh mesh)
        {
            // Tries candidate sources in a fixed order and returns the first one accepted. Only
            // newly created nodes (the ideal point or trial nodes) are added to Nod. If none is
            // accepted, found is false.
            double[] idlCrd = new double[2];
            double[] cntCrd = new double[2];
            HashSet<DNode> trlNod = new HashSet<DNode>();
            HashSet<TreeObject> nbrFrt = new HashSet<TreeObject>();
            // szeRto starts at 2 so the search loop runs at least once.
            double eltSze = 0, grdSze = 0, frtSze = 0, fanAng = 0, szeRto = 2, nbrSze = double.MaxValue; // Values are changed in the call below
            DNode cndNod = null;
            fanIfc = null;
            found = true;
            this.GetSize(lvl, ref grdSze, ref eltSze, ref frtSze, mesh, curFrt, null, frt);
            this.GetIdealPoint(lvl, frt, curFrt, ref eltSze, ref grdSze, ref proSze, ref idlCrd, ref cntCrd, ref fanAng, ref fanIfc, mesh: mesh);
            // The search radius is 1.5 times the larger of grid and front size, times the simplex
            // height factor of the level.
            double tstSze = 1.5 * Math.Max(grdSze, frtSze) * DSimplex.SmpHgt[lvl];  // Initial test size
            var srcBox = curFrt.SetSearchBox(idlCrd, tstSze);             // Search box enlarged for border situations
            // The box grows until no found front exceeds 1.5 times the test size. Example: test
            // size 1 and largest front 3 enlarge the box by 1 and set the test size to 3; the next
            // search then stops unless a larger front appears.
            while (szeRto > 1.5) // Search while nbrFrt continues to grow
            {
                nbrFrt.Clear();
                frtTre.BoxSearch(nbrFrt, srcBox);
                nbrSze = nbrFrt.Select(nbr => (nbr as Front).Smp.Sze).ToArray().Max();
                szeRto = nbrSze / tstSze;
                if (szeRto > 1.5) // Avoids changing of the interval
                {
                    srcBox.Enlarge(0.5 * (nbrSze - tstSze));
                    tstSze = nbrSze;
                }
            }
            // Nodes of geometric neighbor fronts become candidates for a later check.
            HashSet<DNode> geoNbr = curFrt.GetNeighborNodes(lvl, ref nbrFrt);
            // Connecting to outright neighbor nodes is skipped while prescribed lengths are in
            // force.
            if (mesh.Brp[lvl].Len == null && curFrt.CheckOutrightNeighbors(lvl, frt, eltSze, nbrFrt, trlNod, ref cndNod, geoNbr, fanAng, mesh))
                return cndNod;

            // Checks candidates gathered so far before creating any node; the last flag is set
            // when the number of found fronts differs from lvl.
            if (curFrt.ValidSuitable(lvl, this, mesh, grdSze, eltSze, frtSze, trlNod, nbrFrt, geoNbr, ref cndNod, true, true, false, false, true, nbrFrt.Count != lvl))
                return cndNod;

            // The ideal point becomes a trial node with the element size.
            D2Node ndc = new D2Node(idlCrd);
            ndc.Sze = eltSze;
            trlNod.Add(ndc);
            if (curFrt.ValidSuitable(lvl, this, mesh, grdSze, eltSze, frtSze, trlNod, nbrFrt, geoNbr, ref cndNod, true, true, true, false, true, false))
            {
                this.Nod.Add(cndNod as D2Node);
                // An accepted new node gets, as its size, the grid size at its own position; the
                // argument order places its size in the grdSze slot.
                this.GetSize(lvl, ref (cndNod as D2Node).sze, ref grdSze, ref frtSze, mesh, null, cndNod.Crd);
                return cndNod;
            }
            // Falls back to existing geometric neighbor nodes as candidates.
            if (curFrt.ValidSuitable(lvl, this, mesh, grdSze, eltSze, frtSze, geoNbr, nbrFrt, geoNbr, ref cndNod, true, true, false, true, true, true))
                return cndNod;
            // Trial nodes built between the front center and the ideal point are the last attempt.
            trlNod = curFrt.SetTrialNodes(lvl, cntCrd, idlCrd, trlNod, this, mesh.SclFct);
            if (curFrt.ValidSuitable(lvl, this, mesh, grdSze, eltSze, frtSze, trlNod, nbrFrt, geoNbr, ref cndNod, true, true, true, false, true, true))
            {
                this.Nod.Add(cndNod as D2Node);
                this.GetSize(lvl, ref (cndNod as D2Node).sze, ref grdSze, ref frtSze, mesh, null, cndNod.Crd);
                return cndNod;
            }
            found = false;
            return cndNod;
        }

        /// <summary>
        /// Computes the grid size at a test point and the element size for the front, in that order
        /// of priority: prescribed lengths, background, then growth from vertices.
        /// </summary>
        public void GetSize(int lvl, ref double grdSze, ref double eltSze, ref double frtSze, SimplexMesh mesh, Front curFrt = null, double[] curPnt = null, FrontKeeper frt = null)
        {
            var grdSzeAvg = 0.0;
            var tstCrd = new double[2];
            grdSze = 0;
            if (curFrt != null)
            {
                // The front simplex has lvl nodes, so this is their average size.
                foreach (D2Node nod in curFrt.Smp.Nod) grdSzeAvg += nod.Sze;
                grdSzeAvg /= lvl;
                if (lvl > 1) frtSze = curFrt.Smp.Sze;
                // The test point lies ahead of the front center along the negated normal, by the
                // simplex height of the lower level times the average size over lvl + 1.
                tstCrd = curFrt.Nor.Multiply(-DSimplex.SmpHgt[lvl - 1] * grdSzeAvg / (lvl + 1), tstCrd).Plus(curFrt.Smp.Cnt, tstCrd);
            }
            if (curPnt != null) tstCrd = curPnt;
            // A prescribed length is read at the index of the simplex about to be created.
            if (mesh.Brp[lvl].Len != null)
                grdSze = Math.Abs(mesh.Brp[lvl].Len[this.Smp.Count]);
            else if (mesh.Bck != null)
            {
                var bck = Math.Min(MaxSze, mesh.Bck.FindBackSize(tstCrd));
                // With a background, the size is capped by MaxSze and averaged with the front's
                // node sizes when those are known and nonzero.
                grdSze = curFrt == null || grdSzeAvg == 0 ? bck : 0.5 * (grdSzeAvg + bck);
            }
            else
                SizeFromGeometry(ref grdSze, tstCrd, mesh);
            // Without an active fan, a positive front ID is cleared when the front is larger than
            // half the grid size.
            if (frt != null && (frt.Fan.Count == 0) && curFrt != null && curFrt.Smp.ID > 0 && frtSze > 0.5 * grdSze)
                curFrt.Smp.ID = 0;
            eltSze = grdSze;

            // Fronts from child simplexes use ratio 1, which forces the element size to the front
            // size. Otherwise, e.g. MaxRto 1.5, front 2 and grid 5 give max(1.33, min(5, 3)) = 3.
            double domRto = (curFrt != null && curFrt.Smp.Dom != null) ? 1.0 : mesh.MaxRto;
            if (frtSze > 0 && curFrt != null && curFrt.Smp.ID == 0)
                eltSze = Math.Max(frtSze / domRto, Math.Min(grdSze, domRto * frtSze));
        }

        /// <summary>
        /// Starts from the smaller maximum and caps it by growth from each vertex with a finite
        /// positive size; MaxRto must exceed 1 for the logarithm base.
        /// </summary>
        public void SizeFromGeometry(ref double pntSze, double[] pntCrd, SimplexMesh mesh)
        {
            pntSze = Math.Min(MaxSze, mesh.MaxSze);
            foreach (D2Node vtx in Vtx)
            {
                double vtxSze = vtx.Sze;
                if (vtxSze > 0 && vtxSze < double.MaxValue)
                {
                    var dif = Vec.Minus(vtx.Crd, pntCrd, null);
                    var len = Math.Sqrt(dif.DotProduct(dif));
                    var lgR = Math.Log10(len / vtxSze * (mesh.MaxRto - 1) + 1) / Math.Log10(mesh.MaxRto);
                    // The expression reduces to s + d(MaxRto - 1): vertex size 1, MaxRto 1.2 and
                    // distance 5 give 1 + 5 × 0.2 = 2.
                    pntSze = Math.Min(pntSze, vtxSze * Math.Pow(mesh.MaxRto, lgR));
                }
            }
        }

        /// <summary>
        /// Put all parents of the new node on the same inceasing order as the existing node
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="dom"></param>
        public bool SyncParents(int lvl, D2Domain dom)
        {
            // For each parent of dom in order, its match in this list from position i on is
            // swapped into position i, so both lists share a prefix order.
            for (int i = 0; i < dom.Prn.Count; i++)
            {
                bool foundR = false;
                var domR = dom.Prn[i];
                for (int j = i; j < this.Prn.Count; j++)
                {
                    var domL = this.Prn[j];
                    if (domR == domL)
                    {
                        if (i != j)
                        {
                            var swap = this.Prn[j];
                            this.Prn[j] = this.Prn[i];
                            this.Prn[i] = swap;
                        }
                        foundR = true;
                        break;
                    }
                }
                // Returns false at the first parent of dom not found; swaps done before that
                // remain.
                if (!foundR)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Writes parent normals at pnt, scaled by orn, column by column into ma, keeping only
        /// columns that are independent of the ones already kept.
        /// </summary>
        public static void ParentNormals(List<D2Domain> prn, double orn, double[] pnt, double[,] ma)
        {
            if (prn == null) return;
            int col = 0;
            foreach (var p in prn)
            {
                Vec.CopyTo(p.Shp.Normal(pnt.ToPoint(), true, false).ToArray().Multiply(orn), ma, col);
                double[,] md = null;
                // A near-zero determinant of the product over the first col + 1 columns means the
                // new normal adds no direction, so the next parent overwrites that column.
                if (Math.Abs(Dense.Det(Dense.MatMul(ma, ma, ref md, 0, col + 1, 0, col + 1, true))) > 1e-12)
                    col++;
                // Stops once every column of ma is filled.
                if (col == ma.GetLength(1)) return;
            }
        }

        /// <summary>
        /// Locate ideal node
        /// </summary>
        /// <param name="lvl"></param>
        /// <param name="curFrt"></param>
        /// <param name="eltSze"></param>
        /// <param name="grdSze"></param>
        public void GetIdealPoint(int lvl, FrontKeeper frt, Front curFrt, ref double eltSze, ref double grdSze, ref double proSze, ref double[] idlCrd, ref double[] cntCrd, ref double fanAng, ref D2Simplex fanIfc, SimplexMesh mesh)
        {
            // Finds the ideal position of the new node and may adjust eltSze, grdSze, proSze and
            // the fan outputs. The advance direction starts opposite the front normal.
            double[] vtx1 = new double[2], vtx3 = new double[2], pnt1 = new double[2];
            Point ptCrd = new Point();
            Point frtCrd = new Point();
            Point cntPnt = new Point();
            double[] tst1 = new double[2], vecLD = new double[2], vecIF = new double[2];

            Vec.CopyTo(curFrt.Smp.Cnt, cntCrd);
            vecLD = Vec.Multiply(curFrt.Nor, -1, vecLD);
            // ideal point in the normal direction to the element
            double ideSze = DSimplex.SmpHgt[lvl] * eltSze;
            // Below level 2, without prescribed lengths, arc parents cap the step.
            if (lvl < 2 && mesh.Brp[lvl].Len == null) this.CheckStep(ref ideSze, mesh);
            double newSze = ideSze / DSimplex.SmpHgt[lvl];
            // A capped step changes element and grid size together, but only when the change
            // exceeds 1%.
            if (Math.Abs(newSze - eltSze) > 0.01 * eltSze) eltSze = grdSze = newSze;
            var curSmp = curFrt.Smp;
            proSze = eltSze;
            if (lvl > 1)
            {
                double wgh = 1.0 / Math.Max(1, lvl - 1);
                int numIfc = 0;
                foreach (var nbr in curFrt.Nbr)
                    if (nbr.Key.ID > 0) numIfc++;
                // Exactly one neighbor with a positive interface ID means a fan around that shared
                // node.
                if (numIfc == 1)
                {
                    double fanAgl = 0.0, numElm = 1.0;
                    foreach (var nbr in curFrt.Nbr)
                    {
                        var frtR = nbr.Value.Frt;
                        if (nbr.Key.ID > 0)
                        {
                            fanIfc = nbr.Key as D2Simplex;
                            fanAgl = nbr.Value.Ang;
                            // The fan needs at least ceil(angle / ideal angle) elements, and
                            // fanAng is the angle per element.
                            fanIfc.ID = Math.Max(fanIfc.ID, (int)Math.Ceiling(fanAgl / DSimplex.SmpAng[lvl]));
                            numElm = fanIfc.ID;
                            fanAng = fanAgl / numElm;
                            // The fan center becomes the base point; ptCrd is the neighbor front's
                            // other node and frtCrd the other end of the current front.
                            cntCrd = fanIfc.Cnt;
                            cntPnt = cntCrd.ToPoint();
                            foreach (var nod in frtR.Smp.Nod)
                            {
                                if (!Vec.Equal(nod.Crd, cntCrd, 1e-12))
                                {
                                    ptCrd = nod.Crd.ToPoint();
                                    break;
                                }
                            }
                        }
                        else if (nbr.Key != fanIfc)
                            frtCrd = nbr.Key.Cnt.ToPoint();
                    }
                    // With a single remaining element, the direction targets the neighbor's far
                    // node.
                    if (Math.Abs(numElm - 1.0) < 1e-8)
                        idlCrd = ptCrd.ToArray();
                    else
                    {
                        var vecCI = Point.Subtract(ptCrd, cntPnt);
                        double distCI = vecCI.Length;
                        var vecCF = Point.Subtract(frtCrd, cntPnt);
                        double distCF = vecCF.Length;
                        // The vector toward frtCrd is rotated by one fan step, taking the rotation
                        // whose direction does not face along the front normal.
                        vtx3 = vecCF.Rotate(fanAng).ToArray().Normalize(0);
                        if (vtx3.DotProduct(curFrt.Nor) > 0.0)
                            vtx3 = vecCF.Rotate(-fanAng).ToArray().Normalize(0);
                        // For steps under 0.8 rad, the length interpolates between the two
                        // distances. Example: distCF 1, distCI 2, 4 elements and 0.3 rad give 1.25
                        // × cos(0.3)^0.25 ≈ 1.236.
                        if (fanAng < 0.8)
                            ideSze = (distCF + (distCI - distCF) / numElm) * Math.Pow(Math.Cos(fanAng), 0.25);
                        idlCrd = cntCrd.Plus(vtx3.Multiply(ideSze), idlCrd);
                    }
                    // The direction is kept for the final placement, and eltSze becomes the
                    // distance from the target to frtCrd.
                    vecLD = idlCrd.Minus(cntCrd, vecLD);
                    tst1 = idlCrd.Minus(frtCrd.ToArray(), tst1);
                    eltSze = Math.Sqrt(tst1.DotProduct(tst1));

                }
                else if (frt.Ext.Count == 0)
                {
                    // Without a fan and with no external fronts, each neighbor bends the direction
                    // by how far its angle, split into whole elements, departs from the ideal
                    // angle.
                    foreach (var nBr in curFrt.Nbr)
                    {
                        var nbr = nBr.Key;
                        double nAng = nBr.Value.Ang;
                        double fAng = nAng / DSimplex.SmpAng[lvl];
                        double nNew = Math.Max(1, Math.Round(fAng, 0));
                        // Angles above 1.2 ideal steps are always split into at least two
                        // elements.
                        if (fAng > 1.2) nNew = Math.Max(2, nNew);
                        double nAngl = nAng / nNew;
                        Array.Clear(vtx1, 0, vtx1.Length);
                        foreach (var nod in nbr.Nod) Vec.Plus(vtx1, nod.Crd, vtx1);
                        Vec.Multiply(vtx1, wgh);
                        // A larger angle pulls the direction toward the neighbor's shared node and
                        // a smaller one pushes away, in proportion to the tangent difference,
                        // halved.
                        vecIF = Vec.Normalize(Vec.Minus(vtx1, curSmp.Cnt, vecIF), 0);
                        fAng = nAngl - DSimplex.SmpAng[lvl];
                        vecIF = Vec.Multiply(vecIF, Math.Tan(0.5 * DSimplex.SmpAng[lvl] + Math.Abs(fAng)) - Math.Tan(0.5 * DSimplex.SmpAng[lvl]));
                        vecIF = Vec.Multiply(vecIF, 0.5 * Math.Sign(fAng));
                        Vec.Plus(vecLD, vecIF, vecLD);
                    }
                }
                Vec.Normalize(vecLD, 0);
            }

            // On edges, the step is corrected toward the parent edges, placed, projected back onto
            // them, and proSze becomes the actual distance from the front center.
            if (lvl < 2)
            { // finalize 2D point and try correction and backprojection
                Vec.CopyTo(curFrt.Nor, tst1);
                Vec.CopyTo(vecLD, pnt1);
                Correction(Prn, curSmp.Cnt, tst1, pnt1, ideSze, mesh.SclFct);
                idlCrd = Vec.Plus(cntCrd, Vec.Multiply(pnt1, ideSze), idlCrd);
                BackToDomain(Prn, ref idlCrd, mesh.SclFct);
                pnt1 = Vec.Minus(idlCrd, curFrt.Smp.Cnt, pnt1);
                proSze = Math.Sqrt(pnt1.DotProduct(pnt1));
            }
            else
            {
                // On faces, the node is placed at ideSze along the unit direction from the base
                // point, which is the fan center when a fan is active.
                idlCrd = vecLD.Multiply(ideSze, idlCrd).Plus(cntCrd);
            }

            // With a fan and a background tree, the step is halved up to six times until the
            // background allows it. Example: step 8 with background size 1 becomes 4 and then 2,
            // where 1 ≥ 2/2 stops.
            if (lvl > 1 && frt.Fan.Count > 0 && mesh.Bck != null && mesh.Bck.Tre != null)
            {
                for (int i = 0; i < 6; i++)
                {
                    if (mesh.Bck.FindBackSize(idlCrd) >= ideSze / 2) break;
                    ideSze /= 2;
                    idlCrd = vecLD.Multiply(ideSze, idlCrd).Plus(cntCrd);
                }
            }
        }


        /// <summary>
        /// Move target point in the average of all planes.
        /// </summary>
        /// <param name="prn"></param>
        /// <param name="pnt"></param>
        public void Correction(List<D2Domain> prn, double[] pnt, double[] vec, double[] adv, double step, double sclFct)
        {
            // Works in geometry units: the step is scaled by the advance length and divided by
            // sclFct, and the point is divided likewise.
            double mdlAdv = Math.Sqrt(adv.DotProduct(adv));
            double advStp = step * mdlAdv / sclFct;
            double[] cPnt = new double[pnt.Length];
            cPnt = Vec.Divide(Vec.CopyTo(pnt, cPnt), sclFct);
            foreach (var p in prn)
            {
                // Each parent edge returns a correction, which is added to adv scaled by adv's
                // original length.
                double[] cor = (p.Shp as Edge).CorectEdge(cPnt.ToPoint(), vec.ToVector(), advStp).ToArray();
                Vec.Plus(adv, cor.Multiply(mdlAdv));
            }
        }

        /// <summary>
        /// Alternates projections onto all parent edges until the largest reported deviation is at
        /// most 1e-6, then converts back to mesh units; the loop has no iteration limit.
        /// </summary>
        public void BackToDomain(List<D2Domain> prn, ref double[] pnt, double sclFct)
        {
            Point pntR = Vec.Divide(pnt, sclFct).ToPoint();
            double maxErr;
            do
            {
                maxErr = 0;
                foreach (var p in prn)
                    maxErr = Math.Max(Math.Abs((p.Shp as Edge).BackToEdge(ref pntR)), maxErr);
            } while (maxErr > 1e-6);
            pnt = (pntR.ToArray()).Multiply(sclFct);
        }

        /// <summary>
        /// Get the tangent planes of surrounding nodes
        /// </summary>
        /// <param name="numPrn"></param>
        /// <param name="curNod"></param>
        /// <param name="frtNod"></param>
        /// <param name="edgNod"></param>
        /// <param name="fceNod"></param>
        /// <param name="smpNod"></param>
        /// <param name="ma"></param>
        /// <param name="mt"></param>
        /// <param name="smpCrd"></param>
        /// <param name="smpPrj"></param>
        /// <param name="prnMtx"></param>
        /// <param name="prnRhs"></param>
        /// <param name="fceMtx"></param>
        /// <param name="fceNor"></param>
        /// <param name="fcePrj"></param>
        /// <param name="fceRhs"></param>
        /// <param name="mesh"></param>
        public void GetTangentPlanes(int lvl, int numPrn, DNode curNod, DNode[] frtNod, DNode[] edgNod, DNode[] fceNod, DNode[] smpNod, double[,] ma, double[,] mt, double[,] smpCrd, double[,] smpPrj, double[,] prnMtx, double[] prnRhs, double[][,] fceMtx, double[][] fceNor, double[,] fcePrj, double[] fceRhs, SimplexMesh mesh)
        {

            // Builds constraint planes for a node: parent tangent planes, then one plane per face
            // of the simplex the node would form with the front nodes.
            double[] nrm = new double[2], pntCrd = new double[2];
            pntCrd = Vec.Divide(Vec.CopyTo(curNod.Crd, pntCrd), mesh.SclFct);
            // Normals are evaluated at the node's position in geometry units.
            ParentNormals(Prn, 1, pntCrd, ma);
            for (int i = 0; i < numPrn; i++)
            {
                // Each parent normal is normalized and written back, and its plane offset is taken
                // with the node's mesh coordinates.
                nrm = Vec.Normalize(Dense.CopyTo(ma, ref nrm, i, 0, -1, false), 0.0);
                prnRhs[i] = Calc.DotProduct(nrm, curNod.Crd);
                Vec.CopyTo(nrm, ma, i);
            }
            // The node comes first in both node arrays, followed by the front nodes in their
            // order.
            fceNod[0] = curNod;
            smpNod[0] = curNod;
            Vec.CopyTo(curNod.Crd, smpCrd, 0);
            for (int i = 0; i < frtNod.Length; i++)
            {
                smpNod[i + 1] = frtNod[i];
                Vec.CopyTo(frtNod[i].Crd, smpCrd, i + 1);
            }
            Dense.CopyTo(ma, ref prnMtx, 0, numPrn);
            // The simplex corners are projected into the subspace given by the parent planes.
            smpPrj = NumMethods.ProjectToSubspace(smpCrd, prnMtx, prnRhs, ref smpPrj);
            double[] avg = new double[2];
            // The average of the first fceMtx.Length projected corners serves as an interior
            // reference point.
            avg = Dense.Average(smpPrj, ref avg, 0, fceMtx.Length);
            for (int j = 0; j < fceMtx.Length; j++)
            {
                // For face j, the corners listed in SmpSet[j] form the face, and pntCrd points
                // from its first corner to the reference point.
                Dense.CopyTo(smpPrj, ref pntCrd, mesh.Brp[lvl].SmpSet[j][0]);
                pntCrd = Vec.Minus(avg, pntCrd, pntCrd);
                for (int k = 0; k < lvl; k++)
                    for (int m = 0; m < 2; m++)
                        fcePrj[k, m] = smpPrj[mesh.Brp[lvl].SmpSet[j][k], m];
                fceNor[j] = Lagrange.SmpNormal(ma, ref fceNor[j], fcePrj);
                // Normals are flipped to point toward the reference point.
                if (fceNor[j].DotProduct(pntCrd) < 0.0)
                    Vec.Negate(fceNor[j]);
                Vec.CopyTo(fceNor[j], ma, numPrn);
                // The face normal sits in column numPrn of ma, and its offset is taken at the
                // face's first corner.
                fceRhs[j] = fceNor[j].DotProduct(Dense.CopyTo(smpPrj, ref pntCrd, mesh.Brp[lvl].SmpSet[j][0]));
                // The parent normals and the face normal together are normalized and stored as the
                // face's constraint matrix.
                mt = Dense.Normalize(Dense.CopyTo(ma, ref mt, 0, numPrn + 1), numPrn + 1);
                Dense.CopyTo(mt, ref fceMtx[j], numPrn + 1, 2);
            }
        }

        /// <summary>
        /// Caps a mesh-unit step by a twelfth of each arc parent's circumference, comparing in
        /// geometry units. Example: SclFct 100, step 80 and radius 0.5 give min(0.8, 0.2618) × 100
        /// ≈ 26.18; other edge types leave the step unchanged.
        /// </summary>
        public void CheckStep(ref double step, SimplexMesh mesh)
        {
            foreach (var d in Prn)
            {
                var ln = d.Shp as Edge;
                switch (ln.Type)
                {
                    case EdgeType.Arc:
                        step = Math.Min(step / mesh.SclFct, 2 * Math.PI * ln.Radius / 12) * mesh.SclFct;
                        break;
                }
            }
        }
        #endregion
    }
}
