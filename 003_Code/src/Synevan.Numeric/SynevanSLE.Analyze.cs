using System;

namespace Synevan.Numeric
{
    /// <summary>
    /// Sparse direct solver for symmetric matrices: analysis and solution phases.
    /// </summary>
    public partial class SynevanSLE
    {
        /// <summary>
        /// Reorders and symbolically factorizes the sparse matrix (one triangle of a symmetric
        /// matrix): approximate minimum degree ordering, assembly tree, map of the entries into
        /// the permuted matrix and forecast of the storage needed by Factorize. The ordering is
        /// always computed (iParm[5] = 0 disables the dense row handling), so perm is not used.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="perm"></param>
        /// <returns>0, or the negative error code in iInfo[0]</returns>
        unsafe public override int Analyze(Sparse A, int[] perm = null)
        {
            var numRow = A.NumRow;
            var numNnz = A.NumNnz;
            for (var i = 0; i < iInfo.Length; i++) iInfo[i] = 0;
            for (var i = 0; i < dInfo.Length; i++) dInfo[i] = 0.0;
            if (numRow < 1)
            {
                iInfo[0] = -1;
                iInfo[1] = numRow;
                return iInfo[0];
            }

            //entries of the matrix by row and column numbers counted from one
            ARow = new int[Math.Max(numNnz, 1)];
            // The pattern and map routines read these one-based indices. Both arrays get at least
            // one slot, since fixing an empty array yields a null pointer.
            ACol = new int[Math.Max(numNnz, 1)];
            for (var row = 0; row < numRow; row++)
                for (var k = A.Idr[row]; k < A.Idr[row + 1]; k++)
                {
                    ARow[k] = row + 1;
                    ACol[k] = A.Col[k] + 1;
                }

            //offsets of the blocks in the permutation array
            int posPrm = 0;
            // Slot numRow holds the node count and slot numRow+1 the entry count of the permuted
            // triangle. FactorizeOne reads them there, and its offsets must match these blocks.
            int posStp = posPrm + numRow;
            int posExp = posStp + 1;
            int posHld = posExp + 1;
            int posRow = posHld + 40;
            int posNod = posRow + numRow;
            int posStk = posNod + numRow;
            int posMap = posStk + numRow;
            int posIrn = posMap + Math.Max(numRow, numNnz);
            // Aliased blocks are reused. The pattern built first lies where the tree data and the
            // map go later, so the steps below cannot be reordered.
            int posIpe = posRow, posInv = posNod, posCnt = posStk, posFct = posMap, posIps = posMap;
            // FactorizeOne checks this same length. For example, numRow 3 and numNnz 5 give
            // 15+5+5+42 = 67.
            var lenPrm = 5 * numRow + numNnz + Math.Max(numRow, numNnz) + 42;

            //offsets of the blocks in the integer working storage
            int posIw1 = 0, posIw2 = numRow, posIw3 = 2 * numRow, posIw4 = 3 * numRow, posIw5 = 4 * numRow;
            int posFil = posIw1, posFre = posIw2, posNdd = posIw3, posElm = posIw4, posSup = posIw5;
            var work = new int[5 * numRow];
            var lenWrk = work.Length;

            Perm = new int[lenPrm];
            // Zero here makes the first FactorizeOne after Analyze load the values of A.
            Perm[posHld] = 0;
            var colFre = 0;
            var numCmp = 0;
            var numNod = 0;
            fixed (int* prm = Perm, wrk = work, row = ARow, col = ACol)
            {
                //complete pattern without diagonal, duplicates and out-of-range entries
                FormSparsity(ref numRow, ref numNnz, row, col, prm + posFct, prm + posIpe, prm + posCnt, prm + posInv, ref colFre);

                //approximate minimum degree ordering
                var thresh = iParm[5] == 0 ? -1 : 1;
                // The room from posFct to the end is max(numRow,numNnz)+numRow+numNnz, which is
                // never below the 2*numNnz that the symmetric pattern can need.
                var lenFct = lenPrm - posFct;
                NativeMethods.AMDorder(ref thresh, ref numRow, ref lenFct, ref numCmp, ref colFre, ref posIpe, ref posCnt,
                    ref posFct, ref posSup, ref posInv, ref posPrm, ref posIw1, ref posIw2, ref posIw3, ref posIw4,
                    prm, ref lenPrm, wrk, ref lenWrk);
                iInfo[12] = numCmp;

                //depth-first search of the assembly tree
                var minNnz = iParm[11];
                NativeMethods.TreeSearch(ref numRow, ref numNod, ref minNnz, ref posIpe, ref posSup, ref posIps, ref posElm,
                    ref posStk, ref posNod, ref posPrm, ref posFil, ref posFre, ref posNdd, ref posIrn,
                    prm, ref lenPrm, wrk, ref lenWrk);
                prm[posStp] = numNod;

                //map of the entries into the permuted upper triangle
                FormMap(ref numRow, ref numNnz, row, col, prm + posMap, prm + posIrn, prm + posRow, prm + posPrm, wrk + posIw2, wrk + posIw5);
                // FormMap leaves this entry count in the first slot of its digFlg block.
                prm[posExp] = wrk[posIw5];

                //storage and operation counts
                CountCost(ref numRow, prm + posRow, prm + posStk, wrk + posElm, wrk + posNdd, ref numNod, wrk + posIw1, wrk + posIw2);
            }

            //ordering used and storage to get the factorization started
            iInfo[35] = iParm[5] == 0 ? 0 : 2;
            var expNnz = Perm[posExp];
            // This matches curOptO in FactorizeOne, and the floors below match its checks. With
            // numRow 10, expNnz 30 and iParm[6] 4 there are at least 16+31 = 47 reals, so curNum
            // is 31 = numFac+1.
            var lenBig = 1 + (iParm[6] == 4 ? numRow + 5 : 0);
            iInfo[8] = Math.Max(iInfo[8] + lenBig, lenBig + expNnz + 1);
            iInfo[10] = Math.Max(iInfo[10] + lenBig, lenBig + expNnz + 1);
            iInfo[9] = Math.Max(iInfo[9], expNnz + numRow + 5);
            iInfo[11] = Math.Max(iInfo[11], expNnz + numRow + 5);

            // Positive warnings, such as 2 for duplicate entries, return 0.
            return Math.Min(iInfo[0], 0);
        }

        /// <summary>
        /// Solves the linear system with the factors of Factorize by forward and backward
        /// substitution. x holds the right hand side on entry and the solution on exit;
        /// rhs, when given, receives the solution as well.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="x"></param>
        /// <param name="rhs"></param>
        /// <returns>0, or the negative error code in iInfo[0]</returns>
        unsafe public override int Solve(Sparse A, double[] x, double[] rhs = null)
        {
            var numRow = A.NumRow;
            iInfo[0] = 0;
            if (numRow < 1)
            {
                iInfo[0] = -1;
                iInfo[1] = numRow;
                return iInfo[0];
            }
            if (x.Length < numRow)
            {
                iInfo[0] = -11;
                iInfo[1] = x.Length;
                return iInfo[0];
            }

            var lenRhs = x.Length;
            var lenFct = dWork.Length;
            var lenInt = iWork.Length;
            var work = new double[numRow];
            var lenWrk = work.Length;
            var iiWork = new int[numRow];
            // Both substitutions work in place on x.
            fixed (double* fct = dWork, xx = x, wrk = work)
            {
                fixed (int* ifct = iWork, iw1 = iiWork, parm = iParm)
                {
                    NativeMethods.Forward(ref numRow, fct, ref lenFct, ifct, ref lenInt, xx, ref lenRhs, wrk, ref lenWrk, iw1, parm);
                    NativeMethods.Backward(ref numRow, fct, ref lenFct, ifct, ref lenInt, xx, ref lenRhs, wrk, ref lenWrk, iw1, parm);
                }
            }
            if (rhs != null) Vec.CopyTo(x, rhs, 0, numRow);

            return iInfo[0];
        }
    }
}
