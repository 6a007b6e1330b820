using System;
using System.Collections.Generic;

namespace Synevan.Numeric
{
	public static class Calc
	{
		/// <summary>
		/// To find the dot product of the arrays
		/// </summary>
		/// <param name="a">first array</param>
		/// <param name="b">second array</param>
		/// <returns>dot product</returns>
		public static double DotProduct(this double[] a, double[] b)
		{
			double res = 0.0;
			for (int i = 0; i < a.Length; i++)
			{
				res += a[i] * b[i];
			}
			return res;
		}
		/// <summary>
		/// To find the dot product of the arrays in a range
		/// </summary>
		/// <param name="a">first array</param>
		/// <param name="b">second array</param>
		/// <param name="str">start of range (included)</param>
		/// <param name="stp">stop of range (excluded)</param>
		/// <returns>dot product</returns>
		public static double DotProduct(double[] a, double[] b, int str = 0, int stp = -1)
		{
			// stp -1 means up to the end of a; b must be at least as long as the range.
			stp = stp == -1 ? a.Length : stp;
			double res = 0.0;
			for (int i = str; i < stp; i++) res += a[i] * b[i];
			return res;
		}
		/// <summary>
		/// Calculates the factorial of a number n, optionally limited to the
		/// product n x (n-1) x ... x m. As example, factorial(6, 4) = 120
		/// </summary>
		/// <param name="n">factorial</param>
		/// <param name="m">lower limit of the product</param>
		/// <returns>n!</returns>
		public static long Factorial(this int n, int m = 0)
		{
			// With m > 0 the product stops at m: Factorial(6, 4) = 6 x 5 x 4 = 120, and n < m
			// gives 1. With m = 0, both 0! and 1! are 1 and any negative n returns -1. Results
			// above 20! overflow long.
			return m > 0
				? n <= m ? n == m ? m : 1
				: n * (n - 1).Factorial(m) // limited factorial
				: n <= 1 ? n > -1 ? 1 : -1
				: n * (n - 1).Factorial(0); // full factorial
		}
		/// <summary>
		/// To exclude a series of indices from a list of integers 
		/// </summary>
		/// <param name="ind">indices to exclude (must be non-negative 0-based)</param>
		/// <param name="n">size of the index list</param>
		/// <param name="exc">result except indices</param>
		/// <returns>result</returns>
		public static int[] ExcludeIndex(this int[] ind, int n, ref int[] exc)
		{
			var l = new int[n]; int rem, cnt;
			// Marking with 1 instead of counting makes duplicate indices harmless. An index
			// outside 0..n-1 throws.
			for (int i = 0; i < ind.Length; i++) l[ind[i]] = 1;
			rem = n - (int)Vec.Sum(l);
			// exc is reused when it already has the right length. Example: ind {1, 3} with n 5
			// gives {0, 2, 4}.
			if (exc == null || exc.Length != rem) exc = new int[rem];
			cnt = 0;
			for (int i = 0; i < n; i++) if (l[i] != 1) exc[cnt++] = i;
			return exc;
		}
		/// <summary>
		/// Given an integer, find the kod of the position from the end(!)
		/// </summary>
		/// <param name="kod">number</param>
		/// <param name="pos">the position to find</param>
		/// <param name="numPos">number of position to decode</param>
		/// <returns>number</returns>
		public static int Decode(this int kod, int pos, int numPos = 0)
		{
			// Digits are counted from the right starting at 1: for kod 4721, pos 1 gives 1 and pos
			// 4 gives 4. A pos past the leading digit returns 0. With numPos the number is read as
			// numPos digits wide, so missing leading digits are zeros: kod 47 with numPos 4 gives
			// 0 at pos 4.
			int posMax = 0;
			var p = 1;
			if (numPos > 0)
			{
				posMax = numPos - 1;
				for (int i = 0; i < numPos - 1; i++) p *= 10;
			}
			else
			{
				// p ends as the largest power of ten not above kod, and posMax as its exponent.
				while (true)
				{
					var pp = 10 * p;
					if (pp > kod) break;
					p = pp;
					posMax++;
				}
			}

			if (posMax < pos - 1)
				return 0;

			// find the kod in the position p backwards
			var ix = kod;
			for (int n = 0; n < posMax - pos + 1; n++)
			{
				// Each pass strips the leading digit and divides p by ten. A pos of 0 would run p
				// down to zero and divide by zero.
				ix -= ix / p * p;
				p = p / 10;
			}
			return ix / p;
		}

		#region Matrix Operations

		/// <summary>
		/// Square matrices required, of same dims. Excludes the specific row and
		/// col and puts the remaining items into mi array, orderly
		/// </summary>
		/// <param name="A">the matrix to minor</param>
		/// <param name="row">row to exclude</param>
		/// <param name="col">col to exclude</param>
		/// <param name="mi">minored matrix</param>
		/// <returns>minored matrix</returns>
		public static double[,] FormMi(this double[,] A, int row, int col, double[,] mi = null)
		{
			var rows = A.GetLength(0); var cols = A.GetLength(1);

			if (rows < 1 || rows != cols)
				throw new ArrayTypeMismatchException("Matrix in FormMi is not valid");
			// A supplied mi must already be (n-1) x (n-1) and is filled in place. Example:
			// removing row 0 and col 1 of a 3x3 keeps A[1,0], A[1,2], A[2,0] and A[2,2].
			if (mi == null) mi = new double[rows - 1, cols - 1];

			int ii = 0;
			// Loop to iterate rows in A
			for (int i = 0; i < rows; i++)
			{
				if (i == row) continue;
				int jj = 0;
				// Loop to iterate columns in A
				for (int j = 0; j < cols; j++)
				{
					if (j == col) continue;
					mi[ii, jj] = A[i, j];
					jj++;
				}
				ii++;
			}
			return mi;
		}
		/// <summary>
		/// Given a matrix, it calculates the normal to this plan
		/// a1*x1 + a2*x2 + a3*x3 + ... + an*xn + a(n+1)*1	= 0.0, &
		/// sgnNor is the orientation factor of the normal vector 
		/// where sgnNor = +/-1, can be > || coincides with  the 
		/// orientation of {xi}j, this 1 is at col 1st (main dim + 2)
		/// </summary>
		/// <param name="A">pseudo matrix containing the coefficients in cols 2nd - (n + 1)th</param>
		/// <param name="col">exception col</param>
		/// <param name="sgnNor">+/- sign for orientation</param>
		/// <param name="nor">normal vector</param>
		/// <param name="normalize">is normalized at first col or not</param>
		/// <returns>normal vector; if magnitude zero returns normal vector with first entry -1</returns>
		public static double[] NorPlan(this double[,] A, int col, double sgnNor, ref double[] nor, bool normalize = true)
		{
			var rows = A.GetLength(0); var cols = A.GetLength(1);

			if (rows < 1 || rows != cols)
				throw new ArrayTypeMismatchException("Matrix in NorPlan is not valid");
			if (nor == null) nor = new double[rows];		// new normal vector

			// Only nor[0] is written on this path; the other entries keep whatever a reused nor
			// held.
			if (Dense.Norm(A, 0) == 0.0)
			{
				// points/edges are possibly coincide and normal is not useful
				nor[0] = -1.0;
				return nor;
			}

			// One minor buffer is reused for every row.
			double[,] mi = new double[rows - 1, cols - 1];	// minor matrix
			double fct = sgnNor;							// multiplier
			// Loop to evaluate factor and determinant via the row of [mi]
			for (int i = 0; i < rows; i++)
			{
				// The multiplier runs -sgnNor, +sgnNor, ... by row, whatever col is excluded.
				fct = -fct; // { (-1)^(i+j) * Det([mi_ij]) = +/- Det[...] * a^(n)_ij }
				mi = A.FormMi(i, col, mi);
				nor[i] = fct * Dense.Det(mi);
			}

			if (!normalize) return nor;
			return Vec.Normalize(nor, 0);
		}
		/// <summary>
		/// Given a matrix that must be singular, and the subspace the null 
		/// space of which is being estimated. When the sub-space has size 
		/// 1, one may use NorPlan
		/// </summary>
		/// <param name="A">lhs matrix</param>
		/// <param name="rowStr">subspace starting row (included)</param>
		/// <param name="rowStp">subspace stop row (not included)</param>
		/// <param name="nor">normal</param>
		/// <returns>null space</returns>
		public static double[] NormalToSubspace(this double[,] A, int rowStr, int rowStp, double[] nor)
		{
			var dim = rowStp - rowStr;
			var num = A.GetLength(1);
			var idx = new int[dim];
			var idc = new int[num];
			var lhs = new double[dim];
			var mtx = new double[dim, dim];

			var temp = Dense.Transpose(A, null, 0, rowStp, 0, 0);

			if (!NumMethods.LUdcmpReduced(temp, ref idc))
				throw new ArithmeticException("Matrix in NormalToSubspace is singular");

			// nor is not allocated here and must hold one entry per column of A. Every entry
			// starts at 1, and only the dim entries at the columns picked by the reduced
			// decomposition are solved for below.
			Vec.Init(nor, 1.0);

			for (int i = rowStr; i < rowStp; i++)
			{
				var ii = i - rowStr;
				// lhs starts as minus the full row sum and then adds back the chosen columns. This
				// leaves minus the sum over the columns held at 1, so solving mtx x = lhs makes
				// each row rowStr..rowStp-1 orthogonal to nor.
				lhs[ii] = -A[i, 0];
				for (int j = 1; j < num; j++) lhs[ii] -= A[i, j];
				for (int j = rowStr; j < rowStp; j++)
				{
					var jj = j - rowStr;
					var fij = A[i, idc[jj] + rowStr];
					mtx[ii, jj] = fij;
					lhs[ii] += fij;
				}
			}

			double d = 1.0;
			if (!NumMethods.LUdcmp(mtx, ref idx, ref d))
				throw new ArithmeticException("Matrix in NormalToSubspace (Reduced) is singular");
			// Backsubstitution returned lhs of extra indices
			NumMethods.LUbksb(mtx, idx, lhs);

			// Scatter the solution back to the chosen columns, offset by rowStr as when mtx was
			// built.
			for (int i = 0; i < dim; i++)
				nor[idc[i] + rowStr] = lhs[i];

			return Vec.Normalize(nor, 0);
		}

		/// <summary>
		/// To find 2 orthogonal matrices to convert the hessian to diagonal maximized recti-linear Hij
		/// </summary>
		/// <param name="hes">hessian matrix (symmetric)</param>
		/// <param name="mapCrd">mapping to coordinate space (set as null if not needed)</param>
		/// <param name="mapNor">mapping to normal space (set as null if not needed)</param>
		/// <param name="mapLcl">mapping to local flat space (set as null if not needed)</param>
		public static void GetMapping(this double[,] hes, double[,] mapCrd = null, double[,] mapNor = null, double[,] mapLcl = null)
		{
			var dim = hes.GetLength(0);
			var num = dim - 1;
			var lmds = new double[dim];
			var toCrd = new double[dim, dim];
			var work2 = new double[dim, dim];

			Dense.CopyTo(hes, ref work2);

			// After 0 iterations Jacobi() returns a matrix with eigen 
			// vectors as columns, and their eigen values in lambda
			int eigenIterations = 0;
			NumMethods.Jacobi(work2, dim, lmds, toCrd, eigenIterations); // toCrd is an orthogonal matrix

			// Each eigenvalue is divided by the last one, so the last factor becomes 1:
			// eigenvalues 4 and 1 give factors 2 and 1. A zero last eigenvalue, or eigenvalues of
			// mixed sign, give infinities or NaN.
			for (int i = 0; i < dim; i++)
				lmds[i] = Math.Sqrt(lmds[i] / lmds[num]);

			// Transpose for Global ordering
			var fromCrd = Dense.Transpose(toCrd, toCrd);

			// Projection mtx local_to_crd = {[coordinate]}(i, Num)
			if (mapCrd != null)
			{
				// Rows are divided here and multiplied below, so mapCrd carries the inverse row
				// scaling of mapNor and mapLcl.
				Dense.CopyTo(fromCrd, ref mapCrd);
				for (int i = 0; i < dim; i++)
					for (int j = 0; j < dim; j++)
						mapCrd[i, j] /= lmds[i];
			}

			// Projection matrix local_to_normal = diag(|b|) x toCrd
			if (mapNor != null)
			{
				Dense.CopyTo(fromCrd, ref mapNor);
				for (int i = 0; i < dim; i++)
					for (int j = 0; j < dim; j++)
						mapNor[i, j] *= lmds[i];
			}
			// Projection matrix local_to_lti = {[orthonormal_1]}(i, Num)
			if (mapLcl != null)
			{
				Dense.CopyTo(fromCrd, ref mapLcl);
				for (int i = 0; i < dim; i++)
					for (int j = 0; j < dim; j++)
						mapLcl[i, j] *= lmds[i];
			}
		}
		/// <summary>
		/// Given the jacobian, level, order and the working area, to evaluate the jacobian
		/// </summary>
		/// <param name="n">dimension</param>
		/// <param name="lvl">level</param>
		/// <param name="order">order</param>
		/// <param name="crd">co-ordinates</param>
		/// <param name="are">working area</param>
		/// <param name="pntAre">position of pnt in working area</param>
		/// <param name="JB">covariant base</param>
		/// <param name="drvSet">derivative set</param>
		/// <returns>covariant base</returns>
		public static double[,] FormJacobian(int n, int lvl, int order, double[][] crd,
			List<double[]> are, double[] pntAre, double[,] JB, Dictionary<int, double[]> drvSet = null)
		{
			// A level of zero leaves JB as passed.
			if (lvl == 0) return JB;

			if (drvSet == null)
			{
				// Without are, the node count is derived from lvl and order.
				var size = (are != null ? are.Count : Lagrange.AreNumNod(lvl, order));
				var DrvLcl = new double[size];
				var wk = new double[size];

				for (int i = 0; i < lvl; i++)
				{
					DrvLcl = Lagrange.DrvTriLcl(DrvLcl, lvl, order, i, lvl, pntAre, are);
					// Column j of crd (one row per node) goes into wk. JB[i, j] then sums each
					// shape function's derivative along local i times that node's coordinate j.
					for (int j = 0; j < n; j++)
						JB[i, j] = DotProduct(DrvLcl, crd.CopyTo(ref wk, j, transposed: true));
				}
			}
			else
			{
				for (int i = 0; i < lvl; i++)
					for (int j = 0; j < n; j++)
					{
						// drvSet keys must run 0..Count-1, one derivative vector per node, in the
						// same order as the rows of crd.
						JB[i, j] = 0;
						for (int k = 0; k < drvSet.Count; k++)
							JB[i, j] += drvSet[k][i] * crd[k][j];
					}
			}
			return JB;
		}
		#endregion
	}
}
