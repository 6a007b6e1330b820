/*
 * Holds a sparse matrix as coordinate triplets in three parallel arrays. Callers append entries
 * one at a time, or in blocks from vectors, dictionaries, dense arrays, Sparse matrices or other
 * Coord objects, each placed at a row/column offset, optionally transposed, with small magnitudes
 * skipped. The matrix dimensions grow to fit appended blocks unless update is false. Once
 * assembled, ToSparse builds a row-compressed Sparse matrix and can merge duplicate positions.
 * Multiply, Scale, Transpose, Compress and Normalize change the object in place and return it, so
 * calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Synevan.Numeric {
    public class Coord {
        /// <summary>
        /// True when any triplet array is null or zero-length, or no entry has been stored yet;
        /// NumRow and NumCol play no part in this test.
        /// </summary>
        public bool IsEmpty { get { return Col == null || Row == null || Cmp == null || Col.Length < 1 || Row.Length < 1 || Cmp.Length < 1 || NumNnz < 1; } }
        /// <summary>
        /// Cmp, Col and Row are parallel arrays: entry k has value Cmp[k] at (Row[k], Col[k]). Only
        /// the first NumNnz slots are in use; the rest is spare capacity.
        /// </summary>
        public double[] Cmp;
        public int[] Col, Row;
        public int NumRow;
        public int NumCol;
        public int NumNnz;
        /// <summary>
        /// Sets capacity, not content: all three arrays get numNnz slots, but NumNnz starts at
        /// zero. If numNnz is negative, the arrays stay null and IsEmpty reports true.
        /// </summary>
        public Coord(int numCol = 0, int numRow = 0, int numNnz = 0) {
            if (numNnz >= 0) {
                Cmp = new double[numNnz];
                Col = new int[numNnz];
                Row = new int[numNnz];
            }
            NumRow = numRow;
            NumCol = numCol;
            NumNnz = 0;
        }

        public Coord CopyTo() {
            int numRow = NumRow;
            // The copy gets the same capacity (Cmp.Length), not just NumNnz slots, so its spare
            // room matches the source.
            Coord C = new Coord(NumCol, numRow, Cmp.Length);
            C.Cmp = Vec.CopyTo(Cmp, C.Cmp);
            C.Col = Vec.CopyTo(Col, C.Col);
            C.Row = Vec.CopyTo(Row, C.Row);
            C.NumNnz = NumNnz;
            return C;
        }

        /// <summary>
        /// Transposes in place by swapping the dimensions and the Row/Col array references; no
        /// entries are moved, and the same object is returned.
        /// </summary>
        public Coord Transpose() {
            int numRow = NumRow;
            NumRow = NumCol;
            NumCol = numRow;
            int[] col = Row;
            Row = Col;
            Col = col;
            return this;
        }

        public double Norm(int type) {
            if (IsEmpty)
                return 0;
            switch (type) {
                case 0: {//LS norm
                    // Type 0 returns the largest absolute entry. Starting from double.MinValue is
                    // harmless, because IsEmpty already guarantees at least one entry.
                    double r = double.MinValue;
                    for (int i = 0; i < NumNnz; i++)
                        r = Math.Max(r, Math.Abs(Cmp[i]));
                    return r;
                }

                case 1: {//Row Sum
                    // Type 1 sums the absolute values of each row and returns the largest sum. For
                    // rows {1,-2} and {4}, the sums are 3 and 4, so the result is 4. Every Row
                    // index must be below NumRow.
                    double[] sum = new double[NumRow];
                    for (int i = 0; i < NumNnz; i++)
                        sum[Row[i]] += Math.Abs(Cmp[i]);
                    return Vec.MaxVal(sum);
                }
                default:
                    return 0;
            }
        }
        public Coord Multiply(double factor) {
            for (int i = 0; i < NumNnz; i++)
                Cmp[i] *= factor;
            return this;
        }

        /// <summary>
        /// Multiplies each entry by factor[row]. Rows at or beyond factor.Length keep their values.
        /// </summary>
        public Coord Scale(double[] factor) {
            for (int i = 0; i < NumNnz; i++) {
                int j = Row[i];
                if (j < factor.Length)
                    Cmp[i] *= factor[j];
            }
            return this;
        }
        /// <summary>
        /// When update is true, the dimensions grow to cover (row, col) before the filter test. A
        /// value with |s| &lt;= filter is dropped but still enlarges the matrix.
        /// </summary>
        public void Add(double s, int row, int col, double filter = 0, bool update = true) {
            if (update) {
                NumRow = Math.Max(NumRow, row + 1);
                NumCol = Math.Max(NumCol, col + 1);
            }
            if (Math.Abs(s) <= filter)
                return;
            int size = NumNnz + 1;
            if (size > Cmp.Length) {
                // Capacity grows by about a third. With Cmp.Length 6 and NumNnz 6, size = max(7,
                // 8) = 8. From an empty array, 6*4/3 is 0, so size falls back to NumNnz+1.
                size = Math.Max(size, Cmp.Length * 4 / 3);
                Cmp = Vec.ReNew(Cmp, size);
                Col = Vec.ReNew(Col, size);
                Row = Vec.ReNew(Row, size);
            }
            Cmp[NumNnz] = s;
            Row[NumNnz] = row;
            Col[NumNnz] = col;
            NumNnz++;
        }


        /// <summary>
        /// Lays v along a straight line of positions from (rowStr, colStr) toward (rowStp, colStp),
        /// which default to the current NumRow and NumCol. Nothing is filtered, and v must hold at
        /// least vnum values.
        /// </summary>
        public void Add(double[] v, int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, double factor = 1, bool update = true) {
            rowStp = (rowStp == -1) ? NumRow : rowStp;
            colStp = (colStp == -1) ? NumCol : colStp;
            int rowNum = rowStp - rowStr;
            int colNum = colStp - colStr;
            // The longer side sets how many values are written. dr and dc are the per-step row and
            // column increments, each at most 1.
            int vnum = Math.Max(rowNum, colNum);
            if (vnum < 1) return;
            int size = NumNnz + vnum;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            double dr = ((double)(rowNum)) / ((double)(vnum));
            double dc = ((double)(colNum)) / ((double)(vnum));
            for (int i = 0; i < vnum; i++) {
                Cmp[NumNnz] = factor * v[i];
                // Positions are rounded up with Ceiling. For rowStr=rowStp=2 and colStr=0,
                // colStp=4, dr is 0 and dc is 1, so four values land at (2,0)..(2,3). For a 3-by-3
                // span, dr = dc = 1 gives the diagonal (0,0), (1,1), (2,2).
                Row[NumNnz] = rowStr + (int)(Math.Ceiling(i * dr));
                Col[NumNnz] = colStr + (int)(Math.Ceiling(i * dc));
                NumNnz++;
            }
            if (update) {
                NumRow = Math.Max(NumRow, rowStp);
                NumCol = Math.Max(NumCol, colStp);
            }
            return;
        }

        public void Add(double[] V, int rowStr = 0, int colStr = 0, double filter = 0, int orient = 1, bool update = true) {
            // orient =  1 to add a  row  vector at (rowStr,colSt..(non negative)), 
            // orient = -1 to add a  col  vector at (rowStr..(non negative),colStr), 
            // orient =  0 to add a diag  I  mtrix at (rowStr..(non negative),colStr), 
            if (V == null)
                return;
            int size = NumNnz + V.Length;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            // Filtered values are skipped, but i still advances, so the remaining entries keep
            // their original offsets. orient > 0 fixes the row, orient < 0 fixes the column, and
            // orient 0 advances both to form a diagonal.
            for (int i = 0; i < V.Length; i++) {
                if (Math.Abs(V[i]) > filter) {
                    Cmp[NumNnz] = V[i];
                    Row[NumNnz] = (orient > 0) ? rowStr : (i + rowStr);
                    Col[NumNnz] = (orient < 0) ? colStr : (i + colStr);
                    NumNnz++;
                }
            }
            if (update) {
                // The vector's length extends rows when it runs down (orient <= 0) and columns
                // when it runs across (orient >= 0). A diagonal extends both.
                NumRow = Math.Max(NumRow, rowStr + ((orient <= 0) ? V.Length : 1));
                NumCol = Math.Max(NumCol, colStr + ((orient >= 0) ? V.Length : 1));
            }
        }

        /// <summary>
        /// Each key acts as the offset i in the double[] overload, so sparse vectors keep their
        /// positions. orient below -1 is an additional mode: the key gives the row, and the column
        /// is the key's position in the enumeration, counted from colStr.
        /// </summary>
        public void Add(Dictionary<int, double> V, int rowStr = 0, int colStr = 0, double filter = 0, int orient = 1, bool update = true) {
            // orient =  1 to add a  row  vector at (rowStr,colSt..(non negative)), 
            // orient = -1 to add a  col  vector at (rowStr..(non negative),colStr), 
            // orient =  0 to add a diag  I  mtrix at (rowStr..(non negative),colStr), 
            if (V == null)
                return;
            int maxi = int.MaxValue;
            foreach (int i in V.Keys)
                maxi = Math.Min(maxi, i);
            int size = NumNnz + V.Count;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            int k = 0;
            // k counts every key, including filtered ones, so with orient < -1 the column numbers
            // follow the order the keys are enumerated, not their values.
            foreach (int i in V.Keys) {
                if (Math.Abs(V[i]) > filter) {
                    Cmp[NumNnz] = V[i];
                    Row[NumNnz] = (orient > 0) ? rowStr : (i + rowStr);
                    if (orient < -1) Col[NumNnz] = k + colStr;
                    else Col[NumNnz] = (orient < 0) ? colStr : (i + colStr);
                    NumNnz++;
                }
                k++;
            }
            if (update) {
                // span is the largest key plus one, because the keys, not the count, set the
                // extent. Keys {0, 5} give a span of 6. With orient < -1, columns instead grow by
                // V.Count, matching the k-based placement.
                int span = V.Count > 0 ? V.Keys.Max() + 1 : 0;
                NumRow = Math.Max(NumRow, rowStr + ((orient <= 0) ? span : 1));
                NumCol = Math.Max(NumCol, colStr + ((orient < -1) ? V.Count : (orient >= 0) ? span : 1));
            }
        }

        public void Add(double[,] D, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
            if (D == null)
                return;
            int row = D.GetLength(0);
            int col = D.GetLength(1);
            // Capacity is reserved for every cell of D, even though the filter may skip many of
            // them.
            int size = NumNnz + row * col;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            // When transposed, cell [i,j] of D goes to (rowStr + j, colStr + i), and the dimension
            // update swaps D's extents to match.
            if (transposed) {
                for (int i = 0; i < row; i++) {
                    for (int j = 0; j < col; j++) {
                        if (Math.Abs(D[i, j]) > filter) {
                            Cmp[NumNnz] = D[i, j];
                            Row[NumNnz] = j + rowStr;
                            Col[NumNnz] = i + colStr;
                            NumNnz++;
                        }
                    }
                }
                if (update) {
                    NumRow = Math.Max(NumRow, rowStr + col);
                    NumCol = Math.Max(NumCol, colStr + row);
                }
            }
            else {
                for (int i = 0; i < row; i++) {
                    for (int j = 0; j < col; j++) {
                        if (Math.Abs(D[i, j]) > filter) {
                            Cmp[NumNnz] = D[i, j];
                            Row[NumNnz] = i + rowStr;
                            Col[NumNnz] = j + colStr;
                            NumNnz++;
                        }
                    }
                }
                if (update) {
                    NumRow = Math.Max(NumRow, rowStr + row);
                    NumCol = Math.Max(NumCol, colStr + col);
                }
            }
        }

        public void Add(double[][] D, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
            if (D == null)
                return;
            int row = D.Length;
            // The width is taken from the first row, and each row is read up to that width, so
            // every row must have at least D[0].Length entries.
            int col = D[0].Length;
            int size = NumNnz + row * col;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            if (transposed) {
                for (int i = 0; i < row; i++) {
                    for (int j = 0; j < col; j++) {
                        if (Math.Abs(D[i][j]) > filter) {
                            Cmp[NumNnz] = D[i][j];
                            Row[NumNnz] = j + rowStr;
                            Col[NumNnz] = i + colStr;
                            NumNnz++;
                        }
                    }
                }
                if (update) {
                    NumRow = Math.Max(NumRow, rowStr + col);
                    NumCol = Math.Max(NumCol, colStr + row);
                }
            }
            else {
                for (int i = 0; i < row; i++) {
                    for (int j = 0; j < col; j++) {
                        if (Math.Abs(D[i][j]) > filter) {
                            Cmp[NumNnz] = D[i][j];
                            Row[NumNnz] = i + rowStr;
                            Col[NumNnz] = j + colStr;
                            NumNnz++;
                        }
                    }
                }
                if (update) {
                    NumRow = Math.Max(NumRow, rowStr + row);
                    NumCol = Math.Max(NumCol, colStr + col);
                }
            }
        }

        /// <summary>
        /// The dimensions are updated before the IsEmpty check, so an empty Sparse block still
        /// enlarges this matrix.
        /// </summary>
        public void Add(Sparse S, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
            if (S == null) return;
            if (update) {
                NumRow = Math.Max(NumRow, rowStr + (transposed ? S.NumCol : S.NumRow));
                NumCol = Math.Max(NumCol, colStr + (transposed ? S.NumRow : S.NumCol));
            }
            if (S.IsEmpty) return;
            int size = NumNnz + S.NumNnz;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            // Reads S in row-compressed form: row i's entries occupy S.Idr[i] to S.Idr[i+1]-1 in
            // S.Col and S.Cmp. Transposing swaps the roles of i and S.Col[j].
            for (int i = 0; i < S.NumRow; i++)
                for (int j = S.Idr[i]; j < S.Idr[i + 1]; j++)
                    if (Math.Abs(S.Cmp[j]) > filter) {
                        Cmp[NumNnz] = S.Cmp[j];
                        Row[NumNnz] = transposed ? (S.Col[j] + rowStr) : (i + rowStr);
                        Col[NumNnz] = transposed ? (i + colStr) : (S.Col[j] + colStr);
                        NumNnz++;
                    }
        }

        public void Add(Coord C, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
            if (C == null) return;
            // As with Sparse, the dimensions grow before the zero-count check, so an empty C still
            // reserves its area.
            if (update) {
                NumRow = Math.Max(NumRow, rowStr + (transposed ? C.NumCol : C.NumRow));
                NumCol = Math.Max(NumCol, colStr + (transposed ? C.NumRow : C.NumCol));
            }
            if (C.NumNnz == 0) return;
            int size = NumNnz + C.NumNnz;
            if (size > Cmp.Length) {
                int len = Math.Max(size, 2 * NumNnz);
                Cmp = Vec.ReNew(Cmp, len);
                Col = Vec.ReNew(Col, len);
                Row = Vec.ReNew(Row, len);
            }
            // Only C's first C.NumNnz slots are read, so C's spare capacity is never copied.
            for (int i = 0; i < C.NumNnz; i++)
                if (Math.Abs(C.Cmp[i]) > filter) {
                    Cmp[NumNnz] = C.Cmp[i];
                    Row[NumNnz] = transposed ? (C.Col[i] + rowStr) : (C.Row[i] + rowStr);
                    Col[NumNnz] = transposed ? (C.Row[i] + colStr) : (C.Col[i] + colStr);
                    NumNnz++;
                }
        }

        public unsafe Sparse ToSparse(double filter = 0, bool check = false) {
            if (IsEmpty)
                return new Sparse(0, 0, NumRow, 0, NumCol, NumRow);
            Sparse fStr = new Sparse(NumNnz, NumNnz, NumRow, NumNnz, NumCol, NumRow);
            fixed (int* Row0 = Row, Idr0 = fStr.Idr, Col0 = Col, Col01 = fStr.Col) {
                fixed (double* Cmp0 = Cmp, Cmp01 = fStr.Cmp) {
                    int* row = Row0;
                    int* idr = Idr0;
                    int* col = Col0;
                    int* col1 = Col01;
                    double* cmp = Cmp0;
                    double* cmp1 = Cmp01;

                    // This is a counting sort by row. Each row's count is first accumulated at
                    // fStr.Idr[row]; this relies on the new Idr array being zeroed and having
                    // NumRow+1 slots.
                    for (int k = 0; k < NumNnz; k++)
                        idr[(row[k])]++;

                    // After this prefix sum, Idr[i] holds the end, one past the last slot, of row
                    // i. Idr[NumRow] equals NumNnz.
                    for (int k = 0; k < NumRow; k++)
                        idr[k + 1] += idr[k];

                    // Each entry is placed just below its row's current end, and that end is moved
                    // down. When the loop finishes, Idr[i] has become row i's start. Trace rows
                    // {1,0,1} with NumRow 2: counts [1,2,0] become [1,3,3], the placements leave
                    // Idr as [0,1,3], and row 1's entries end up in reverse insertion order.
                    for (int k = 0; k < NumNnz; k++) {
                        int i = row[k];
                        int j = col[k];
                        int p = idr[i] - 1;
                        cmp1[p] = cmp[k];
                        col1[p] = j;
                        idr[i] = p;
                    }
                }
            }
            // The check pass merges duplicate (row, column) entries by summing them and drops
            // small off-diagonal sums. rem is the filter as a fraction of the largest absolute
            // value; with filter 0, only merging happens.
            if (check) {
                int rem_nnz = 0;
                double rem = Vec.MaxValAbs(fStr.Cmp) * filter;
                double[] VAL = new double[fStr.NumCol];
                int[] FLAG = new int[fStr.NumCol];
                //find dup cols, remove small off-diags
                for (int i = 0; i < fStr.NumRow; i++) {
                    int k1 = fStr.Idr[i];
                    int k2 = fStr.Idr[i + 1];
                    for (int k = k1; k < k2; k++) {
                        int j = fStr.Col[k];
                        // The first occurrence of each column in a row is kept. Later duplicates
                        // are marked with column -1, while VAL[j] accumulates the sum of all of
                        // them.
                        if (FLAG[j] != 0) {
                            fStr.Col[k] = -1;
                            rem_nnz++;
                        }
                        VAL[j] += fStr.Cmp[k];
                        FLAG[j] = 1;
                    }
                    for (int k = k1; k < k2; k++) {
                        int j = fStr.Col[k];
                        if (j != -1) {
                            // The diagonal (j == i) is always kept, however small. The kept slot
                            // receives the summed value, and VAL and FLAG are reset here, so the
                            // scratch arrays are clean for the next row.
                            if (Math.Abs(VAL[j]) < rem && j != i) {
                                fStr.Col[k] = -1;
                                rem_nnz++;
                            }
                            else fStr.Cmp[k] = VAL[j];
                            VAL[j] = 0;
                            FLAG[j] = 0;
                        }
                    }

                }
                // Marked entries are removed by copying the survivors into a new Sparse of exact
                // size, rebuilding Idr as a running count of kept entries per row.
                if (rem_nnz > 0) {
                    int snnz = fStr.NumNnz - rem_nnz;
                    Sparse traf = new Sparse(snnz, snnz, fStr.NumRow, snnz, fStr.NumCol, fStr.NumRow);
                    rem_nnz = 0;
                    traf.Idr[0] = 0;
                    for (int i = 0; i < fStr.NumRow; i++) {
                        int beg = fStr.Idr[i];
                        int end = fStr.Idr[i + 1];
                        for (int k = beg; k < end; k++) {
                            if (fStr.Col[k] != -1) {
                                traf.Cmp[rem_nnz] = fStr.Cmp[k];
                                traf.Col[rem_nnz] = fStr.Col[k];
                                rem_nnz++;
                            }
                        }
                        traf.Idr[i + 1] = rem_nnz;
                    }
                    fStr = traf;
                }
            }
            return fStr;
        }

        /// <summary>
        /// Drops each entry smaller than filter times the largest absolute value in its row. With a
        /// row maximum of 10 and filter 0.01, entries below 0.1 go; filter 0 keeps every entry.
        /// </summary>
        public Coord Compress(Dictionary<int, double> rhs = null, double filter = 0) {
            if (IsEmpty) return this;
            double[] val = Vec.Init(new double[NumRow], 0.0);
            for (int i = 0; i < Cmp.Length; i++) {
                int j = Row[i];
                val[j] = Math.Max(val[j], Math.Abs(Cmp[i]));
            }
            // The replacement arrays are sized to the old NumNnz, so any spare capacity beyond
            // that is released.
            double[] cmp = new double[NumNnz];
            int[] col = new int[NumNnz];
            int[] row = new int[NumNnz];
            int k = 0;
            for (int i = 0; i < NumNnz; i++) {
                int j = Row[i];
                if (Math.Abs(Cmp[i]) >= val[j] * filter) {
                    cmp[k] = Cmp[i];
                    col[k] = Col[i];
                    row[k] = Row[i];
                    k++;
                }
            }
            Cmp = cmp;
            Col = col;
            Row = row;
            NumNnz = k;
            if (rhs != null) {
                // Keys are copied to an array first, so entries can be removed from rhs while
                // iterating. Each rhs key is used as a row index into val and so must be below
                // NumRow. With filter 0, zero-valued rhs entries are still removed.
                foreach (int i in rhs.Keys.ToArray())
                    if (Math.Abs(rhs[i]) <= val[i] * filter)
                        rhs.Remove(i);
            }
            return this;
        }

        public Coord Normalize(int type = 1, Dictionary<int, double> rhs = null, double[] norm = null, bool inverse = false, bool includeRhs = false) {
            if (IsEmpty) return this;
            // The inverse mode undoes an earlier forward call by dividing each row by the factor
            // that call stored in norm. It returns null when no norm array is given.
            if (inverse) {
                if (norm == null) return null;
                for (int i = 0; i < NumNnz; i++) {
                    int j = Row[i];
                    if (j < norm.Length)
                        Cmp[i] /= norm[j];
                }
                if (rhs != null)
                    foreach (int i in rhs.Keys.ToArray())
                        if (i < norm.Length)
                            rhs[i] /= norm[i];
            }
            else {
                // val collects a per-row measure: the largest absolute value for type 1, otherwise
                // the sum of squares. With includeRhs, each row's rhs value also counts toward its
                // row's measure.
                double[] val = Vec.Init(new double[NumRow], 0.0);
                int[] rkeys = (rhs == null) ? null : rhs.Keys.ToArray();
                for (int i = 0; i < NumNnz; i++) {
                    int j = Row[i];
                    if (type == 1)
                        val[j] = Math.Max(val[j], Math.Abs(Cmp[i]));
                    else val[j] += Cmp[i] * Cmp[i];
                }
                if (rhs != null & includeRhs)
                    foreach (int i in rkeys)
                        if (i < val.Length) {
                            if (type == 1) val[i] = Math.Max(val[i], Math.Abs(rhs[i]));
                            else val[i] += rhs[i] * rhs[i];
                        }
                // Each measure becomes a scale factor: 1/max for type 1, 1/sqrt(sum) otherwise;
                // all-zero rows get 1. A row {3, 4} with type 2 has sum 25 and factor 0.2, giving
                // {0.6, 0.8}.
                for (int i = 0; i < NumRow; i++)
                    val[i] = val[i] > 0.0 ? (type == 1 ? 1.0 / val[i] : 1.0 / Math.Sqrt(val[i])) : 1.0;
                // When supplied, norm receives the factors and must have at least NumRow slots.
                // Passing the same array later with inverse true restores the original values.
                if (norm != null)
                    for (int i = 0; i < NumRow; i++)
                        norm[i] = val[i];
                for (int i = 0; i < NumNnz; i++) {
                    int j = Row[i];
                    Cmp[i] *= val[j];
                }
                // rhs is scaled by the same row factors as the matrix, so the scaled system stays
                // equivalent to the original.
                if (rhs != null)
                    foreach (int i in rkeys)
                        if (i < val.Length)
                            rhs[i] *= val[i];
            }
            return this;
        }
    }
}
