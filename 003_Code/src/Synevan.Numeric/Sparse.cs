using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synevan.Numeric
{
    /// <summary>
    /// Sparse matrix stored in compressed row format: the non-zeros of row i are
    /// Cmp[Idr[i]..Idr[i+1]-1] in the columns Col[Idr[i]..Idr[i+1]-1]. Symmetric
    /// matrices may be stored by one triangle only.
    /// </summary>
    public class Sparse
    {
        public double[] Cmp;  // Array of non-zeros
        public int[] Col;     // Array of column indices
        public int[] Idr;     // Array of row starts (NumRow + 1)
        public int NumRow;    // Number of rows
        public int NumCol;    // Number of columns
        public int NumNnz;    // Number of non-zeros
        public bool Symmetric;  // Only one triangle of a symmetric matrix is stored

        // Determine if the matrix has no entries
        public bool IsEmpty
        {
            get
            {
                // A matrix whose NumNnz is below 1 counts as empty even if its arrays hold data.
                return Cmp == null || Col == null || Idr == null || NumRow < 1 || NumNnz < 1;
            }
        }

        /// <summary>
        /// Allocates a sparse matrix.
        /// </summary>
        /// <param name="lenCmp">Length of the array of non-zeros</param>
        /// <param name="lenCol">Length of the array of column indices</param>
        /// <param name="nIdr">Number of rows held in the array of row starts</param>
        /// <param name="nnz">Number of non-zeros</param>
        /// <param name="numCol">Number of columns</param>
        /// <param name="numRow">Number of rows</param>
        /// <param name="symmetric">Only one triangle of a symmetric matrix is stored</param>
        public Sparse(int lenCmp, int lenCol, int nIdr, int nnz, int numCol, int numRow, bool symmetric = false)
        {
            Cmp = new double[lenCmp];
            Col = new int[lenCol];
            // With nIdr = -1 the row-start array is empty. Copy and FormRows use this when they
            // assign all three arrays afterwards.
            Idr = new int[nIdr + 1];
            NumNnz = nnz;
            NumCol = numCol;
            NumRow = numRow;
            Symmetric = symmetric;
        }

        //========================================================================
        #region Copy, transpose and parts
        /// <summary>
        /// Copies the matrix.
        /// </summary>
        /// <param name="deep">New arrays if true, otherwise the arrays are shared</param>
        /// <returns>Copy of the matrix</returns>
        public Sparse Copy(bool deep = true)
        {
            Sparse B = new Sparse(0, 0, -1, NumNnz, NumCol, NumRow, Symmetric);
            // A shallow copy shares its arrays, so in-place operations such as Multiply, Normalize
            // or Compress change both matrices.
            B.Cmp = deep ? Vec.CopyTo(Cmp, new double[Cmp.Length]) : Cmp;
            B.Col = deep ? Vec.CopyTo(Col, new int[Col.Length]) : Col;
            B.Idr = deep ? Vec.CopyTo(Idr, new int[Idr.Length]) : Idr;
            return B;
        }

        /// <summary>
        /// Transposes the matrix. The columns of each row of the result are sorted,
        /// so a double transpose sorts the columns of a matrix.
        /// </summary>
        /// <param name="copy">Return a new matrix if true, otherwise replace this one</param>
        /// <returns>Transposed matrix</returns>
        public Sparse Transpose(bool copy = true)
        {
            // The entry count is taken from Idr[NumRow], not from NumNnz.
            int nnz = Idr[NumRow];
            Sparse T = new Sparse(nnz, nnz, NumCol, nnz, NumRow, NumCol, Symmetric);
            // Counting sort. This loop counts the entries of each column into T.Idr[col + 1].
            for (int k = 0; k < nnz; k++)
                T.Idr[Col[k] + 1]++;
            // The prefix sum turns the counts into row starts of T. For example, counts [_,2,1,3]
            // become [0,2,3,6].
            for (int j = 0; j < NumCol; j++)
                T.Idr[j + 1] += T.Idr[j];
            // pos holds the next free slot of each row of T. Source rows are visited in ascending
            // order, so the columns within each row of T come out ascending.
            int[] pos = Vec.CopyTo(T.Idr, new int[NumCol + 1]);
            for (int i = 0; i < NumRow; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                {
                    int p = pos[Col[k]]++;
                    T.Cmp[p] = Cmp[k];
                    T.Col[p] = i;
                }
            if (copy) return T;
            // In-place transpose keeps the Symmetric flag of this matrix.
            Cmp = T.Cmp; Col = T.Col; Idr = T.Idr;
            NumRow = T.NumRow; NumCol = T.NumCol; NumNnz = T.NumNnz;
            return this;
        }

        /// <summary>
        /// Returns the triangle of the matrix (upper or lower, with diagonal).
        /// </summary>
        /// <param name="upper">Upper triangle if true, otherwise lower</param>
        /// <returns>Triangle of a symmetric matrix</returns>
        public Sparse ToSymmetric(bool upper = true)
        {
            // The result is flagged symmetric, and only the entries with j >= i (upper) or j <= i
            // (lower) are kept.
            return Select(0, NumRow, 0, NumCol, (i, j) => upper ? j >= i : j <= i, true);
        }

        // Keeps the entries of rows rowStr..rowStp-1 and columns colStr..colStp-1 that pass keep.
        private Sparse Select(int rowStr, int rowStp, int colStr, int colStp, Func<int, int, bool> keep, bool symmetric)
        {
            int nnz = 0;
            for (int i = rowStr; i < rowStp; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    if (Col[k] >= colStr && Col[k] < colStp && keep(i, Col[k])) nnz++;
            // The result keeps NumCol of the whole matrix, and its rows are renumbered from 0.
            Sparse S = new Sparse(nnz, nnz, rowStp - rowStr, nnz, NumCol, rowStp - rowStr, symmetric);
            nnz = 0;
            for (int i = rowStr; i < rowStp; i++)
            {
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    if (Col[k] >= colStr && Col[k] < colStp && keep(i, Col[k]))
                    {
                        S.Cmp[nnz] = Cmp[k];
                        S.Col[nnz] = Col[k];
                        nnz++;
                    }
                S.Idr[i - rowStr + 1] = nnz;
            }
            return S;
        }

        /// <summary>
        /// Returns the positions in Cmp of the diagonal entries of each row (-1 if missing).
        /// </summary>
        /// <returns>Positions of the diagonal</returns>
        public int[] GetDiagIdx()
        {
            int[] idx = Vec.Init(new int[NumRow], -1);
            for (int i = 0; i < NumRow; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    if (Col[k] == i) { idx[i] = k; break; }
            return idx;
        }

        /// <summary>
        /// Returns the positions in Cmp of the entries of the block of rows rowStr..rowStp-1
        /// and columns colStr..colStp-1, in storage order.
        /// </summary>
        /// <param name="rowStr">First row</param>
        /// <param name="rowStp">End row+1</param>
        /// <param name="colStr">First column</param>
        /// <param name="colStp">End column+1</param>
        /// <returns>Positions of the entries</returns>
        public int[] GetMtxIdx(int rowStr, int rowStp, int colStr, int colStp)
        {
            List<int> idx = new List<int>();
            for (int i = rowStr; i < rowStp; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    if (Col[k] >= colStr && Col[k] < colStp) idx.Add(k);
            return idx.ToArray();
        }
        #endregion

        //========================================================================
        #region Norms and scaling
        /// <summary>
        /// Calculates the norm of the matrix: 0 = maximum absolute entry, 1 = maximum absolute row sum.
        /// </summary>
        /// <param name="type">Norm type</param>
        /// <returns>Norm</returns>
        public double Norm(int type)
        {
            if (IsEmpty) return 0;
            double norm = 0;
            for (int i = 0; i < NumRow; i++)
            {
                double sum = 0;
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    sum = (type == 0) ? Math.Max(sum, Math.Abs(Cmp[k])) : sum + Math.Abs(Cmp[k]);
                norm = Math.Max(norm, sum);
            }
            // Any type other than 0 or 1 gives 0. For example, rows [1,-3] and [2,2] give 3 for
            // type 0 and 4 for type 1.
            return (type == 0 || type == 1) ? norm : 0;
        }

        /// <summary>
        /// Multiplies the matrix by a factor.
        /// </summary>
        /// <param name="factor">Factor to multiply</param>
        /// <returns>The scaled matrix</returns>
        public Sparse Multiply(double factor)
        {
            for (int k = 0; k < Idr[NumRow]; k++)
                Cmp[k] *= factor;
            return this;
        }

        /// <summary>
        /// Scales the rows by their norm (1 = maximum absolute entry, otherwise Euclidean), or
        /// undoes a scaling by norm when inverse is true. The right hand side is scaled as well.
        /// </summary>
        /// <param name="type">Norm type</param>
        /// <param name="rhs">Right hand side (may be null)</param>
        /// <param name="norm">Receives the row factors, or gives them when inverse</param>
        /// <param name="inverse">Undo the scaling</param>
        /// <returns>The scaled matrix</returns>
        public Sparse Normalize(int type = 1, double[] rhs = null, double[] norm = null, bool inverse = false)
        {
            if (IsEmpty) return this;
            if (inverse)
            {
                // Undoing a scaling needs the factors, so null is returned when they are missing.
                if (norm == null) return null;
                for (int i = 0; i < Math.Min(NumRow, norm.Length); i++)
                {
                    for (int k = Idr[i]; k < Idr[i + 1]; k++)
                        Cmp[k] /= norm[i];
                    if (rhs != null && i < rhs.Length) rhs[i] /= norm[i];
                }
                return this;
            }
            double[] dnorm = new double[NumRow];
            for (int i = 0; i < NumRow; i++)
            {
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    dnorm[i] = (type == 1) ? Math.Max(dnorm[i], Math.Abs(Cmp[k])) : dnorm[i] + Cmp[k] * Cmp[k];
                // The reciprocal is stored. For example, row [3,-4] gets factor 1/4 with type 1,
                // giving [0.75,-1], and 1/5 otherwise, giving [0.6,-0.8]. An all-zero row keeps
                // factor 1.
                dnorm[i] = dnorm[i] > 0 ? (type == 1 ? 1 / dnorm[i] : 1 / Math.Sqrt(dnorm[i])) : 1;
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    Cmp[k] *= dnorm[i];
                if (rhs != null && i < rhs.Length) rhs[i] *= dnorm[i];
                if (norm != null && i < norm.Length) norm[i] = dnorm[i];
            }
            return this;
        }

        /// <summary>
        /// Removes the non-zeros whose absolute value is below the filter fraction of the
        /// maximum absolute value of their row; right hand side entries below it are set to zero.
        /// </summary>
        /// <param name="rhs">Right hand side (may be null)</param>
        /// <param name="filter">Fraction of the row maximum</param>
        /// <returns>The compressed matrix</returns>
        public Sparse Compress(double[] rhs = null, double filter = 0)
        {
            if (IsEmpty) return this;
            int nnz = 0;
            for (int i = 0; i < NumRow; i++)
            {
                double maxval = 0;
                // The bounds are read before Idr[i] is overwritten. The next iteration reads Idr[i
                // + 1], which has not been rewritten yet, so compacting in place is valid.
                int str = Idr[i], stp = Idr[i + 1];
                for (int k = str; k < stp; k++)
                    maxval = Math.Max(maxval, Math.Abs(Cmp[k]));
                Idr[i] = nnz;
                for (int k = str; k < stp; k++)
                    if (Math.Abs(Cmp[k]) >= maxval * filter)
                    {
                        Cmp[nnz] = Cmp[k];
                        Col[nnz] = Col[k];
                        nnz++;
                    }
                if (rhs != null && i < rhs.Length && Math.Abs(rhs[i]) <= maxval * filter)
                    rhs[i] = 0;
            }
            // The trailing parts of Cmp and Col beyond nnz are left as they were.
            Idr[NumRow] = NumNnz = nnz;
            return this;
        }
        #endregion

        //========================================================================
        #region Products and sums
        /// <summary>
        /// Multiplies the matrix by the vector x: res = A·x (+ add), rows rowStr..rowStp-1.
        /// </summary>
        /// <param name="x">Vector to multiply</param>
        /// <param name="res">Result (created when null)</param>
        /// <param name="rowStr">First row</param>
        /// <param name="rowStp">End row+1 (-1 = NumRow)</param>
        /// <param name="add">Vector added to the product (may be null)</param>
        /// <param name="symmetric">The matrix holds one triangle of a symmetric matrix</param>
        /// <returns>res = A·x</returns>
        public double[] MultV(double[] x, double[] res = null, int rowStr = 0, int rowStp = -1, double[] add = null, bool symmetric = false)
        {
            rowStp = (rowStp == -1) ? NumRow : rowStp;
            symmetric = symmetric || Symmetric;
            if (res == null) res = new double[rowStp - rowStr];
            for (int i = rowStr; i < rowStp; i++)
                res[i - rowStr] = (add != null) ? add[i - rowStr] : 0.0;
            // With one triangle stored, row i also holds entries of column i, so every row is
            // scanned. An entry (i,j) then also adds to row j. The j != i test keeps the diagonal
            // from being counted twice.
            int rowEnd = symmetric ? NumRow : rowStp;
            for (int i = symmetric ? 0 : rowStr; i < rowEnd; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                {
                    int j = Col[k];
                    if (i >= rowStr && i < rowStp)
                        res[i - rowStr] += Cmp[k] * x[j];
                    if (symmetric && j != i && j >= rowStr && j < rowStp)
                        res[j - rowStr] += Cmp[k] * x[i];
                }
            return res;
        }

        /// <summary>
        /// Multiplies the matrix by the diagonal matrix of d: res = A·diag(d).
        /// </summary>
        /// <param name="d">Diagonal (one value a column)</param>
        /// <param name="res">Result holding the structure of A (created when null)</param>
        /// <returns>res = A·diag(d)</returns>
        public Sparse MultVDiag(double[] d, Sparse res = null)
        {
            // res is reused only when its row count and entry count match. Its pattern is then
            // assumed to be that of this matrix.
            if (res == null || res.NumRow != NumRow || res.Idr[NumRow] != Idr[NumRow])
                res = Copy(true);
            for (int k = 0; k < Idr[NumRow]; k++)
                res.Cmp[k] = Cmp[k] * d[Col[k]];
            return res;
        }

        /// <summary>
        /// Multiplies the matrix by B: res = A·B. If res is given with the structure of the
        /// product, only its values are computed.
        /// </summary>
        /// <param name="B">Matrix to multiply</param>
        /// <param name="res">Result holding the structure of the product (may be null)</param>
        /// <param name="symmetric">The product is symmetric: only its upper triangle is formed</param>
        /// <param name="sorted">Sort the columns of each row</param>
        /// <returns>res = A·B</returns>
        public Sparse MultM(Sparse B, Sparse res = null, bool symmetric = false, bool sorted = true)
        {
            return FormRows(NumRow, B.NumCol, res, sorted, symmetric, (i, acc, flag, cols) => ProductRow(B, i, acc, flag, cols, symmetric));
        }

        // Forms row i of A·B in acc for the columns listed in cols (flag[j] == i marks them).
        private int ProductRow(Sparse B, int i, double[] acc, int[] flag, int[] cols, bool upper)
        {
            int num = 0;
            for (int k = Idr[i]; k < Idr[i + 1]; k++)
            {
                int l = Col[k];
                for (int p = B.Idr[l]; p < B.Idr[l + 1]; p++)
                {
                    int j = B.Col[p];
                    // For a symmetric product only columns j >= i are formed, that is, the upper
                    // triangle.
                    if (upper && j < i) continue;
                    if (flag[j] != i)
                    {
                        flag[j] = i;
                        // acc is reset when a column is first met in a row, so it never needs
                        // clearing between rows.
                        acc[j] = 0.0;
                        cols[num++] = j;
                    }
                    acc[j] += Cmp[k] * B.Cmp[p];
                }
            }
            return num;
        }

        /// <summary>
        /// Adds the matrix B: res = A + B. If res is given with the structure of the sum,
        /// only its values are computed.
        /// </summary>
        /// <param name="B">Matrix to add</param>
        /// <param name="res">Result holding the structure of the sum (may be null)</param>
        /// <returns>res = A + B</returns>
        public Sparse PlusM(Sparse B, Sparse res = null)
        {
            if (B == null) return Copy(true);
            // Mixed storage: each side stored by one triangle is first expanded to a full matrix.
            if (Symmetric != B.Symmetric) return (Symmetric ? Full(this) : this).PlusM(B.Symmetric ? Full(B) : B, res);
            return FormRows(Math.Max(NumRow, B.NumRow), Math.Max(NumCol, B.NumCol), res, true, Symmetric && B.Symmetric, (i, acc, flag, cols) => SumRow(B, i, acc, flag, cols));
        }

        // Returns the fully stored matrix of a matrix stored by one triangle.
        private static Sparse Full(Sparse S)
        {
            Sparse T = S.Transpose();
            // The diagonal is dropped from the transpose so that it is not counted twice in S +
            // S^T.
            T = T.Select(0, T.NumRow, 0, T.NumCol, (i, j) => i != j, false);
            Sparse F = S.Copy(false);
            // Cleared so that the recursive PlusM sees equal storage and does not expand again.
            F.Symmetric = false;
            return F.PlusM(T);
        }

        // Forms an m x n matrix row by row: row(i, acc, flag, cols) lists the columns of row i in cols (flag[j] == i marks them)
        // and their values in acc. The values go into the structure of res when it holds every entry, else into a new matrix.
        private static Sparse FormRows(int m, int n, Sparse res, bool sorted, bool symmetric, Func<int, double[], int[], int[], int> row)
        {
            double[] acc = new double[n];
            int[] flag = Vec.Init(new int[n], -1);
            int[] cols = new int[n];

            // compute the values into the given structure
            if (res != null && res.NumRow == m && res.NumCol == n)
            {
                bool fits = true;
                for (int i = 0; i < m && fits; i++)
                {
                    int num = row(i, acc, flag, cols);
                    for (int k = res.Idr[i]; k < res.Idr[i + 1]; k++)
                    {
                        int j = res.Col[k];
                        res.Cmp[k] = (flag[j] == i) ? acc[j] : 0.0;
                        // Marks column j as placed. -2 - i never equals a row index or -1, so any
                        // column still marked i after this loop had no slot in res.
                        if (flag[j] == i) flag[j] = -2 - i;
                    }
                    for (int c = 0; c < num; c++)
                        fits = fits && flag[cols[c]] != i;
                }
                if (fits) return res;
                // Marks left from the first pass would make columns look already met in the same
                // rows, so all marks are reset before the structure is rebuilt.
                Vec.Init(flag, -1);
            }

            // compute the structure and the values
            List<int> col = new List<int>();
            List<double> cmp = new List<double>();
            int[] idr = new int[m + 1];
            for (int i = 0; i < m; i++)
            {
                int num = row(i, acc, flag, cols);
                if (sorted) Array.Sort(cols, 0, num);
                for (int c = 0; c < num; c++)
                {
                    col.Add(cols[c]);
                    cmp.Add(acc[cols[c]]);
                }
                idr[i + 1] = col.Count;
            }
            Sparse C = new Sparse(0, 0, -1, col.Count, n, m, symmetric);
            C.Cmp = cmp.ToArray();
            C.Col = col.ToArray();
            C.Idr = idr;
            return C;
        }

        // Forms row i of A + B in acc for the columns listed in cols (flag[j] == i marks them).
        private int SumRow(Sparse B, int i, double[] acc, int[] flag, int[] cols)
        {
            int num = 0;
            foreach (Sparse S in new[] { this, B })
            {
                // Rows beyond the smaller matrix take entries from the other one only. This lets
                // matrices of different sizes be added.
                if (i >= S.NumRow) continue;
                for (int k = S.Idr[i]; k < S.Idr[i + 1]; k++)
                {
                    int j = S.Col[k];
                    if (flag[j] != i)
                    {
                        flag[j] = i;
                        acc[j] = 0.0;
                        cols[num++] = j;
                    }
                    acc[j] += S.Cmp[k];
                }
            }
            return num;
        }
        #endregion

        //========================================================================
        #region Blocks of block diagonal matrices
        /// <summary>
        /// Find the sizes of the diagonal blocks of a square block diagonal matrix.
        /// </summary>
        /// <param name="signEmpty">Give blocks without non-zero values a negative size</param>
        /// <returns>List of sizes of blocks</returns>
        public List<int> FindBlocks(bool signEmpty = false)
        {
            int n = Math.Min(NumRow, NumCol);
            int[] reach = new int[n];
            bool[] full = new bool[n];
            for (int i = 0; i < n; i++)
                reach[i] = i;
            for (int i = 0; i < n; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                {
                    int j = Col[k];
                    if (j >= n) continue;
                    // reach[min(i,j)] is the furthest index linked to that index, so entries above
                    // and below the diagonal are treated alike.
                    reach[Math.Min(i, j)] = Math.Max(reach[Math.Min(i, j)], Math.Max(i, j));
                    if (Cmp[k] != 0.0) full[i] = full[j] = true;
                }
            List<int> dim = new List<int>();
            int old = 0, cur = 0;
            bool any = false;
            for (int i = 0; i < n; i++)
            {
                cur = Math.Max(cur, reach[i]);
                any = any || full[i];
                // A block ends when no earlier index reaches past i. For example, entries (0,2)
                // and (3,3) give blocks of sizes [3,1].
                if (cur == i)
                {
                    dim.Add((signEmpty && !any) ? -(i - old + 1) : i - old + 1);
                    old = i + 1;
                    any = false;
                }
            }
            return dim;
        }

        /// <summary>
        /// Removes the rows (and, if symmetric, the columns) of the blocks with negative size.
        /// The entries of v of the removed rows are removed as well.
        /// </summary>
        /// <param name="blocks">Sizes of blocks, negative for blocks to remove</param>
        /// <param name="v">Vector by rows (may be null)</param>
        /// <param name="symmetric">Remove the columns of the blocks too</param>
        /// <returns>Matrix without the blocks</returns>
        public Sparse RemoveBlocks(List<int> blocks, ref double[] v, bool symmetric = false)
        {
            // Sized to the larger dimension so that column indices can also be looked up when
            // columns are removed.
            int[] map = Vec.Init(new int[Math.Max(NumRow, NumCol)], -1);
            int str = 0, num = 0;
            foreach (int b in blocks)
            {
                for (int i = str; i < str + Math.Abs(b); i++)
                    if (b > 0 && i < map.Length) map[i] = num++;
                str += Math.Abs(b);
            }
            // Rows past the sum of the block sizes are always kept.
            for (int i = str; i < map.Length; i++)
                map[i] = num++;

            List<int> keep = new List<int>();
            for (int i = 0; i < NumRow; i++)
                if (map[i] >= 0) keep.Add(i);
            // The capacity is the full entry count. NumNnz is set to the number actually copied.
            Sparse S = new Sparse(Idr[NumRow], Idr[NumRow], keep.Count, 0, NumCol, keep.Count, Symmetric);
            int nnz = 0;
            for (int r = 0; r < keep.Count; r++)
            {
                int i = keep[r];
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                {
                    if (symmetric && map[Col[k]] < 0) continue;
                    S.Cmp[nnz] = Cmp[k];
                    S.Col[nnz] = symmetric ? map[Col[k]] : Col[k];
                    nnz++;
                }
                S.Idr[r + 1] = nnz;
            }
            S.NumNnz = nnz;
            if (symmetric) S.NumCol = Enumerable.Range(0, NumCol).Count(j => map[j] >= 0);
            if (v != null)
            {
                double[] w = new double[keep.Count];
                for (int r = 0; r < keep.Count; r++)
                    if (keep[r] < v.Length) w[r] = v[keep[r]];
                v = w;
            }
            return S;
        }

        /// <summary>
        /// Inserts empty rows for the blocks with negative size (inverse of RemoveBlocks).
        /// Zero entries are inserted in v as well.
        /// </summary>
        /// <param name="blocks">Sizes of blocks, negative for blocks to insert</param>
        /// <param name="v">Vector by rows (may be null)</param>
        /// <returns>Matrix with the blocks</returns>
        public Sparse InsertZeroBlocks(List<int> blocks, ref double[] v)
        {
            List<int> rows = new List<int>();  // old row of each new row, -1 for inserted rows
            int old = 0;
            foreach (int b in blocks)
                for (int i = 0; i < Math.Abs(b); i++)
                    rows.Add(b > 0 ? old++ : -1);
            while (old < NumRow)
                rows.Add(old++);

            Sparse S = new Sparse(Idr[NumRow], Idr[NumRow], rows.Count, Idr[NumRow], NumCol, rows.Count, Symmetric);
            int nnz = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                int i = rows[r];
                if (i >= 0)
                    for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    {
                        S.Cmp[nnz] = Cmp[k];
                        S.Col[nnz] = Col[k];
                        nnz++;
                    }
                S.Idr[r + 1] = nnz;
            }
            if (v != null)
            {
                double[] w = new double[rows.Count];
                for (int r = 0; r < rows.Count; r++)
                    if (rows[r] >= 0 && rows[r] < v.Length) w[r] = v[rows[r]];
                v = w;
            }
            return S;
        }

        /// <summary>
        /// Inverts a block diagonal matrix block by block; blocks with negative size stay empty.
        /// </summary>
        /// <param name="blocks">Sizes of blocks (found when null)</param>
        /// <returns>Inverse matrix</returns>
        public Sparse Invert(List<int> blocks = null)
        {
            blocks = blocks ?? FindBlocks();
            // Each inverted block is stored dense, with b*b entries.
            int nnz = blocks.Where(b => b > 0).Sum(b => b * b);
            Sparse S = new Sparse(nnz, nnz, NumRow, nnz, NumCol, NumRow, Symmetric);
            int str = 0;
            nnz = 0;
            foreach (int b in blocks)
            {
                int m = Math.Abs(b);
                if (b > 0)
                {
                    double[,] D = new double[m, m];
                    for (int i = str; i < str + m; i++)
                        for (int k = Idr[i]; k < Idr[i + 1]; k++)
                            if (Col[k] >= str && Col[k] < str + m)
                                D[i - str, Col[k] - str] += Cmp[k];
                    double[,] E = D.Invert();
                    for (int i = 0; i < m; i++)
                    {
                        for (int j = 0; j < m; j++)
                        {
                            S.Cmp[nnz] = E[i, j];
                            S.Col[nnz] = str + j;
                            nnz++;
                        }
                        S.Idr[str + i + 1] = nnz;
                    }
                }
                else
                    for (int i = 0; i < m; i++)
                        S.Idr[str + i + 1] = nnz;
                str += m;
            }
            // Rows past the sum of the block sizes stay empty.
            for (int i = str; i < NumRow; i++)
                S.Idr[i + 1] = nnz;
            return S;
        }
        #endregion

        //========================================================================
        #region Row deletion
        /// <summary>
        /// Deletes the given rows. map receives the old row of each new row and the sparse
        /// vectors by rows in dct are renumbered.
        /// </summary>
        /// <param name="rows">Rows to delete</param>
        /// <param name="map">Old row of each new row</param>
        /// <param name="dct">Sparse vectors by rows (may be null)</param>
        /// <returns>Matrix without the rows</returns>
        public Sparse DeleteRows(List<int> rows, ref int[] map, Dictionary<object, Dictionary<int, double>> dct)
        {
            HashSet<int> del = new HashSet<int>(rows ?? new List<int>());
            // map lists the kept old rows in ascending order. Indices that are out of range or
            // duplicated in rows have no effect.
            map = Enumerable.Range(0, NumRow).Where(i => !del.Contains(i)).ToArray();
            return KeepRows(map, dct);
        }

        /// <summary>
        /// Deletes the redundant rows: empty rows and rows proportional to a previous row.
        /// The sparse vectors by rows in dct are renumbered.
        /// </summary>
        /// <param name="dct">Sparse vectors by rows (may be null)</param>
        /// <returns>Matrix without redundant rows</returns>
        public Sparse DeleteRedundant(Dictionary<object, Dictionary<int, double>> dct)
        {
            int[] rdn = null;
            return KeepRows(FindActive(ref rdn), dct);
        }

        /// <summary>
        /// Deletes the redundant rows: empty rows and rows proportional to a previous row.
        /// </summary>
        /// <param name="Ar">Receives the matrix of the redundant rows</param>
        /// <param name="actRow">Receives the rows kept</param>
        /// <param name="rdnRow">Receives the redundant rows</param>
        /// <param name="b">Right hand side: the entries of the kept rows are moved to its start</param>
        /// <param name="br">Receives the right hand side of the redundant rows</param>
        /// <returns>Matrix without redundant rows</returns>
        public Sparse DeleteRedundant(ref Sparse Ar, ref int[] actRow, ref int[] rdnRow, ref double[] b, ref double[] br)
        {
            actRow = FindActive(ref rdnRow);
            Ar = KeepRows(rdnRow, null);
            if (b != null)
            {
                // br is filled before b is compacted, because compacting overwrites the first
                // entries of b.
                br = new double[rdnRow.Length];
                for (int i = 0; i < rdnRow.Length; i++)
                    br[i] = b[rdnRow[i]];
                // actRow is ascending, so actRow[i] >= i and moving entries forward never
                // overwrites one that is still needed.
                for (int i = 0; i < actRow.Length; i++)
                    b[i] = b[actRow[i]];
            }
            return KeepRows(actRow, null);
        }

        // Finds the rows that are not empty nor proportional to a previous row.
        private int[] FindActive(ref int[] rdnRow)
        {
            List<int> act = new List<int>(), rdn = new List<int>();
            var pattern = new Dictionary<string, List<int>>();
            for (int i = 0; i < NumRow; i++)
            {
                // Stored zeros are ignored. A row holding only zeros counts as redundant.
                var row = Enumerable.Range(Idr[i], Idr[i + 1] - Idr[i]).Where(k => Cmp[k] != 0.0).OrderBy(k => Col[k]).ToArray();
                if (row.Length == 0) { rdn.Add(i); continue; }
                // Only rows with the same pattern of non-zero columns can be proportional, so the
                // comparison is limited to those.
                string key = string.Join(",", row.Select(k => Col[k]));
                List<int> same;
                if (!pattern.TryGetValue(key, out same)) pattern[key] = same = new List<int>();
                bool found = false;
                foreach (int r in same)
                {
                    var prv = Enumerable.Range(Idr[r], Idr[r + 1] - Idr[r]).Where(k => Cmp[k] != 0.0).OrderBy(k => Col[k]).ToArray();
                    // The ratio comes from the first entries. For example, [2,4] against an
                    // earlier [1,2] gives 2, and the row is redundant.
                    double fct = Cmp[row[0]] / Cmp[prv[0]];
                    // The tolerance is relative to the largest absolute value in the row.
                    double tol = 1e-12 * row.Max(k => Math.Abs(Cmp[k]));
                    found = Enumerable.Range(0, row.Length).All(p => Math.Abs(Cmp[row[p]] - fct * Cmp[prv[p]]) <= tol);
                    if (found) break;
                }
                if (found) rdn.Add(i);
                else { act.Add(i); same.Add(i); }
            }
            rdnRow = rdn.ToArray();
            return act.ToArray();
        }

        // Keeps the rows of map in that order and renumbers the sparse vectors by rows in dct.
        private Sparse KeepRows(int[] map, Dictionary<object, Dictionary<int, double>> dct)
        {
            int nnz = 0;
            foreach (int i in map)
                nnz += Idr[i + 1] - Idr[i];
            Sparse S = new Sparse(nnz, nnz, map.Length, nnz, NumCol, map.Length, Symmetric);
            nnz = 0;
            for (int r = 0; r < map.Length; r++)
            {
                for (int k = Idr[map[r]]; k < Idr[map[r] + 1]; k++)
                {
                    S.Cmp[nnz] = Cmp[k];
                    S.Col[nnz] = Col[k];
                    nnz++;
                }
                S.Idr[r + 1] = nnz;
            }
            if (dct != null)
                foreach (Dictionary<int, double> V in dct.Values)
                {
                    if (V == null) continue;
                    // Each dictionary is renumbered in place so that callers' references stay
                    // valid. Entries of rows not kept are dropped.
                    var old = new Dictionary<int, double>(V);
                    V.Clear();
                    for (int r = 0; r < map.Length; r++)
                        if (old.ContainsKey(map[r])) V[r] = old[map[r]];
                }
            return S;
        }
        #endregion

        /// <summary>
        /// Write the matrix to file, one non-zero a line.
        /// </summary>
        /// <param name="stream">Stream to use</param>
        /// <param name="title">Title</param>
        /// <param name="rowStr">First row to write</param>
        /// <param name="rowStp">Last row+1 to write</param>
        public void Write(StreamWriter stream, string title = "Sparse", int rowStr = -1, int rowStp = -1)
        {
            rowStr = (rowStr < 0) ? 0 : rowStr;
            rowStp = (rowStp < 0) ? NumRow : rowStp;
            Vec.WriteTitle(stream, title);
            for (int i = rowStr; i < rowStp; i++)
                for (int k = Idr[i]; k < Idr[i + 1]; k++)
                    stream.WriteLine(string.Format("{0,8:G}{1,8:G}", i + 1, Col[k] + 1) + string.Format("{0,24:0.0000000000000000E+00}", Cmp[k]));
        }
    }
}
