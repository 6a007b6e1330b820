namespace Synevan.Numeric {
  using System;
  using System.Collections.Generic;
  using System.Linq;


  /// <summary>
  /// A sparse matrix in coordinate form: entry k is Cmp[k] at (Row[k], Col[k]), so the three lists
  /// must stay the same length. Duplicate positions are allowed, and ToSparse sums them when check
  /// is set. NumRow and NumCol are kept apart from the entries and grow only through the Add
  /// overloads with update set.
  /// </summary>
  public class CoordList {
    public List<double> Cmp;  // Array of non-zeros
    public List<int> Col;  // Array of column indices
    public List<int> Row;  // Array of row indices
    public int NumRow;   // Number of rows in the coordinate list
    public int NumCol;   // Number of columns in the coordinate list

    // Determine if the coordinate list is empty
    public bool IsEmpty {
      get {
        // Only the index lists are tested here; Cmp is not looked at.
        return Col == null || Row == null || Col.Count < 1 || Row.Count < 1;
      }
    }

    // Initializes an empty coordinate list.
    public CoordList(int numCol = 0, int numRow = 0) {
      Cmp = new List<double>();
      Col = new List<int>();
      Row = new List<int>();
      NumRow = numRow;
      NumCol = numCol;
    }

    // Empties the list by emptying the storage arrays.
    public void Clear() {
      Cmp.Clear();
      Col.Clear();
      Row.Clear();
      NumRow = 0;
      NumCol = 0;
      return;
    }

    // Copies a coordinate list for generating a duplicate object out of place.
    // Returns a new coordinate list with the same data.
    public CoordList CopyTo() {
      int nr = this.NumRow;
      CoordList copy = new CoordList(this.NumCol, nr);
      // Walks Cmp.Count, so Col and Row must hold at least that many entries.
      for (int k = 0; k < this.Cmp.Count; k++) {
        copy.Cmp.Add(this.Cmp[k]);
        copy.Col.Add(this.Col[k]);
        copy.Row.Add(this.Row[k]);
      }
      return copy;
    }

    // Transposes a coordinate list in place by swapping rows and columns.
    // Returns the same coordinate list with rows and columns swapped.
    public CoordList Transpose() {
      // Swaps the list references and the sizes. No entry is copied, so the cost does not depend
      // on the number of entries.
      int ncol = this.NumRow;
      this.NumRow = this.NumCol;
      this.NumCol = ncol;
      List<int> tcol = this.Row;
      this.Row = this.Col;
      this.Col = tcol;
      return this;
    }

    // Calculates the norm of the coordinate list.
    public double Norm(int type) {
      if (IsEmpty) { return 0; }
      switch (type) {
        case 0:  // Maximum absolute entry
          double maxnorm = double.MinValue;
          for (int k = 0; k < this.Cmp.Count; k++) {
            maxnorm = Math.Max(maxnorm, Math.Abs(this.Cmp[k]));
          }
          return maxnorm;
        case 1:  // Maximum absolute row sum
          double[] colsum = new double[this.NumRow];
          for (int k = 0; k < this.Cmp.Count; k++) {
            // Row indices must lie in [0, NumRow), since the sums array is sized by NumRow.
            colsum[this.Row[k]] += Math.Abs(this.Cmp[k]);
          }
          return Vec.MaxVal(colsum);
        default:
          return 0;
      }
    }

    // Multiplies a coordinate list by a scaling factor.
    public CoordList Multiply(double factor) {
      for (int k = 0; k < this.Cmp.Count; k++) {
        this.Cmp[k] *= factor;
      }
      return this;
    }

    // Scales a coordinate list by a set of supplied scaling factors.
    public CoordList Scale(double[] factor) {
      for (int k = 0; k < this.Cmp.Count; k++) {
        int i = this.Row[k];
        // Rows at or past factor.Length keep their values unscaled.
        if (i < factor.Length) {
          this.Cmp[k] *= factor[i];
        }
      }
      return this;
    }

    // Adds a single scalar value to the list of coordinates.
    public void Add(double s, int row, int col, double filter = 0, bool update = true) {
      // The test is strict, so the default filter of 0 drops exact zeros only. The size update
      // below still runs for a dropped value. For example, Add(0, 4, 2) grows NumRow to 5 and
      // NumCol to 3 with nothing stored.
      if (Math.Abs(s) > filter) {
        this.Cmp.Add(s); this.Row.Add(row); this.Col.Add(col);
      }
      if (update) {
        this.NumRow = Math.Max(this.NumRow, row + 1);
        this.NumCol = Math.Max(this.NumCol, col + 1);
      }
      return;
    }

    // Adds the entries in the supplied vector to the coordinate list.
    // Note that the number of rows and columns is calculated automatically.
    public void Add(double[] v, int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, double factor = 1, bool update = true) {
      // A stop of -1 means the current size. The dm = max(dr, dc) values of v are laid along a
      // line from (rowStr, colStr), and the shorter axis steps by a fraction rounded up. For rows
      // 0..4 and columns 0..2, dr = 4, dc = 2, rr = 1 and rc = 0.5, which gives (0,0), (1,1),
      // (2,1), (3,2). Equal spans give the diagonal. v must hold at least dm values, and nothing
      // is filtered.
      rowStp = (rowStp == -1) ? this.NumRow : rowStp;
      colStp = (colStp == -1) ? this.NumCol : colStp;
      int dr = rowStp - rowStr;
      int dc = colStp - colStr;
      int dm = Math.Max(dr, dc);
      // Returns when neither span is positive.
      if (dm < 1) { return; }
      double rr = (double)dr / (double)dm;
      double rc = (double)dc / (double)dm;
      for (int k = 0; k < dm; k++) {
        this.Cmp.Add(factor * v[k]);
        this.Row.Add(rowStr + (int)Math.Ceiling(k * rr));
        this.Col.Add(colStr + (int)Math.Ceiling(k * rc));
      }
      if (update) {
        this.NumRow = Math.Max(this.NumRow, rowStp);
        this.NumCol = Math.Max(this.NumCol, colStp);
      }
      return;
    }

    // Adds the non-zero entries in the supplied 1-D array sliced appropriately.
    public void Add(double[] V, int rowStr = 0, int colStr = 0, double filter = 0, int orient = 1, bool update = true) {
      if (V == null) { return; }
      for (int i = 0; i < V.Length; i++) {
        if (Math.Abs(V[i]) > filter) {
          this.Cmp.Add(V[i]);
          // orient > 0 lays V along row rowStr, orient < 0 along column colStr, and orient == 0 on
          // the diagonal starting at (rowStr, colStr).
          this.Row.Add(orient > 0 ? rowStr : i + rowStr);
          this.Col.Add(orient < 0 ? colStr : i + colStr);
        }
      }
      if (update) {
        this.NumRow = Math.Max(this.NumRow, rowStr + (orient > 0 ? 1 : V.Length));
        this.NumCol = Math.Max(this.NumCol, colStr + (orient >= 0 ? V.Length : 1));
      }
      return;
    }

    // Adds the non-zero entries in the supplied Dictionary sliced appropriately.
    public void Add(Dictionary<int, double> V, int rowStr = 0, int colStr = 0, double filter = 0, int orient = 1, double factor = 1, bool update = true) {
      if (V == null) { return; }
      int k = 0;
      foreach (int i in V.Keys) {
        if (Math.Abs(V[i]) > filter) {
          this.Cmp.Add(V[i] * factor);
          this.Row.Add(orient > 0 ? rowStr : i + rowStr);
          // Below -1 the row is the key and the column is the enumeration position k. k also
          // counts filtered entries, so columns follow the dictionary's enumeration order, not key
          // order.
          this.Col.Add(orient < -1 ? k + colStr : orient < 0 ? colStr : i + colStr);
        }
        k++;
      }
      if (update) {
        // Keys are taken as non-negative indices. The extent covers both the largest key and the
        // count, so keys {0, 5} give kmax 6.
        int kmax = V.Count > 0 ? Math.Max(V.Count, V.Keys.Max() + 1) : 0;
        this.NumRow = Math.Max(this.NumRow, rowStr + (orient > 0 ? 1 : kmax));
        this.NumCol = Math.Max(this.NumCol, colStr + (orient < -1 ? V.Count : orient < 0 ? 1 : kmax));
      }
      return;
    }

    // Adds a 2-D array (e.g. dense matrix) to the coordinates list.
    public void Add(double[,] D, int rowStr = 0, int colStr = 0, double filter = 0, double factor = 1, bool transposed = false, bool update = true) {
      if (D == null) { return; }
      int nr = D.GetLength(0);
      int nc = D.GetLength(1);
      for (int i = 0; i < nr; i++) {
        for (int j = 0; j < nc; j++) {
          if (Math.Abs(D[i, j]) > filter) {
            this.Cmp.Add(D[i, j] * factor);
            this.Row.Add(transposed ? j + rowStr : i + rowStr);
            this.Col.Add(transposed ? i + colStr : j + colStr);
          }
        }
      }
      if (update) {
        this.NumRow = Math.Max(this.NumRow, rowStr + (transposed ? nc : nr));
        this.NumCol = Math.Max(this.NumCol, colStr + (transposed ? nr : nc));
      }
      return;
    }

    // Adds a 2-D array (e.g. jagged matrix) to the coordinates list.
    public void Add(double[][] D, int rowStr = 0, int colStr = 0, double filter = 0, double factor = 1, bool transposed = false, bool update = true) {
      if (D == null) { return; }
      int nr = D.Length;
      // The column count comes from the first row. D needs at least one row, and every row needs
      // at least D[0].Length values; extra values in longer rows are ignored.
      int nc = D[0].Length;
      for (int i = 0; i < nr; i++) {
        for (int j = 0; j < nc; j++) {
          if (Math.Abs(D[i][j]) > filter) {
            this.Cmp.Add(D[i][j] * factor);
            this.Row.Add(transposed ? j + rowStr : i + rowStr);
            this.Col.Add(transposed ? i + colStr : j + colStr);
          }
        }
      }
      if (update) {
        this.NumRow = Math.Max(this.NumRow, rowStr + (transposed ? nc : nr));
        this.NumCol = Math.Max(this.NumCol, colStr + (transposed ? nr : nc));
      }
      return;
    }

    // Adds a sparse matrix to the coordinate list using offsets.
    public void Add(Sparse S, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
      if (S == null) { return; }
      // Sizes grow before the empty test, so an empty S still widens this list. Unlike the array
      // overloads, no factor is applied.
      if (update) {
        this.NumRow = Math.Max(this.NumRow, rowStr + (transposed ? S.NumCol : S.NumRow));
        this.NumCol = Math.Max(this.NumCol, colStr + (transposed ? S.NumRow : S.NumCol));
      }
      if (S.IsEmpty) { return; }
      for (int i = 0; i < S.NumRow; i++) {
        // Idr holds row starts: the entries of row i sit at Idr[i] through Idr[i + 1] - 1.
        for (int k = S.Idr[i]; k < S.Idr[i + 1]; k++) {
          if (Math.Abs(S.Cmp[k]) > filter) {
            this.Cmp.Add(S.Cmp[k]);
            this.Row.Add(transposed ? S.Col[k] + rowStr : i + rowStr);
            this.Col.Add(transposed ? i + colStr : S.Col[k] + colStr);
          }
        }
      }
      return;
    }

    // Adds another coordinate list to the current one using offsets.
    public void Add(CoordList C, int rowStr = 0, int colStr = 0, double filter = 0, bool transposed = false, bool update = true) {
      if (C == null) { return; }
      if (update) {
        // As in the sparse case, sizes grow even when C has no entries.
        this.NumRow = Math.Max(this.NumRow, rowStr + (transposed ? C.NumCol : C.NumRow));
        this.NumCol = Math.Max(this.NumCol, colStr + (transposed ? C.NumRow : C.NumCol));
      }
      if (C.Cmp.Count == 0) { return; }
      for (int i = 0; i < C.Cmp.Count; i++) {
        if (Math.Abs(C.Cmp[i]) > filter) {
          this.Cmp.Add(C.Cmp[i]);
          this.Row.Add(transposed ? C.Col[i] + rowStr : C.Row[i] + rowStr);
          this.Col.Add(transposed ? C.Row[i] + colStr : C.Col[i] + colStr);
        }
      }
      return;
    }

    // Converts a coordinate list into a the sparse data storage format.
    public Sparse ToSparse(double filter = 0, bool check = false, bool transposed = false) {
      Sparse A;
      if (transposed) {
        if (this.IsEmpty || this.Cmp == null) {
          return new Sparse(0, 0, NumCol, 0, NumRow, NumCol, false);
        }
        A = new Sparse(this.Cmp.Count, this.Cmp.Count, this.NumCol, this.Cmp.Count, this.NumRow, this.NumCol, false);
        // Same counting sort as the row case below, keyed by column, so the result is the
        // transpose.
        for (int k = 0; k < this.Cmp.Count; k++) {
          try {
            A.Idr[this.Col[k]]++;
          } catch {
            throw new IndexOutOfRangeException("Index is out of range in CoordList.ToSparse()");
          }
        }
        for (int j = 0; j < this.NumCol; j++){ A.Idr[j + 1] += A.Idr[j]; }
        for (int k = 0; k < this.Cmp.Count; k++) {
          int j = this.Col[k];
          int i = this.Row[k];
          int p = A.Idr[j] - 1;
          A.Cmp[p] = this.Cmp[k];
          A.Col[p] = i;
          A.Idr[j] = p;
        }
      }
      else {
        if (this.IsEmpty || this.Cmp == null) {
          return new Sparse(0, 0, NumRow, 0, NumCol, NumRow, false);
        }
        // A counting sort into row-pointer form. Each row's count lands in Idr[row], and the
        // running sum turns Idr[i] into the end of row i. The placing loop then steps each end
        // back one slot per entry until it is the row start. For row counts 2 and 1, Idr goes
        // 2,1,0 to 2,3,3 to 0,2,3. Entries inside a row come out in reverse input order, and a row
        // index outside the array is rethrown with a message.
        A = new Sparse(this.Cmp.Count, this.Cmp.Count, this.NumRow, this.Cmp.Count, this.NumCol, this.NumRow, false);
        for (int k = 0; k < this.Cmp.Count; k++) {
          try {
            A.Idr[this.Row[k]]++;
          } catch {
            throw new IndexOutOfRangeException("Index is out of range in CoordList.ToSparse()");
          }
        }
        for (int i = 0; i < this.NumRow; i++) { A.Idr[i + 1] += A.Idr[i]; }
        for (int k = 0; k < this.Cmp.Count; k++) {
          int i = this.Row[k];
          int j = this.Col[k];
          int p = A.Idr[i] - 1;
          A.Cmp[p] = this.Cmp[k];
          A.Col[p] = j;
          A.Idr[i] = p;
        }
      }
      // With check set, duplicates in a row are summed into their first slot and the other copies
      // are marked with column -1. A summed value below filter times Vec.MaxValAbs(A.Cmp), taken
      // once over the whole matrix before merging, is also marked unless it is on the diagonal.
      // With filter 0 only duplicates go, and without check filter has no effect.
      if (check) {
        int numrem = 0;
        double rowmax = Vec.MaxValAbs(A.Cmp) * filter;
        double[] vals = new double[A.NumCol];
        int[] indx = new int[A.NumCol];
        for (int i = 0; i < A.NumRow; i++){
          int ks = A.Idr[i];
          int ke = A.Idr[i+1];
          for (int k = ks; k < ke; k++){
            int j = A.Col[k];
            if (indx[j] != 0) {
              A.Col[k] = -1;
              numrem++;
            }
            vals[j] += A.Cmp[k];
            indx[j] = 1;
          }
          for (int k = ks; k < ke; k++){
            int j = A.Col[k];
            if (j != -1){
              if (Math.Abs(vals[j]) < rowmax && j != i){
                A.Col[k] = -1;
                numrem++;
              } else { A.Cmp[k] = vals[j]; }
              // Resetting per column leaves vals and indx zero for the next row, so the scratch
              // arrays are allocated only once.
              vals[j] = 0;
              indx[j] = 0;
            }
          }
        }
        // Compress out removed entries if able/needed
        if (numrem > 0) {
          // Rebuilds without the -1 markers; numrem is reused as the write position.
          int nn = A.NumNnz - numrem;
          Sparse B = new Sparse(nn, nn, A.NumRow, nn, A.NumCol, A.NumRow, false);
          numrem = 0;
          B.Idr[0] = 0;
          for (int i = 0; i < A.NumRow; i++){
            int ks = A.Idr[i];
            int ke = A.Idr[i + 1];
            for (int k = ks; k < ke; k++){
              if (A.Col[k] != -1){
                B.Cmp[numrem] = A.Cmp[k];
                B.Col[numrem] = A.Col[k];
                numrem++;
              }
            }
            B.Idr[i + 1] = numrem;
          }
          A = B;
        }
      }
      return A;
    }

    // Removes the non-zeros whose absolute value is below the filter fraction
    // of the maximum absolute value in their row.
    public CoordList Compress(Dictionary<int, double> rhs = null, double filter = 0) {
      if (this.IsEmpty) { return this; }
      // Row indices must be below NumRow.
      double[] maxval = Vec.Init(new double[this.NumRow], 0.0);
      for (int i = 0; i < this.Cmp.Count; i++) {
        int row = this.Row[i];
        maxval[row] = Math.Max(maxval[row], Math.Abs(this.Cmp[i]));
      }
      List<double> ncmp = new List<double>();
      List<int> ncol = new List<int>();
      List<int> nrow = new List<int>();
      // Keep only the entries that reach the filtered row maximum
      for (int i = 0; i < this.Cmp.Count; i++) {
        int j = this.Row[i];
        // An entry equal to its row maximum always passes, so every non-empty row keeps at least
        // one entry. With filter 0 nothing is removed.
        if (Math.Abs(this.Cmp[i]) >= (maxval[j] * filter)) {
          ncmp.Add(this.Cmp[i]);
          ncol.Add(this.Col[i]);
          nrow.Add(this.Row[i]);
        }
      }
      // The lists are replaced, not cleared, so any reference taken to the old lists keeps the
      // unfiltered data.
      this.Cmp = ncmp;
      this.Col = ncol;
      this.Row = nrow;
      // If a right hand side vector is supplied, compress it as well
      if (rhs != null) {
        // Keys are copied first so entries can be removed while looping. This test is <=, so with
        // filter 0 a zero right hand side value is removed. Keys must be valid row indices.
        foreach (int row in rhs.Keys.ToArray()) {
          if (Math.Abs(rhs[row]) <= (maxval[row] * filter)) {
            rhs.Remove(row);
          }
        }
      }
      return this;
    }


    // Method for normalizing the coordinates list using the specified norm type.
    public CoordList Normalize(int type = 1, Dictionary<int, double> rhs = null, double[] norm = null, bool inverse = false, bool includeRhs = false) {
      if (this.IsEmpty) { return this; }

      // Carry out the inverse transformation if requested
      if (inverse) {
        // The inverse needs the factors from an earlier forward call. Without them it returns
        // null, unlike the empty case, which returns this.
        if (norm == null) { return null; }
        for (int k = 0; k < this.Cmp.Count; k++) {
          int i = this.Row[k];
          if (i < norm.Length) {
            // The forward pass stored reciprocals in norm, so dividing restores the original
            // values.
            this.Cmp[k] /= norm[i];
          }
        }
        if (rhs != null) {
          foreach (int key in rhs.Keys.ToArray()) {
            if (key < norm.Length) {
              rhs[key] /= norm[key];
            }
          }
        }
      }

      // Compute the row norms otherwise
      else {
        double[] dnorm = Vec.Init(new double[this.NumRow], 0.0);
        // Keys are snapshot so that assigning rhs[key] inside the loops does not disturb key
        // enumeration.
        int[] rhsKeys = rhs == null ? null : rhs.Keys.ToArray();
        for (int k = 0; k < this.Cmp.Count; k++) {
          int i = this.Row[k];
          if (type == 1) {
            dnorm[i] = Math.Max(dnorm[i], Math.Abs(this.Cmp[k]));
          }
          else {
            dnorm[i] += this.Cmp[k] * this.Cmp[k];
          }
        }
        if (rhs != null & includeRhs) {
          foreach (int key in rhsKeys) {
            if (key < dnorm.Length) {
              if (type == 1) {
                dnorm[key] = Math.Max(dnorm[key], Math.Abs(rhs[key]));
              }
              else {
                dnorm[key] += (rhs[key] * rhs[key]);
              }
            }
          }
        }
        for (int i = 0; i < this.NumRow; i++) {
          // Type 1 scales by the reciprocal of the largest absolute value; any other type scales
          // by the reciprocal Euclidean length. An all-zero row gets factor 1. A row of 3 and -4
          // becomes 0.75 and -1 under type 1, and 0.6 and -0.8 otherwise.
          dnorm[i] = dnorm[i] > 0 ? (type == 1 ? 1 / dnorm[i] : 1 / Math.Sqrt(dnorm[i])) : 1;
        }
        // Store a safe copy of the normalization terms if needed
        if (norm != null) {
          // norm must hold at least NumRow values. It receives the factors applied, not the norms.
          for (int i = 0; i < this.NumRow; i++) {
            norm[i] = dnorm[i];
          }
        }
        // Apply the row-wise scaling to the system
        for (int k = 0; k < this.Cmp.Count; k++) {
          int i = this.Row[k];
          this.Cmp[k] *= dnorm[i];
        }
        if (rhs != null) {
          foreach (int key in rhsKeys) {
            if (key < dnorm.Length) {
              rhs[key] *= dnorm[key];
            }
          }
        }
      }
      return this;
    }
  }
}
