/*
 * Represents one element of a 2D meshing front built on a D2Simplex. It registers itself with the
 * simplex and the simplex's nodes, keeps an outward unit normal and a map from neighboring
 * simplices to FrontAngle records, and orders itself against other fronts through CompareTo.
 * Placing a new node goes through a chain of calls: GetNeighborNodes narrows the nearby fronts and
 * collects their nodes, CheckOutrightNeighbors looks for an existing node that closes the front at
 * once, and SetTrialNodes adds points toward an ideal coordinate. ValidSuitable then passes each
 * candidate through the Suit_* and Valid_* distance, crossing and angle tests, which read Nor, so
 * the normal must be set first.
 */
using System;
using System.Collections.Generic;
using Synevan.Numeric;
using Synevan.Localize;
using Synevan.Mesh;
using Synevan.Data;
using Synevan.Shapes;
using System.Windows;
using System.Linq;

namespace Telmeza.Mesh.D2
{
    /// <summary>
    /// Implements IComparable so fronts can be sorted by simplex node count, then by a size
    /// measure, then by ID.
    /// </summary>
    public class Front : TreeObject, IComparable
    {
        /// <summary>
        /// Shared by all instances and pre-incremented in the constructor, so the first front
        /// created gets ID 1.
        /// </summary>
        internal static int nmb = 0;
        public int Idx { get; set; }
        /// <summary>
        /// Breaks ties in CompareTo; CheckNormal negates it together with the normal, so a flipped
        /// front carries a negative ID.
        /// </summary>
        public int ID { get; set; }
        internal double[] nor; // Outward pointing unit normal
        /// <summary>
        /// The setter allocates nor once, sized from the first value, and afterwards copies into
        /// that same array, so arrays already returned by the getter see later updates; later
        /// values must not be longer than the first.
        /// </summary>
        public double[] Nor
        {
            get
            {
                return nor;
            }
            set
            {
                if (nor == null)
                {
                    nor = new double[value.Length];
                }
                value.CopyTo(nor);
            }
        }
        public double MinAng { get; set; }
        /// <summary>
        /// Maps each neighboring simplex to its FrontAngle, whose Ang and Frt are read by
        /// CompareTo, InsideNeighbors, CheckOutrightNeighbors and SetFan; SetFan also rewrites the
        /// ID of these keys.
        /// </summary>
        public Dictionary<DSimplex, FrontAngle> Nbr { get; set; }
        public LinkedListNode<Front> Kep { get; set; }
        public D2Simplex Smp { get; set; }
        /// <summary>
        /// Adds the front to its simplex's Frt collection and to the Frt collection of every node
        /// of the simplex, so it can be reached from either, and takes Box from the simplex.
        /// </summary>
        public Front(D2Simplex smp)
        {
            ID = ++nmb;
            Smp = smp;
            Idx = 0;
            Nbr = new Dictionary<DSimplex, FrontAngle>();
            MinAng = double.MaxValue;
            Smp.Frt.Add(this);
            foreach (D2Node nod in smp.Nod)
                nod.Frt.Add(this);
            Box = smp.Box;
        }
        /// <summary>
        /// Fewer simplex nodes sort first. At equal counts, simplices with more than one node
        /// compare the smallest Ang / max(1, key ID) over Nbr, times the simplex Sze. Example:
        /// angles 1.2 and 0.9 with key IDs 2 and 0 give min(0.6, 0.9) = 0.6, and a simplex Sze of
        /// 0.5 makes the measure 0.3. An empty Nbr leaves the measure at double.MaxValue times Sze.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is Front)
            {
                Front frt = obj as Front;
                if (this.Equals(frt))
                {
                    return 0;
                }
                else
                {
                    int itl = Smp.Nod.Length;
                    int frtLvl = frt.Smp.Nod.Length;
                    if (itl != frtLvl)
                    {
                        if (itl <= frtLvl)
                        {
                            return -1;
                        }
                        else
                        {
                            return 1;
                        }
                    }
                    else
                    {
                        double frtSze1, frtSze2;
                        if (itl > 1)
                        {
                            double brkSze1 = double.MaxValue;
                            foreach (var itr in Nbr)
                            {
                                brkSze1 = Math.Min(brkSze1, itr.Value.Ang / Math.Max(1, itr.Key.ID));
                            }
                            double brkSze2 = double.MaxValue;
                            foreach (var itr in frt.Nbr)
                            {
                                brkSze2 = Math.Min(brkSze2, itr.Value.Ang / Math.Max(1, itr.Key.ID));
                            }
                            frtSze1 = brkSze1 * Smp.Sze;
                            frtSze2 = brkSze2 * frt.Smp.Sze;
                        }
                        else
                        {
                            // For single-node simplices the measure is the node's own Sze instead.
                            frtSze1 = (Smp.Nod[0] as D2Node).Sze;
                            frtSze2 = (frt.Smp.Nod[0] as D2Node).Sze;
                        }

                        // Measures within 1e-12 of each other are broken by ID, with the larger ID
                        // sorting after the smaller one.
                        if (frtSze1 - frtSze2 > 1e-12 ||
                           (Math.Abs(frtSze1 - frtSze2) < 1e-12 && ID > frt.ID))
                            return 1;
                        else
                            return -1;
                    }
                }
            }
            else
            {
                // Any argument that is not a Front, null included, throws.
                throw new InvalidCastException();
            }
        }
        /// <summary>
        /// Scales the simplex center down by sclFct and has ParentNormals fill a 2x2 direction
        /// frame for that point from the parent domains and orn. Above level 1 the simplex also
        /// checks its orientation against chkPnt. The simplex then computes the normal into nor,
        /// and the result goes through the Nor setter before it is returned.
        /// </summary>
        public double[] Normal(int lvl, double orn, List<D2Domain> prn, double sclFct, double[] chkPnt = null)
        {
            double[,] dirCrd = new double[2, 2];
            double[] centerPoint = new double[2];

            centerPoint = Vec.Divide(Smp.Cnt, sclFct);
            D2Domain.ParentNormals(prn, orn, centerPoint, dirCrd);
            if (lvl > 1)
                Smp.CheckOrientation(dirCrd, chkPnt);
            return Nor = Smp.Normal(ref nor, dirCrd, 0);
        }
        /// <summary>
        /// Builds the 2^dim corners of a cube with half-width boxSze and maps them through the
        /// FormLocal frame. Their axis-aligned bounding box, moved to boxCnt, encloses the rotated
        /// square around this front.
        /// </summary>
        public Box SetSearchBox(double[] boxCnt, double boxSze)
        {
            // Form a box around curFrt
            int dim = boxCnt.Length;
            int locSze = (int)Math.Pow(2.0, dim);
            double[,] locCrd = new double[locSze, dim];
            double[,] crdLoc = new double[locSze, dim];
            double[,] locFrt = null;
            for (int i = 0; i < locSze; i++)
            {
                // Bit j of i picks -boxSze or +boxSze on axis j; in 2D, i = 2 (binary 10) gives
                // (-boxSze, +boxSze).
                int iRem = i;
                for (int j = dim - 1; j >= 0; j--)
                {
                    int locMlt = (int)Math.Pow(2.0, j);
                    int locPos = iRem / locMlt;
                    iRem = iRem - locPos * locMlt;
                    locCrd[i, j] = (2.0 * locPos - 1.0) * boxSze;
                }
            }
            locFrt = this.FormLocal(locFrt);
            Dense.MatMul(locCrd, locFrt, ref crdLoc, 0, -1, 0, -1);
            double[] ij = new double[dim];
            Box locErr = new Box(dim, null, null);
            // Each transformed corner row is copied into ij and merged into the box with Union.
            for (int i = 0; i < locSze; i++)
            {
                locErr.Union(crdLoc.CopyTo(ref ij, i, 0, -1));
            }
            // The corners were built around the origin, so both box bounds are shifted by the
            // center afterwards.
            Vec.Plus(locErr.Bot, boxCnt);
            Vec.Plus(locErr.Top, boxCnt);

            return locErr;
        }
        /// <summary>
        /// Fills rows of CT with the negated normal and the vectors from the center to every node
        /// but the last, then passes the first nznod+1 rows to Normalize. The rows are then rotated
        /// up by one, so the tangent rows come first and the negated normal comes last. For a
        /// two-node simplex in 2D, row 0 is the unit vector from the center to node 0 and row 1 is
        /// the inward normal, possibly negated below.
        /// </summary>
        public double[,] FormLocal(double[,] CT = null)
        {
            int dim = Nor.Length;
            double[] tmpVec = null;
            if (CT == null)
                CT = new double[dim, dim];
            Vec.CopyTo(Vec.Multiply(nor, -1.0, tmpVec), CT, 0, -1);
            int nznod = Smp.Nod.Length - 1;
            for (int i = 0; i < nznod; i++)
                Vec.CopyTo(Vec.Minus(Smp.Nod[i].Crd, Smp.Cnt, tmpVec), CT, i + 1, -1);
            CT.Normalize(nznod + 1);
            // Coordinates are in tangent space at this point
            double[,] copy = new double[dim, dim];
            for (int i = 0; i < dim; ++i)
            {
                copy[0, i] = CT[0, i];
            }
            for (int i = 0; i < dim - 1; ++i)
            {
                for (int j = 0; j < dim; ++j)
                {
                    CT[i, j] = CT[i + 1, j];
                }
            }
            for (int j = 0; j < dim; ++j)
            {
                CT[dim - 1, j] = copy[0, j];
            }
            CT.CopyTo(ref copy, 0, -1, 0, -1, false);
            // A negative determinant flips the last row, so the returned frame always has positive
            // orientation.
            if (copy.Det() < 0)
                for (int i = 0; i < dim; ++i)
                {
                    CT[dim - 1, i] = -CT[dim - 1, i];
                }
            return CT;
        }
        /// <summary>
        /// Evaluates the tangent of the first parent domain's Edge at the first node, scaled down
        /// by sclFct. Only when begin is true and that tangent has a positive dot product with the
        /// normal are both the normal and the ID negated. prn[0].Shp is cast with as, so it must be
        /// an Edge.
        /// </summary>
        public void CheckNormal(List<D2Domain> prn, double sclFct, SynevanShape shp, bool begin)
        {
            double[] edgCrd = new double[2];
            edgCrd = Vec.Divide(Smp.Nod[0].Crd.CopyTo(edgCrd), sclFct);
            var tangent = (prn[0].Shp as Edge).Tangent(edgCrd.ToPoint(default(System.Windows.Point)));
            double[] edgTangent = tangent.ToArray(null);
            double dirCos = Calc.DotProduct(edgTangent, Nor);
            if (dirCos > 0.0 && begin)
            {
                ID *= -1;
                Vec.Negate(Nor);
            }
        }
        /// <summary>
        /// Keeps the subset of nbrFrt that passes the tests below, writes it back to nbrFrt, and
        /// returns the nodes of those fronts that lie inside this front's neighborhood. Nodes of
        /// this front's own simplex are never collected. Each node is classified once and cached in
        /// inNbrSetCheck and aftBehSta, so a node shared by several neighbors gets the same verdict
        /// every time.
        /// </summary>
        public HashSet<DNode> GetNeighborNodes(int lvl, ref HashSet<TreeObject> nbrFrt)
        {
            HashSet<DNode> nbrNod = new HashSet<DNode>();
            HashSet<TreeObject> nbrFrtKeep = new HashSet<TreeObject>();
            Dictionary<DNode, bool> inNbrSetCheck = new Dictionary<DNode, bool>();
            Dictionary<DNode, bool> aftBehSta = new Dictionary<DNode, bool>();
            double[] ntv = null;
            foreach (Front curNbr in nbrFrt.Where(nbr => nbr != this))
            {
                double[] ntv2c = null;
                ntv2c = curNbr.Smp.Cnt.Minus(Smp.Cnt, ntv2c);
                // A neighbor with at least lvl nodes is dropped when its center minus this center
                // has a dot product of -1e-8 or less with the neighbor's own normal.
                if (Calc.DotProduct(ntv2c, curNbr.Nor) <= -1e-8 && curNbr.Smp.Nod.Length >= lvl) continue;
                bool prvSta = true;
                foreach (var nod in curNbr.Smp.Nod)
                {
                    bool sideCheck = true;
                    if (!inNbrSetCheck.ContainsKey(nod))
                    {
                        if (!Smp.Nod.Contains(nod))
                        {
                            // ntv serves as the shp buffer, so the first call allocates it and
                            // later calls overwrite it. The tolerance of +1e-8 counts points up to
                            // 1e-8 on the positive side of a plane as still inside.
                            if (InsideNeighbors(lvl, nod, ref ntv, ref sideCheck, true, 1e-8))
                            {
                                nbrNod.Add(nod);
                                inNbrSetCheck[nod] = true;
                            }
                            else
                            {
                                inNbrSetCheck[nod] = false;
                            }
                            aftBehSta[nod] = sideCheck;
                        }
                        else
                        {
                            inNbrSetCheck[nod] = false;
                            aftBehSta[nod] = true;
                        }
                    }
                    // prvSta stays true only while every node either belongs to this simplex or
                    // lies more than 1e-8 along this front's normal.
                    prvSta = prvSta && aftBehSta[nod];
                }
                // A neighbor with exactly lvl nodes is kept when any of its nodes fails that test.
                // A neighbor with a different node count is kept only if all of its nodes were
                // collected as inside.
                if (curNbr.Smp.Nod.Length == lvl)
                {
                    if (!prvSta)
                        nbrFrtKeep.Add(curNbr);
                }
                else
                {
                    prvSta = true;
                    foreach (var curNod in curNbr.Smp.Nod)
                    {
                        prvSta = prvSta && inNbrSetCheck[curNod];
                    }
                    if (prvSta)
                    {
                        nbrFrtKeep.Add(curNbr);
                    }
                }
            }
            nbrFrt = nbrFrtKeep;
            return nbrNod;
        }
        /// <summary>
        /// For lvl above 1, each neighbor whose angle is at most π contributes a signed distance:
        /// the offset of curNod from that neighbor's center, dotted with its normal. With chkFrt
        /// set, this front's own plane is added last. The distances are written into shp in order,
        /// so shp needs room for one entry per such neighbor plus one. inside requires every
        /// distance to be below chkTol. Example: an offset of (0.2, -0.5) against the normal (0, 1)
        /// gives -0.5, which is inside.
        /// </summary>
        public bool InsideNeighbors(int lvl, DNode curNod, ref double[] shp, ref bool behind, bool chkFrt = true, double chkTol = -1e-8)
        {
            bool inside = true;
            double[] ntv = null;
            if (shp == null)  // If projection is not given
            {
                shp = (new double[lvl + 1]).Init(double.MinValue);
            }
            if (lvl > 1)
            {
                int i = 0;
                foreach (var nbrPair in Nbr)
                {
                    double curAng = nbrPair.Value.Ang;
                    Front curFrt = nbrPair.Value.Frt;
                    if (curAng <= Math.PI)
                    {
                        ntv = curNod.Crd.Minus(curFrt.Smp.Cnt, ntv);
                        shp[i] = Calc.DotProduct(ntv, curFrt.Nor);
                        inside &= shp[i++] < chkTol;
                    }
                }
                if (chkFrt)
                {
                    ntv = curNod.Crd.Minus(Smp.Cnt, ntv);
                    shp[i] = Calc.DotProduct(ntv, Nor);
                    inside = inside && shp[i] < chkTol;
                    // behind follows only this front's own plane; it is left unchanged when chkFrt
                    // is false.
                    behind = shp[i] > chkTol;
                }
            }
            else
            {
                // At level 1 no plane test runs, so inside stays true.
                behind = false;
            }
            return inside;
        }
        /// <summary>
        /// For each neighbor with an angle below π, takes the first node of its simplex that is not
        /// in this simplex and counts how often each such node occurs. If every node is shared,
        /// curNod keeps the last node visited. The method returns true with newNod set when it
        /// finds a node that closes the front directly.
        /// </summary>
        public bool CheckOutrightNeighbors(int lvl, FrontKeeper frt, double eltSze, HashSet<TreeObject> nbrFrt,
            HashSet<DNode> nodLst, ref DNode newNod, HashSet<DNode> nbrNod, double fanAng, SimplexMesh mesh)
        {
            nodLst.Clear();
            if (Nbr != null)
            {
                DNode curNod = null;
                Dictionary<DNode, int> countNbrVrt = new Dictionary<DNode, int>();
                // The reference angle is 1.30 times DSimplex.SmpAng[lvl], or 1.30 times fanAng
                // when the keeper has fan entries. Only neighbors below it put their node into
                // nodLst, and only if that node is in nbrNod.
                double maxElt = 1.30 * DSimplex.SmpAng[lvl];
                if (frt.Fan.Count > 0)
                {
                    maxElt = 1.30 * fanAng;
                }
                foreach (var nbrPair in Nbr)
                {
                    double curAng = nbrPair.Value.Ang;
                    Front curFrt = nbrPair.Value.Frt;
                    if (curAng < Math.PI)
                    {
                        foreach (D2Node prpNod in curFrt.Smp.Nod)
                        {
                            curNod = prpNod;
                            if (!Smp.Nod.Contains(curNod))
                            {
                                break;
                            }
                        }
                        if (countNbrVrt.ContainsKey(curNod))
                        {
                            countNbrVrt[curNod] += 1;
                        }
                        else
                        {
                            countNbrVrt[curNod] = 1;
                        }
                        if (curAng < maxElt)
                        {
                            if (nbrNod.Contains(curNod))
                            {
                                nodLst.Add(curNod);
                            }
                        }
                    }
                }
                // Example at lvl 2: two neighbors that both lead to node P give count[P] = 2 =
                // lvl. If nbrFrt also holds exactly 2 fronts, P is returned directly.
                if (lvl > 1 && countNbrVrt.Count == 1)
                {
                    if (countNbrVrt.First().Value == lvl && nbrFrt.Count == lvl)
                    {
                        newNod = countNbrVrt.First().Key;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Places five points on the segment from cntCrd toward idlCrd, at 0.5, 0.6, 0.7, 0.8 and
        /// 0.9 of its length: the midpoint, then steps of a tenth of the vector. For example,
        /// cntCrd (0,0) and idlCrd (1,0) give x = 0.5 to 0.9. The points are appended to the
        /// caller's nodLst, which is also returned.
        /// </summary>
        public HashSet<DNode> SetTrialNodes(int lvl, double[] cntCrd, double[] idlCrd, HashSet<DNode> nodLst, D2Domain dom, double sclFct)
        {
            double[] ntv = new double[2], mdlCrd = new double[2], chgVec = new double[2], curNod = new double[2];
            ntv = idlCrd.Minus(cntCrd, ntv);
            mdlCrd = cntCrd.Plus(ntv.Multiply(0.5, chgVec), mdlCrd);
            ntv.Multiply(0.1);
            for (int i = 0; i < 5; i++)
            {
                mdlCrd.CopyTo(curNod);
                if (lvl < 2)
                {
                    // Below level 2 each point is first moved back onto the parent domain, scaled
                    // by sclFct.
                    dom.BackToDomain(dom.Prn, ref curNod, sclFct);
                }
                nodLst.Add(new D2Node(curNod, 0));
                mdlCrd.Plus(ntv);
            }
            return nodLst;
        }
        /// <summary>
        /// Runs each candidate through the enabled checks in a fixed order and stores every
        /// candidate that passes all of them in newNod, so the last one to pass wins. nodLst is
        /// emptied before returning. Returns false for a null list; otherwise it returns whether
        /// newNod is non-null, and a node set in newNod before the call also counts.
        /// </summary>
        public bool ValidSuitable(int lvl, D2Domain dom, SimplexMesh mesh, double grdSze, double eltSze,
            double frtSze, HashSet<DNode> nodLst, HashSet<TreeObject> nbrFrt, HashSet<DNode> nbrNod,
            ref DNode newNod, bool vldIns = true, bool vldCrs = true, bool suiDst = true, bool suiCnt = true, bool suiCls = true, bool suiShp = true)
        {
            if (nodLst == null)
            {
                return false;
            }
            // Min distance between curNod and Front
            double dstNodFrt = eltSze * eltSze;
            // The distance thresholds are squared lengths, because Suit_1a and Suit_1b compare
            // squared distances. Example: an eltSze of 0.2 with FctNodFrt 4 gives srtDst1 = 0.16,
            // so every front node must lie within 0.4 of the candidate.
            double srtDst1 = mesh.FctNodFrt * dstNodFrt;
            // Min distance between curNod and curNod
            double hgt = Math.Max(Math.Min(0.5 * (grdSze + eltSze), eltSze), eltSze);
            double grdNodSze = hgt * hgt;
            // The node-to-node threshold is halved when the level's Brp entry has a Len. srtDst3
            // is its square root, the plain distance that ValidNeighbor uses.
            double srtDst2 = mesh.Brp[lvl].Len == null ? mesh.FctNodNod * grdNodSze : 0.5 * mesh.FctNodNod * grdNodSze;
            double srtDst3 = mesh.Brp[lvl].Len == null ? Math.Sqrt(srtDst2) : Math.Sqrt(srtDst2);
            // With suiShp off the cosine limit becomes 1.0, so Suit_3b then rejects only a dot
            // product above 1.
            double maxCosChk = suiShp ? mesh.MaxCosChk : 1.0;
            // Holds one 2D face normal per face of the target simplex. It goes through
            // ValidNeighbor to GetTangentPlanes and is then read by Suit_3b for the same
            // candidate.
            double[][] fceNor = Jag.NewDoubleJagged(lvl + 1, 2);

            foreach (D2Node curNod in nodLst)
            {
                if (suiDst && !Suit_1a(curNod, nbrNod, srtDst2))
                    continue;
                // Suit_1b runs at level 1 even when suiCnt is false.
                if ((suiCnt || lvl == 1) && !Suit_1b(curNod, this, srtDst1))
                    continue;
                if (vldCrs && !ValidNeighbor(lvl, dom, mesh, curNod, this, nbrFrt, ref newNod, srtDst3, srtDst1, fceNor, vldIns, vldCrs, suiCls, suiShp))
                    continue;
                if (!Suit_3b(lvl, maxCosChk, mesh.MaxCosChk, fceNor, Nor, suiShp)) continue;
                newNod = curNod;
            }

            nodLst.Clear();

            return newNod != null;
        }
        /// <summary>
        /// Builds local frames for the target simplex formed by curNod and curFrt's nodes, then
        /// checks each front in nbrFrt against it and returns false at the first failed test. Each
        /// neighbor adds one to mesh.Checks. The scratch arrays are allocated once and reused for
        /// every neighbor.
        /// </summary>
        public bool ValidNeighbor(int lvl, D2Domain dom, SimplexMesh mesh, DNode curNod, Front curFrt, HashSet<TreeObject> nbrFrt, ref DNode newNod,
            double dstNodElt, double dstNodFrt, double[][] fceNor, bool vldIns = true, bool vldCrs = true, bool suiCls = true, bool suiShp = true)
        {
            // Sizes depend on lvl: obtDim = 2 - lvl, so it is 1 at level 1 and 0 at level 2, and
            // the arrays sized lvl - 1 are empty at level 1.
            int obtDim = 2 - lvl;
            int sdeNmb = curFrt.Smp.Nod.Length + 1;
            double[,] tpcCrd = new double[obtDim, 2];
            double[] lgtVal = new double[obtDim];
            double[][,] oldNor = Jag.NewDoubleJagged(sdeNmb, lvl - 1, 2);
            double[,] edgCrd = new double[lvl - 1, 2];
            double[][] edgNor = Jag.NewDoubleJagged(lvl, lvl - 1);
            double[] nrmAng = new double[2 - obtDim - 1];
            double[,] fceSmp = new double[lvl, 2];
            double[,] oldSmp = new double[lvl, 2];
            double[] tpcCnt = new double[2];
            double[,] ptsSmp = new double[lvl, 2];
            double[] tmpRhs = new double[sdeNmb];
            double[] pntPrj = new double[2];
            double[,] tmpCrd = new double[2, 2];
            double[,] tmpSmp = new double[sdeNmb, 2];
            double[,] nbrPrj = new double[sdeNmb, 2];
            double[,] nrmVec = new double[2, 2];
            double[,] nrmMtx = new double[2, 2];
            DNode[] edgNod = new DNode[2];
            DNode[] tpcMin = new DNode[lvl];
            DNode[] fceNod = new DNode[sdeNmb];
            bool flgCrs = false;

            // First check outright boundary conditions and topology possibilities
            dom.GetTangentPlanes(lvl, obtDim, curNod, curFrt.Smp.Nod, edgNod, tpcMin, fceNod, nrmVec, nrmMtx, nbrPrj, tmpSmp, tpcCrd, lgtVal, oldNor, fceNor, ptsSmp, tmpRhs, mesh);
            // Loop over neighboring fronts
            double hirNbr = 0.0;
            foreach (Front nbrFrt_i in nbrFrt)
            {
                mesh.Checks++;
                // flgCrs is reset for each neighbor; Valid_2 may clear it, which skips Valid_3a
                // and Valid_3b for that neighbor only.
                flgCrs = vldCrs;
                // Fronts that already contain curNod are skipped when they are direct neighbors of
                // curFrt or have fewer than lvl nodes.
                if ((!curFrt.Nbr.ContainsFront(nbrFrt_i) && nbrFrt_i.Smp.Nod.Length >= lvl) || (!(nbrFrt_i.Smp.Nod.Contains(curNod))))
                {
                    if (nbrFrt_i.Smp.Nod.Length < lvl)
                    {
                        // A front with fewer nodes than lvl is accepted only if spheres fitted to
                        // this simplex plus curNod, and to that front, both exist and do not
                        // intersect. Otherwise the whole candidate is rejected.
                        Synevan.Numeric.Sphere frtSphr = Smp.FitSphere(new List<DNode>() { curNod });
                        Synevan.Numeric.Sphere smpSphr = nbrFrt_i.Smp.FitSphere(null);
                        if ((frtSphr != null) && (smpSphr != null) && (!(frtSphr.IntersectsWith(smpSphr))))
                            continue;
                        else
                            return false; // if sphere cannot be defined do this as an additional control
                    }
                    // Local coordinates of neighboring simplex
                    fceSmp = nbrFrt_i.Smp.Nod.ToMatrix(ref fceSmp);
                    // The neighbor's node coordinates are projected into the tangent subspace,
                    // which gives the coordinates the following tests compare.
                    oldSmp = NumMethods.ProjectToSubspace(fceSmp, tpcCrd, lgtVal, ref oldSmp);
                    // Valid if the neighbor simplex is inside target simplex
                    if (vldIns &&
              !Valid_2(lvl, curNod, nbrFrt_i.Smp.Nod, fceNod, mesh, dstNodFrt, tmpSmp, oldSmp, fceNor, ref flgCrs))
                        return false;
                    if (lvl > 1)
                    {
                        double curCos = double.MinValue;
                        // Loop over faces of target simplex
                        for (int i = 0; i < lvl; ++i)
                        {
                            // Set tangent plane vertices
                            for (int j = 0; j < lvl - 1; ++j)
                            {
                                // Only slots 1 to lvl-1 are written here, taking face i's nodes of
                                // the front from Brp[lvl].FrtSet.
                                tpcMin[j + 1] = curFrt.Smp.Nod[mesh.Brp[lvl].FrtSet[i][j]];
                            }
                            // Set local frame of current face
                            for (int j = 0; j < lvl; ++j)
                            {
                                for (int k = 0; k < 2; ++k)
                                {
                                    // Picks the projected rows of tmpSmp that Brp[lvl].SmpSet
                                    // lists for face i; multiplying them by oldNor[i] gives edgNor
                                    // for that face.
                                    ptsSmp[j, k] = tmpSmp[mesh.Brp[lvl].SmpSet[i][j], k];
                                }
                            }
                            edgNor = Dense.MatMul(ptsSmp, oldNor[i], ref edgNor, 0, -1, 0, -1, true);
                            // Suitable if neighbors are not very close
                            if (suiCls && !Suit_2a(lvl, nbrFrt_i.Smp.Nod, tpcMin, dstNodElt, tmpCrd, oldSmp,
                                                    fceNor[i], nbrFrt_i.Nor, edgNor, oldNor[i], pntPrj, nrmAng, tmpRhs[i]))
                                return false;
                            if (suiCls && !Suit_3a(nbrFrt_i.Smp.Nod, tpcMin, nbrFrt_i.Nor, fceNor[i], dstNodFrt, curCos, mesh.MaxCosChk, suiShp))
                                return false;
                            // Valid if target simplex is inside neighbor simplex
                            if (flgCrs && !Valid_3a(lvl, nbrFrt_i.Smp.Nod, tpcMin, edgNod, tmpCrd, oldSmp,
                                                      fceNor[i], edgNor, oldNor[i], pntPrj, nrmAng, tmpRhs[i], mesh.Brp[lvl].EdgSet))
                                return false;
                        }
                        // Local coordinates of new node
                        nbrFrt_i.Smp.SetMtxNbr(obtDim, oldSmp, tpcCnt, nbrFrt_i.Nor, nrmVec, nrmMtx, edgCrd, edgNor, ref hirNbr);
                        // Valid if neighbor simplex is inside new node
                        if (flgCrs && !Valid_3b(lvl, curNod, curFrt.Smp.Nod, nbrFrt_i.Smp.Nod, edgNod, tmpCrd, tmpSmp,
                                                  tpcCnt, edgNor, edgCrd, pntPrj, nrmAng, hirNbr))
                            return false;
                        // This test is skipped when the neighbor itself contains curNod.
                        if (suiCls && !nbrFrt_i.Smp.Nod.Contains(curNod) && !Suit_2b(lvl, dstNodElt, tmpCrd, tmpSmp, tpcCnt, edgNor, edgCrd, pntPrj, nrmAng, hirNbr))
                            return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Fails if any other node of nbrNod lies closer to curNod than the square root of
        /// dstNodNod. curNod itself is skipped by reference. Example: a threshold of 0.04 and a
        /// node at distance 0.15 (squared 0.0225) fail.
        /// </summary>
        public bool Suit_1a(DNode curNod, HashSet<DNode> nbrNod, double dstNodNod)
        {
            double[] ntv = null;
            foreach (DNode nbrNod_i in nbrNod)
            {
                if (curNod != nbrNod_i)
                {
                    ntv = curNod.Crd.Minus(nbrNod_i.Crd, ntv);
                    if (Calc.DotProduct(ntv, ntv) < dstNodNod)
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Requires every node of curFrt to lie within the square root of dstNodFrt of curNod; one
        /// node farther away rejects the candidate, and an empty node array passes.
        /// </summary>
        public bool Suit_1b(DNode curNod, Front curFrt, double dstNodFrt)
        {
            double[] ntv = null;
            foreach (DNode fceNod in curFrt.Smp.Nod)
            {
                ntv = curNod.Crd.Minus(fceNod.Crd, ntv);
                if (Calc.DotProduct(ntv, ntv) > dstNodFrt)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Projects each node of the neighbor simplex frtNod and checks it against every face plane
        /// of the target simplex. For face j the value is a point of that face minus the node's
        /// projection, dotted with the face normal. A node whose largest value stays below 1e-8
        /// fails the whole test. fceRhs keeps the smallest value per face.
        /// </summary>
        public bool Valid_2(int lvl, DNode curNod, DNode[] frtNod, DNode[] smpNod, SimplexMesh mesh, double dstNodFrt,
            double[,] smpPrj, double[,] nbrPrj, double[][] fceNor, ref bool flgCrs)
        {
            double[] fceRhs = new double[lvl + 1], ptsMag = new double[2];
            fceRhs.Init(double.MaxValue);
            for (int i = 0; i < frtNod.Length; ++i)
            {
                curNod = frtNod[i];
                if (smpNod.Contains(curNod))
                {
                    // A shared node resets every minimum to 0, after which none can rise above
                    // 1e-8, so flgCrs stays set.
                    fceRhs.Init(0.0);
                    continue;
                }
                double curDif1 = double.MinValue;
                for (int j = 0; j < lvl + 1; ++j)
                {
                    for (int k = 0; k < 2; ++k)
                    {
                        ptsMag[k] = smpPrj[mesh.Brp[lvl].SmpSet[j][0], k] - nbrPrj[i, k];
                    }
                    double curMag = Calc.DotProduct(fceNor[j], ptsMag);
                    curDif1 = Math.Max(curDif1, curMag);
                    fceRhs[j] = Math.Min(fceRhs[j], curMag);
                }
                if (curDif1 < 1.0e-8)
                {
                    return false;
                }
            }
            // If any face minimum exceeds 1e-8, flgCrs is cleared and the crossing tests are
            // skipped for this neighbor.
            if (fceRhs.Max<double>() > 1e-8) flgCrs = false;
            return true;
        }
        /// <summary>
        /// Passes at once when frtNod.Contains(fceNod, lvl - 1) holds and the two normals have a
        /// positive dot product. Otherwise, from each of the first lvl neighbor nodes not on the
        /// face, a segment of length dstNodElt is cast along the face normal. If it meets the face
        /// plane where all Lagrange.Smp shape values exceed -1e-14, the hit lies within the face
        /// and the test fails.
        /// </summary>
        public bool Suit_2a(int lvl, DNode[] frtNod, DNode[] fceNod, double dstNodElt, double[,] edgPrj,
            double[,] nbrPrj, double[] fceNor, double[] frtNrl, double[][] frtRdc,
            double[,] fceMtx, double[] pntPrj, double[] pntRdc, double fceRhs)
        {
            if (frtNod.Contains(fceNod, lvl - 1) && Calc.DotProduct(fceNor, frtNrl) > 0.0)
            {
                return true;
            }
            for (int i = 0; i < lvl; ++i)
            {
                if (!fceNod.Contains(frtNod[i]))
                {
                    for (int j = 0; j < 2; ++j)
                    {
                        edgPrj[0, j] = nbrPrj[i, j];
                        edgPrj[1, j] = edgPrj[0, j] + dstNodElt * fceNor[j];
                    }
                    if (NumMethods.EdgePlaneIntersection(edgPrj, fceNor, fceRhs, ref pntPrj))
                    {
                        pntRdc = Dense.MatMul(fceMtx, pntPrj, ref pntRdc, 0, -1, false);
                        double[] shpVal = null;
                        shpVal = Lagrange.Smp(lvl - 1, pntRdc, frtRdc, ref shpVal, true);
                        if (shpVal.Min<double>() > -1.0e-14)
                        {
                            return false;
                        }
                    }

                }
            }
            return true;
        }
        /// <summary>
        /// When frtNod.Contains(fceNod, 0) holds, the negated dot product of the two normals is
        /// tested. With suiShp set, an absolute value above maxCosChk fails; for example, opposite
        /// unit normals give 1, which fails against a limit of 0.9.
        /// </summary>
        public bool Suit_3a(DNode[] frtNod, DNode[] fceNod, double[] frtNrl, double[] fceNor,
            double dstNodFrt, double maxCos, double maxCosChk, bool suiShp)
        {
            if (frtNod.Contains(fceNod, 0))
            {
                maxCos = Math.Max(maxCos, -Calc.DotProduct(frtNrl, fceNor));
                if (suiShp && Math.Abs(maxCos) > maxCosChk)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// For each edge in edgSet that is not contained in the face, the projected endpoints form
        /// a segment. If the segment meets the face plane where all shape values exceed -1e-8, the
        /// edge crosses the face and the test fails. edgNod is scratch space and is overwritten for
        /// each edge.
        /// </summary>
        public bool Valid_3a(int lvl, DNode[] frtNod, DNode[] fceNod, DNode[] edgNod, double[,] edgPrj,
            double[,] nbrPrj, double[] fceNor, double[][] frtRdc,
            double[,] fceMtx, double[] pntPrj, double[] pntRdc, double fceRhs, int[][] edgSet)
        {
            for (int i = 0; i < edgSet.Length; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    edgNod[j] = frtNod[edgSet[i][j]];
                }
                if (!fceNod.Contains(edgNod, 1))
                {
                    for (int j = 0; j < 2; j++)
                    {
                        for (int k = 0; k < 2; ++k)
                        {
                            edgPrj[j, k] = nbrPrj[edgSet[i][j], k];
                        }
                    }
                    if (NumMethods.EdgePlaneIntersection(edgPrj, fceNor, fceRhs, ref pntPrj))
                    {
                        pntRdc = Dense.MatMul(fceMtx, pntPrj, ref pntRdc, 0, -1, false);
                        double[] shpVal = null;
                        shpVal = Lagrange.Smp(lvl - 1, pntRdc, frtRdc, ref shpVal, true);
                        if (shpVal.Min<double>() > -1.0e-8)
                        {
                            return false;
                        }
                    }
                }

            }
            return true;
        }
        /// <summary>
        /// Casts segments from the projected candidate (row 0 of smpPrj) to each projected front
        /// node (row i+1). Any segment that is not an edge of the neighbor and hits the neighbor's
        /// plane where all shape values exceed -1e-8 rejects the candidate. edgNod[0] stays curNod
        /// while edgNod[1] changes.
        /// </summary>
        public bool Valid_3b(int lvl, DNode curNod, DNode[] frtNod, DNode[] nbrNod, DNode[] edgNod, double[,] edgPrj,
                             double[,] smpPrj, double[] nbrNor, double[][] frtRdc, double[,] mtxNbr,
                             double[] pntPrj, double[] pntRdc, double nbrRhs)
        {
            edgNod[0] = curNod;
            for (int j = 0; j < 2; j++)
                edgPrj[0, j] = smpPrj[0, j];
            for (int i = 0; i < lvl; i++)
            {
                edgNod[1] = frtNod[i];
                if (!nbrNod.Contains(edgNod, 1))
                {
                    for (int j = 0; j < 2; j++)
                        edgPrj[1, j] = smpPrj[i + 1, j];
                    if (NumMethods.EdgePlaneIntersection(edgPrj, nbrNor, nbrRhs, ref pntPrj))
                    {
                        pntRdc = Dense.MatMul(mtxNbr, pntPrj, ref pntRdc, 0, -1, false);
                        double[] shpVal = null;
                        shpVal = Lagrange.Smp(lvl - 1, pntRdc, frtRdc, ref shpVal, true);
                        if (shpVal.Min<double>() > -1.0e-8)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Casts a segment of length dstNodElt from the projected candidate along the neighbor's
        /// normal. If it meets the neighbor's plane where all shape values exceed -1e-8, the
        /// candidate lies within that distance in front of the neighbor and fails.
        /// </summary>
        public bool Suit_2b(int lvl, double dstNodElt, double[,] edgPrj, double[,] smpPrj, double[] nbrNor,
                            double[][] frtRdc, double[,] mtxNbr, double[] pntPrj, double[] pntRdc, double nbrRhs)
        {
            for (int j = 0; j < 2; j++)
            {
                edgPrj[0, j] = smpPrj[0, j];
                edgPrj[1, j] = edgPrj[0, j] + dstNodElt * nbrNor[j];
            }
            if (NumMethods.EdgePlaneIntersection(edgPrj, nbrNor, nbrRhs, ref pntPrj))
            {
                pntRdc = Dense.MatMul(mtxNbr, pntPrj, ref pntRdc, 0, -1, false);
                double[] shpVal = null;
                shpVal = Lagrange.Smp(lvl - 1, pntRdc, frtRdc, ref shpVal, true);
                if (shpVal.Min<double>() > -1.0e-8)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Above level 1, takes the largest dot product between any face normal and frtNrl. The
        /// test fails if that value exceeds curCos, or if suiShp is set and its magnitude exceeds
        /// maxCosChk. At level 1 it always passes.
        /// </summary>
        public bool Suit_3b(int lvl, double curCos, double maxCosChk, double[][] fceNor, double[] frtNrl, bool suiShp)
        {
            if (lvl > 1)
            {
                double curDif = double.MinValue;
                for (int i = 0; i < lvl; ++i)
                {
                    curDif = Math.Max(curDif, Calc.DotProduct(fceNor[i], frtNrl));
                }
                if ((suiShp && Math.Abs(curDif) > maxCosChk) || curDif > curCos)
                    return false;
                curCos = curDif;
            }
            return true;
        }
        /// <summary>
        /// Needs at least two neighbors. It walks Nbr until it meets a key whose ID is not 0, and
        /// only that key decides the result: ID 1 sets that neighbor's ID to a segment count and
        /// returns 1, and any other ID returns 2. It returns 0 when there are fewer than two
        /// neighbors or every key has ID 0.
        /// </summary>
        public int SetFan()
        {
            if (Nbr.Count > 1)
            {
                DSimplex nbrSmp = null;
                double hldMeg = 0.0, angNeg = 0.0;
                foreach (KeyValuePair<DSimplex, FrontAngle> itrNeg in Nbr)
                {
                    nbrSmp = itrNeg.Key;
                    angNeg = itrNeg.Value.Ang;
                    // An angle below 0.001 sets the key's ID to 0, so the switch passes over it;
                    // CompareTo then divides by max(1, 0) = 1 for it.
                    if (angNeg < 0.001)
                    {
                        nbrSmp.ID = 0;
                    }
                    switch (nbrSmp.ID)
                    {
                        case 0:
                            break;
                        case 1: // Boundary region angle / Default maximum angle
                            // With a MeshFan of at most 60 degrees on the neighbor's domain shape,
                            // the count is ceil((angle - 1e-8) / fan angle) and this simplex's ID
                            // becomes 1. Example: 1.6 rad with a 30-degree fan (0.5236 rad) gives
                            // ceil(3.06) = 4.
                            if ((nbrSmp.Dom as D2Domain).Shp.ContainsFeature(typeof(Synevan.Data.MeshFan)) && (nbrSmp.Dom as D2Domain).Shp.FeatureOfType<MeshFan>().FanAngle <= 60.0)
                            {
                                hldMeg = (nbrSmp.Dom as D2Domain).Shp.FeatureOfType<MeshFan>().FanAngle * Math.PI / 180.0;
                                nbrSmp.ID = (int)Math.Ceiling((angNeg - 1e-8) / hldMeg);
                                Smp.ID = 1;
                            }
                            else
                            {
                                // Otherwise 60-degree segments are used, with at least 2: π/2
                                // gives ceil(1.5) = 2 and 2.2 rad gives ceil(2.10) = 3.
                                // Subtracting 1e-8 keeps an exact multiple, such as π, from
                                // rounding up to an extra segment.
                                nbrSmp.ID = (int)Math.Max(2.0, (Math.Ceiling((angNeg - 1e-8) * 3.0 / Math.PI)));
                            }
                            return 1;
                        default:
                            return 2;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns true and writes this front's ID into frtID when its first two nodes match the
        /// two fixed coordinate pairs within 2e-2, in either order. Otherwise frtID is unchanged.
        /// The simplex must have at least two nodes.
        /// </summary>
        public bool HasSpecificNodes(ref int frtID)
        {
            double[] topFrtPos = new double[] { 1.97, -0.74 };
            double[] botFrtPos = new double[] { 2.19, -0.55 };
            if ((this.Smp.Nod[0].Crd.Equal(topFrtPos, 2e-2) && this.Smp.Nod[1].Crd.Equal(botFrtPos, 2e-2)) ||
                (this.Smp.Nod[0].Crd.Equal(botFrtPos, 2e-2) && this.Smp.Nod[1].Crd.Equal(topFrtPos, 2e-2)))
            {
                frtID = this.ID;
                return true;
            }
            return false;
        }
    }
}
