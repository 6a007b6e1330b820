using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Synevan.Numeric {
    /// <summary>
    /// Provides a d-simplex mesh element with corresponding searching capability.
    /// Created: 2015.
    /// Modified: 2016.9.12.
    /// </summary>
    public class TreeSimplex : TreeObject {
        /// <summary>
        /// The nodes, (d+1) in count.
        /// </summary>
        public int[] Nod { get; set; }
       
        #region Methods
        /// <summary>
        /// Initializes a new instance of the TreeSimplex class.
        /// While updating dictionary of node-simplex relation, dictionary points should not be null.
        /// Created: 2015.10.19.
        /// Modified: 2015.10.20.
        /// </summary>
        /// <param name="numNod">The number of nodes.</param>
        /// <param name="nodes">The grid nodes.</param>
        /// <param name="nodSmp">The dictionary of node-simplex relation.</param>
        public TreeSimplex(int numNod = 0, int[] nodes = null, Dictionary<int, HashSet<TreeSimplex>> nodSmp = null) {
            // Nod is allocated only when numNod is positive, and nodes is copied into it, so nodes
            // must not be longer than numNod. With numNod zero, passing nodes throws.
            if (numNod > 0) {
                Nod = new int[numNod];
            }
            if (nodes != null) {
                for (int i = 0; i < nodes.Length; i++) {
                    Nod[i] = nodes[i];
                }
                // update dictionary of node-simplex relation
                if (nodSmp != null) {
                    // Registers this simplex under each of its node IDs. HashSet membership uses
                    // the Equals and GetHashCode overrides below, so Nod must not be changed after
                    // registration or later lookups miss it.
                    for (int i = 0; i < nodes.Length; i++) {
                        int id = Nod[i];
                        if (!nodSmp.ContainsKey(id)) {
                            nodSmp[id] = new HashSet<TreeSimplex>();
                        }
                        nodSmp[id].Add(this);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a deep copy.
        /// Created: 2016.6.15.
        /// </summary>
        /// <returns></returns>
        public TreeSimplex Clone() {
            // The null dictionary keeps the copy out of every node-simplex map. The constructor
            // allocates a new array, so the copy does not share Nod with the original.
            return new TreeSimplex(Nod.Length, Nod, null) { Box = Box.Clone() };
        }

        /// <summary>
        /// Represents the hash function for TreeSimplex class.
        /// Created: 2014.
        /// </summary>
        /// <returns>Hash code of this instance.</returns>
        public override int GetHashCode() {
            // XOR makes the hash independent of node order: nodes {2, 3} and {3, 2} both give 1 ^
            // 2 ^ 3 = 0. This stays consistent with Equals, because equal node lists always hash
            // alike.
            int result = 1;
            foreach (int id in Nod) {
                result ^= id.GetHashCode();
            }
            return result;
        }

        /// <summary>
        /// Determines whether the specified Object is equal to the current Object.
        /// Created: 2014.
        /// </summary>
        /// <param name="obj">The Object to compare with the current Object.</param>
        /// <returns>Whether the specified Object is equal to the current Object.</returns>
        public override bool Equals(object obj) {
            if (obj is TreeSimplex) {
                TreeSimplex smp = obj as TreeSimplex;
                // The length check comes first, so Vec.Minus is only given arrays of the same
                // length.
                return (Nod.Length == smp.Nod.Length) && (Vec.Sum(Vec.Abs(Vec.Minus(Nod, smp.Nod))) == 0);
            } else {
                return false;
            }
        }
        #endregion

        #region Geometric Method
        /// <summary>
        /// Checks whether a point represented by its coordinates is contained in the smallest outer sphere 
        /// of this simplex.
        /// </summary>
        /// <param name="point">The point to check.</param>
        /// <param name="points">The coordinates of the nodes.</param>
        /// <returns></returns>
        public bool Contains(double[] point, Dictionary<int, double[]> points) {
            int n = point.Length; // = Nod.Length - 1
            if (n < 0) {
                return false;
            }
            // A degenerate cell has no fitted sphere and is reported as not containing the point.
            Sphere sph = FitSphere(points);
            if (sph == null) {
                return false;
            }
            double[] diff = new double[n];
            diff = Vec.Minus(point, sph.Cnt, diff);
            // The comparison is strict, so a point exactly on the sphere counts as outside.
            return Calc.DotProduct(diff, diff) < sph.Rad * sph.Rad;
        }

        /// <summary>
        /// Returns the faces (n-1 dimension) of this simplex (n dimension).
        /// </summary>
        /// <returns></returns>
        public List<int[]> GetFaces() {
            int n = Nod.Length - 1;
            if (n < 0) {
                return null;
            }

            List<int[]> faces = new List<int[]>();
            // Only edges (n = 1) and triangles (n = 2) produce faces. Any other dimension returns
            // an empty list, not null.
            switch (n) {
                case 1: {
                        faces.Add(new int[] { Nod[0] });
                        faces.Add(new int[] { Nod[1] });
                        break;
                    }
                case 2: {
                        // The triangle's edges are listed cyclically (0-1, 1-2, 2-0), so each edge
                        // keeps the triangle's orientation.
                        faces.Add(new int[] { Nod[0], Nod[1] });
                        faces.Add(new int[] { Nod[1], Nod[2] });
                        faces.Add(new int[] { Nod[2], Nod[0] });
                        break;
                    }
            }

            return faces;
        }

        /// <summary>
        /// Returns the neighbours of this simplex.
        /// Created: 2015.2.
        /// Modified: 2015.9.25.
        /// </summary>
        /// <param name="nodSmp">Dictionay of node ID to simplices.</param>
        /// <param name="faceNodes">The nodes of the face.</param>
        /// <returns></returns>
        public HashSet<TreeSimplex> GetNeighbours(Dictionary<int, HashSet<TreeSimplex>> nodSmp, int[][] faceNodes) {
            HashSet<TreeSimplex> result = new HashSet<TreeSimplex>();
            HashSet<TreeSimplex> smpSet = new HashSet<TreeSimplex>();
            // Each row of faceNodes holds positions within Nod, not node IDs. Every node of this
            // simplex must have an entry in nodSmp, or the lookup throws.
            for (int j = 0; j < faceNodes.Length; j++) {
                int[] faceNodji = faceNodes[j];
                // Union into the empty working set makes a copy, so the IntersectWith calls below
                // never modify the sets stored in nodSmp.
                smpSet.UnionWith(nodSmp[Nod[faceNodji[0]]]);
                for (int k = 1; k < faceNodji.Length; k++) {
                    smpSet.IntersectWith(nodSmp[Nod[faceNodji[k]]]);
                }
                result.UnionWith(smpSet);
                // Clearing the set is what keeps one face's intersection from narrowing the next
                // face's.
                smpSet.Clear();
            }
            // Only this simplex is removed from the result. Any other simplex that contains a
            // face's nodes is kept as a neighbour.
            result.Remove(this);
            return result;
        }

        // Auxiliary methods.
        /// <summary>
        /// Calculates the centroid of this simplex.
        /// Modified: 2015.8.23.
        /// </summary>
        /// <param name="nodCrd">Coordinates of nodes.</param>
        /// <param name="cnt">The centroid vector.</param>
        /// <returns></returns>
        public double[] GetCentre(int n, Dictionary<int, double[]> nodCrd, double[] cnt = null) {
            if (Nod.Length < 1) {
                return null;
            }

            // n is the coordinate dimension, which is not necessarily Nod.Length - 1. A supplied
            // buffer is zeroed first, so reusing it gives a fresh mean.
            if (cnt == null) {
                cnt = new double[n];
            }
            Vec.Init(cnt, 0);

            foreach (int id in Nod) {
                cnt = Vec.Plus(cnt, nodCrd[id]);
            }
            // This is the plain mean of the vertices: (0,0), (3,0), (0,3) give (1,1).
            return Vec.Divide(cnt, Nod.Length);
        }

        /// <summary>
        /// Returns the indices of nodes which is different from the supersimplex.
        /// Created: 2015.7.20.
        /// Modified: 2015.8.20.
        /// </summary>
        /// <param name="sup">The supersimplex.</param>
        /// <returns></returns>
        public List<int> GetFixedAreaCrd(TreeSimplex sup) {
            List<int> indices = new List<int>();
            // Returns positions within sup.Nod, not node IDs. With sup {4,7,9} and this {4,9,12},
            // the result is [1].
            for (int i = 0; i < sup.Nod.Length; i++) {
                if (!Vec.Contains(Nod, sup.Nod[i])) {
                    indices.Add(i);
                }
            }
            return indices;
        }

        /// <summary>
        /// Interpolate using Lagrange shape function.
        /// Verified: 2016.02.05.
        /// Modified: 2016.02.05.
        /// Created: 2016.02.05
        /// </summary>
        /// <param name="pnt"></param>
        /// <param name="allCrd"></param>
        /// <param name="shp"></param>
        /// <returns></returns>
        public double[] ShpFun(double[] pnt, List<double[]> allCrd, double[] shp = null) {
            int n = pnt.Length;
            // The default buffer holds n + 1 values, one per vertex of a full n-simplex.
            shp = shp ?? new double[n + 1];
            double[][] xjs = ToJagged(n, allCrd);
            return Lagrange.Smp(n, pnt, xjs, ref shp, true);
        }

        public double[] ShpFun(double[] pnt, Dictionary<int, double[]> allCrd, ref double pntDst, double[] shp = null) {
            int n = pnt.Length;
            double[][] xjs = ToJagged(n, allCrd);
            int len = xjs.Length;
            pntDst = 0.0;
            // This branch handles a simplex with fewer than n + 1 vertices, such as an edge in 2D.
            // The point is projected onto the simplex's flat, and shape functions are computed in
            // that lower dimension.
            if (len <= n) {
                double[] e0 = new double[n];
                // k is the number of missing dimensions. For an edge in 2D, n = 2 and len = 2, so
                // k = 1 and the local dimension n - k is 1.
                int k = n - len + 1;
                double[,] smpAxs = new double[n, n];
                double[,] allAxs = new double[n, n];
                double[][] X01 = null;
                double[][] AX0 = null;
                double[] AXW = null; // stores A * x0 * w in Lagrange basis function method.
                double[] p1, Ax0;
                // find the subspace
                for (int j = 1; j < len; j++) {
                    for (int i = 0; i < n; i++) {
                        // Edge vectors from the first vertex fill columns k to n - 1. Columns
                        // before k stay zero for the normal computation.
                        smpAxs[i, n - len + j] = xjs[j][i] - xjs[0][i];
                    }
                }
                e0 = Calc.NorPlan(smpAxs, 0, 1.0, ref e0, true);
                for (int i = 0; i < n; i++) {
                    allAxs[0, i] = e0[i];
                }
                allAxs = Dense.Normalize(allAxs, k);
                smpAxs = null;
                smpAxs = Dense.CopyTo(allAxs, ref smpAxs, 0, k, 0, -1, false);
                p1 = new double[n];
                Ax0 = new double[k];
                Ax0[0] = Calc.DotProduct(pnt, e0);
                p1 = NumMethods.ProjectToSubspace(pnt, smpAxs, Ax0, ref p1);
                X01 = Dense.CopyTo(allAxs, ref X01, k, n, 0, -1, false);
                AX0 = Dense.MatMul(xjs, X01, ref AX0, 0, -1, 0, -1, true);
                AXW = Dense.MatMul(X01, p1, ref AXW, 0, -1, false);
                // This is the offset of the point from the first vertex along e0 alone. Search
                // compares it against 1e-8 to accept the simplex.
                pntDst = Math.Abs(Ax0[0] - Calc.DotProduct(xjs[0], e0));
                // The default buffer of n entries fits the len = n case, where the local dimension
                // n - k has n shape functions.
                shp = shp ?? new double[n];
                return Lagrange.Smp(n - k, AXW, AX0, ref shp, true);
            } else {
                shp = shp ?? new double[n + 1];
                return Lagrange.Smp(n, pnt, xjs, ref shp, true);
            }
        }

        /// <summary>
        /// Created: 2015.9.25.
        /// Modified: 2015.9.25.
        /// </summary>
        /// <param name="pnt"></param>
        /// <param name="allPnt"></param>
        /// <param name="shp"></param>
        /// <returns></returns>
        public double[] ShpFun(double[] pnt, Point[] allPnt, double[] shp = null) {
            int n = pnt.Length;
            shp = shp ?? new double[n + 1];
            double[][] xjs = ToJagged(n, allPnt);
            return Lagrange.Smp(n, pnt, xjs, ref shp, true);
        }
        #endregion

        /// <summary>
        /// Returns the volume of the simplex.
        /// </summary>
        /// <param name="allCrd"></param>
        /// <returns></returns>
        public double Volume(Dictionary<int, double[]> allCrd) {
            int n = Nod.Length - 1;
            // The result is signed, and its sign follows node order. For the triangle (0,0),
            // (1,0), (0,1), the determinant of [[1,1,1],[0,1,0],[0,0,1]] is 1, so the volume is
            // 1/2 = 0.5.
            double denominator = 1.0 / Calc.Factorial(n);
            double volume = 0.0;
            // A single-node simplex has volume 0.
            if (n > 0) {
                double[,] coords = new double[n + 1, n + 1];
                for (int j = 0; j < n + 1; j++) {
                    coords[0, j] = 1.0;
                    for (int i = 0; i < n; i++) {
                        coords[i + 1, j] = allCrd[Nod[j]][i];
                    }
                }
                volume = Dense.Det(coords) * denominator;
            }
            return volume;
        }

        /// <summary>
        /// Node IDs are used as indices into allCrd. Rows come out in Nod order, which the
        /// shape-function order follows. A supplied smpCrd must have Nod.Length rows of length n.
        /// </summary>
        public double[][] ToJagged(int n, List<double[]> allCrd, double[][] smpCrd = null) {
            if (smpCrd == null) {
                smpCrd = Jag.NewDoubleJagged(Nod.Length, n);
            }
            for (int j = 0; j < Nod.Length; j++) {
                Vec.CopyTo(allCrd[Nod[j]], ref smpCrd[j]);
            }
            return smpCrd;
        }

        public double[][] ToJagged(int n, Dictionary<int, double[]> allCrd, double[][] smpCrd = null) {
            if (smpCrd == null) {
                smpCrd = Jag.NewDoubleJagged(Nod.Length, n);
            }
            for (int j = 0; j < Nod.Length; j++) {
                Vec.CopyTo(allCrd[Nod[j]], ref smpCrd[j]);
            }
            return smpCrd;
        }

        public double[][] ToJagged(int n, Point[] allPnt, double[][] smpCrd = null) {
            if (smpCrd == null) {
                smpCrd = Jag.NewDoubleJagged(Nod.Length, n);
            }
            for (int j = 0; j < Nod.Length; j++) {
                Vec.CopyTo(allPnt[Nod[j]].ToArray(), ref smpCrd[j]);
            }
            return smpCrd;
        }

        /// <summary>
        /// Finds the ID of the node containing the coordinates given.
        /// 
        /// Created: 2016.5.10.
        /// </summary>
        /// <param name="pntCrd"></param>
        /// <param name="allCrd"></param>
        /// <returns></returns>
        public int FindNode(double[] pntCrd, Dictionary<int, double[]> allCrd) {
            // Returns the first node in Nod order that matches within 1e-8, or -1 if none does.
            foreach (int id in Nod) {
                if (Vec.Equal(pntCrd, allCrd[id], 1e-8)) {
                    return id;
                }
            }
            return -1;
        }

        #region Sphere Fitting
        /// <summary>
        /// Calculates the sphere whose boundary goes through all of the n+1 vertices of this cell.
        /// Returns null if the cell is degenerate.
        /// Modified: 2016.9.12.
        /// Created: 2014.
        /// </summary>
        /// <param name="points">The points whose IDs belong to this cell.</param>
        /// <returns></returns>
        public Sphere FitSphere(Dictionary<int, double[]> points) {
            if (points == null || points.Count < 1) {
                return null;
            }
            // The coordinate dimension is taken to be Nod.Length - 1, so each point must have
            // exactly that many coordinates.
            int length = Nod.Length - 1;
            int n1 = length + 1;
            double[,] A = new double[n1, n1];
            double[] B = new double[n1];
            double[] pntNod = new double[n1]; // subarray of points are totaly considered as points in (length+1)-dim space.
            int[] perm = null;
            double d = 1.0;
            double[] cent;
            double r;
            // Least-squares fit of |x|^2 = 2c·x + (r^2 - |c|^2). Each vertex adds the outer
            // product of (x, 1) to A and |x|^2 (x, 1) to B. With n + 1 vertices the system is
            // exactly determined, so the sphere passes through every vertex.
            foreach (int id in Nod) {
                pntNod = Vec.CopyTo(points[id], pntNod);
                pntNod[length] = 1;
                double sum = Calc.DotProduct(points[id], points[id]);
                for (int k = 0; k < n1; k++) {
                    B[k] += sum * pntNod[k];
                    for (int m = 0; m < n1; m++) {
                        A[k, m] += pntNod[k] * pntNod[m];
                    }
                }
            }
            // A singular A, for example from a collinear triangle, makes the LU decomposition fail
            // and yields null.
            if (NumMethods.LUdcmp(A, ref perm, ref d)) {
                NumMethods.LUbksb(A, perm, B);
            } else {
                return null;
            }
            cent = new double[length];
            // B holds (2c, r^2 - |c|^2). For (0,0), (2,0), (0,2), B = (2, 2, 0), which gives c =
            // (1,1) and r = sqrt(0 + 2).
            cent = Vec.Multiply(Vec.CopyTo(B, ref cent, 0, length), 0.5);
            r = Math.Sqrt(B[length] + Calc.DotProduct(cent, cent));
            return new Sphere(cent, r);
        }
        #endregion
    }

    public static class TreeSimplexExtensions {
        #region Tree Search
        /// <summary>
        /// Returns the result simplex from the simplices to search that contain the point,
        /// and saves the shape functions in shp.
        /// If not found, by the maximum of shape functions, return the simplex destroying proximity
        /// with the smallest possibility to search next time.
        /// If point is outside the simplices, dst returns the shortest distance from simplices to point.
        /// Searching simplices given here must satisfy local connectivity.
        /// </summary>
        public static TreeSimplex Search(this IEnumerable<TreeObject> lst, double[] shp, double[] refCrd, double[] pntCrd,
            List<double[]> allCrd, ref double dst, IEnumerable<TreeObject> resLst = null) {
            TreeSimplex smpMax = null;
            double[] shpNew = null;
            dst = double.MaxValue;
            double shpMax = double.MinValue;
            Vec.Init(shp, double.MinValue);
            // Every item in lst is cast to TreeSimplex, so any other TreeObject there throws.
            foreach (TreeSimplex smp in lst) {
                // The inside test uses refCrd when given, while the returned shape functions are
                // always evaluated at pntCrd when it is not null.
                shpNew = smp.ShpFun(refCrd ?? pntCrd, allCrd, shpNew);
                double shpMin = shpNew.Min();
                // A minimum shape function of at least -1e-12 means the point lies in this
                // simplex, with the boundary included. Otherwise the simplex with the largest
                // minimum, the one least outside, is kept as a fallback.
                if (shpMin >= -1.0E-12) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allCrd, shpNew);
                    }
                    Vec.CopyTo(shpNew, shp);
                    return smp;
                } else if (shpMin > shpMax) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allCrd, shpNew);
                    }
                    smpMax = smp;
                    Vec.CopyTo(shpNew, shp);
                    shpMax = shpMin;
                }
            }

            // Candidates in resLst never return early and are tested at pntCrd only, even when
            // refCrd is given.
            if (resLst != null) {
                foreach (TreeSimplex smp in resLst) {
                    shpNew = smp.ShpFun(pntCrd, allCrd, shpNew);
                    double shpMin = shpNew.Min();
                    if (shpMin > shpMax) {
                        smpMax = smp;
                        Vec.CopyTo(shpNew, shp);
                        shpMax = shpMin;
                    }
                }
            }
            // Returns null when no simplex was examined; shp then stays filled with
            // double.MinValue.
            return smpMax;
        }

        public static TreeSimplex Search(this IEnumerable<TreeObject> lst, double[] shp, double[] refCrd, double[] pntCrd,
            Dictionary<int, double[]> allCrd, ref double dst, IEnumerable<TreeObject> resLst = null) {
            TreeSimplex smpMax = null;
            double[] shpNew = null;
            double pntDst = double.MaxValue;
            double shpMax = double.MinValue;
            Vec.Init(shp, double.MinValue);
            foreach (TreeSimplex smp in lst) {
                shpNew = smp.ShpFun(refCrd ?? pntCrd, allCrd, ref pntDst, shpNew);
                double shpMin = shpNew.Min();
                if (shpMin >= -1.0E-12) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allCrd, ref pntDst, shpNew);
                    }
                    Vec.CopyTo(shpNew, shp);
                    dst = pntDst;
                    // An inside simplex is accepted at once only if the point also lies within
                    // 1e-8 of its flat. Full-dimensional simplices give a distance of 0. Otherwise
                    // the simplex still competes on its minimum shape function.
                    if (dst < 1e-8) {
                        return smp;
                    }
                }
                if (shpMin > shpMax) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allCrd, ref pntDst, shpNew);
                    }
                    smpMax = smp;
                    Vec.CopyTo(shpNew, shp);
                    shpMax = shpMin;
                    dst = pntDst;
                }
            }

            // Search left simplices that do not satisfy local connectivity.
            if (resLst != null) {
                foreach (TreeSimplex smp in resLst) {
                    shpNew = smp.ShpFun(pntCrd, allCrd, ref pntDst, shpNew);
                    double shpMin = shpNew.Min();
                    if (shpMin > shpMax) {
                        smpMax = smp;
                        Vec.CopyTo(shpNew, shp);
                        shpMax = shpMin;
                        dst = pntDst;
                    }
                }
            }
            return smpMax;
        }

        /// <summary>
        /// Modified: 2016.9.12.
        /// Created: 2015.9.25.
        /// </summary>
        /// <param name="lst"></param>
        /// <param name="shp"></param>
        /// <param name="refCrd"></param>
        /// <param name="pntCrd"></param>
        /// <param name="allPnt"></param>
        /// <param name="resLst"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        public static TreeSimplex Search(this IEnumerable<TreeObject> lst, double[] shp, double[] refCrd, double[] pntCrd,
            Point[] allPnt, ref double dst, IEnumerable<TreeObject> resLst = null) {
            TreeSimplex smpMax = null;
            double[] shpNew = null;
            dst = double.MaxValue;
            double shpMax = double.MinValue;
            Vec.Init(shp, double.MinValue);
            foreach (TreeSimplex smp in lst) {
                shpNew = smp.ShpFun(refCrd ?? pntCrd, allPnt, shpNew);
                double shpMin = shpNew.Min();
                if (shpMin >= -1.0E-12) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allPnt, shpNew);
                    }
                    Vec.CopyTo(shpNew, shp);
                    return smp;
                } else if (shpMin > shpMax) {
                    if (pntCrd != null) {
                        shpNew = smp.ShpFun(pntCrd, allPnt, shpNew);
                    }
                    smpMax = smp;
                    Vec.CopyTo(shpNew, shp);
                    shpMax = shpMin;
                }
            }

            if (resLst != null) {
                foreach (TreeSimplex smp in resLst) {
                    shpNew = smp.ShpFun(pntCrd, allPnt, shpNew);
                    double shpMin = shpNew.Min();
                    if (shpMin > shpMax) {
                        smpMax = smp;
                        Vec.CopyTo(shpNew, shp);
                        shpMax = shpMin;
                    }
                }
            }
            return smpMax;
        }
        #endregion
    }

    /// <summary>
    /// Modified: 2015.10.20.
    /// Verified: 2014.12.26.
    /// </summary>
    public class TreeDomain {
        public int ID;
        public int Lvl;
        public List<TreeSimplex> Smp;
        public Tree Tree;
        public Dictionary<int, double[]> TreePoints;

        /// <summary>
        /// Initializes an instance.
        /// </summary>
        /// <param name="ID">An identifier.</param>
        /// <param name="lvl">The level id.</param>
        public TreeDomain(int ID = 0, int lvl = 0) {
            this.ID = ID;
            this.Lvl = lvl;
            this.Smp = new List<TreeSimplex>();
            this.TreePoints = new Dictionary<int, double[]>();
        }

        /// <summary>
        /// Builds the tree.
        /// </summary>
        /// <param name="points">The coordinates of all vertices of the simplices to build the tree.</param>
        public void BuildTree(double[][] points) {
            int dim = points[0].Length;
            // In 2D this passes 6^2 = 36 and 2^2 = 4 to MakeTree.
            int initCount = (int)Math.Pow(6, dim);
            // Enlarge box to make the tree.
            Box boxAll = new Box(dim);
            if (TreePoints == null) {
                TreePoints = new Dictionary<int, double[]>();
            }
            // Node IDs index points directly, and points must not be empty. Only nodes used by Smp
            // enter TreePoints, and an entry already present is not replaced.
            for (int i = 0; i < this.Smp.Count; i++) {
                TreeSimplex smp = this.Smp[i];
                Box box = new Box(dim);
                for (int j = 0; j < smp.Nod.Length; j++) {
                    int nodId = smp.Nod[j];
                    if (!TreePoints.ContainsKey(nodId)) {
                        TreePoints[nodId] = points[nodId];
                    }
                    box.Union(points[nodId]);
                }
                // Each simplex's Box is replaced by the bounding box of its own nodes.
                smp.Box = box;
                boxAll.Union(box);
            }
            // The overall box is grown by 0.2 times its diagonal length before the tree is built.
            boxAll.Enlarge(0.2 * boxAll.DiagLength);
            // Builds the tree
            this.Tree = Synevan.Numeric.Tree.MakeTree(this.Smp, dim, initCount, (int)Math.Pow(2, dim), boxAll);
        }
    }
}
