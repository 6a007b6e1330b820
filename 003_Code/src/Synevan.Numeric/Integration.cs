using System;
using System.Collections.Generic;

/// <summary>
/// Contains weights and abscissa for numerical integration
/// </summary>
namespace Synevan.Numeric
{
    /// <summary>
    /// Quadrature schemes with points and weights
    /// </summary>
    public static class Integration
    {
        /// <summary>
        /// Get the integration points and weights for a given scheme,
        /// dimension, and order
        /// </summary>
        /// <param name="scheme">The integration scheme</param>
        /// <param name="dim">Dimension of the domain</param>
        /// <param name="order">Integration order to guarantee</param>
        /// <param name="wgh">Integration weights</param>
        /// <param name="pnt">Cartesian coors of the points</param>
        public static void GetPoints(int scheme, int dim, int order, ref double[] wgh, ref List<double[]> pnt)
        {
            switch (scheme)
            {
                case 0: // Gauss
                    pnt = Gauss.GetAreaCrd(dim, order, -1);
                    wgh = Integration.GetGaussWeights(dim, order);
                    break;

                case 1: // Lagrange
                    pnt = Lagrange.GetAreaCrd(dim, order);
                    wgh = Integration.GetLagrangeWeights(dim, order);
                    break;

                case 2: // Special areas
                    pnt = Integration.GetSpecialAreaCrd(dim, order);
                    wgh = Integration.GetSpecialWeights(dim, order);
                    break;
            }
        }

        /// <summary>
        /// Accumulated information on prescribed order and
        /// order automatically determined by GetGaussWeights
        /// </summary>
        static public Dictionary<int, Dictionary<int, int>>
            WghDeg = new Dictionary<int, Dictionary<int, int>>();

        /// <summary>
        /// Accumulated Gauss weights for various dimensions and polynomial degress
        /// </summary>
        static public Dictionary<int, Dictionary<int, double[]>>
            Wgh = new Dictionary<int, Dictionary<int, double[]>>();

        /// <summary>
        /// Accumulated Lagrange weights for various dimensions and polynomial degress
        /// </summary>
        private static readonly Dictionary<int, Dictionary<int, double[]>>
            LagWgh = new Dictionary<int, Dictionary<int, double[]>>();

        /// <summary>
        /// Gauss weights for some standard schemes
        /// </summary>
        /// <param name="n">Dimension of the domain (1, 2, or 3)</param>
        /// <param name="intOrd">Integration order (integer degree of the polynomial
        /// that is guaranteed to be evaluated exactly by the scheme)</param>
        /// <param name="polOrd">Assumed polynomial order to guarantee the rule</param>
        /// <returns></returns>
        static public double[] GetGaussWeights(int n, int intOrd, int polOrd = -1)
        {
            int o = (intOrd >= 0 ? intOrd : (polOrd >= 0 ? Math.Min(8, Gauss.IntegrationOrderFromPolynomial(n,polOrd)) : 0));
            // If the Gauss scheme and its order are already accumulated
            if (Wgh.ContainsKey(n) && Wgh[n].ContainsKey(o))
            {
                return Wgh[n][o];
            }
            // Otherwise the scheme is to be generated
            double[] wgh = null;
            switch (n) //domain dimension
            {
                case 0: // Monopoint
                    wgh = new double[] { 1 };
                    break;
                case 1: // 1d
                    wgh = new double[o / 2 + 1];
                    switch (o)
                    {
                        case 0:
                        case 1: //1 point rule
                            wgh[0] = 1.0;
                            break;
                        case 2:
                        case 3:  // 2 point rule
                            wgh[0] = wgh[1] = 0.5;
                            break;
                        case 4:
                        case 5: // 3 point rule
                            wgh[0] = 0.4444444444444445;
                            wgh[1] = 0.277777777777778;
                            wgh[2] = 0.277777777777778;
                            break;
                        case 6:
                        case 7: // 4 point rule
                            wgh[0] = 0.173927422568727;
                            wgh[1] = 0.326072577431273;
                            wgh[2] = 0.326072577431273;
                            wgh[3] = 0.173927422568727;
                            break;
                        case 8:
                        case 9: // 5 point rule
                            wgh[0] = 0.1184634425280945;
                            wgh[1] = 0.2393143352496832;
                            wgh[2] = 0.2844444444444444;
                            wgh[3] = 0.2393143352496832;
                            wgh[4] = 0.1184634425280945;
                            break;
                        default:
                            wgh = null;
                            break;
                    }
                    break;
                case 2: // 2d
                    switch (o)
                    {
                        case 0:
                        case 1: // 1 point rule
                            wgh = new double[] { 1.0};
                            break;
                        case 2: // 3 point rule
                            wgh = new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 };
                            break;
                        case 3: // 4 point rule
                            wgh = new double[] { -0.5625, 0.5208333333333333, 0.5208333333333333, 0.5208333333333333 };
                            break;
                        case 4: // 6 point rule
                            wgh = new double[] { 0.223381589678011, 0.223381589678011, 0.223381589678011,
                                0.109951743655322, 0.109951743655322, 0.109951743655322 };
                            break;
                        case 5: // 7 point rule
                            wgh = new double[] { 0.225, 0.132394152788506, 0.132394152788506, 0.132394152788506,
                                0.125939180544827, 0.125939180544827, 0.125939180544827 };
                            break;
                        case 6: // 12 point rule
                            wgh = new double[] { 0.116786275726379, 0.116786275726379, 0.116786275726379,
                                0.050844906370207, 0.050844906370207, 0.050844906370207,
                                0.082851075618374, 0.082851075618374, 0.082851075618374, 
                                0.082851075618374, 0.082851075618374, 0.082851075618374 };
                            break;
                        case 7: // 13 point rule
                            wgh = new double[] {-0.149570044467682, 0.175615257433208, 0.175615257433208, 0.175615257433208,
                                0.053347235608838, 0.053347235608838, 0.053347235608838,
                                0.077113760890257, 0.077113760890257, 0.077113760890257,
                                0.077113760890257, 0.077113760890257, 0.077113760890257 };
                            break;
                        case 8: // 16 point rule
                            wgh = new double[] {0.144315607677787, 0.095091634267285, 0.095091634267285, 0.095091634267285,
                                0.103217370534718, 0.103217370534718, 0.103217370534718,
                                0.032458497623198, 0.032458497623198, 0.032458497623198,
                                0.027230314174435, 0.027230314174435, 0.027230314174435,
                                0.027230314174435, 0.027230314174435, 0.027230314174435 };
                            break;
                    }
                    break;
                case 3: // 3d
                    switch (o)
                    {
                        case 0:
                        case 1: // 1 point rule
                            wgh = new double[] { 1.0};
                            break;
                        case 2: // 4 point rule
                            wgh = new double[] { 0.25, 0.25, 0.25, 0.25 };
                            break;
                        case 3: // 5 point rule
                            wgh = new double[] { -0.8, 0.45, 0.45, 0.45, 0.45 };
                            break;
                        case 4: // 11 point rule
                            wgh = new double[] { -0.0131555555555556, 0.0076222222222222, 0.0076222222222222, 0.0076222222222222, 0.0076222222222222,
                                          0.0248888888888889, 0.0248888888888889, 0.0248888888888889, 0.0248888888888889, 0.0248888888888889, 0.0248888888888889 };
                            for (int i = 0; i < wgh.Length; i++) wgh[i] *= 6.0;
                            break;
                        case 5: // 15 point rule
                            wgh = new double[] { 0.030283678097089, 0.006026785714286, 0.006026785714286, 0.006026785714286, 0.006026785714286,
                                            0.011645249086029, 0.011645249086029, 0.011645249086029, 0.011645249086029,
                                            0.010949141561386, 0.010949141561386, 0.010949141561386, 0.010949141561386, 0.010949141561386, 0.010949141561386 };
                            for (int i = 0; i < wgh.Length; i++) wgh[i] *= 6.0;
                            break;
                    }
                    break;
            }
            if (wgh == null) throw new ArgumentOutOfRangeException("intOrd");
            // Store in the accumulator
            if (!Wgh.ContainsKey(n))
            {
                Wgh[n] = new Dictionary<int, double[]>();
            }
            if (!Wgh[n].ContainsKey(o))
            {
                Wgh[n][o] = wgh;
            }
            // Desired polynomial degree
            o = (polOrd >= 0 ? polOrd :
                (intOrd >= 0 ? Math.Min(4, Gauss.PolynomialOrderFromIntegration(n, intOrd)) : 0 ));
            if (!WghDeg.ContainsKey(n))
            {
                WghDeg[n] = new Dictionary<int, int>();
            }
            if(!WghDeg[n].ContainsKey(wgh.Length))
            {
                WghDeg[n][wgh.Length] = o;
            }
            return wgh;
        }

        /// <summary>
        /// Lagrange integration weights for some standard schemes
        /// </summary>
        /// <param name="n">Dimension of the domain (1, 2, or 3)</param>
        /// <param name="intOrd">Integration order (integer degree of the polynomial
        /// that is guaranteed to be evaluated exactly by the scheme)</param>
        /// <param name="polOrd">Assumed polynomial order to guarantee the rule</param>
        /// <returns></returns>
        static public double[] GetLagrangeWeights(int n, int intOrd, int polOrd = -1)
        {
            int o = (intOrd >= 0 ? intOrd : (polOrd >= 0 ? Math.Min(8, Gauss.IntegrationOrderFromPolynomial(n, polOrd)) : 0));
            // If the scheme and its order are already accumulated
            if (LagWgh.ContainsKey(n) && LagWgh[n].ContainsKey(o))
            {
                return LagWgh[n][o];
            }
            // Otherwise the scheme is to be generated
            double[] wgh = null;
            switch (n)
            {
                case 0: // Monopoint
                    wgh = new double[] { 1 };
                    break;
                case 1: // 1d
                    wgh = new double[o / 2 + 1];
                    switch (o)
                    {
                        case 0:
                        case 1: //1 point rule
                            wgh[0] = 1.0;
                            break;
                        case 2:
                        case 3:  // 2 point rule
                            wgh[0] = wgh[1] = 0.5;
                            break;
                        default:
                            wgh = null;
                            break;
                    }
                    break;
                case 2: // 2d
                    switch (o)
                    {
                        case 0:
                        case 1: // 1 point rule
                            wgh = new double[] { 1.0};
                            break;
                        case 2: // 3 point rule
                            wgh = new double[] { 0.3333333333333333, 0.3333333333333333, 0.3333333333333333 };
                            break;
                        case 3: // 4 point rule
                            wgh = new double[] { 0.25, 0.25, 0.25, 0.25 };
                            break;
                    }
                    break;
                case 3: // 3d
                    switch (o)
                    {
                        case 0:
                        case 1: // 1 point rule
                            wgh = new double[] { 1.0};
                            break;
                        case 2: // 4 point rule
                            wgh = new double[] { 0.25, 0.25, 0.25, 0.25 };
                            break;
                    }
                    break;
            }
            if (wgh == null) throw new ArgumentOutOfRangeException("intOrd");
            // Store in the accumulator
            if (!LagWgh.ContainsKey(n))
            {
                LagWgh[n] = new Dictionary<int, double[]>();
            }
            if (!LagWgh[n].ContainsKey(o))
            {
                LagWgh[n][o] = wgh;
            }
            // Desired polynomial degree
            o = (polOrd >= 0 ? polOrd :
                (intOrd >= 0 ? Math.Min(4, Gauss.PolynomialOrderFromIntegration(n, intOrd)) : 0));
            if (!WghDeg.ContainsKey(n))
            {
                WghDeg[n] = new Dictionary<int, int>();
            }
            if (!WghDeg[n].ContainsKey(wgh.Length))
            {
                WghDeg[n][wgh.Length] = o;
            }
            return wgh;
        }

        /// <summary>
        /// Special cubature rules for simplices
        /// </summary>
        /// <param name="n">Spatial dimension 1, 2, 3</param>
        /// <param name="order">Order = 3 or 4 </param>
        /// <returns>Cartesian weights</returns>
        static public double[] GetSpecialWeights(int n, int order)
        {
            double[] wgh = null;
            switch (n)
            {
                case 1:
                    wgh = new double[3];
                    if (order == 4)
                    {
                        wgh[0] = wgh[1] = wgh[2] = 1.0 / 3;
                    }
                    break;
                case 2:
                    if (order == 3)
                    {
                        wgh = new double[] {0.25, 0.25, 0.25, 0.25};
                    }
                    break;
                case 3:
                    if (order == 3)
                    {
                        wgh = new double[] {0.2, 0.2, 0.2, 0.2, 0.2};
                    }
                    break;
            }
            return wgh;
        }

        /// <summary>
        /// Area coordinates of vertices as the integration points
        /// </summary>
        /// <param name="n">The domain dimension 1, 2, 3</param>
        /// <param name="order">Order of the scheme (3, 4)</param>
        /// <returns></returns>
        static public List<double[]> GetSpecialAreaCrd(int n, int order)
        {
            List<double[]> pnt = new List<double[]>();
            switch(n)
            {
                case 1: // edge
                    if(order == 4)
                    {
                        pnt.Add(new double[] {0.5, 0.5,});
                        pnt.Add(new double[] {1.0, 0.0,});
                        pnt.Add(new double[] {0.0, 1.0,}); 
                    }
                    break;
                case 2: // triangle
                    if(order == 3)
                    {
                        pnt.Add(new double[] { 1.0 / 3, 1.0 / 3, 1.0 / 3,});
                        pnt.Add(new double[] {1.0, 0.0, 0.0,});
                        pnt.Add(new double[] {0.0, 1.0, 0.0,});
                        pnt.Add(new double[] {0.0, 0.0, 1.0,});                        
                    }
                    break;
                case 3: 
                    if(order == 3)
                    {
                        pnt.Add(new double[] {0.25, 0.25, 0.25, 0.25,});
                        pnt.Add(new double[] {1.0, 0.0, 0.0, 0.0,});
                        pnt.Add(new double[] {0.0, 1.0, 0.0, 0.0,});                        
                        pnt.Add(new double[] {0.0, 0.0, 1.0, 0.0,});
                        pnt.Add(new double[] {0.0, 0.0, 0.0, 1.0,});
                    }
                    break;
            }
            return pnt;
        }
    }
}
