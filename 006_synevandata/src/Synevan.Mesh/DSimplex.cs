/*
 * Represents a simplex of any order as an array of shared DNode references in a space whose
 * dimension is the coordinate length, so a triangle may sit in 3D. The constructor numbers each
 * simplex from a static per-order counter, builds its bounding box and stores its size. Fce and
 * Sup link the simplex to its faces and superior simplexes, and those links are used to orient
 * normals and local frames relative to Sup[0]. The geometry methods build on each other: Normal
 * feeds CheckNormal, FaceNormals, FormLCSX and GetAreaCrd, and FormP flattens the simplex into its
 * own frame before combining its face normals into per-vertex matrices. Some methods create
 * temporary DSimplex or DNode objects, and those built without an explicit ID advance the static
 * counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;

namespace Synevan.Mesh
{
    /// <summary>
    ///     General d-dimensional simplex with (d+1) vertices/nodes (and associated coordinates)
    /// </summary>
    public class DSimplex:TreeObject
    {
        /// <summary>
        /// Highest ID issued so far for each simplex order, keyed by node count minus one, so
        /// edges, triangles and so on are numbered independently; e.g. the first two auto-numbered
        /// triangles get IDs 0 and 1 under key 2.
        /// </summary>
        public static Dictionary<int, int> IDs = new Dictionary<int, int>();
        public static Dictionary<int, double> VolFct;    // factor to multiply simplexes edge length.This constant can be used to relate simplex level to size 
        public static double[] SmpHgt;
        public static double[] SmpAng;
        public static Dictionary<int, int[][]> FceSet;
        public static Dictionary<int, int[][]> EdgSet;   // global ids for pairs of indices of nodes that form edges in 1,...,5-dimensional spaces
        public int ID;                             // identification number
        public DNode[] Nod;                          // vertices
        public List<DSimplex> Fce;                  // references to faces of simplexes
        public List<DSimplex> Sup;                  // references to superior simplexes
        public DDomain Dom;                         // reference to the domain that contains the simplex (the one that defined it)
        public double Sze;                          // size of simplex (area, volume, length)
        /// <summary>
        /// Centroid as the mean of the node coordinates, recomputed and reallocated on every
        /// access; e.g. nodes (0,0), (3,0), (0,3) give (1,1). It needs Nod to be set.
        /// </summary>
        public double[] Cnt { get { return Vec.Divide(Nod.Aggregate(new double[Nod[0].Crd.Length], (a, b) => Vec.Plus(a, b.Crd)), Nod.Length); } }
        
        /// <summary>
        ///     Initializes simplex characteristic entities from an array of nodes
        /// </summary>
        /// <param name="nodLst"></param>
        public DSimplex(DNode[] nodLst, int[][] edgSet = null, int ID = -1)
        {
            // sub is the simplex order, node count minus one; a null or empty node array returns
            // at once, leaving Nod, Fce and Sup null and ID at 0.
            var sub = nodLst == null ? -1 : nodLst.Length - 1;
            if (nodLst == null || sub < 0) return;
            int nDim;

            // An explicit ID is kept as given and only lifts the counter for this order to at
            // least that value, so later automatic IDs stay above it; passing 0, as the temporary
            // faces in FaceNormals and FormP do, leaves an existing counter unchanged. Otherwise
            // the counter is incremented, or started at 0 for the first simplex of that order.
            if (ID != -1)
            {
                // user specified ID
                this.ID = ID;
                IDs[sub] = IDs.ContainsKey(sub) ? Math.Max(IDs[sub], ID) : ID;
            }
            else
            {
                // automatically determine ID
                this.ID = IDs.ContainsKey(sub) ? IDs[sub] = ++IDs[sub] : IDs[sub] = 0;
            }
            // The array is stored by reference, not copied, so nodes are shared with neighbouring
            // simplexes and later changes to the caller's array show here.
            Nod = nodLst;
            nDim = Nod[0].Crd.Length;
            Fce = new List<DSimplex>();
            Sup = new List<DSimplex>();

            // The box is grown to enclose every node coordinate; DDomain builds its search tree
            // from simplexes carrying these boxes.
            Box = new Box(nDim);
            foreach (var n in Nod)
            {
                Box.Union(n.Crd);
            }

            // Size is computed once with kod -1 and is not updated if nodes later move or are
            // swapped; FaceNormals uses its absolute value.
            Sze = Volume(-1);
        }

        /// <summary>
        /// Returns one row per node, or null without nodes. With copy true the coordinates go into
        /// crdSet, allocated when null and otherwise needing at least Nod.Length rows; with copy
        /// false the rows are the nodes' own arrays, so writing to them moves the nodes.
        /// </summary>
        public double[][] ToJagged(double[][] crdSet = null, bool copy = true)
        {
            if (Nod == null || Nod.Length == 0)
            {
                return null;
            }
            var nDim = Nod[0].Crd.Length;
            if (crdSet == null)
            {
                crdSet = Jag.NewDoubleJagged(Nod.Length, nDim);
            }
            for (var i = 0; i < Nod.Length; i++)
            {
                if (copy)
                {
                    Vec.CopyTo(Nod[i].Crd, ref crdSet[i]);
                }
                else
                {
                    crdSet[i] = Nod[i].Crd;
                }
            }
            return crdSet;
        }

        /// <summary>
        ///     Normal to simplex or subspace defined by a point and a set of tangential constraints
        /// </summary>
        /// <param name="nor"></param>
        /// <param name="ma"></param>
        /// <param name="orientation"></param>
        /// <returns></returns>
        public double[] Normal(ref double[] nor, double[,] ma = null, int orientation = 0)
        {
            var nVrt = Nod.Length; if (nVrt < 1) { return null; }
            var nCon = 0;
            var nDim = Nod[0].Crd.Length;
            if (nor == null)
            {
                nor = new double[nDim];
            }
            // SM is nDim by nDim, and its last nVrt-1 columns receive the edge vectors from node
            // 0; e.g. a triangle in 3D fills columns 1 and 2 and leaves column 0 zero.
            var SM = Dense.Init(new double[nDim, nDim], 0);
            for (var i = 1; i < nVrt; i++)
            {
                for (var k = 0; k < nDim; k++)
                {
                    SM[k, nDim - nVrt + i] = Nod[i].Crd[k] - Nod[0].Crd[k];
                }
            }
            // Constraint rows from ma fill columns 1 to nCon with nCon = nDim - nVrt, so whenever
            // ma is given nVrt + nCon equals nDim and the square branch below is taken; e.g. an
            // edge in 3D uses one constraint row in column 1.
            if (ma != null)
            {
                nCon = nDim - nVrt;
                for (var i = 1; i < nCon + 1; i++)
                {
                    for (var j = 0; j < nDim; j++)
                    {
                        SM[j, i] = ma[i - 1, j];
                    }
                }
            }
            // Without constraints this holds only when the simplex has nDim nodes, one fewer than
            // full dimension, such as an edge in 2D or a triangle in 3D; the sign factor
            // (-1)^(nDim+nVrt) goes to Calc.NorPlan.
            if (nVrt + nCon == nDim)
            {
                nor = Calc.NorPlan(SM, 0, Math.Pow(-1, nDim + nVrt), ref nor);
            }
            else
            {
                // Reached only without constraints, so nCon is 0: the transposed SM rows from
                // nDim-nVrt+1 on are exactly the nVrt-1 edge vectors, e.g. row 2 alone for an edge
                // in 3D, and the normal is taken to their span.
                var MM = new double[nVrt + nCon - 1, nDim]; // rows of this one describe the subspace
                nor = Calc.NormalToSubspace(
                    Dense.CopyTo(Dense.Transpose(SM, null, 0, 0, 0, 0), ref MM, nDim - nVrt - nCon + 1, nDim), 
                    0, nVrt + nCon - 1, nor);
            }
            // A nonzero orientation signs the normal against the centroid of the first superior
            // simplex; without superiors the normal is returned as computed.
            if (orientation != 0 && Sup.Count > 0)
            {
                nor = CheckNormal(nor, Sup[0].Cnt, orientation);
            }
            return nor;
        }

        /// <summary>
        /// Chooses the sign from the dot product with centroid minus pnt so that, for orientation
        /// 1, nor points from pnt toward this centroid; e.g. nor (0,-1) with offset (0,1) gives a
        /// negative product and becomes (0,1). Orientation -1 reverses this.
        /// </summary>
        public double[] CheckNormal(double[] nor, double[] pnt, int orientation)
        {
            var deg = new double[Nod[0].Crd.Length];
            deg = Vec.Minus(Cnt, pnt, deg);
            Vec.Scale(nor, (Calc.DotProduct(nor, deg) < 0) ? -orientation : orientation);
            return nor;
        }

        /// <summary>
        /// For each vertex i, puts the normal of the face opposite that vertex into nor[i] and a
        /// face measure into l[i]; l must already hold at least nVrt entries.
        /// </summary>
        public double[][] FaceNormals(ref double[][] nor, ref double[] l, bool scale = false)
        {
            var nVrt = Nod.Length; if (nVrt < 1) { return null; }
            var nDim = Nod[0].Crd.Length;
            if (nor == null)
            {
                nor = Jag.NewDoubleJagged(nVrt, nDim);
            }
            var SM = Dense.Init(new double[nDim, nDim], 0);
            var deg = new double[nDim];
            var c = Cnt;
            for (var i = 0; i < nVrt; i++)
            {
                var node = Nod[i];
                // A stored face lacking the node, matched by reference, is preferred; otherwise a
                // temporary face is built from the other nodes with ID 0.
                var face = Fce.FirstOrDefault(f => !f.Nod.Contains(node)) ??
                           new DSimplex(Nod.Where(nn => nn != node).ToArray(), null, 0);
                // l[i] is the face size times (nDim-1)!, a factor of 2 in 3D and 1 in 2D; with
                // scale true the normal is also multiplied by it.
                l[i] = Calc.Factorial(nDim - 1) * Math.Abs(face.Sze);
                // The all-zero SM is passed as the constraint set; for a full-dimensional simplex
                // the face has nDim nodes, so nCon is 0 and no constraint column is filled.
                nor[i] = face.Normal(ref nor[i], SM);
                // The sign is chosen so each normal points from this centroid toward the face
                // centroid, that is, outward.
                deg = Vec.Minus(face.Cnt, c, deg);
                var sca = scale ? l[i] : 1;
                Vec.Scale(nor[i], (Calc.DotProduct(nor[i], deg) < 0) ? -sca : sca);
            }
            return nor;
        }

        /// <summary>
        /// When outward is true and a superior exists, the frame from Lagrange.FormLCSTri goes
        /// through Jag.Flip if its last axis points toward the superior's centroid instead of away
        /// from it.
        /// </summary>
        public double[][] FormLCS(bool rotate = false, bool outward = true)
        {
            var LCS = Lagrange.FormLCSTri(ToJagged(), rotate);
            // make last axis point outward 
            if (Sup.Count > 0)
            {
                var sup = Sup[0].Cnt;
                var vec = Vec.Minus(Cnt, sup);
                var nDim = sup.Length;
                if (outward && Calc.DotProduct(LCS[nDim - 1], vec) < 0)
                {
                    Jag.Flip(LCS);
                }
            }
            return LCS;
        }

        /// <summary>
        /// Given user specified axis, compute 
        /// </summary>
        /// <param name="rotate"></param>
        /// <returns></returns>
        public double[][] FormLCSX(bool rotate = false)
        {
            var nDim = Nod[0].Crd.Length;
            var LCS = Jag.NewDoubleJagged(nDim, nDim);
            var tmp = new double[nDim, nDim];
            // The last axis is the negated normal of the simplex.
            LCS[nDim-1] = Vec.Negate(Normal(ref LCS[nDim - 1]));

            // find 2 components with largest absolute value
            var tmpvec = new double[nDim];
            // tmpvec holds absolute normal components; maxInd and max2Ind index the largest and
            // second largest, found by zeroing the largest for one search.
            tmpvec = Vec.Abs(Vec.CopyTo(LCS[nDim-1],tmpvec));
            var maxInd = Vec.MaxIdx(tmpvec);
            var maxVal = tmpvec[maxInd];
            tmpvec[maxInd] = 0;
            var max2Ind = Vec.MaxIdx(tmpvec);
            tmpvec[maxInd] = maxVal;

            Vec.Init(LCS[0], 0);
            // The first axis starts from X (userInd 0) but switches to Y when X is the largest
            // normal component and at least 0.9 in magnitude; e.g. normal (0.95,0.31,0) gives
            // userInd 1.
            var userInd = maxInd == 0 && 1 - tmpvec[0] <= 0.1 ? 1 : 0;  // use X-axis unless comp is < 0.1 

            int newInd;
            // If the normal has no component along userInd, that unit axis is already
            // perpendicular and is used alone; otherwise newInd is the largest component other
            // than userInd.
            if (tmpvec[userInd] < 1e-16)
            {
                newInd = userInd;
            } 
            else
            {
                if (maxInd != userInd)
                {
                    newInd = maxInd;
                } 
                else
                {
                    newInd = max2Ind;
                }
            }
            LCS[0][userInd] = 1;
            if (userInd != newInd && tmpvec[newInd] > 1e-16)
            {
                // Setting component newInd to -n[userInd]/n[newInd] makes the axis orthogonal to
                // the normal; e.g. normal (0.6,0.8,0) gives (1,-0.75,0), normalized below to
                // (0.8,-0.6,0).
                LCS[0][newInd] = -LCS[nDim - 1][userInd] / LCS[nDim - 1][newInd];
            }
            Vec.Normalize(LCS[0], 0);

            // Each middle axis is taken normal to the span of all earlier axes plus the normal
            // axis; in 3D only LCS[1] is built this way, and in 2D the loop does not run.
            for (var ind = 1; ind < nDim-1; ind++)
            {
                Dense.CopyTo(LCS, ref tmp, 0, ind);
                for (var dim = 0; dim < nDim; dim++)
                {
                    tmp[ind, dim] = LCS[nDim - 1][dim];
                }
                LCS[ind] = Calc.NormalToSubspace(tmp, 0, ind + 1, LCS[ind]);
            }
            Dense.CopyTo(LCS, ref tmp);
            if (Dense.Det(tmp) < 0)
            {
                Vec.Negate(LCS[1]);
            }
            return rotate ? Jag.Rotate(LCS, true) : LCS;
        }

        /// <summary>
        /// Fills the nVrt preallocated matrices in P, one per vertex, from face normals of this
        /// simplex expressed in its own nSmp-dimensional frame; each P[i] needs nSmp rows and as
        /// many columns as the Topology.SetDfm table has rows. LCS, nor and l are outputs, and l
        /// needs nVrt entries.
        /// </summary>
        public double[][,] FormP(ref double[][,] P, ref double[][] LCS, ref double[][] nor, ref double[] l)
        {
            var nVrt = Nod.Length;
            var nDim = Nod[0].Crd.Length;
            var nSmp = nVrt - 1;   // n-1 simplex
            var pnt = ToJagged();
            var w = Jag.NewDoubleJagged(nVrt, nDim);
            var v = Jag.NewDoubleJagged(nVrt, nSmp);

            // A full-dimensional simplex uses Dense.Diagonal of the given LCS; a lower-dimensional
            // one takes its frame from FormLCSX, whose last row is the negated normal.
            if (nSmp == nDim)
            {
                LCS = Dense.Diagonal(LCS, 1);
            } 
            else
            {
                LCS = FormLCSX(false); // LCS based on user specified X axis
            }
            // Keeping only the first nSmp columns of w drops the trailing direction, so e.g. a
            // triangle in 3D becomes a flat triangle with 2D coordinates.
            w = Dense.MatMul(pnt, LCS, ref w);
            // The frame is handed back to the caller transposed through the ref parameter.
            LCS = Dense.Transpose(LCS, null);
            for(var i = 0; i < nVrt; i++)
            {
                for (var j = 0; j < nSmp; j++)
                {
                    v[i][j] = w[i][j];
                }
            }
            // The flattened copy is built from new DNode objects without IDs, so each call
            // advances the static DNode.IDs counter; the simplex itself gets ID 0.
            var simp = new DSimplex(v.Select(c => new DNode(c)).ToArray(), null, 0);

            nor = Jag.NewDoubleJagged(nVrt, nSmp);
            nor = simp.FaceNormals(ref nor, ref l);

            // Each table row is an index pair: row j below nSmp puts a normal component on the
            // diagonal, and each later row k adds the partner component into column k of both rows
            // it names. E.g. with nSmp 2 and rows (0,0),(1,1),(0,1), P[i] becomes
            // [[N0,0,N1],[0,N1,N0]].
            var ID = Topology.SetDfm(nSmp);
            for (var i = 0; i < nVrt; i++)
            {
                var N = nor[i];
                var DM = P[i];
                // Zeroed first because the loop accumulates with +=.
                Dense.Init(DM, 0);
                for (var j = 0; j < nSmp; j++)
                {
                    DM[j, j] += N[ID[j, 0]];
                    for (var k = nSmp; k < ID.GetLength(0); k++)
                    {
                        if (ID[k, 0] == j) { DM[j, k] += N[ID[k, 1]]; }
                        if (ID[k, 1] == j) { DM[j, k] += N[ID[k, 0]]; }
                    }
                }
            }

            return P;
        }

        /// <summary>
        /// Given a point in space find the barycentric coordinates with respect to this same space defined by this simplex
        /// </summary>
        /// <param name="point"></param>
        /// <returns></returns>
        public double[] GetAreaCrd(double[] point)
        {
            // Returns null with fewer than two nodes, more than nDim+1 nodes, or a point of
            // another dimension.
            double[][] SmC = ToJagged();
            if (SmC == null) return null;
            int nVer = SmC.Length - 1;
            if (nVer < 1) return null;
            int nDim = SmC[0].Length;
            if (nDim != point.Length) return null;
            int nCod = nDim - nVer;
            if (nCod < 0) return null;
            double[][] M1 = null, M2 = null;
            double[] P1, P2 = null;
            double[] P0 = new double[nDim];
            // For a lower-dimensional simplex, vertices and point are expressed in nVer in-plane
            // directions, so Lagrange.Smp solves a square problem; e.g. for a triangle in 3D nCod
            // is 1.
            if (nCod > 0)
            { // Extra component description is needed
              // Find a direction in the right subspace:
                P1 = new double[nDim];
                P1 = Normal(ref P1);
                double[,] NR = new double[nDim, nDim];
                // The normal goes into row 0 of NR; after Dense.Normalize the first nCod rows
                // serve as normal directions (TM) and the remaining nVer rows as in-plane
                // directions (M1).
                for (int i = 0; i < nDim; i++) { NR[0, i] = P1[i]; }
                NR = Dense.Normalize(NR, 1);
                double[][] TM = null;
                TM = Dense.CopyTo(NR, ref TM, 0, nCod, 0, -1, false);
                double[] S = new double[nCod];
                for (int i = 0; i < nCod; i++)
                {
                    S[i] = Calc.DotProduct(point, TM[i]);
                }
                P0 = NumMethods.ProjectToSubspace(point, TM.ToMatrix(false), S, ref P0);
                M1 = Dense.CopyTo(NR, ref M1, nCod, nDim, 0, -1, false);
                // M2 holds the vertex coordinates along the in-plane directions, through the
                // transpose flag of Dense.MatMul, and P2 holds the projected point along the same
                // directions.
                M2 = Dense.MatMul(SmC, M1, ref M2, 0, -1, 0, -1, true);
                P2 = Dense.MatMul(M1, P0, ref P2, 0, -1, false);
            }
            else
            {
                // A full-dimensional simplex uses its coordinates and the point directly.
                M2 = SmC;
                P2 = point;
            }
            double[] CrdAre = null;
            CrdAre = Lagrange.Smp(nVer, P2, M2, ref CrdAre, true);
            return CrdAre;
        }

        /// <summary>
        /// Indices of the nodes of the superior DSimplex that are not nodes of this simplex
        /// </summary>
        /// <param name="sup"></param>
        /// <returns></returns>
        public List<int> GetFixedAreaCrd(DSimplex sup)
        {
            // Nodes are compared by reference; e.g. for this edge (b,c) and superior (a,b,c) the
            // result is [0].
            var map = new List<int>();
            for (var i = 0; i < sup.Nod.Length; i++)
            {
                if (!Nod.Contains(sup.Nod[i]))
                {
                    map.Add(i);
                }
            }
            return map;
        }

        public void SwapNodes()
        {
            // Reverses the node order seen by Normal and Orientation; Sze and Box are not
            // recomputed. Needs at least two nodes.
            var tmp = Nod[0];
            Nod[0] = Nod[1];
            Nod[1] = tmp;
        }

        public bool Contains(DSimplex other)
        {
            // True when every node of other is also a node here, by reference; a null other counts
            // as contained.
            if (other != null)
            {
                foreach (var node in other.Nod)
                {
                    if (!Nod.Contains(node))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Return a node that is common to another simplex.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public DNode CommonNode(DSimplex other)
        {
            if (other != null)
            {
                // Returns the first shared node in this simplex's own node order, or null.
                foreach (var s in Nod)
                {
                    if (other.Nod.Contains(s))
                    {
                        return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Return the interface that is common to another simplex. Used to determine
        /// if both simplexes have the same face, i.e., they belong to the same DTriangle
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public DSimplex CommonInterface(DSimplex other)
        {
            if (other != null)
            {
                // Faces match by reference, so shared faces must be the same object in both Fce
                // lists.
                foreach (var f in Fce)
                {
                    if (other.Fce.Contains(f))
                    {
                        return f;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Volume of a simplex not necessarily of the same dime (ndim)
        /// </summary>
        /// <param name="kod"></param>
        /// <returns></returns>
        public double Volume(int kod = 0)
        {
            var nDim = Nod[0].Crd.Length;
            double vol = 0;
            if (Nod != null)
            {
                // At most nDim+1 nodes are copied, the most a simplex in nDim dimensions has; kod
                // goes unchanged to Lagrange.SmpVolume.
                var nSmp = Math.Min(nDim + 1, Nod.Length);
                var nNod = Nod[0].Crd.Length;
                var nod = new double[nSmp, nNod];
                for (var i = 0; i < nSmp; i++)
                {
                    for (var j = 0; j < nNod; j++)
                    {
                        nod[i, j] = Nod[i].Crd[j];
                    }
                }
                vol = Lagrange.SmpVolume(nod, nDim, kod);
            }
            return vol;
        }

        public DSimplex GetSuper(double orn = 0, double[] dir = null)
        {
            var nDim = Nod[0].Crd.Length;
            var nor = new double[nDim];
            var vec = new double[nDim];
            // The reference direction is dir or the negated normal. With the default orn 0 the
            // product is always 0, so the first superior is returned; a positive orn selects one
            // on the direction's side, a negative orn the opposite side. Null when none qualifies.
            nor = dir ?? Vec.Negate(Normal(ref nor));
            foreach (var sup in Sup)
            {
                vec = Vec.Minus(sup.Cnt, Cnt, vec);
                if (Calc.DotProduct(nor, vec) * orn >= 0)
                {
                    return sup;
                }
            }
            return null;
        }

        public List<int> GetSupNodes(DSimplex supSmp)
        {
            var map = new List<int>();
            for (var i = 0; i < Nod.Length; i++)
            {
                for (var j = 0; j < supSmp.Nod.Length; j++)
                {
                    // Matching is by coordinates within 1e-12, not by reference; an unmatched node
                    // adds nothing, so the list can be shorter than Nod and positions then no
                    // longer line up.
                    if (Vec.Equal(Nod[i].Crd, supSmp.Nod[j].Crd, 0.000000000001))
                    {
                        map.Add(j);
                        break;
                    }
                }
            }
            return map;
        }

        public int FindNode(double[] pntCrd)
        {
            foreach (var n in Nod)
            {
                // Returns the node's ID, not its index, using a looser 1e-8 tolerance; -1 when
                // nothing matches.
                if (Vec.Equal(pntCrd, n.Crd, 0.00000001))
                {
                    return n.ID;
                }
            }
            return -1;
        }

        public int NodeIndex(DNode node)
        {
            for (var i = 0; i < Nod.Length; i++)
            {
                if (Nod[i] == node)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        ///     Find whether orientation of this simplex is same or opposite as <paramref name="sup"/> simplex.
        ///     Returns -1 es the normals of the two simplexes are opposite, and 1 when the normals are in the same direction.
        ///     to determine orientation, an n-simplex must contain n and <paramref name="sup"/> must contain n+1 vertices
        /// </summary>
        /// <param name="sup">Superior simplex which contains this simplex</param>
        /// <returns></returns>
        public int Orientation(DSimplex sup)
        {
            var nDim = Cnt.Length;
            var nSub = Nod.Length;
            var nVrt = sup.Nod.Length;
            var chd = new double[nDim];
            var sup_ = new double[nDim];
            // Each combination of nSub superior nodes is tried until one holds every node here;
            // comparing its normal, in the superior's node order, with this normal gives 1 or -1,
            // and 0 if they are perpendicular or nothing matches.
            var combs = Comb.GetCnmCombinations(nVrt, Math.Max(1, nSub)); 
            for(var i = 0; i < combs.Length; i++)
            {
                var sn1 = new DNode[nSub];
                for (var j = 0; j < nSub; j++) { sn1[j] = sup.Nod[combs[i][j]]; }
                // Candidates are built without an ID, so each advances the static counter for
                // order nSub-1.
                var s1 = new DSimplex(sn1);
                if (s1.Contains(this))
                {
                    sup_ = s1.Normal(ref sup_);
                    chd =    Normal(ref chd);
                    return Math.Sign(Calc.DotProduct(sup_, chd));
                }
            }
            return 0;
        }
    }
}
