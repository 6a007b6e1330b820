using System;
using System.Collections.Generic;

namespace Synevan.Numeric {
    /// <summary>
    ///     Area coordinates and polynomial shape functions of triangle elements.
    /// </summary>
    public static class Morten {
        /// <summary>
        ///     Get the area coordinates of the nodes of a triangle, cached by n and factor.
        /// </summary>
        /// <param name="n">The number of nodes, e.g. 3 for linear elements, 6 for quadratic elements</param>
        /// <param name="factor">?</param>
        /// <returns></returns>
        public static List<double[]> GetAreaCrd(int n, double factor = 1) {
            // Lookup is by exact double equality, and the cached list itself is returned, so a
            // caller changing it changes later results.
            if(Are.ContainsKey(n) && Are[n].ContainsKey(factor)) return Are[n][factor];
            var pnt = new List<double[]>();
            for(var i = 0; i < (n + 1); i++) {
                var pntAre = new double[AreNumNod(n)];
                for(var j = 0; j < pntAre.Length; j++) {
                    // Each point puts factor on its own node and splits the rest evenly, so its
                    // entries sum to 1. Example n = 2, factor = 0.5: (0.5, 0.25, 0.25); factor = 1
                    // gives the corners (1, 0, 0), (0, 1, 0), (0, 0, 1).
                    pntAre[j] = (j == i) ? factor : ((1.0 - factor)/n);
                }
                pnt.Add(pntAre);
            }
            if(!Are.ContainsKey(n)) Are[n] = new Dictionary<double, List<double[]>>();
            if(!Are[n].ContainsKey(factor)) Are[n][factor] = pnt;
            return pnt;
        }

        /// <summary>
        ///     number of nodes in the triangle area coordinate definition
        /// </summary>
        /// <param name="n">
        ///     the number of nodes in the element definition (e.g. 2 for linear triangle
        ///     elements, 3 for quadratic triangle elements and so on)
        /// </param>
        /// <returns></returns>
        private static int AreNumNod(int n) {
            return n + 1;
        }

        /// <summary>
        ///     global coordinates from triangle area coordinates
        /// </summary>
        /// <param name="triCrd">the coordinates of the triangle element nodes </param>
        /// <param name="pntAre">the triangle area coordinates </param>
        /// <returns></returns>
        public static double[] GetGlobalCrd(double[,] triCrd, double[] pntAre) {
            double[] result = null;
            return result = Dense.MatMul(triCrd, pntAre, ref result);
        }

        /// <summary>
        ///     cache of triangle area coordinates, by n and factor
        /// </summary>
        public static Dictionary<int, Dictionary<double, List<double[]>>> Are =
            new Dictionary<int, Dictionary<double, List<double[]>>>();

        /// <summary>
        ///     cache of the coefficients to express the polynomial in all nodes
        /// </summary>
        public static Dictionary<int, Dictionary<double, Dictionary<int, double[]>>> Cof =
            new Dictionary<int, Dictionary<double, Dictionary<int, double[]>>>();

        /// <summary>
        ///     cache of powers for a triangle element of given order
        /// </summary>
        public static Dictionary<int, List<int[]>> Pwr = new Dictionary<int, List<int[]>>();

        /// <summary>
        ///     shape functions values evaluated at integration points
        ///     <para>first key = numNod</para>
        ///     <para>second key = order</para>
        ///     <para>double[] = pntAre</para>
        ///     <para>int, double = node, shpVal</para>
        /// </summary>
        public static Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double>>>> LclShp =
            new Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double>>>>();

        /// <summary>
        ///     returns the power for each of the shape function a triangles element of given order
        /// </summary>
        /// <param name="n">
        ///     the number of nodes in the element definition (e.g. 2 for linear triangle
        ///     elements, 3 for quadratic triangle elements and so on)
        /// </param>
        /// <returns></returns>
        private static List<int[]> GetPwr(int n) {
            if(Pwr.ContainsKey(n)) return Pwr[n];
            Pwr[n] = new List<int[]>();
            for(var i = 0; i < (n + 1); i++) {
                var pwr = Vec.Init(new int[n + 1], 0);
                for(var j = 0; j < (n + 1); j++) {
                    // Each basis term is one area coordinate to the first power, so the rows form
                    // the identity and the shapes are linear in the coordinates.
                    if(i == j) pwr[j] = 1;
                }
                Pwr[n].Add(pwr);
            }
            return Pwr[n];
        }

        /// <summary>
        ///     All triangle element shape function values for a given order of that particular element, at a given node, of a set
        ///     of passed triangle area coordinates.
        /// </summary>
        /// <param name="n">
        ///     the number of nodes in the element definition (e.g. 2 for linear triangle
        ///     elements, 3 for quadratic triangle elements and so on)
        /// </param>
        /// <param name="factor">multiplier of the area coordinates of the nodes.</param>
        /// <param name="pntAre">triangle area coordinates</param>
        /// <param name="shp">shape function values calculated</param>
        /// <returns></returns>
        public static double[] TriAre(int n, double factor, double[] pntAre, double[] shp = null) {
            if(shp == null) shp = new double[AreNumNod(n)];
            // A passed shp is filled in place and returned; its length sets how many nodes are
            // evaluated, so it should hold n + 1 entries.
            for(var i = 0; i < shp.Length; i++) {
                shp[i] = TriAreSingle(n, factor, pntAre, i);
            }
            return shp;
        }

        /// <summary>
        ///     A single triangle element shape value for a given order of that particular element, at a given node, of a set of
        ///     passed triangle area coordinates. Should
        ///     only use this when only one shape function value is required, otherwise use TriAre().
        /// </summary>
        /// <param name="n">
        ///     the number of nodes in the element definition (e.g. 2 for linear triangle
        ///     elements, 3 for quadratic triangle elements and so on)
        /// </param>
        /// <param name="factor">multiplier of the area coordinates of the nodes.</param>
        /// <param name="pntAre">triangle area coordinates</param>
        /// <param name="node">the node to get the shape function value at.</param>
        /// <returns></returns>
        private static double TriAreSingle(int n, double factor, double[] pntAre, int node) {
            var pwr = GetPwr(n);
            var cof = GetCof(n, factor, node, pwr); //linear equation coefficients
            var z = 0.0;
            for(var i = 0; i < pwr.Count; i++) {
                var r = 1.0;
                // pntAre needs n + 1 entries; a longer array runs past the end of pwr[i].
                for(var j = 0; j < pntAre.Length; j++) {
                    r *= Math.Pow(pntAre[j], pwr[i][j]);
                }
                // At factor 1 the coefficients are the unit vector of node, so the sum is just
                // pntAre[node].
                z += cof[i]*r;
            }
            return z;
        }

        private static double[] GetCof(int n, double factor, int node, List<int[]> pwr) {
            if(!Cof.ContainsKey(n)) Cof[n] = new Dictionary<double, Dictionary<int, double[]>>();
            if(!Cof[n].ContainsKey(factor)) Cof[n][factor] = new Dictionary<int, double[]>();
            // Only the requested node is checked, but this block fills coefficients for all n + 1
            // nodes at once; a node outside 0..n fails at the return with KeyNotFoundException.
            if(!Cof[n][factor].ContainsKey(node)) {
                var numFac = pwr.Count; //# of shape functions
                // construct linear equations matrix
                var mtx = new double[numFac, numFac]; //linear equation
                var are = GetAreaCrd(n, factor);
                for(var i = 0; i < are.Count; i++) {
                    for(var j = 0; j < pwr.Count; j++) {
                        // Row i holds every basis term evaluated at node point i; with the unit
                        // powers from GetPwr this reduces to are[i][j].
                        mtx[i, j] = 1.0;
                        for(var k = 0; k < pwr[j].Length; k++) {
                            // Math.Pow(0, 0) is 1, so a zero coordinate under a zero power leaves
                            // the product unchanged instead of zeroing it.
                            mtx[i, j] *= Math.Pow(are[i][k], pwr[j][k]);
                        }
                    }
                }
                //decompose the matrix
                int[] perm = null;
                var det = 1.0;

                // A factor of 1/(n + 1) puts every point at the same place, e.g. n = 2, factor =
                // 1/3 gives three copies of (1/3, 1/3, 1/3), so the matrix is singular and this
                // throws.
                if(!NumMethods.LUdcmp(mtx, ref perm, ref det)) throw new Exception("Matrix in Morten is singular");
                for(var i = 0; i < are.Count; i++) {
                    Cof[n][factor][i] = new double[numFac];
                    // The right-hand side is the unit vector of node i, so node i's function is 1
                    // at point i and 0 at every other point.
                    Cof[n][factor][i][i] = 1.0;
                    NumMethods.LUbksb(mtx, perm, Cof[n][factor][i]);
                }
            }
            return Cof[n][factor][node];
        }

        /// <summary>
        ///     Adds shape functions to the library, by integration order and by order of the polynomial shape functions.
        /// </summary>
        /// <param name="n">
        ///     the number of nodes in the element definition (e.g. 2 for linear triangle
        ///     elements, 3 for quadratic triangle elements and so on)
        /// </param>
        /// <param name="order">the order of the polynomial we want</param>
        /// <param name="pntAre">integration points</param>
        /// <returns></returns>
        public static Dictionary<int, Dictionary<int, Dictionary<double[], Dictionary<int, double>>>> AddLclShp(int n, int order, List<double[]> pntAre) {
            var are = GetAreaCrd(n);
            if(!LclShp.ContainsKey(n)) LclShp[n] = new Dictionary<int, Dictionary<double[], Dictionary<int, double>>>();
            if(!LclShp[n].ContainsKey(order)) LclShp[n][order] = new Dictionary<double[], Dictionary<int, double>>();
            var shp = LclShp[n][order];
            for(var i = 0; i < pntAre.Count; i++) {
                var pnt = pntAre[i];
                // Keys are arrays compared by reference, so the same coordinates in a new array
                // get a new entry and are evaluated again.
                if(!shp.ContainsKey(pnt)) shp[pnt] = new Dictionary<int, double>();
                for(var j = 0; j < are.Count; j++) {
                    // Existing entries are kept, so a repeat call only adds the missing nodes.
                    if(!shp[pnt].ContainsKey(j)) {
                        // Values always use factor 1; order only selects the bucket and does not
                        // change them.
                        shp[pnt][j] = TriAreSingle(n, 1, pnt, j);
                    }
                }
            }
            return LclShp;
        }
    }
}
