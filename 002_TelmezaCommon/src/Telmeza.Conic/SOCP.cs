/*
 * Holds one cone program's data (constraint matrix A and its transpose AT, quadratic term C,
 * vectors b and c, primal x, slack s, dual y) and rewrites or solves it in place. FRtoLQ rewrites
 * a layout that has F and R cone blocks into L and Q cones: it builds a column map Q and applies
 * it to A, c and C. FRfromLQ must run afterwards with the same qSze, because it reads the old
 * layout saved in KO, maps x and s back and assigns KO to K. SolveNoCone solves the quadratic
 * system without cones, calling RemoveEmptyBlocks before and CompensateEmptyBlocks after, with the
 * same block list. Reduce fixes variables from rows that have one or two remaining entries.
 */
using System;
using Synevan.Data;
using Synevan.Numeric;
using Synevan.Shapes;
using System.Collections.Generic;
using Ves = Synevan.Numeric.SparseExtensions;
using Ope = Synevan.Numeric.Extensions;
using Vec = Synevan.Numeric.Vec;

namespace Telmeza.Conic
{
  public abstract class SOCP
	{
    public Dictionary<ECone, Cone> K; // Cone Sizes
		/// <summary>
		/// Starts and sizes saved by FRtoLQ before it edits K; FRfromLQ takes its target offsets
		/// from here and assigns it back to K.
		/// </summary>
		public Dictionary<ECone, Cone> KO; // Cone Sizes

    public Sparse A;
    public Sparse AT;
    public Sparse C;
    /// <summary>
    /// Matrix handed to SLE; SolveNoCone builds it when it is null or empty and otherwise uses it
    /// as given.
    /// </summary>
    public Sparse D;
    
    /// <summary>
    /// Inverse of C plus 1e-10 on the diagonal, set by SolveNoCone when no block of C is larger
    /// than 30.
    /// </summary>
    public Sparse P;
    /// <summary>
    /// P times AT; when it is set and D is given, SolveNoCone uses it as the matrix for SLA.
    /// </summary>
    public Sparse PA;
   
    public int[] idxD;
    public int[] idxC;

    public double[] b;
    public double[] c;
    public double[] x;
    public double[] x_old;
    public double[] s;
    public double[] y;
		
    public double objP;
    public double objD;
		
    /// <summary>
    /// Solvers run in Analyze, Factorize, Solve order; a nonzero return is stored in p.ErrKod and
    /// SolveNoCone returns false.
    /// </summary>
    public SLE SLE;
    public SLE SLA;

    public SOCPpar p;
        
    public bool symmtr;

    public void FRtoLQ(ref Dictionary<ECone, Cone> K, ref Sparse A, ref Sparse C, ref double[] c, int qSze = 2)
    {
      int noQuads;

      // Block widths come from differences of consecutive starts in the order F, L, Q, R, S: lSze
      // is the F block, qqSze the L block, rSze the Q block and sSze the R block.
      int lSze = K[ECone.L].Str - K[ECone.F].Str;
      int qqSze = K[ECone.Q] .Str - K[ECone.L].Str;
      int rSze = K[ECone.R].Str - K[ECone.Q].Str;
      int sSze = K[ECone.S].Str - K[ECone.R].Str;
			
      // Saved before any start in K changes, so the Q.Add calls below take source offsets from KO
      // and target offsets from K.
      KO = K.Copy();

      int nC = A.NumCol; // previous columns
      int nR = A.NumCol; // columns in the accumullated forming matrix

      // A negative qSze splits each free variable into a +1 and a -1 copy, each listed as a size-1
      // L cone; zero keeps F and L as they are; a positive qSze groups free variables into Q
      // cones.
      if (qSze <= -1)
      { // put everything in & in single quad cone
        noQuads = 0;

        nC += lSze;
        nR += lSze;

				K[ECone.L].Str = 0;
				K[ECone.Q].Str -= lSze;
        K[ECone.R].Str -= lSze;
      }
			else if (qSze == 0)
			{ // no quad cone forming
				noQuads = 0;
			}
			else
      {
        // Example: lSze = 5 and qSze = 2 give 3 cones over chunks [0,2), [2,4) and [4,5).
        noQuads = (int)Math.Ceiling(1.0 * lSze / qSze);

        nC += noQuads;

				K[ECone.L].Str = 0;
				K[ECone.Q].Str -= lSze;
				K[ECone.R].Str -= lSze;
      }
			// Adds two per original R cone, one for each single-entry Add in the R loop below.
			nR += 2*KO[ECone.R].Con.Count; 
      
			// coordinate list for transformation matrix
      Coord Q = new Coord(nC, A.NumCol, nR);
      
			// v holds per-entry values for Q.Add; all ones gives plain copies, and its first two
			// entries are changed for the R cones and set back to 1 for the S block.
			double[] v = Vec.Init(new double[A.NumCol], 1.0);

      // extend quad and init
      var t = KO[ECone.Q].Con.Count;
      var u = KO[ECone.R].Con.Count;
      
			// The Q cone list holds the t existing cones, then noQuads new ones, then one per
			// original R cone; the F and R lists are emptied because those blocks go away.
			K[ECone.Q].Con = K[ECone.Q].Con.ReNew(t + noQuads + u); 
			K[ECone.F].Con = K[ECone.F].Con.ReNew(0);
			K[ECone.R].Con = K[ECone.R].Con.ReNew(0);
			
			// copy all quad
      Q.Add(v, KO[ECone.L].Str, KO[ECone.Q].Str, K[ECone.L].Str, K[ECone.Q].Str, 1.0);  
      
			if (qSze <= -1)
      {
        Q.Add(v, KO[ECone.F].Str, KO[ECone.L].Str, K[ECone.Q].Str, K[ECone.Q].Str + lSze, 1.0);
        K[ECone.Q].Str += KO[ECone.L].Str;

        Q.Add(v, KO[ECone.F].Str, KO[ECone.L].Str, K[ECone.Q].Str, K[ECone.Q].Str + lSze, -1.0);
        K[ECone.Q].Str += lSze;
        K[ECone.R].Str = K[ECone.Q].Str + rSze;
        
				K[ECone.L].Con = K[ECone.L].Con.ReNew(qqSze + 2*lSze);
        for (int j = qqSze; j < qqSze + 2*lSze; ++j)
          K[ECone.L].Con[j] = 1;

        Q.Add(v, KO[ECone.Q].Str, KO[ECone.R].Str, K[ECone.Q].Str, K[ECone.R].Str, 1.0);
      }
      else if (qSze == 0)
      {
        Q.Add(v, KO[ECone.F].Str, KO[ECone.L].Str, K[ECone.F].Str, K[ECone.L].Str, 1.0);
        Q.Add(v, KO[ECone.Q].Str, KO[ECone.R].Str, K[ECone.Q].Str, K[ECone.R].Str, 1.0);
      }
      else
      {
        Q.Add(v, KO[ECone.Q].Str, KO[ECone.R].Str, K[ECone.Q].Str, K[ECone.R].Str, 1.0);

        // form quad
        int st = 0, en;
        for (int i = 0; i < noQuads; ++i)
        {
          en = Math.Min(st + qSze, lSze);
          // Each chunk becomes a Q cone one longer than the chunk: column R.Str + st + i is its
          // head and gets no entry from the old variables, so it stays out of A and c, and the
          // chunk follows it. In the example the sizes are 3, 3 and 2, and the R start then moves
          // by 5 + 3 = 8.
          K[ECone.Q].Con[t + i] = en - st + 1;
          Q.Add(v, KO[ECone.F].Str + st, KO[ECone.F].Str + en, K[ECone.R].Str + st + i + 1, K[ECone.R].Str + en + i + 1, 1.0);
          st = en;
        }
        K[ECone.R].Str += lSze + noQuads;
      }

      // n 2x2 retangulars of original r cone
      int s;
			int n = 0;
			
			// For each R cone the leading pair is mixed by the orthogonal block [[s, s], [s, -s]]
			// with s = sqrt(1/2) (diagonal from v, off-diagonal from the two single-entry Adds),
			// so the pair becomes its scaled sum and difference and the cone is listed as a Q cone
			// of the same size p; the other entries keep weight 1.
			v[0] =  Math.Sqrt(1.0/2);
			v[1] = -Math.Sqrt(1.0/2);
			
			for (int ii = 0; ii < KO[ECone.R].Con.Count; ++ii)
	    {
				int p = KO[ECone.R].Con[ii];

        s = n + p;
				K[ECone.Q].Con[t + noQuads + ii] = p;
        Q.Add(v, KO[ECone.R].Str + n, KO[ECone.R].Str + s, K[ECone.R].Str + n, K[ECone.R].Str + s, 1.0);
        Q.Add(Math.Sqrt(1.0 / 2), KO[ECone.R].Str + n, K[ECone.R].Str + n + 1, 0.0);
        Q.Add(Math.Sqrt(1.0 / 2), KO[ECone.R].Str + n + 1, K[ECone.R].Str + n, 0.0);
        n = s;
      }
			// The R list is now empty, so its start moves past the old R entries; S keeps its
			// width and shifts by the same total amount.
			K[ECone.R].Str += sSze;

      K[ECone.S].Str = KO[ECone.S].Str + K[ECone.R].Str - KO[ECone.R].Str - sSze;
      
			// S cone
			v[0] = 1;
			v[1] = 1;
			// The S block is copied with unit weights up to the last row and column of Q.
			Q.Add(v, KO[ECone.S].Str, Q.NumRow, K[ECone.S].Str, Q.NumCol, 1.0);

			ConeExtensions.Sync(K, false);

      var Qs = Q.ToSparse();
      
      // A and c take the new columns through Qs; C is multiplied, transposed and multiplied again,
      // which gives Qs^T C Qs when C is symmetric.
      A = A.MultM(Qs, null, false, true);
      c = c.MultM(Qs, null, 0, -1);
			if (C != null)
				C = C.MultM(Qs, null, false, true).Transpose(true).MultM(Qs, null, false, true);
		}
		
		/// <summary>
		/// Builds the reverse map, with rows in the LQ layout of K and columns in the old layout of
		/// KO; the 2x2 R block is its own inverse, so the same values are reused.
		/// </summary>
		public void FRfromLQ(ref Dictionary<ECone, Cone> K, ref Sparse A, ref Sparse C, ref double[] c, ref double[] x, ref double[] s, int qSze = 2)
    {
			int noQuads = 0;
			
			int lSze = KO[ECone.L].Str - KO[ECone.F].Str;
			int qqSze = KO[ECone.Q].Str - KO[ECone.L].Str;
			int rSze = KO[ECone.R].Str - KO[ECone.Q].Str;
			int sSze = KO[ECone.S].Str - KO[ECone.R].Str;			

			int ldSze = ConeExtensions.Length(KO);			
      
			CoordList Q = new CoordList(ldSze, A.NumCol);
      
			double[] v = Vec.Init(new double[A.NumCol], 1.0);
			
			Q.Add(v, K[ECone.L].Str, K[ECone.L].Str + qqSze, KO[ECone.L].Str, KO[ECone.Q].Str);
      
			if (qSze <= -1)
			{
				Q.Add(v, K[ECone.L].Str + qqSze, K[ECone.L].Str + qqSze + lSze, KO[ECone.F].Str, KO[ECone.L].Str);
	      Q.Add(v, K[ECone.Q].Str, K[ECone.Q].Str + rSze, KO[ECone.Q].Str, KO[ECone.R].Str);
			}
			else if (qSze == 0)
			{
				Q.Add(v, K[ECone.F].Str, K[ECone.L].Str, KO[ECone.F].Str, KO[ECone.L].Str);
	      Q.Add(v, K[ECone.Q].Str, K[ECone.R].Str, KO[ECone.Q].Str, KO[ECone.R].Str);
			}
			else
			{
				Q.Add(v, K[ECone.Q].Str, K[ECone.Q].Str + rSze, KO[ECone.Q].Str, KO[ECone.R].Str);

				noQuads = (int)Math.Ceiling(1.0 * KO[ECone.L].Str / qSze);

				int st = 0, en;
				for (int i = 0; i < noQuads; ++i)
				{
					en = Math.Min(st + qSze, lSze);
					Q.Add(v, K[ECone.Q].Str + rSze + st + i + 1, K[ECone.Q].Str + rSze + en + i + 1, KO[ECone.F].Str + st, KO[ECone.F].Str + en);
					st = en;
				}
			}
						
			int nEnd;
			int n = 0; 
			
			v[0] =  Math.Sqrt(1.0/2);
			v[1] = -Math.Sqrt(1.0/2);
			
			for (int i = 0; i < KO[ECone.R].Con.Count; ++i)
	    {
				int j = KO[ECone.R].Con[i];
        nEnd = n + j;
        Q.Add(v, K[ECone.R].Str - sSze + n, K[ECone.R].Str - sSze + nEnd, KO[ECone.R].Str + n, KO[ECone.R].Str + nEnd);
        Q.Add(Math.Sqrt(1.0 / 2), K[ECone.R].Str - sSze + n, KO[ECone.R].Str + n + 1, 0.0);
        Q.Add(Math.Sqrt(1.0 / 2), K[ECone.R].Str - sSze + n + 1, KO[ECone.R].Str + n, 0.0);
        n = nEnd;
      }
			v[0] = 1;
			v[1] = 1;
			Q.Add(v, K[ECone.S].Str, Q.NumRow, KO[ECone.S].Str, Q.NumCol);
			
			// Above is general as used in Forming. Now specific to inversion
			var Qs = Q.ToSparse();
			A = A.MultM(Qs, null, false, true);
			c = c.MultM(Qs, null, 0, -1);
			if (C != null)
				C = C.MultM(Qs, null, false, true).Transpose(true).MultM(Qs, null, false, true);

      // v keeps the LQ-layout x because for a negative qSze the map copies only the +1 parts; the
      // loop then subtracts each -1 part, so a free value stored as parts 5 and 2 comes back as 5
      // - 2 = 3.
      v = x.CopyTo(v);
      
			x = x.MultM(Qs, null, 0, -1);
      
			if (qSze <= -1)
			{
      for (int i = 0; i < lSze; ++i)
        x[KO[ECone.F].Str + i] -= v[K[ECone.L].Str + qqSze + lSze + i];
			}

      s = s.MultM(Qs, null, 0, -1);

			// Only valid while KO still holds the layout saved by the matching FRtoLQ call.
			K = KO;
    }
		
		/// <summary>
		/// blocks holds the sizes of consecutive variable blocks; a negative entry marks a block to
		/// drop, and Math.Abs keeps the running offsets right whatever the sign.
		/// </summary>
		public void RemoveEmptyBlocks(List<int> blocks, ref Sparse AT)
		{
			// logic to handle redundant blocks 
			int idrBegin = 0;
			int idrEnd = 0; 
			double[] d;
			for(int i = 0; i < blocks.Count; ++i)
			{
				idrEnd = idrBegin + Math.Abs(blocks[i]);
			  // A block is dropped when its rows of C and of AT hold no entries, seen as equal Idr
			  // values at both ends.
			  if(blocks[i] > 0 && 
			     C.Idr[idrEnd] == C.Idr[idrBegin] && 
			     !AT.IsEmpty && AT.Idr[idrEnd] == AT.Idr[idrBegin])
			    blocks[i] = -Math.Abs(blocks[i]);

			  if(blocks[i] > 0)
			  {
			    var cc = new double[blocks[i]];
			    c.CopyTo(cc, idrBegin, idrEnd, -idrBegin, 0.0, 1.0);
			    // A block that still has C entries is dropped too when its AT rows are empty and
			    // its part of c is below 1e-16 in size.
			    if(!AT.IsEmpty && AT.Idr[idrEnd] == AT.Idr[idrBegin] && cc.MaxValAbs() < 1e-16)
			      blocks[i] = -Math.Abs(blocks[i]);
        }
			  idrBegin = idrEnd;
			}

			d = null;
			// c shrinks along with the rows of C; the column pass and the AT pass use the
			// throwaway d, and A is rebuilt from the reduced AT.
			C = C.RemoveBlocks(blocks, ref c);            
			C = C.Transpose(true).RemoveBlocks(blocks, ref d);
			AT = AT.RemoveBlocks(blocks, ref d);
			A = AT.Transpose(true);
		}

		/// <summary>
		/// Takes the same list as RemoveEmptyBlocks and puts zero blocks back, so c and x get zeros
		/// at dropped positions and A is rebuilt from AT.
		/// </summary>
		public void CompensateEmptyBlocks(List<int> blocks, ref Sparse AT)
		{
			// logic to handle redundant blocks
			double[] d = null;
			C = C.InsertZeroBlocks(blocks, ref c);
			C = C.Transpose(true).InsertZeroBlocks(blocks, ref x);
			AT = AT.InsertZeroBlocks(blocks, ref d);
			A  = AT.Transpose(true);
		}
		
    /// <summary>
    /// Solves Cx = A^T y - c together with Ax = b. newSolve false skips Analyze and reuses the
    /// earlier analysis of D, but Factorize always runs.
    /// </summary>
    public bool SolveNoCone(bool newSolve = true)
    {
      if (x == null || x.Length != c.Length) x = new double[c.Length];
      if (y == null || y.Length != b.Length) y = new double[b.Length];
      
    	if (D == null || D.IsEmpty)
			{
				if (A != null)
				  if(AT == null || AT.NumRow != A.NumCol || AT.NumCol != A.NumRow)
					  AT = A.Transpose(true);
				
				if (C != null && !C.IsEmpty)
				{
					if (A != null)
					{
						// C is padded to an A.NumCol square so its blocks and products line up
						// with the columns of A.
						if (C.NumCol < A.NumCol || C.NumRow < A.NumCol)
						{
							CoordList Cn = new CoordList(A.NumCol, A.NumCol);
							Cn.Add(C,0,0);
							C = Cn.ToSparse(-1);
						}
					}
					
					var blocks = C.FindBlocks();
					
					// logic to handle redundant blocks
					RemoveEmptyBlocks(blocks, ref AT);

          // An empty A or a block over 30 uses one combined system of size A.NumCol + A.NumRow;
          // otherwise the regularized C is inverted and only an A.NumRow system is solved.
          if (A.IsEmpty || blocks.ToArray().MaxVal() > 30 )
          {
            // Small diagonal term whose size depends on whether SLE is a Pardiso solver.
            var vec = Vec.Init(new double[A.NumCol + A.NumRow], SLE is Pardiso ? -1e-10 : -1e-12);

            CoordList cl = new CoordList(A.NumCol + A.NumRow, A.NumCol + A.NumRow);
						var Cneg = C.ToSymmetric(true).Multiply(-1.0);
					  cl.Add(Cneg, 0, 0);

						cl.Add(A.Transpose(true), 0, A.NumCol);
				    cl.Add(vec, 0, 0, -1.0, 0, false);
				  
           D = cl.ToSparse(-1).Transpose(true).Transpose(true);

          // Right side is [c; b]; after Solve the first c.Length entries are x and the rest are y.
          vec = c.CopyTo(vec, 0, c.Length);
				  vec = b.CopyTo(vec, 0, b.Length, c.Length, 0.0, 1.0);
				  
				  if ((p.ErrKod = SLE.Analyze(D)) != 0) return false;
				  if ((p.ErrKod = SLE.Factorize(D)) != 0) 
				    return false;

				  if((p.ErrKod = SLE.Solve(D, vec)) != 0) return false;
				  x = vec.CopyTo(x, 0, c.Length);
				  y = vec.CopyTo(y, c.Length, vec.Length, -c.Length, 0.0, 1.0);
					}
					else
					{
						CoordList cl = new CoordList(A.NumCol, A.NumCol);
						cl.Add(C,0,0);
						cl.Add(Vec.Init(new double[A.NumCol], 1e-10), 0, 0, 0.0, 0, true);
						P = cl.ToSparse(-1);
						
						P = P.Invert();
						
				    PA = P.MultM(AT,null,false,true);
        
			    	// From Cx = A^T y - c, x = P(A^T y - c); putting that into Ax = b gives (A P
			    	// A^T) y = b + A P c, which is D and the right side built next.
			    	D = A.MultM(PA,null,true,true).Transpose(true).Transpose(true);   
				  
				    y = c.MultM(PA, null).Plus(b);
                
				    if((p.ErrKod = SLE.Analyze(D)) != 0) return false;
				    if((p.ErrKod = SLE.Factorize(D)) != 0) 
				      return false;

				    if((p.ErrKod = SLE.Solve(D,y)) != 0) return false;

					  var tmp = new double[A.NumCol];
			      tmp = AT.MultV(y, tmp).Minus(c);
			      x = P.MultV(tmp,x);	
					}
				  
				  // logic to handle redundant blocks
				  CompensateEmptyBlocks(blocks, ref AT);
        }     
			}
			else
			{
				// With D given and PA set, D is solved against c for x, then y comes from A(c -
				// Cx) solved with PA through SLA.
				if (PA != null)
				{
					x = Vec.CopyTo(c, x, 0, c.Length, 0, 0.0, 1.0);    

					if (newSolve)
						if ((p.ErrKod = SLE.Analyze(D)) != 0) 
              return false;

					if ((p.ErrKod = SLE.Factorize(D)) != 0) 
						return false;
					if ((p.ErrKod = SLE.Solve(D, x)) != 0) return false;

					if (SLA != null)
					{
						var tmp = new double[A.NumCol];
						tmp = c.Minus(C.MultV(x, tmp));
						y = A.MultV(tmp, y);	
					
						if (newSolve)
							if ((p.ErrKod = SLA.Analyze(PA)) != 0) 
                return false;
						if ((p.ErrKod = SLA.Factorize(PA)) != 0) return false;
						if ((p.ErrKod = SLA.Solve(PA, y)) != 0) return false;
					}
				}
				else
				{					
					// Otherwise D is taken as the combined system, solved against [c; b] and split
					// as in the first branch.
					var q = new double[c.Length + b.Length];
					q = c.CopyTo(q, 0, c.Length);
					q = b.CopyTo(q, 0, b.Length, c.Length, 0.0, 1.0);

					if (newSolve)
						if ((p.ErrKod = SLE.Analyze(D)) != 0) 
              return false;

					if ((p.ErrKod = SLE.Factorize(D)) != 0) 
						return false;
					if ((p.ErrKod = SLE.Solve(D, q)) != 0) 
						return false;

					x = q.CopyTo(x, 0, c.Length);
					y = q.CopyTo(y, c.Length, q.Length, -c.Length, 0.0, 1.0);
				}
			}			
      return true;
    }

    /// <summary>
    /// Returns this same object after marking variables as fixed or expressed through another.
    /// </summary>
    public SOCP Reduce()
    {
      var isNotXZERO = Vec.Init(new int[A.NumCol], 1);

      var cSze = new int[A.NumRow];
      var ou = new int[A.NumCol];
      var val = new double[A.NumCol];
      var rhs = new double[A.NumCol];

      int foundRow = 0;
      int depsRow = 0;
      for (int i = 0; i < A.NumRow; i++)
        cSze[i] = A.Idr[i + 1] - A.Idr[i];

      var AT = A.Transpose(true);

      // Repeats both stages until the pair stage finds no new row.
      for (int depends = 0; ; ++depends)
      {
        for (int ww = 0; ww < A.NumRow; ++ww)
        {
          var prev = foundRow;
          // A row with one remaining entry fixes its variable at b[j]/A[j,zz]; that value is taken
          // out of b in every row using the column and their counts drop, which can create new
          // singleton rows. Example: 2x = 6 fixes x = 3, and x + y = 5 becomes y = 2 with one
          // entry.
          for (int j = 0; j < A.NumRow; ++j)
          {
            if (cSze[j] == 1)
            {
              foundRow++;
              for (int k = A.Idr[j]; k < A.Idr[j + 1]; k++)
              {
                var zz = A.Col[k];   // guarantees something to be xero
                if (isNotXZERO[zz] > 0)
                {
                  isNotXZERO[zz] = 0;
                  var rhsj = b[j] / A.Cmp[k];
                  for (int zzz = AT.Idr[zz]; zzz < AT.Idr[zz + 1]; ++zzz)
                  {
                    var ccc = AT.Col[zzz];
                    b[ccc] -= AT.Cmp[zzz] * rhsj;
                    cSze[ccc]--;
                  }
                }
              }
            }
          }
          // Stops when a full pass finds no singleton row; at most A.NumRow passes run.
          if (foundRow == prev)
            break;
        }

        var found = depsRow;
        for (int i = 0; i < A.NumRow; ++i)
        {
          if (cSze[i] == 2)
          {
            int zz = -1;
            int u = -1;
            int col = -1;
            int v = -1;
            int w;
            // Keeps the last two unfixed zero-cost columns: u with entry index v for the latest,
            // zz with col for the one before.
            for (int k = A.Idr[i]; k < A.Idr[i + 1]; k++)
            {
              w = A.Col[k];
              if (isNotXZERO[w] > 0 && c[w] == 0)
              {
                zz = u;
                u = w;
                col = v;
                v = k;
              }
            }
            if (zz != -1)
            {
              // One of the pair is written as val times the other plus rhs, with ou naming the
              // other. u is chosen when zz > u and |a_zz| < 100|a_u|, keeping |val| under 100;
              // otherwise zz is. Example: a_zz = 2, a_u = 4, b = 8 gives val[u] = -0.5 and rhs[u]
              // = 2.
              if (zz > u && Math.Abs(A.Cmp[col]) < 100*Math.Abs(A.Cmp[v] ))
              {
                isNotXZERO[u] = 0;
                val[u] = -(A.Cmp[col]) / (A.Cmp[v]);
                rhs[u] = b[i] / (A.Cmp[v]);
                ou[u] = zz;
              }
              else
              {
                isNotXZERO[zz] = 0;
                val[zz] = -(A.Cmp[v]) / (A.Cmp[col]);
                rhs[zz] = b[i] / (A.Cmp[col]);
                ou[zz] = u;
              }
              cSze[i] -= 2;
              depsRow++;
            }
          }
        }
        if (depsRow == found)
          break;
      }

      var notXsum = (Vec.Sum(isNotXZERO) == 0) ? 0 : 0;  // Can get dropped as F cone is preserved

      // Counts rows that still have entries.
      for (int i = 0; i < A.NumRow; ++i)
        if (cSze[i] > 0)
          notXsum++;

      // Counts fixed variables inside each cone's range.
      foreach (var xx in K.Keys)
      {
        int zz = 0;
        int mm = K[xx].Size();
        int k = K[xx].Str;
        for (; k < K[xx].Str + mm; ++k)
          if (isNotXZERO[k] == 0)
            zz++;
      }
      return this;
    }
		
		protected SOCP() {}
  }
}
