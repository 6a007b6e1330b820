/*
 * Finds linearly dependent rows of sparse matrices by running MOSEK's sparse Cholesky routine on a
 * matrix times its transpose and reading the diagonal of the factor. DeleteRedundant splits the
 * rows of A by that diagonal and passes the redundant ones, with their right-side values, to
 * DeleteRows. DetectRedundant works per row of A·T transposed, gathering the referenced rows of A
 * and calling Redundant on each group, so each row is tested only against rows it shares a group
 * with.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Synevan.Data;
using Synevan.Numeric;
using Ope = Synevan.Numeric.Extensions;
using SPA = Synevan.Numeric.SparseExtensions;
using Vec = Synevan.Numeric.Vec;

namespace Telmeza.Conic
{
  public class SparseCholesky
  {
    public Sparse DeleteRedundant(Sparse A,
      ref Sparse Ardn,
      ref int[] actRow, ref int[] rdnRow, ref double[] rhs, ref double[] rhsRdn,
      IAnalysisProgress progress = null)
    {
      if (A.IsEmpty) return A;

      var B  = A.Transpose(true);
      // Product of A and its transpose, with entries below 1e-32 dropped.
      var C = A.MultM(B, null, true, true).Compress(null, 1e-32).Transpose(true).Compress(null, 1e-32).Transpose(true);

      using (var env = new mosek.Env())
      {
        double tol = 1e-12;

        double[] diag;
        int[] subdiag;
        int[] sub;
        int[] lsub;
        long[] prmval = new long[1];
        double[] lvalp;
        long numdep;

        // convert lower triangular sparse format to mosek format
        int[] asubptrp = new int[C.NumRow];
        // Per-row counts and starts taken from Idr, passed as MOSEK's column counts and pointers.
        long[] asubptr = new long[C.NumRow];

        for (int i = 0; i < C.NumRow; i++)
        {
          asubptrp[i] = C.Idr[i + 1] - C.Idr[i];
          asubptr[i] = C.Idr[i];
        }

        // CHECK MATRIX
        StreamWriter ss = new StreamWriter("A.dat");

        for (int j = 0; j < C.NumRow; j++)
          for (int i = C.Idr[j]; i < C.Idr[j + 1]; i++)
            ss.WriteLine("{0,8:G}, {1,8:G}, {2,24:0.0000000000000000E+00}", j, C.Col[i], C.Cmp[i]);
        ss.Close();

        Stopwatch t = new Stopwatch();
        t.Reset(); t.Start();

        // tol is the singularity tolerance given to the routine; only diag is read afterwards.
        env.computesparsecholesky(0, 1, tol,
          asubptrp, asubptr, C.Col, C.Cmp,
          out subdiag, out diag,
          out sub, out prmval, out numdep,
          out lsub, out lvalp);

        t.Stop(); 
        if (progress != null)
          progress.WriteLine(EProgressPage.Analyze, string.Format("REDUNDANT MOSEK TIME = {0,9:mm\\.ss\\.ff}", t.Elapsed));
        
        // Diagnoser
        int numRdn = 0;
        List<int> lRdnRow = new List<int>();
        List<int> lActRow = new List<int>();

        for (int j = 0; j < C.NumRow; j++)
        {
          // A row whose diagonal equals tol exactly counts as redundant; all other rows are kept.
          if (diag[j] == tol)
            lRdnRow.Add(j);
          else
          {
            lActRow.Add(j);
            numRdn++;
          }
        }
        rdnRow = lRdnRow.ToArray();
        actRow = lActRow.ToArray();

       return A.DeleteRows(ref Ardn, rdnRow, ref rhs, ref rhsRdn);
      }
    }

    public void DetectRedundant(Sparse A, ref int[] actRow, ref int[] rdnRow, Sparse T)
    {
      if (A.IsEmpty) return;

      var C = A.MultM(T, null).Transpose(false);

      int[] isRdn = Vec.Init(new int[A.NumRow], 0);
      // Starts at 1 and is cleared for each row that appears in C, so rows no group refers to end
      // up redundant.
      int[] isRdnZR = Vec.Init(new int[A.NumRow], 1);

      bool[] isRdnP = new bool[A.NumRow];

      // One buffer sized 3·A.NumNnz is reused; each group resets its row and entry counts.
      Coord QQQ = new Coord(A.NumCol, 0, 3*A.NumNnz);

      for (int i = 0; i < C.NumRow; i++)
      {
        QQQ.NumRow = 0;
        QQQ.NumNnz = 0;
        int rank = 0;
        for (int j = C.Idr[i]; j < C.Idr[i + 1]; j++)
        {
          int idr = C.Col[j];
          isRdnZR[idr] = 0;
          // Rows already marked redundant by earlier groups are left out, so later groups test
          // only the rows still kept.
          if (isRdn[idr] == 0)
          {
            for (int k = A.Idr[idr]; k < A.Idr[idr + 1]; k++)
            {
              QQQ.Cmp[QQQ.NumNnz] = A.Cmp[k];
              QQQ.Col[QQQ.NumNnz] = A.Col[k];
              QQQ.Row[QQQ.NumNnz] = QQQ.NumRow;
              QQQ.NumNnz++;
            }
            QQQ.NumRow++;
          }
        }
        for (int j = 0; j < QQQ.NumRow; j++)
          isRdnP[j] = true;

        int[] noDetcteRed = null;
        int[] addiRedRow = null;
        Redundant(QQQ.ToSparse(), ref rank, ref noDetcteRed, ref addiRedRow);
        // A local position is redundant unless it is among the first rank entries of noDetcteRed;
        // l walks the group in the order it was built, mapping positions back to rows of A.
        if (rank < QQQ.NumRow)
        {
          for (int j = 0; j < rank; j++)
            isRdnP[noDetcteRed[j]] = false;

          int l = 0;
          for (int j = C.Idr[i]; j < C.Idr[i + 1]; j++)
          {
            int idr = C.Col[j];
            if (isRdn[idr] == 0)
            {
              if (isRdnP[l++])
                isRdn[idr] = 1;
            }
          }
        }
      }

      // isRdn is only set for rows in C, which clears isRdnZR, so no row has both marks; the sum
      // counts each redundant row once and the two arrays split 0..NumRow-1.
      long numRdn = Vec.Sum(isRdn) + Vec.Sum(isRdnZR);
      rdnRow = new int[numRdn];
      actRow = new int[A.NumRow - numRdn];

      int indR = 0, indA = 0;
      for (int i = 0; i < A.NumRow; i++)
      {
        if (isRdn[i] == 1 || isRdnZR[i] == 1)
          rdnRow[indR++] = i;
        else
          actRow[indA++] = i;
      }
    }


		public int Redundant(Sparse A, ref int rank, ref int[] actRow, ref int[] rdnRow)
		{
			// Returns -1 without touching the outputs when A is empty, and 0 otherwise.
			if (A.IsEmpty) return -1;
      
			var C = A.Transpose(true);
      
			var B = A.MultM(C, null, true, true);
         
			using(var env = new mosek.Env())
			{
				double tol = 1e-10;
        
				double[] diag;
				int[] subdiag;
				int[] sub;
				int[] lsub;
				long[] prmval = new long[1];
				double[] lvalp;
				long numdep;

				// convert lower triangular sparse format to mosek format
				int[] asubptrp = new int[B.NumRow];
				long[] asubptr = new long[B.NumRow];

				for (int i = 0; i < B.NumRow; i++)
				{
					asubptrp[i] = B.Idr[i + 1] - B.Idr[i];
					asubptr[i] = B.Idr[i];
				}

				env.computesparsecholesky(0, 1,  tol,
					asubptrp, asubptr, B.Col, B.Cmp,
          out subdiag, out diag,
					out sub, out prmval, out numdep, 
					out lsub, out lvalp);

				// Diagnoser
				rank = 0;
				List<int> lRdnRow = new List<int>();
				List<int> lActRow = new List<int>();
				for (int j = 0; j < B.NumRow; j++)
        {
				  // rank counts rows whose diagonal is zero or above tol; rows with a diagonal in
				  // (0, tol] are listed as redundant. Example: diagonals 4, 1e-12 and 0 give rank
				  // 2 and rdnRow {1}.
				  if (diag[j] != 0d && diag[j] <= tol)
				    lRdnRow.Add(j);
				  else
				  {
				    lActRow.Add(j);
				    rank++;
				  }
        }
			  rdnRow = lRdnRow.ToArray();
			  actRow = lActRow.ToArray();

			  return 0;
			}
		}
	}
}
