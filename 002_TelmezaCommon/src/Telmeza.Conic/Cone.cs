/*
 * Describes how a flat variable vector is split into cone blocks and turns that layout into solver
 * inputs. For one cone type, a Cone keeps the block's start offset in Str, one start index per
 * cone in Pos and one length per cone in Con, and a Dictionary keyed by ECone holds one Cone per
 * type. Sync lays all cones out one after another in key enumeration order. Add appends another
 * layout with rebased positions. Count and ToArray summarise the layout. FormP builds a sparse
 * pattern that FillP later fills with values, so FillP needs the matrices and blocks that FormP
 * produced.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Synevan.Numeric;

namespace Telmeza.Conic
{
    public class Cone
    {
        public int Str;
        public List<int> Pos;
        public List<int> Con;

        public Cone(int num = 0)
        {
            Str = num;
            Pos = new List<int>().Init(num, 0);
            Con = new List<int>().Init(num, 1);
        }

        public void Init(int size = 0)
        {
            // Str is used as a count here: a positive Str or size resets the type to n cones of
            // length 1. For example, Str = 5 gives five unit cones, each with position 0.
            int n = Math.Max(Str, size);
            if (n > 0)
            {
                Pos = new List<int>().Init(n, 0);
                Con = new List<int>().Init(n, 1);
            }
            else if (Con != null)
            {
                // With no count given, the existing lengths are kept and Str becomes their total,
                // e.g. Con = [3,4] gives Str = 7 and Pos = [0,0]; the positions stay zero until
                // Sync assigns them.
                Str = (int)Con.Sum();
                Pos = new List<int>().Init(Con.Count, 0);
            }
        }

        public Cone Copy()
        {
            // Deep copy: both lists are duplicated, so the copy can be changed without touching
            // the source.
            return new Cone()
            {
                Str = Str,
                Pos = Pos != null ? new List<int>(Pos) : null,
                Con = Con != null ? new List<int>(Con) : null
            };
        }

        public int Size()
        {
            return (int)Con.Sum();
        }

        public void Add(Cone cone)
        {
            // Size is read before appending because the incoming positions are rebased onto the
            // end of the existing cones.
            int ps = Size();
            foreach (int c in cone.Con)
                this.Con.Add(c);
            // Each incoming position is made relative to its old block start and moved past the
            // existing cones. With this.Str = 10, existing Con = [3], cone.Str = 20 and cone.Pos =
            // [20,24], the appended positions are 13 and 17.
            foreach (int p in cone.Pos)
                this.Pos.Add(p - cone.Str + ps + this.Str);
        }

    }

    public static class ConeExtensions
    {
        public static void Init(this Dictionary<ECone, Cone> K)
        {
            // Calls Init(0) on each type, so each one is either reset to Str unit cones or has its
            // Str recomputed from its lengths, as Cone.Init decides.
            foreach (ECone key in K.Keys)
                K[key].Init(0);
        }

        public static Dictionary<ECone, int> Size(this Dictionary<ECone, Cone> K)
        {
            Dictionary<ECone, int> dict = new Dictionary<ECone, int>();
            foreach (ECone key in K.Keys)
            {
                dict[key] = K[key].Size();
            }
            return dict;
        }

        public static int Length(this Dictionary<ECone, Cone> K)
        {
            int length = 0;
            foreach (ECone key in K.Keys)
            {
                // Total scalar count over all cone types; FormP uses it as the matrix dimension.
                length += (int)K[key].Con.Sum();
            }
            return length;
        }

        /// <summary>
        /// Free and linear scalars count one each, while each quadratic, hyperbolic or semidefinite
        /// cone counts once; this matches the length of the array ToArray builds, and all five keys
        /// must be present.
        /// </summary>
        public static int Count(this Dictionary<ECone, Cone> K)
        {
            // free and linear cones
            int res = (int)K[ECone.F].Con.Sum();
            res += (int)K[ECone.L].Con.Sum();
            // quadratic cones
            res += K[ECone.Q].Con.Count;
            // hyperbolic cones
            res += K[ECone.R].Con.Count;
            // semidefinite cones
            res += K[ECone.S].Con.Count;
            return res;
        }

        public static Dictionary<ECone, Cone> Copy(this Dictionary<ECone, Cone> K)
        {
            var dict = new Dictionary<ECone, Cone>();
            foreach (ECone key in K.Keys)
            {
                dict[key] = K[key].Copy();
            }
            return dict;
        }

        public static void Add(this Dictionary<ECone, Cone> K, Dictionary<ECone, Cone> KK)
        {
            int str = 0; // new init
            // KK is walked in its key enumeration order, and every key of KK must exist in K. Each
            // target block's Str is set to the running total before appending, so Cone.Add rebases
            // the incoming positions onto the combined layout.
            foreach (ECone key in KK.Keys) // adds new cone
            {
                K[key].Str = str;
                K[key].Add(KK[key]);
                str += K[key].Size();
            }
        }

        public static void ReStart(this Dictionary<ECone, Cone> K)
        {
            foreach (ECone key in K.Keys)
                K[key].Str = 0;
        }

        /// <summary>
        /// Assigns consecutive positions in key enumeration order. For example, F Con = [2], L Con
        /// = [3] and Q Con = [3,4], in that order, give Pos [0], [2] and [5,8]. Pos is rebuilt
        /// first whenever its count differs from Con.
        /// </summary>
        public static void Sync(this Dictionary<ECone, Cone> K, bool syncStr = true, bool syncPos = true)
        {
            Dictionary<ECone, int> conSize = new Dictionary<ECone, int>();
            int str = 0;
            foreach (ECone key in K.Keys)
            {
                conSize[key] = (int)K[key].Con.Sum();
                if (K[key].Pos.Count != K[key].Con.Count)
                    K[key].Pos = new List<int>().Init(K[key].Con.Count, 0);
                for (int j = 0; j < K[key].Con.Count; j++)
                {
                    if (syncPos)
                        K[key].Pos[j] = str;
                    str += K[key].Con[j];
                }
            }

            // Block starts are chained by casting 1..Count-1 to ECone, so K must hold exactly
            // those consecutive values as keys; each Str is the previous Str plus the previous
            // type's size.
            if (syncStr)
            {
                K[ECone.F].Str = 0;
                for (int i = 1; i < K.Keys.Count; i++)
                { 
                    K[(ECone)i].Str = K[(ECone)(i - 1)].Str + conSize[(ECone)(i - 1)];
                }
            }
            
        }

        /// <summary>
        /// Encodes the layout with one entry per cone. Free and linear sums of 2 and 3, with Q
        /// lengths [3,4] and no R or S cones, give [1,1,1,1,1,3,4].
        /// </summary>
        public static int[] ToArray(this Dictionary<ECone, Cone> K)
        {
            int[] cone = new int[K.Count()];
            int str = 0;
            int neqs = (int)K[ECone.F].Con.Sum() + (int)K[ECone.L].Con.Sum();
            for (int i = 0; i < neqs; i++)
                cone[i] = 1;
            str += neqs;
            for (int i = 0; i < K[ECone.Q].Con.Count; i++)
                cone[i + str] = K[ECone.Q].Con[i];
            str += K[ECone.Q].Con.Count;
            for (int i = 0; i < K[ECone.R].Con.Count; i++)
                cone[i + str] = K[ECone.R].Con[i];
            str += K[ECone.R].Con.Count;
            for (int i = 0; i < K[ECone.S].Con.Count; i++)
                cone[i + str] = K[ECone.S].Con[i];
            return cone;
        }

        internal static Sparse FormP(
            this Dictionary<ECone, Cone> K,
            ref Sparse H,
            ref List<int> blocks,
            Sparse C = null)
        {
            // When C is given, the pattern must also cover C's columns, so the larger of the two
            // sizes is used.
            int n = C == null ? K.Length() : Math.Max(K.Length(), C.NumCol);
            CoordList L = new CoordList(n, n);
            // Each linear scalar gets one diagonal entry; FillP later writes these entries by a
            // running index, one per linear scalar.
            for (int i = 0; i < K[ECone.L].Con.Count; i++)
            {
                int start = K[ECone.L].Pos[i];
                for (int j = 0; j < K[ECone.L].Con[i]; j++)
                    L.Add(0, start + j, start + j, -1, false);
            }
            // Each quadratic cone gets a dense length-by-length block at its diagonal position, so
            // every entry FillP computes for that cone has a slot.
            for (int i = 0; i < K[ECone.Q].Con.Count; i++)
            {
                int length = K[ECone.Q].Con[i];
                int start = K[ECone.Q].Pos[i];
                L.Add(new double[length, length], start, start, -1, 1, false, false);
            }
            H = L.ToSparse(0, false, false);
            H = H.Transpose();

            // Without C, H is returned as the pattern and blocks is left unchanged.
            if (C == null)
                return H;
            // C is added to the same list, so the result combines H's pattern with C's; FindBlocks
            // records the block structure that FillP passes to Invert.
            L.Add(C, 0, 0);
            var tmp = L.ToSparse(0);
            tmp = tmp.Transpose();
            blocks = tmp.FindBlocks();
            return tmp;
        }

        /// <summary>
        /// Writes values into the patterns from FormP: without C it fills P directly; with C it
        /// fills H, adds C and inverts the sum block by block.
        /// </summary>
        internal static Sparse FillP(
            this Dictionary<ECone, Cone> K,
            Sparse P,
            Sparse H,
            List<int> blocks,
            double[] w, double[] q, double[] tet, double[] tet2,
            Sparse C = null,
            System.IO.StreamWriter stream = null)
        {
            int n = 0;
            if (C == null)
            {
                for (int i = 0; i < K[ECone.L].Con.Count; i++)
                {
                    for (int j = K[ECone.L].Con[i], k = 0; k < j; ++k)
                    {
                        // The linear entries are written by a running index, so they must be the
                        // first stored nonzeros and in the same order as w; w[n] is read before
                        // tet2[n++] increments n.
                        P.Cmp[n] = w[n] / tet2[n++];
                    }
                }
                // From here n counts quadratic cones, so tet2 holds one value per linear scalar
                // followed by one value per quadratic cone.
                for (int m = 0; m < K[ECone.Q].Con.Count; m++)
                {
                    int rowIDX = K[ECone.Q].Pos[m];
                    for (int i = 0; i < K[ECone.Q].Con[m]; i++)
                    {
                        int colIDX = K[ECone.Q].Pos[m];
                        // Walks the stored entries of row rowIDX as the cone's dense block, so
                        // colIDX starts at the block's first column and advances by one per entry.
                        for (int j = P.Idr[rowIDX]; j < P.Idr[rowIDX + 1]; j++)
                        {
                            // Entry (r,c) = (2·w_c·q_c·w_r·q_r, minus q_c when r = c) divided by
                            // the cone's tet2 value; on a diagonal with w = q = 1 this gives
                            // 1/tet2.
                            P.Cmp[j] = 2 * w[colIDX] * q[colIDX] * w[rowIDX] * q[rowIDX];
                            if (colIDX == rowIDX)
                                P.Cmp[j] -= q[colIDX];
                            P.Cmp[j] /= tet2[n];
                            colIDX++;
                        }
                        rowIDX++;
                    }
                    n++;
                }
                return P;
            }

            for (int i = 0; i < K[ECone.L].Con.Count; i++)
            {
                for (int j = K[ECone.L].Con[i], k = 0; k < j; ++k)
                {
                    // Same walk as the C-less branch, but the values are multiplied by tet2
                    // instead of divided by it.
                    H.Cmp[n] = w[n] * tet2[n++];
                }
            }
            for (int m = 0; m < K[ECone.Q].Con.Count; m++)
            {
                int rowIDX = K[ECone.Q].Pos[m];
                for (int i = 0; i < K[ECone.Q].Con[m]; i++)
                {
                    int colIDX = K[ECone.Q].Pos[m];
                    for (int j = H.Idr[rowIDX]; j < H.Idr[rowIDX + 1]; j++)
                    {
                        // Here the entry is (2·w_c·w_r, minus q_c on the diagonal) times tet2,
                        // without q in the product term.
                        H.Cmp[j] = 2 * w[colIDX] * w[rowIDX];
                        if (colIDX == rowIDX)
                            H.Cmp[j] -= q[colIDX];
                        H.Cmp[j] *= tet2[n];
                        colIDX++;
                    }
                    rowIDX++;
                }
                n++;
            }

            // H plus C is stored into P and then inverted using the blocks FormP found.
            P = H.PlusM(C, P);
            P = P.Invert(blocks);
            return P;
        }

    }
}
