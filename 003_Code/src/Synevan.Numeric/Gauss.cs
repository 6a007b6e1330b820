using System;
using System.Collections.Generic;
namespace Synevan.Numeric
{
    /// <summary>
    /// Area-coordinate quadrature points and shape functions on a point, line, triangle or
    /// tetrahedron, for n of 0 to 3. Results are cached in static dictionaries on first use, and
    /// the cached objects themselves are returned. A caller that changes a returned list or array
    /// therefore changes every later result. One family of methods is keyed by integration or
    /// polynomial order, the other by a boundary factor.
    /// </summary>
    public static class Gauss
    {
        /// <summary>
        /// Maps dimension and point count to the polynomial degree recorded by the first GetAreaCrd
        /// call that produced that count.
        /// </summary>
        public static Dictionary<int, Dictionary<Double, int>> AreDeg = 
            new Dictionary<int, Dictionary<double, int>>();

        public static Dictionary<int, Dictionary<Double, List<Double[]>>> Are = 
            new Dictionary<int, Dictionary<double, List<Double[]>>>();

        /// <summary>
        /// Shape coefficients per dimension, order and node; the order is stored as a double key.
        /// </summary>
        public static Dictionary<int, Dictionary<Double, Dictionary<int, Double[]>>> Cof = 
            new Dictionary<int, Dictionary<Double, Dictionary<int, Double[]>>>();

        public static Dictionary<int, Dictionary<Double, List<int[]>>> Pwr = 
            new Dictionary<int, Dictionary<double, List<int[]>>>();

        // caches for the boundary factor methods, kept apart from the gauss order caches
        private static Dictionary<int, Dictionary<Double, List<Double[]>>> FacAre = 
            new Dictionary<int, Dictionary<double, List<Double[]>>>();

        private static Dictionary<int, Dictionary<Double, Dictionary<int, Double[]>>> FacCof = 
            new Dictionary<int, Dictionary<Double, Dictionary<int, Double[]>>>();

        private static Dictionary<int, Dictionary<Double, List<int[]>>> FacPwr = 
            new Dictionary<int, Dictionary<double, List<int[]>>>();

        // added global for ouput
        public static Dictionary<int, Dictionary<Double, Dictionary<Double[], Dictionary<int, Double>>>> LclShp = 
            new Dictionary<int, Dictionary<double, Dictionary<double[], Dictionary<int, Double>>>>();


        #region internal access
        /// <summary>
        /// This method takes the polynomial order to use and determines what integration order to apply in gauss
        /// </summary>
        /// <param name="n"> dimension of triangle we get area for</param>
        /// <param name="polOrd">order of polynomial that will be integrated.  Integration order is calculated from this</param>
        /// <returns> order description for gauss, note no generality for negative dimension statements</returns>
        public static int IntegrationOrderFromPolynomial(int n, int polOrd)
        {
            // in 2D, linear high order both have 2 integration points, but quadratic and cubic differ
            // however, there are no (1 and 2D) ordinary quadratic high orders
            // so just count here for the HO linear vs QH Cubic
            return n == 0 ? polOrd : 2 * polOrd;
        }
        /// <summary>
        /// This method takes the integration order and determines what polynomial order that would integrate with that order
        /// </summary>
        /// <param name="n"> dimension of triangle we get area for</param>
        /// <param name="intOrd">order of integration used in gauss</param>
        /// <returns> polynomial description used for fitting or shape functions</returns>
        public static int PolynomialOrderFromIntegration(int n, int intOrd)
        {
            // this is the opposite of the above method
            return n == 0 ? intOrd : intOrd / 2;
        }
        /// <summary>
        /// return coordinates of points used in gauss quadrature of area
        /// </summary>
        /// <param name="n"> dimension of triangle we get area for</param>
        /// <param name="intOrd">order of integration in gauss</param>
        /// <param name="polOrd">integration order based on polynomial order</param>
        /// <returns>point area coordinates used for GaussQuadrature</returns>
        public static List<Double[]> GetAreaCrd(int n, int intOrd = -1, int polOrd = -1)
        {
            // declare
            List<Double[]> pnts = new List<double[]>();
            // capture the intorder, either from polynomial or as described
            int intOrder = intOrd >= 0 ? intOrd : polOrd >= 0 ? Math.Min(8, IntegrationOrderFromPolynomial(n, polOrd)) : 0;
            // get from cache as needed
            if (Are.ContainsKey(n) && Are[n].ContainsKey(intOrder))
            {
                // A cache hit returns before AreDeg is touched, so AreDeg only records the first
                // call for each order.
                return Are[n][intOrder];
            }

            // The order is intOrd when given. Otherwise it is twice polOrd (polOrd itself for n =
            // 0) capped at 8, else 0; polOrd 2 on a triangle gives order 4 and six points. Each
            // point has n + 1 coordinates, one per vertex, and each row sums to 1 within rounding.
            // An order with no case below, or n above 3, leaves the list empty, and that empty
            // list is cached.
            if (n == 0)
            {
                // point in point
                pnts.Add(new double[] { 1.0 });
            }
            else if (n == 1)
            {
                // lineal
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    // On a line each pair of orders shares one point set, so orders 2k and 2k + 1
                    // both give k + 1 points.
                    case 1:
                        pnts.Add(new double[] { 0.5, 0.5 });
                        break;
                    // nodes 2
                    case 2:
                    case 3:
                        pnts.Add(new double[] { 0.211324865405187, 0.788675134594813 });
                        pnts.Add(new double[] { 0.788675134594813, 0.211324865405187 });
                        break;
                    // nodes 3
                    case 4:
                    case 5:
                        pnts.Add(new double[] { 0.500000000000000, 0.500000000000000 });
                        pnts.Add(new double[] { 0.1127016653792585, 0.8872983346207415 });
                        pnts.Add(new double[] { 0.8872983346207415, 0.1127016653792585 });
                        break;
                    // nodes 4
                    case 6:
                    case 7:
                        pnts.Add(new double[] { 0.0694318442025235, 0.9305681557974765 });
                        pnts.Add(new double[] { 0.330009478207572, 0.669990521792428 });
                        pnts.Add(new double[] { 0.669990521792428, 0.330009478207572 });
                        pnts.Add(new double[] { 0.9305681557974765, 0.0694318442025235 });
                        break;
                    // nodes 5
                    case 8:
                    case 9:
                        pnts.Add(new double[] { 0.046910077030668, 0.953089922969332 });
                        pnts.Add(new double[] { 0.2307653449471585, 0.7692346550528415 });
                        pnts.Add(new double[] { 0.500000000000000, 0.500000000000000 });
                        pnts.Add(new double[] { 0.7692346550528415, 0.2307653449471585 });
                        pnts.Add(new double[] { 0.953089922969332, 0.046910077030668 });
                        break;
                }
            }
            else if (n == 2)
            {
                // triangle
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    case 1: // nodes 1
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        break;
                    // nodes 3
                    case 2:
                        pnts.Add(new double[] { 0.6666666666666667, 0.1666666666666667, 0.1666666666666667 });
                        pnts.Add(new double[] { 0.1666666666666667, 0.6666666666666667, 0.1666666666666667 });
                        pnts.Add(new double[] { 0.1666666666666667, 0.1666666666666667, 0.6666666666666667 });
                        break;
                    // nodes 4
                    case 3:
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.600000000000000, 0.200000000000000, 0.200000000000000 });
                        pnts.Add(new double[] { 0.200000000000000, 0.600000000000000, 0.200000000000000 });
                        pnts.Add(new double[] { 0.200000000000000, 0.200000000000000, 0.600000000000000 });
                        break;
                    // nodes 6
                    case 4:
                        pnts.Add(new double[] { 0.108103018168070, 0.445948490915965, 0.445948490915965 });
                        pnts.Add(new double[] { 0.445948490915965, 0.108103018168070, 0.445948490915965 });
                        pnts.Add(new double[] { 0.445948490915965, 0.445948490915965, 0.108103018168070 });
                        pnts.Add(new double[] { 0.816847572980459, 0.091576213509771, 0.091576213509771 });
                        pnts.Add(new double[] { 0.091576213509771, 0.816847572980459, 0.091576213509771 });
                        pnts.Add(new double[] { 0.091576213509771, 0.091576213509771, 0.816847572980459 });
                        break;
                    // nodes 7
                    case 5:
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.059715871789770, 0.470142064105115, 0.470142064105115 });
                        pnts.Add(new double[] { 0.470142064105115, 0.059715871789770, 0.470142064105115 });
                        pnts.Add(new double[] { 0.470142064105115, 0.470142064105115, 0.059715871789770 });
                        pnts.Add(new double[] { 0.797426985353087, 0.101286507323456, 0.101286507323456 });
                        pnts.Add(new double[] { 0.101286507323456, 0.797426985353087, 0.101286507323456 });
                        pnts.Add(new double[] { 0.101286507323456, 0.101286507323456, 0.797426985353087 });
                        break;
                    // nodes 12
                    case 6:
                        pnts.Add(new double[] { 0.501426509658179, 0.249286745170910, 0.249286745170910 });
                        pnts.Add(new double[] { 0.249286745170910, 0.501426509658179, 0.249286745170910 });
                        pnts.Add(new double[] { 0.249286745170910, 0.249286745170910, 0.501426509658179 });
                        pnts.Add(new double[] { 0.873821971016996, 0.063089014491502, 0.063089014491502 });
                        pnts.Add(new double[] { 0.063089014491502, 0.873821971016996, 0.063089014491502 });
                        pnts.Add(new double[] { 0.063089014491502, 0.063089014491502, 0.873821971016996 });
                        pnts.Add(new double[] { 0.053145049844817, 0.310352451033784, 0.636502499121399 });
                        pnts.Add(new double[] { 0.636502499121399, 0.053145049844817, 0.310352451033784 });
                        pnts.Add(new double[] { 0.310352451033784, 0.636502499121399, 0.053145049844817 });
                        pnts.Add(new double[] { 0.053145049844817, 0.636502499121399, 0.310352451033784 });
                        pnts.Add(new double[] { 0.636502499121399, 0.310352451033784, 0.053145049844817 });
                        pnts.Add(new double[] { 0.310352451033784, 0.053145049844817, 0.636502499121399 });
                        break;
                    // nodes 13
                    case 7:
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.479308067841920, 0.260345966079040, 0.260345966079040 });
                        pnts.Add(new double[] { 0.260345966079040, 0.479308067841920, 0.260345966079040 });
                        pnts.Add(new double[] { 0.260345966079040, 0.260345966079040, 0.479308067841920 });
                        pnts.Add(new double[] { 0.869739794195568, 0.065130102902216, 0.065130102902216 });
                        pnts.Add(new double[] { 0.065130102902216, 0.869739794195568, 0.065130102902216 });
                        pnts.Add(new double[] { 0.065130102902216, 0.065130102902216, 0.869739794195568 });
                        pnts.Add(new double[] { 0.048690315425316, 0.312865496004874, 0.638444188569810 });
                        pnts.Add(new double[] { 0.638444188569810, 0.048690315425316, 0.312865496004874 });
                        pnts.Add(new double[] { 0.312865496004874, 0.638444188569810, 0.048690315425316 });
                        pnts.Add(new double[] { 0.048690315425316, 0.638444188569810, 0.312865496004874 });
                        pnts.Add(new double[] { 0.638444188569810, 0.312865496004874, 0.048690315425316 });
                        pnts.Add(new double[] { 0.312865496004874, 0.048690315425316, 0.638444188569810 });
                        break;
                    // nodes 16
                    case 8:
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.081414823414554, 0.459292588292723, 0.459292588292723 });
                        pnts.Add(new double[] { 0.459292588292723, 0.081414823414554, 0.459292588292723 });
                        pnts.Add(new double[] { 0.459292588292723, 0.459292588292723, 0.081414823414554 });
                        pnts.Add(new double[] { 0.658861384496480, 0.170569307751760, 0.170569307751760 });
                        pnts.Add(new double[] { 0.170569307751760, 0.658861384496480, 0.170569307751760 });
                        pnts.Add(new double[] { 0.170569307751760, 0.170569307751760, 0.658861384496480 });
                        pnts.Add(new double[] { 0.898905543365938, 0.050547228317031, 0.050547228317031 });
                        pnts.Add(new double[] { 0.050547228317031, 0.898905543365938, 0.050547228317031 });
                        pnts.Add(new double[] { 0.050547228317031, 0.050547228317031, 0.898905543365938 });
                        pnts.Add(new double[] { 0.008394777409958, 0.263112829634638, 0.728492392955404 });
                        pnts.Add(new double[] { 0.728492392955404, 0.008394777409958, 0.263112829634638 });
                        pnts.Add(new double[] { 0.263112829634638, 0.728492392955404, 0.008394777409958 });
                        pnts.Add(new double[] { 0.008394777409958, 0.728492392955404, 0.263112829634638 });
                        pnts.Add(new double[] { 0.728492392955404, 0.263112829634638, 0.008394777409958 });
                        pnts.Add(new double[] { 0.263112829634638, 0.008394777409958, 0.728492392955404 });
                        break;
                }
            }
            else if (n == 3)
            {
                // tetrahedron
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    case 1:
                        pnts.Add(new double[] { 0.250000000000000, 0.250000000000000, 0.250000000000000, 0.250000000000000 });
                        break;
                    // nodes 4
                    case 2:
                        pnts.Add(new double[] { 0.585410200000000, 0.138196600000000, 0.138196600000000, 0.138196600000000 });
                        pnts.Add(new double[] { 0.138196600000000, 0.585410200000000, 0.138196600000000, 0.138196600000000 });
                        pnts.Add(new double[] { 0.138196600000000, 0.138196600000000, 0.585410200000000, 0.138196600000000 });
                        pnts.Add(new double[] { 0.138196600000000, 0.138196600000000, 0.138196600000000, 0.585410200000000 });
                        break;
                    // nodes 5
                    case 3:
                        pnts.Add(new double[] { 0.250000000000000, 0.250000000000000, 0.250000000000000, 0.250000000000000 });
                        pnts.Add(new double[] { 0.500000000000000, 0.1666666666666667, 0.1666666666666667, 0.1666666666666667 });
                        pnts.Add(new double[] { 0.1666666666666667, 0.500000000000000, 0.1666666666666667, 0.1666666666666667 });
                        pnts.Add(new double[] { 0.1666666666666667, 0.1666666666666667, 0.500000000000000, 0.1666666666666667 });
                        pnts.Add(new double[] { 0.1666666666666667, 0.1666666666666667, 0.1666666666666667, 0.500000000000000 });
                        break;
                    // nodes 11
                    case 4:
                        pnts.Add(new double[] { 0.250000000000000, 0.250000000000000, 0.250000000000000, 0.250000000000000 });
                        pnts.Add(new double[] { 0.785714285714286, 0.071428571428571, 0.071428571428571, 0.071428571428571 });
                        pnts.Add(new double[] { 0.071428571428571, 0.785714285714286, 0.071428571428571, 0.071428571428571 });
                        pnts.Add(new double[] { 0.071428571428571, 0.071428571428571, 0.785714285714286, 0.071428571428571 });
                        pnts.Add(new double[] { 0.071428571428571, 0.071428571428571, 0.071428571428571, 0.785714285714286 });
                        pnts.Add(new double[] { 0.399403576166799, 0.399403576166799, 0.100596423833201, 0.100596423833201 });
                        pnts.Add(new double[] { 0.399403576166799, 0.100596423833201, 0.399403576166799, 0.100596423833201 });
                        pnts.Add(new double[] { 0.399403576166799, 0.100596423833201, 0.100596423833201, 0.399403576166799 });
                        pnts.Add(new double[] { 0.100596423833201, 0.399403576166799, 0.399403576166799, 0.100596423833201 });
                        pnts.Add(new double[] { 0.100596423833201, 0.399403576166799, 0.100596423833201, 0.399403576166799 });
                        pnts.Add(new double[] { 0.100596423833201, 0.100596423833201, 0.399403576166799, 0.399403576166799 });
                        break;
                    // nodes 15
                    case 5:
                        pnts.Add(new double[] { 0.250000000000000, 0.250000000000000, 0.250000000000000, 0.250000000000000 });
                        pnts.Add(new double[] { 0.000000000000000, 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.3333333333333333, 0.000000000000000, 0.3333333333333333, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.000000000000000, 0.3333333333333333 });
                        pnts.Add(new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333, 0.000000000000000 });
                        pnts.Add(new double[] { 0.7272727272727273, 0.0909090909090909, 0.0909090909090909, 0.0909090909090909 });
                        pnts.Add(new double[] { 0.0909090909090909, 0.7272727272727273, 0.0909090909090909, 0.0909090909090909 });
                        pnts.Add(new double[] { 0.0909090909090909, 0.0909090909090909, 0.7272727272727273, 0.0909090909090909 });
                        pnts.Add(new double[] { 0.0909090909090909, 0.0909090909090909, 0.0909090909090909, 0.7272727272727273 });
                        pnts.Add(new double[] { 0.066550153573664, 0.066550153573664, 0.433449846426336, 0.433449846426336 });
                        pnts.Add(new double[] { 0.066550153573664, 0.433449846426336, 0.066550153573664, 0.433449846426336 });
                        pnts.Add(new double[] { 0.066550153573664, 0.433449846426336, 0.433449846426336, 0.066550153573664 });
                        pnts.Add(new double[] { 0.433449846426336, 0.066550153573664, 0.066550153573664, 0.433449846426336 });
                        pnts.Add(new double[] { 0.433449846426336, 0.066550153573664, 0.433449846426336, 0.066550153573664 });
                        pnts.Add(new double[] { 0.433449846426336, 0.433449846426336, 0.066550153573664, 0.066550153573664 });
                        break;
                }
            }
            // add to the caches, if needed
            if (!Are.ContainsKey(n))
            {
                Are[n] = new Dictionary<double, List<Double[]>>();
            }
            // Only the first list for an order is stored. Because a hit returns early, this runs
            // once per dimension and order.
            if (!Are[n].ContainsKey(intOrder))
            {
                Are[n][intOrder] = pnts;
            }
            // and now for the polynomial degree
            intOrder = polOrd >= 0 ? polOrd : intOrd >= 0 ? Math.Min(4, PolynomialOrderFromIntegration(n, intOrd)) : 0;
            if (!AreDeg.ContainsKey(n))
            {
                AreDeg[n] = new Dictionary<double, int>();
            }
            // Keyed by point count, so when two orders give the same count the first caller's
            // degree stays.
            if (!AreDeg[n].ContainsKey(pnts.Count))
            {
                AreDeg[n][pnts.Count] = intOrder;
            }

            return pnts;
        }
        /// <summary>
        /// return the number of nodes based on the Gauss Quadrutare order
        /// </summary>
        /// <param name="n">dimension of triangle we get area for</param>
        /// <param name="intOrd">order of integration in gauss</param>
        /// <param name="polOrd">integration order based on polynomial order</param>
        /// <returns>number of nodes used in gauss integration</returns>
        private static int AreNumNod(int n, int intOrd = -1, int polOrd = -1)
        {
            // These counts must match the list sizes in GetAreaCrd for the same order, because
            // TriAre sizes its output from here. When neither order is given, the Math.Max term
            // yields 0, the same fallback GetAreaCrd uses. Orders without a case give 0 nodes.
            int intOrder = intOrd >= 0 ? intOrd : polOrd >= 0 ? Math.Min(8, IntegrationOrderFromPolynomial(n, polOrd)) : Math.Min(8, Math.Max(0, intOrd));

            if (n == 0)
            {
                // point in point
                return 1;
            }
            else if (n == 1)
            {
                // lineal
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    case 1:
                        return 1;
                    // nodes 2
                    case 2:
                    case 3:
                        return 2;
                    // nodes 3
                    case 4:
                    case 5:
                        return 3;
                    // nodes 4
                    case 6:
                    case 7:
                        return 4;
                    // nodes 5
                    case 8:
                    case 9:
                        return 5;
                }
            }
            else if (n == 2)
            {
                // triangle
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    case 1:
                        return 1;
                    // nodes 3
                    case 2:
                        return 3;
                    // nodes 4
                    case 3:
                        return 4;
                    // nodes 6
                    case 4:
                        return 6;
                    // nodes 7
                    case 5:
                        return 7;
                    // nodes 12
                    case 6:
                        return 12;
                    // nodes 13
                    case 7:
                        return 13;
                    // nodes 16
                    case 8:
                        return 16;
                }
            }
            else if (n == 3)
            {
                // tetrahedron
                switch (intOrder)
                {
                    // nodes 1
                    case 0:
                    case 1:
                        return 1;
                    // nodes 4
                    case 2:
                        return 4;
                    // nodes 5
                    case 3:
                        return 5;
                    // nodes 11
                    case 4:
                        return 11;
                    // nodes 15
                    case 5:
                        return 15;
                }
            }
            return 0;
        }

        /// <summary>
        /// return global coordinate based on local triangle area coordinates
        /// </summary>
        /// <param name="triCrd"></param>
        /// <param name="pntAre">the point where we would like the shape function</param>
        /// <returns>coordinates in more than one dimesion in global space</returns>
        public static Double[] GetGlobalCrd(Double[,] triCrd, Double[] pntAre)
        {
            Double[] glb = null;
            return glb = Dense.MatMul(triCrd, pntAre, ref glb, 0, -1, true);
        }
        /// <summary>
        /// get the power (exponent) as a list of arrays where the array is n+1 dimensions
        /// </summary>
        /// <param name="n">dimension of triangle we get args for</param>
        /// <param name="order">gauss order that is requested</param>
        /// <returns>list of arrays of powers for the triangle</returns>
        private static List<int[]> GetPwr(int n, int order)
        {
            // Only n of 2 or 3 with order 0 to 3 have tables; anything else returns null and
            // stores nothing for that order. Each row lists the exponent of every area coordinate
            // in one monomial. The row count must equal the GetAreaCrd point count for the same
            // order so the coefficient matrix is square; a triangle at order 2 has six rows and
            // six points.
            if (Pwr.ContainsKey(n) && Pwr[n].ContainsKey(order))
            {
                return Pwr[n][order];
            }
            else
            {
                // The dimension entry is created even when no table follows.
                if (!Pwr.ContainsKey(n))
                {
                    Pwr[n] = new Dictionary<double, List<int[]>>();
                }
                if ( n == 2)
                {
                    switch( order )
                    {
                        case 0:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 0, 0, 0 }
                            };
                        case 1:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 1, 0, 0 },
                                new int[] { 0, 1, 0 },
                                new int[] { 0, 0, 1 }
                            };                      
                        case 2:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 1, 0, 0 },
                                new int[] { 0, 1, 0 },
                                new int[] { 0, 0, 1 },
                                new int[] { 1, 1, 0 },
                                new int[] { 0, 1, 1 },
                                new int[] { 1, 0, 1 }
                            };                          
                        case 3:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 1, 0, 0 },
                                new int[] { 0, 1, 0 },
                                new int[] { 0, 0, 1 },
                                new int[] { 1, 1, 0 },
                                new int[] { 0, 1, 1 },
                                new int[] { 1, 0, 1 },
                                new int[] { 2, 1, 0 },
                                new int[] { 0, 2, 1 },
                                new int[] { 1, 0, 2 },
                                new int[] { 2, 1, 1 },
                                new int[] { 1, 2, 1 },
                                new int[] { 1, 1, 2 }
                            };                  
                    }  
                }
                else if ( n == 3)
                {
                    switch( order )
                    {
                        case 0:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 0, 0, 0, 0 }
                            };
                        case 1:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 1, 0, 0, 0 },
                                new int[] { 0, 1, 0, 0 },
                                new int[] { 0, 0, 1, 0 },
                                new int[] { 0, 0, 0, 1 }
                            };                      
                        case 2:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 0, 0, 0, 0 },
                                new int[] { 1, 0, 0, 0 },
                                new int[] { 0, 1, 0, 0 },
                                new int[] { 0, 0, 1, 0 },
                                new int[] { 0, 0, 0, 1 },
                                new int[] { 1, 1, 0, 0 },
                                new int[] { 1, 0, 1, 0 },
                                new int[] { 1, 0, 0, 1 },
                                new int[] { 0, 1, 1, 0 },
                                new int[] { 0, 1, 0, 1 },
                                new int[] { 0, 0, 1, 1 }
                            };                          
                        case 3:
                            return Pwr[n][order] = new List<int[]>() {
                                new int[] { 0, 0, 0, 0 },
                                new int[] { 1, 0, 0, 0 },
                                new int[] { 0, 1, 0, 0 },
                                new int[] { 0, 0, 1, 0 },
                                new int[] { 0, 0, 0, 1 },
                                new int[] { 2, 0, 0, 0 },                            
                                new int[] { 0, 2, 0, 0 },                            
                                new int[] { 0, 0, 2, 0 },                            
                                new int[] { 0, 0, 0, 2 },                            
                                new int[] { 2, 1, 0, 0 },
                                new int[] { 2, 0, 1, 0 },
                                new int[] { 2, 0, 0, 1 },
                                new int[] { 0, 2, 1, 0 },
                                new int[] { 0, 2, 0, 1 },
                                new int[] { 0, 0, 2, 1 }
                            };                  
                    }  
                }
            }
            return null;
        }

        /// <summary>
        /// this is the method for the tri area coordinate generalization
        /// http://newton.sam.pitt.edu/NM/data/SHAPEFUN/For_Submission/shape_functions_08.shtml
        /// </summary>
        /// <param name="n">dimension of triangle we get shapes for</param>
        /// <param name="order">polynomial order of the shape functions</param>
        /// <param name="pntAre">the point where we would like the shape function</param>
        /// <param name="shp">output list of shape coefficients not in specific order</param>
        /// <returns>accessible list of shape functions</returns>
        public static Double[] TriAre(int n, int order, Double[] pntAre, Double[] shp = null)
        {            
            // init the number of shape functions if not done
            if( shp == null )
            {
                // Sized by the point count for this order, which is also the number of shape
                // functions.
                shp = new Double[AreNumNod(n, polOrd: order)];
            }
            // shape functions
            for (int j = 0; j < shp.Length; j++)
            {
                // the shape is the dot product of the coefficients and the functions
                shp[j] = TriAreSingle(n: n, order: order, pntAre: pntAre, node: j);
            }
            return shp;
        }
        /// <summary>
        /// smallest possible implementation of generalized Pascal Tri Area Shape Functions
        /// </summary>
        private static double TriAreSingle(int n, int order, Double[] pntAre, int node)
        {
            // Each shape function is a sum over monomials of a coefficient times the product of
            // pntAre[j] raised to the listed exponents. pntAre may not be longer than a power row,
            // which has n + 1 entries.
            List<int[]> pwr = GetPwr(n, order);
            // the coefficients are equal to the inverse matrix of the element area coordiantes squared and to the power
            var cof = GetCof(n, order, node, pwr);
            // the jth element of the shape functions, dot product of coefficients and the power array m_i_jkl
            Double shp_j = 0.0;
            // loop all the auxilliary functions
            for (int k = 0; k < pwr.Count; k++)
            {
                Double aux = 1.0;
                // produce power
                for (int j = 0; j < pntAre.Length; j++)
                {
                    // Math.Pow(0, 0) is 1, so a zero coordinate with a zero exponent leaves the
                    // product unchanged.
                    aux *= Math.Pow(pntAre[j], pwr[k][j]);
                }
                // sum the shape, inner loop is k and k'
                shp_j += cof[k] * aux;
            }
            return shp_j;
        }

        /// <summary>
        /// return the coefficients for a given node in the element
        /// </summary>
        /// <param name="n">dimension of triangle we get shapes for</param>
        /// <param name="order">gauss order</param>
        /// <param name="node">node in the element</param>
        /// <param name="pwr">power</param>
        /// <returns>coefficients</returns>
        private static Double[] GetCof(int n, int order, int node, List<int[]> pwr)
        {
            // init the dicition
            if (!Cof.ContainsKey(n))
            {
                Cof[n] = new Dictionary<double, Dictionary<int, double[]>>();
            }
            // insert gauss order
            if (!Cof[n].ContainsKey(order))
            {
                Cof[n][order] = new Dictionary<int, double[]>();
            }
            // insert nodes
            if (!Cof[n][order].ContainsKey(node))
            {
                // Row j of dat holds every monomial evaluated at quadrature point j. Solving dat c
                // = e_j gives coefficients whose shape is 1 at point j and 0 at the other points,
                // so the shapes interpolate at the quadrature points.
                int num = pwr.Count;
                // init the matrix data
                double[,] dat = new double[num, num];
                // pwr must be the table GetPwr gives for this n and order, since the result is
                // cached under those keys alone.
                List<Double[]> pnts = GetAreaCrd(n, polOrd: order);
                // fill the data, append the unity axes
                for (int j = 0; j < pnts.Count; j++)
                {
                    for (int i = 0; i < pwr.Count; i++)
                    {
                        dat[j, i] = 1.0;
                        for (int k = 0; k < pwr[i].Length; k++)
                        {
                            dat[j, i] *= Math.Pow(pnts[j][k], pwr[i][k]);
                        }
                    }
                }                
                // use LU decomposition and back substitution to find coefficients
                int[] indx = null;
                double det = 1.0;
                if (NumMethods.LUdcmp(dat, ref indx, ref det))
                {
                    // All nodes are solved on the first miss, so later nodes are cache hits. A
                    // node at or beyond the point count has no entry, and the lookup below throws.
                    for (int j = 0; j < pnts.Count; j++)
                    {
                        Cof[n][order][j] = new double[num];
                        // Starts as the unit vector for node j and, after back substitution, holds
                        // that node's coefficients.
                        Cof[n][order][j][j] = 1.0;
                        NumMethods.LUbksb(dat, indx, Cof[n][order][j]);
                    }
                }
                else
                {
                    // The empty dictionary made above stays, so the next call tries again instead
                    // of reading a cached failure.
                    throw new Exception("Matrix in Gauss is singular");
                }
            }
            return Cof[n][order][node];
        }

        /// <summary>
        /// adds coefficents to a pre-existing dictionary of shapes to produce area shape functions
        /// we have this here, so we don't have to recreate all shape coefficients
        /// simply calculate their inner product
        /// </summary>
        /// <param name="n">dimensionallity of area shape functions </param>
        /// <param name="order">order of the area shape functions </param>
        /// <param name="pntAre"> dictionary of points to create in area coordinates</param>
        public static Dictionary<int, Dictionary<double, Dictionary<Double[], Dictionary<int, double>>>> 
            AddLclShp(int n, int order, List<Double[]> pntAre)
        {
            // get the area coordinates
            List<Double[]> pnts = GetAreaCrd( n: n, polOrd: order);
            // list of shape functions per point
            // Dictionary<PNT,Dictionary<NOD,SHP>>
            if ( !LclShp.ContainsKey(n))
            {
                // Values already present for a point and node are kept, not recomputed. The whole
                // shared LclShp is returned, not only this order.
                LclShp[n] = new Dictionary<double, Dictionary<double[], Dictionary<int, double>>>();
            }
            if (!LclShp[n].ContainsKey(order))
            {
                LclShp[n][order] = new Dictionary<double[], Dictionary<int, double>>();
            }
            var shpPnt = LclShp[n][order];
            // shapes defined in pnt direction
            for (int j = 0; j < pntAre.Count; j++)
            {
                var pntj = pntAre[j];
                // Points are keyed by array reference, so a new array with the same values is
                // evaluated again under a new key.
                if (!shpPnt.ContainsKey(pntj))
                {
                    shpPnt[pntj] = new Dictionary<int, double>();
                }
                // shape functions are nodal based for each point
                for (int i = 0; i < pnts.Count; i++)
                {
                    if (!shpPnt[pntj].ContainsKey(i))
                    {
                        shpPnt[pntj][i] = TriAreSingle( n: n, order: order, pntAre: pntj, node: i );
                    }
                }
            }
            return LclShp;
        }
        #endregion
        #region boundary factor
        /// <summary>
        /// return coordinates of points placed by a boundary factor
        /// </summary>
        /// <param name="n">order of polynomial and describes the space of tri area with 0, 1, 2, 3 typically vertices, edges, faces, volumes</param>
        /// <param name="factor">factor one element of uniform distance towards the boundary other elements follow</param>
        /// <returns></returns>
        public static List<Double[]> GetAreaCrd(int n, double factor = 1)
        {
            // get from cache as needed
            if (FacAre.ContainsKey(n) && FacAre[n].ContainsKey(factor))
            {
                // Reached with a double second argument or a named factor. An int argument binds
                // to the order overload above, so GetAreaCrd(2, 1) means order 1 there, not factor
                // 1.0 here.
                return FacAre[n][factor];
            }

            List<Double[]> pnts = new List<double[]>();
            for (int j = 0; j < n + 1; j++)
            {
                double[] pnt = new double[n + 1];
                for (int i = 0; i < n + 1; i++)
                {
                    // Point j puts factor on coordinate j and splits the rest evenly among the
                    // other n, so each point sums to 1. For n = 2 and factor 0.6 this gives (0.6,
                    // 0.2, 0.2), and factor 1 gives the vertices. With n = 0 the only coordinate
                    // is j itself, so the division by n never runs.
                    pnt[i] = (i == j) ? factor : (1.0 - factor) / (n + 0);
                }
                pnts.Add(pnt);
            }

            // add to the caches, if needed
            if (!FacAre.ContainsKey(n))
            {
                FacAre[n] = new Dictionary<double, List<Double[]>>();
            }
            if (!FacAre[n].ContainsKey(factor))
            {
                FacAre[n][factor] = pnts;
            }

            return pnts;           
        }
        /// <summary>
        /// return the number of nodes based on the Gauss Quadrutare order
        /// </summary>
        /// <param name="n">order of polynomial and describes the space of tri area with 0, 1, 2, 3 typically vertices, edges, faces, volumes</param>
        /// <returns>number of nodes used in gauss integration</returns>
        private static int AreNumNod(int n)
        {
            // Matches the n + 1 points made by the factor overload of GetAreaCrd.
            return n + 1;
        }
        /// <summary>
        /// get the power (exponent) as a list of arrays where the array is n+1 dimensions
        /// </summary>
        /// <param name="n">order of polynomial and describes the space of tri area with 0, 1, 2, 3 typically vertices, edges, faces, volumes</param>
        /// <returns>list of arrays of powers for the triangle</returns>
        private static List<int[]> GetPwr(int n, double factor)
        {
            // get from cache as needed
            if (FacPwr.ContainsKey(n) && FacPwr[n].ContainsKey(factor))
            {
                // The powers are linear terms only and do not depend on factor, but they are still
                // cached per factor.
                return FacPwr[n][factor];
            }
            if (!FacPwr.ContainsKey(n))
            {
                FacPwr[n] = new Dictionary<double, List<int[]>>();
            }
            if (!FacPwr[n].ContainsKey(factor))
            {
                // The list is filled only right after being created here, since an existing entry
                // returns above. Appending to an existing list would repeat rows.
                FacPwr[n][factor] = new List<int[]>();
            }
            // add the powers
            for (int j = 0; j < n + 1; j++)
            {
                int[] pwr = Vec.Init(new int[n + 1], 0);
                for (int i = 0; i < n + 1; i++)
                {
                    pwr[i] = (j == i) ? 1 : 0;
                }
                FacPwr[n][factor].Add(pwr);
            }
            return FacPwr[n][factor];
        }

        /// <summary>
        /// this is the method for the tri area coordinate generalization
        /// http://newton.sam.pitt.edu/NM/data/SHAPEFUN/For_Submission/shape_functions_08.shtml
        /// </summary>
        /// <param name="n">order of polynomial and describes the space of tri area with 0, 1, 2, 3 typically vertices, edges, faces, volumes</param>
        /// <param name="factor">density of region towards boundary</param>
        /// <param name="pntAre">point in area coordinates where the shapes are expressed</param>
        /// <param name="shp">list of shapes output that is not ordered</param>
        /// <returns></returns>
        public static Double[] TriAre(int n, double factor, Double[] pntAre, Double[] shp = null)
        {
            // init the number of shape functions if not done
            if (shp == null)
            {
                // As with GetAreaCrd, an int second argument selects the order overload, so pass a
                // double or name factor.
                shp = new Double[AreNumNod(n)];
            }
            // shape functions
            for (int j = 0; j < shp.Length; j++)
            {
                // the shape is the dot product of the coefficients and the functions
                shp[j] = TriAreSingle(n, factor, pntAre, j);
            }
            return shp;
        }

        /// <summary>
        /// simplest implementation of generalized Pascal Tri Area Shape Functions
        /// </summary>
        private static double TriAreSingle(int n, double factor, Double[] pntAre, int node)
        {
            // the auxilliary functions power 
            List<int[]> pwr = GetPwr(n, factor);
            // the coefficients are equal to the inverse matrix of the element area coordiantes squared and to the power
            var cof = GetCof(n, factor, node, pwr);
            // the jth element of the shape functions, dot product of coefficients and the power array m_i_jkl
            Double shp_j = 0.0;
            // loop all the auxilliary functions
            for (int k = 0; k < pwr.Count; k++)
            {
                Double aux = 1.0;
                // produce power
                for (int j = 0; j < pntAre.Length; j++)
                {
                    aux *= Math.Pow(pntAre[j], pwr[k][j]);
                }
                // sum the shape, inner loop is k and k'
                shp_j += cof[k] * aux;
            }
            return shp_j;
        }

        /// <summary>
        /// return the coefficients for a given node in the element
        /// </summary>
        /// <param name="n">order of polynomial and describes the space of tri area with 0, 1, 2, 3 typically vertices, edges, faces, volumes</param>
        /// <param name="factor">distance to increment compared to distance to boundary</param>
        /// <param name="node"> the shape function we would like</param>
        /// <param name="pwr">the power of the shape function aux. function</param>
        /// <returns>coefficients that can be used for shape fucntion generation</returns>
        private static Double[] GetCof(int n, double factor, int node, List<int[]> pwr)
        {
            // init the dicition
            if (!FacCof.ContainsKey(n))
            {
                FacCof[n] = new Dictionary<double, Dictionary<int, double[]>>();
            }
            // insert gauss order
            if (!FacCof[n].ContainsKey(factor))
            {
                FacCof[n][factor] = new Dictionary<int, double[]>();
            }
            // insert nodes
            if (!FacCof[n][factor].ContainsKey(node))
            {
                // With linear powers dat is just the point coordinates, so at factor 1 it is the
                // identity and shape j equals coordinate j. At factor 1 / (n + 1) every point is
                // the centroid, the rows match, and the singular exception is thrown.
                int num = pwr.Count;
                // init the matrix data
                double[,] dat = new double[num, num];
                List<Double[]> pnts = GetAreaCrd(n, factor);
                // fill the data, append the unity axes
                for (int j = 0; j < pnts.Count; j++)
                {
                    for (int i = 0; i < pwr.Count; i++)
                    {
                        dat[j, i] = 1.0;
                        for (int k = 0; k < pwr[i].Length; k++)
                        {
                            dat[j, i] *= Math.Pow(pnts[j][k], pwr[i][k]);
                        }
                    }
                }                
                // use LU decomposition and back substitution to find coefficients
                int[] indx = null;
                double det = 1.0;
                if (NumMethods.LUdcmp(dat, ref indx, ref det))
                {
                    for (int j = 0; j < pnts.Count; j++)
                    {
                        FacCof[n][factor][j] = new double[num];
                        FacCof[n][factor][j][j] = 1.0;
                        NumMethods.LUbksb(dat, indx, FacCof[n][factor][j]);
                    }
                }
                else
                {
                    // As in the order case, the empty dictionary stays and the next call retries.
                    throw new Exception("Matrix in Halvorsen is singular");
                }
            }
            return FacCof[n][factor][node];
        }

        /// <summary>
        /// adds coefficents to a pre-existing dictionary of shapes to produce area shape functions
        /// we have this here, so we don't have to recreate all shape coefficients
        /// simply calculate their inner product
        /// </summary>
        /// <param name="n">dimensionallity of area shape functions </param>
        /// <param name="factor">density of region towards boundary</param>
        /// <param name="pntAre"> dictionary of points to create in area coordinates</param>
        public static Dictionary<int, Dictionary<double, Dictionary<Double[], Dictionary<int, double>>>> 
            AddLclShp(int n, double factor, List<Double[]> pntAre)
        {
            // get the area coordinates
            List<Double[]> pnts = GetAreaCrd( n: n, factor: factor);
            // list of shape functions per point
            // Dictionary<PNT,Dictionary<NOD,SHP>>
            if ( !LclShp.ContainsKey(n))
            {
                LclShp[n] = new Dictionary<double, Dictionary<double[], Dictionary<int, double>>>();
            }
            // Shares LclShp with the order overload under the same double key, so factor 2.0 and
            // order 2 read and write one entry.
            if (!LclShp[n].ContainsKey(factor))
            {
                LclShp[n][factor] = new Dictionary<double[], Dictionary<int, double>>();
            }
            var shpPnt = LclShp[n][factor];
            // shapes defined in pnt direction
            for (int j = 0; j < pntAre.Count; j++)
            {
                var pntj = pntAre[j];
                if (!shpPnt.ContainsKey(pntj))
                {
                    shpPnt[pntj] = new Dictionary<int, double>();
                }
                // shape functions are nodal based for each point
                for (int i = 0; i < pnts.Count; i++)
                {
                    if (!shpPnt[pntj].ContainsKey(i))
                    {
                        // Values already present are kept, and point keys compare by reference.
                        shpPnt[pntj][i] = TriAreSingle( n: n, factor: factor, pntAre: pntj, node: i );
                    }
                }
            }
            return LclShp;
        }

        #endregion
    }
}
