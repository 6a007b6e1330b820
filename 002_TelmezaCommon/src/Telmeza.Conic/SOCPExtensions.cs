/*
 * Computes scaling data for a product of L entries and Q blocks, applies it to vectors, and builds
 * a scaled matrix product from it. FillW turns x and s into w, tet and tet2. NT1Scale reads w and
 * tet to scale or unscale a vector. FillAPA passes w, q, tet and tet2 to K.FillP. Cone i spans
 * Con[i] entries from Pos[i], so parallel iterations write disjoint ranges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synevan.Numeric;

using System.Threading.Tasks;
using Synevan.Shapes;

namespace Telmeza.Conic
{
    public static class SOCPExtensions
    {
        #region PCG procedure

        /// <summary>
        /// P is refilled first because both products read it: PA is formed from P and AT, then A
        /// times PA goes into APA.
        /// </summary>
        internal static void FillAPA(this Sparse APA, Dictionary<ECone, Cone> K, Sparse A, Sparse AT, Sparse PA, Sparse P, Sparse H, List<int> blocks, double[] w, double[] q, double[] v, double[] tet, double[] tet2, Sparse C = null)
        {
            P = K.FillP(P, H, blocks, w, q, tet, tet2, C);

            PA = P.MultM(AT, PA, false, true);
            APA = A.MultM(PA, APA);
        }

        #endregion

        #region NT1 scaling procedures

        /// <summary>
        /// x must be nonzero on L entries, since each one divides s by x.
        /// </summary>
        public static unsafe double[] FillW(this double[] x, Dictionary<ECone, Cone> K, double[] w, double[] tet, double[] tet2, double[] s, double[] q)
        {
            fixed (double* xF = x, wF = w, sF = s, qF = q, tetF = tet, tet2F = tet2)
            {
                double* xP = xF, wP = wF, sP = sF, qP = qF, tetP = tetF, tet2P = tet2F;
                Parallel.For(0, K[ECone.L].Con.Count, delegate(int i)
                {
                    for (Int32 j = K[ECone.L].Pos[i] + K[ECone.L].Con[i], k = K[ECone.L].Pos[i]; k < j; k++)
                    {
                        wP[k] = 1;
                        // Example: x = 2 and s = 8 give tet2 = 4 and tet = 2, with w fixed at 1.
                        tet2P[k] = sP[k] / xP[k];
                        tetP[k] = Math.Sqrt(tet2P[k]);
                    }
                });

                // lenL offsets the single tet slot of each Q cone, so it must equal the index
                // where the per-element L slots end.
                int lenL = (Int32)K[ECone.L].Con.Sum(-1);
                Parallel.For(0, K[ECone.Q].Con.Count, delegate(int i)
                {
                    for (Int32 j = K[ECone.Q].Pos[i], end = j + K[ECone.Q].Con[i]; j < end; j++)
                    {
                        // This pass leaves q·x in w; the next pass reads it for its own cone and
                        // then overwrites it.
                        wP[j] = qP[j] * xP[j];
                    }
                });

                Parallel.For(0, K[ECone.Q].Con.Count, delegate(int i)
                {
                    int j = K[ECone.Q].Pos[i], end = j + K[ECone.Q].Con[i];

                    double temp = 0;
                    double temp2 = 0;
                    double temp3 = 0;
                    for (int k = j; k < end; k++)
                    {
                        // temp, temp2 and temp3 accumulate s·q·s, x·q·x and x·s over the cone.
                        temp += sP[k] * qP[k] * sP[k];
                        temp2 += xP[k] * wP[k];
                        temp3 += xP[k] * sP[k];
                    }
                    // A zero x·q·x is replaced by a tiny value so that temp / temp2 stays finite,
                    // and temp is made nonnegative so the ratio has a real square root.
                    if (temp2 == 0) { temp2 = 1e-32; temp = Math.Abs(temp); }

                    double fzPris = temp * temp2;
                    fzPris = Math.Max(1e-32, fzPris);
                    int cnt = lenL + i;
                    tet2P[cnt] = Math.Sqrt(Math.Max(1e-32, temp / temp2));
                    tetP[cnt] = Math.Sqrt(tet2P[cnt]);
                    
                    for (int k = j; k < end; k++)
                    {
                        // Example with q = (1, -1), x = (2, 1) and s = (2, -1): both quadratic
                        // sums are 3, so tet2 = tet = 1; x·s = 3 and the root of fzPris is 3,
                        // giving w = (4, -2) / √12 ≈ (1.155, -0.577).
                        wP[k] = (sP[k] / tetP[cnt] + wP[k] * tetP[cnt]) / Math.Sqrt(2 * (Math.Max(0, temp3) + Math.Sqrt(Math.Max(0, fzPris))));
                    }
                });
            }
            return w;
        }

        /// <summary>
        /// Scales x with the data from FillW, or unscales it when invert is set, and writes the
        /// result into r; only x and r are checked against the length of w.
        /// </summary>
        internal static unsafe double[] NT1Scale(this double[] x, Dictionary<ECone, Cone> K, double[] r, double[] w, double[] tet, double[] e, double[] q, bool invert = false)
        {
            if (x.Length != w.Length)
                throw new ArrayTypeMismatchException("Vectors X an W are not complient in NT1Scale");

            // A null r gets a fresh array, so callers must use the returned value.
            if (r == null)
                r = new double[x.Length];

            if (r.Length != w.Length)
                throw new ArrayTypeMismatchException("Vectors R and W are not complient in NT1Scale");

            fixed (double* xF = x, rF = r, wF = w, eF = e, qF = q, tetF = tet)
            {
                double* xP = xF, rP = rF, wP = wF, eP = eF, qP = qF, tetP = tetF;
                if (invert)
                {
                    Parallel.For(0, K[ECone.L].Con.Count, delegate(int i)
                    {
                        for (Int32 j = K[ECone.L].Pos[i] + K[ECone.L].Con[i], k = K[ECone.L].Pos[i]; k < j; k++)
                        {
                            rP[k] = xP[k] / tetP[k];
                        }
                    });

                    int lenL = (Int32)K[ECone.L].Con.Sum(-1);
                    Parallel.For(0, K[ECone.Q].Con.Count, delegate(int i)
                    {
                        int j = K[ECone.Q].Pos[i], end = j + K[ECone.Q].Con[i];

                        double temp = 0;
                        for (int k = j; k < end; k++)
                        {
                            rP[k] = qP[k] * (eP[k] + wP[k]);
                            temp += rP[k] * xP[k];
                        }

                        int cnt = lenL + i;
                        for (int k = j; k < end; k++)
                        {
                            // wP[j] is the first entry of this cone, so every element shares the
                            // divisor 1 + w0; the result is divided by the cone's tet.
                            rP[k] = ((rP[k] * temp) / (1 + wP[j]) - qP[k] * xP[k]) / tetP[cnt];
                        }
                    });
                }
                else
                {                    
                    Parallel.For(0, K[ECone.L].Con.Count, delegate(int i)
                    {
                        for (Int32 j = K[ECone.L].Pos[i] + K[ECone.L].Con[i], k = K[ECone.L].Pos[i]; k < j; k++)
                        {
                            rP[k] = xP[k] * tetP[k];
                        }
                    });

                    int lenL = (Int32)K[ECone.L].Con.Sum(-1);
                    Parallel.For(0, K[ECone.Q].Con.Count, delegate(int i)
                    {
                        int j = K[ECone.Q].Pos[i], end = j + K[ECone.Q].Con[i];

                        double temp = 0;
                        for (int k = j; k < end; k++)
                        {
                            rP[k] = eP[k] + wP[k];
                            temp += rP[k] * xP[k];
                        }

                        int cnt = lenL + i;
                        for (int k = j; k < end; k++)
                        {
                            // Same update as the inverse branch, except that e + w is not weighted
                            // by q and the result is multiplied by tet instead of divided.
                            rP[k] = ((rP[k] * temp) / (1 + wP[j]) - qP[k] * xP[k]) * tetP[cnt];
                        }
                    });
                }
            }
            return r;
        }

        #endregion
    }
}
