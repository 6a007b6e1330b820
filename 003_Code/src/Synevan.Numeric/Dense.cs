using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synevan.Numeric
{
    /// <summary>
    /// This module performs operations on matrix stored in dense format. The matrix may
    /// be rectangular but does not need to be square. Most routines are thread safe.
    /// </summary>
    public static class Dense
    {
        //========================================================================
        #region Initialization - create or initialize an array to zero or one value
        /// <summary>
        /// Initialize all elements of array A with value.
        /// </summary>
        /// <param name="A">Integer matrix</param>
        /// <param name="value">Value to initialize</param>
        /// <returns>Initialized array</returns>
        public static int[,] Init(this int[,] A, int value)
        {
            for (int i = 0; i < A.GetLength(0); i++)
            {
                for (int j = 0; j < A.GetLength(1); j++)
                {
                    A[i, j] = value;
                }
            }
            return A;
        }

        /// <summary>
        /// Initialize all elements of array A with value.
        /// </summary>
        /// <param name="A">Double matrix</param>
        /// <param name="value">Value to initialize</param>
        /// <returns>Initialized array</returns>
        public static double[,] Init(this double[,] A, double value)
        {
            for (int i = 0; i < A.GetLength(0); i++)
            {
                for (int j = 0; j < A.GetLength(1); j++)
                {
                    A[i, j] = value;
                }
            }
            return A;
        }

        /// <summary>
        /// Initialize matrix A with diagonal = value and 0.0 elsewhere.
        /// </summary>
        /// <param name="A">Matrix to initialize</param>
        /// <param name="value">Diagonal values to vector of length n</param>
        /// <returns>Initialized matrix</returns>
        public static double[,] Diagonal(this double[,] A, double value)
        {
            for (int i = 0; i < A.GetLength(0); i++)
            {
                A[i, i] = value;
                for (int j = i + 1; j < A.GetLength(1); j++)
                    A[i, j] = A[j, i] = 0.0;
            }
            return A;
        }

        /// <summary>
        /// Initialize matrix A with diagonal = value and 0.0 elsewhere.
        /// </summary>
        /// <param name="A">Matrix to initialize</param>
        /// <param name="value">Diagonal values to vector of length n</param>
        /// <returns>Initialized matrix</returns>
        public static double[][] Diagonal(this double[][] A, double value)
        {
            for (int i = 0; i < A.Length; i++)
            {
                A[i][i] = value;
                for (int j = i + 1; j < A[0].Length; j++)
                    A[i][j] = A[j][i] = 0.0;
            }
            return A;
        }
        #endregion

        //========================================================================
        #region Basic array operations
        /// <summary>
        /// Return the average value of array A by rows or columns. If this is
        /// applied to more than one submatrix of A (not recommended) only the 
        /// last call will be returned.
        /// </summary>
        /// <param name="A">Dense matrix</param>
        /// <param name="res">Pointer to the vector with field to computed</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">End row in A</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A</param>
        /// <returns>Average value of A</returns>
        public static double[] Average(this double[,] A, ref double[] res, int rowStr = 0, int rowStp = 0, int colStr = 0, int colStp = 0)
        {
            if (rowStp != 0)
            {
                if (res == null) res = new double[A.GetLength(1)];
                for (int j = 0; j < A.GetLength(1); j++)
                {
                    res[j] = A[rowStr, j];
                    for (int i = rowStr + 1; i < rowStp; i++)
                        res[j] += A[i, j];
                    res[j] /= (rowStp - rowStr);
                }
            }
            else if (colStp != 0)
            {
                if (res == null) res = new double[A.GetLength(0)];
                for (int i = 0; i < A.GetLength(0); i++)
                {
                    res[i] = A[i, colStr];
                    for (int j = colStr + 1; j < colStp; j++)
                        res[i] += A[i, j];
                    res[i] /= (colStp - colStr);
                }
            }
            return res;
        }

        /// <summary>
        /// Swap two rows of a single-rectangular array.
        /// </summary>
        /// <param name="A">Single-rectangular array</param>
        /// <param name="rowOne">One row to swap</param>
        /// <param name="rowTwo">Other row to swap</param>
        /// <returns>Pointer of A with swapped rows.</returns>
        public static double[,] SwapRows(this double[,] A, int rowOne, int rowTwo)
        {
            for (int i = 0; i < A.GetLength(1); i++)
            {
                double tmp = A[rowOne, i];
                A[rowOne, i] = A[rowTwo, i];
                A[rowTwo, i] = tmp;
            }
            return A;
        }

        /// <summary>
        /// Swap two rows of a jagged-rectangular array.
        /// </summary>
        /// <param name="A">Jagged-rectangular array</param>
        /// <param name="rowOne">One row to swap</param>
        /// <param name="rowTwo">Other row to swap</param>
        /// <returns>Pointer of A with swapped rows.</returns>
        public static double[][] SwapRows(this double[][] A, int rowOne, int rowTwo)
        {
            double[] tmp = A[rowOne];
            A[rowOne] = A[rowTwo];
            A[rowTwo] = tmp;
            return A;
        }

        /// <summary>
        /// Check selected columns of a row of A for significant nonzero values.
        /// Return true if any comparison is 'true'.
        /// </summary>
        /// <param name="A">Array of double containing the field variable at orevious time for velocity calculations</param>
        /// <param name="row">Row in A to check</param>
        /// <param name="chkCol">Column in A to check</param>
        /// <returns>Return true if A contains a significant value in the row</returns>
        public static bool CheckColumns(this double[][] A, int row, List<int> chkCol)
        {
            for (int j = 0; j < chkCol.Count; j++)
            {
                if (Math.Abs(A[row][chkCol[j]]) > 1.0e-14) return true;
            }
            return false;
        }
        #endregion

        //========================================================================
        #region Norms and normalization
        /// <summary>
        /// Compute norm of the rectangular matrix A (not necessary square).
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="type">0 = max absolute value, 1 = max row sum</param>
        /// <returns>Norm</returns>
        public static double Norm(this double[,] A, int type)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            double[] sum = new double[m];

            switch (type)
            {
                case 0:
                    for (int i = 0; i < m; i++)
                        for (int j = 0; j < n; j++)
                            sum[i] = Math.Max(sum[i], Math.Abs(A[i, j]));
                    return Vec.MaxVal(sum);
                case 1:
                    for (int i = 0; i < m; i++)
                        for (int j = 0; j < n; j++)
                            sum[i] += Math.Abs(A[i, j]);
                    return Vec.MaxVal(sum);
                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Replace square matrix A by matrix with same range but
        /// orthonormal column. Start orthonormalizing with column of 
        /// argument numRow. Return normalized matrix.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="numRow">Row to start orthonormalization</param>
        /// <returns>Norm</returns>
        public static double[,] Normalize(this double[,] A, int numRow = 0)
        {
            int n = A.GetLength(0);
            int m = numRow > 0 ? numRow : 0;
            double[] v = new double[n];
            double[] u = new double[n];
            double[,] B = new double[n, n];

            if (m < 1) return A;
            for (int i = m; i < n; i++)
                for (int j = 0; j < n; j++)
                    A[i, j] = 0.0;

            Vec.CopyTo(Vec.Normalize(A.CopyTo(ref v), 0), A, 0);

            for (int j = 1; j < n; j++)
            {
                Vec.Init(v, 0.0);
                A.CopyTo(ref u, j);
                A.MatMul(u, ref v, 0, j, false);
                double t1 = Vec.Abs(v).Max();
                double t2 = Calc.DotProduct(u, u);
                Vec.Normalize(A.CopyTo(ref v, j), 0);
                if (t1 > 1.0e-08 || t2 < 1.0e-14)
                {
                    A.CopyTo(ref B, 0, j);
                    for (int i = j + 1; i < m; i++)
                        for (int k = 0; k < n; k++)
                            B[i - 1, k] = A[i, k];
                    Calc.NormalToSubspace(B, 0, j + Math.Max(0, m - j - 1), v);
                }
                if (Calc.DotProduct(u, v) < 0.0) Vec.Negate(v);
                Vec.CopyTo(v, A, j);
            }
            B = A.CopyTo(ref B);
            if (B.Det() < 0.0)
            {
                Vec.CopyTo(Vec.Negate(A.CopyTo(ref v, n - 1)), A, n - 1);
            }
            return A;
        }
        #endregion

        //========================================================================
        #region matrix operations
        /// <summary>
        /// Copy transpose of A to B. Also works with rectangular matrices.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Array of doubles</param>
        /// <param name="res">Returned transposed array</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">Ending row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <returns>Transposed matrix</returns>
        public static double[,] Transpose(this double[,] A, double[,] res = null, int rowStr = 0, int rowStp = 0, int colStr = 0, int colStp = 0)
        {
            rowStp = (rowStp < 1) ? A.GetLength(0) : rowStp;
            colStp = (colStp < 1) ? A.GetLength(1) : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;

            res = (res == null) ? new double[n, m] : res;

            if (res == A)
            {
                //transpose A in place
                for (int i = rowStr; i < rowStp; i++)
                    for (int j = i + 1; j < colStp; j++)
                    {
                        double tmp = A[i, j];
                        A[i, j] = A[j, i];
                        A[j, i] = tmp;
                    }
            }
            else
            {
                for (int i = rowStr; i < rowStp; i++)
                    for (int j = colStr; j < colStp; j++)
                        res[j - colStr, i - rowStr] = A[i, j];
            }
            return res;
        }

        /// <summary>
        /// Transpose a jagged array of doubles. Note that the field numbers are not the
        /// same as the rows of the matrix.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Array of doubles</param>
        /// <param name="res">Returned transposed array</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">End row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <returns>Transposed matrix</returns>
        public static double[][] Transpose(this double[][] A, double[][] res = null, int rowStr = 0, int rowStp = 0, int colStr = 0, int colStp = 0)
        {
            rowStp = (rowStp < 1) ? A.Length : rowStp;
            colStp = (colStp < 1) ? A[0].Length : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;

            res = (res == null) ? Jag.NewDoubleJagged(n, m) : res;

            if (res == A)
            {
                //transpose A in place
                for (int i = rowStr; i < rowStp; i++)
                    for (int j = i + 1; j < colStp; j++)
                    {
                        double tmp = A[i][j];
                        A[i][j] = A[j][i];
                        A[j][i] = tmp;
                    }
            }
            else
            {
                for (int i = rowStr; i < rowStp; i++)
                    for (int j = colStr; j < colStp; j++)
                        res[j - colStr][i - rowStr] = A[i][j];
            }
            return res;
        }

        /// <summary>
        /// Copy a row/column of a single-rectangular array to b. Converts to double[].
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="b">Copy of row/column in A</param>
        /// <param name="row">Row number in A to copy</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">Get transpose of A.</param>
        /// <returns>Copied values to b</returns>
        public static double[] CopyTo(this double[,] A, ref double[] b, int row = -1,
                                 int colStr = 0, int colStp = -1, bool transposed = false)
        {
            row = (row == -1) ? 0 : row;
            colStp = (colStp == -1) ? (transposed) ? A.GetLength(0) :
                A.GetLength(1) : colStp;
            int n = colStp - colStr;
            b = (b == null) ? new double[n] : b;

            try
            {
                if (transposed)
                {
                    for (int i = colStr; i < colStp; i++)
                        b[i - colStr] = A[i, row];
                }
                else
                {
                    for (int i = colStr; i < colStp; i++)
                        b[i - colStr] = A[row, i];
                }
                return b;
            }
            catch (Exception e) { throw new Exception("Error in Dense.CopyTo: " + e.Message); }
        }

        /// <summary>
        /// Copy A to B. Converts to double.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="B">Copy of row/column range in A</param>
        /// <param name="rowStr">Row number in A starting to copy</param>
        /// <param name="rowStp">End row number in A+1 to copy</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">Get transpose of A.</param>
        /// <returns>Copied values to B</returns>
        public static double[,] CopyTo(this double[,] A, ref double[,] B, int rowStr = 0, int rowStp = -1,
                         int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            colStp = (colStp == -1) ? A.GetLength(1) : colStp;
            int m = (transposed) ? colStp - colStr : rowStp - rowStr;
            int n = (transposed) ? rowStp - rowStr : colStp - colStr;
            B = (B == null) ? new double[m, n] : B;

            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[j - colStr, i - rowStr] = A[i, j];
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[i - rowStr, j - colStr] = A[i, j];
                }
                return B;
            }
            catch (Exception e) { throw new Exception("Error in Dense.CopyTo: " + e.Message); }
        }

        /// <summary>
        /// Copy A to B. Converts to double.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="B">Copy of row/column range in A</param>
        /// <param name="rowStr">Row number in A starting to copy</param>
        /// <param name="rowStp">End row number in A+1 to copy</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">Get transpose of A.</param>
        /// <returns>Copied values to B</returns>
        public static double[,] CopyTo(this double[][] A, ref double[,] B, int rowStr = 0, int rowStp = -1,
                         int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.Length : rowStp;
            colStp = (colStp == -1) ? A[0].Length : colStp;
            int m = (transposed) ? colStp - colStr : rowStp - rowStr;
            int n = (transposed) ? rowStp - rowStr : colStp - colStr;
            B = (B == null) ? new double[m, n] : B;

            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[j - colStr, i - rowStr] = A[i][j];
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[i - rowStr, j - colStr] = A[i][j];
                }
                return B;
            }
            catch (Exception e) { throw new Exception("Error in Dense.CopyTo: " + e.Message); }
        }

        /// <summary>
        /// Copy A to B. Converts from double to double.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="B">Copy of row/column range in A</param>
        /// <param name="rowStr">Row number in A starting to copy</param>
        /// <param name="rowStp">End row number in A+1 to copy</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">Get transpose of A.</param>
        /// <returns>Copied values to B</returns>
        public static double[][] CopyTo(this double[,] A, ref double[][] B, int rowStr = 0, int rowStp = -1,
                         int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            colStp = (colStp == -1) ? A.GetLength(1) : colStp;
            int m = (transposed) ? colStp - colStr : rowStp - rowStr;
            int n = (transposed) ? rowStp - rowStr : colStp - colStr;
            B = (B == null) ? Jag.NewDoubleJagged(m, n) : B;

            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[j - colStr][i - rowStr] = A[i, j];
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                        for (int j = colStr; j < colStp; j++)
                            B[i - rowStr][j - colStr] = A[i, j];
                }
                return B;
            }
            catch (Exception e) { throw new Exception("Error in Dense.CopyTo(Jagged): " + e.Message); }
        }

        /// <summary>
        /// Convert A to jagged array of doubles.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="transposed">Get transpose of A.</param>
        /// <returns>B in jagged format</returns>
        public static double[][] ToJagged(this double[,] A, bool transposed = false)
        {
            int m = (transposed) ? A.GetLength(1) : A.GetLength(0);
            int n = (transposed) ? A.GetLength(0) : A.GetLength(1);
            double[][] B = Jag.NewDoubleJagged(m, n);

            try
            {
                if (transposed)
                {
                    for (int i = 0; i < m; i++)
                        for (int j = 0; j < n; j++)
                            B[i][j] = A[j, i];
                }
                else
                {
                    for (int i = 0; i < m; i++)
                        for (int j = 0; j < n; j++)
                            B[i][j] = A[i, j];
                }
                return B;
            }
            catch (Exception e) { throw new Exception("Error in Dense.ToJagged()): " + e.Message); }
        }

        /// <summary>
        /// Multiply the square matrix A by value 'factor'.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="factor">Factor to multiply</param>
        /// <returns>Matrix scaled by factor</returns>
        public static double[,] Multiply(this double[,] A, double factor)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    A[i, j] *= factor;
            return A;
        }

        /// <summary>
        /// Multiply the jagged matrix A by value 'factor'.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="factor">Factor to multiply</param>
        /// <returns>Matrix scaled by factor</returns>
        public static double[][] Multiply(this double[][] A, double factor)
        {
            int m = A.Length;
            int n = A[0].Length;
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    A[i][j] *= factor;
            return A;
        }

        /// <summary>
        /// Divide the jagged matrix A by value 'factor'.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="factor">Factor to divide</param>
        /// <returns>Matrix scaled by divideFactor</returns>
        public static double[][] Divide(this double[][] A, double factor)
        {
            int m = A.Length;
            int n = A[0].Length;
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    A[i][j] /= factor;
            return A;
        }

        /// <summary>
        /// Multiply the matrix A by value 'factor' and store in matrix 'res'
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="factor">Factor to multiply</param>
        /// <param name="res">Matrix scaled by factor</param>
        /// <returns>Matrix scaled by factor</returns>
        public static double[,] Multiply(this double[,] A, double factor, ref double[,] res)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            res = (res == null) ? new double[m, n] : res;
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    res[i, j] = A[i, j] * factor;
            return res;
        }

        /// <summary>
        /// Divide the square matrix A by value 'factor'.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="factor">Divide factor</param>
        /// <returns>Matrix divided by divideFactor</returns>
        public static double[,] Divide(this double[,] A, double factor)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    A[i, j] /= factor;
            return A;
        }

        /// <summary>
        /// Add the submatrix column I of doouble matrix B to the submatrix
        /// J of double matrix A. Row I of B is 'rowStr' or greater and the
        /// row J of A is 'rowStr + J' or greater. Matrices can be rectangular
        /// but not square.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <param name="B">Double array B</param>
        /// <param name="rowStr">Starting row of A</param>
        /// <param name="colStr">Starting column of A</param>
        /// <returns>B + A added to A</returns>
        public static double[,] Plus(this double[,] A, double[,] B, int rowStr = 0, int colStr = 0)
        {
            int m = Math.Min(A.GetLength(0) - rowStr, B.GetLength(0));
            int n = Math.Min(A.GetLength(1) - colStr, B.GetLength(1));
            try
            {
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        A[i + rowStr, j + colStr] += B[i, j];
            }
            catch (Exception e) { throw new Exception("Error in Dense.Plus: " + e.Message); }
            return A;
        }

        /// <summary>
        /// Add the submatrix column I of doouble matrix B to the submatrix
        /// J of double matrix A. Row I of B is 'rowStr' or greater and the
        /// row J of A is 'rowStr + J' or greater. Matrices can be rectangular
        /// but not square.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <param name="B">Double array B</param>
        /// <param name="res">Returned sum of A + B in res</param>
        /// <param name="rowStr">Starting row of A</param>
        /// <param name="colStr">Starting column of A</param>
        /// <returns>A + B in res</returns>
        public static double[,] Plus(this double[,] A, double[,] B, ref double[,] res, int rowStr = 0, int colStr = 0)
        {
            int m = Math.Min(A.GetLength(0) - rowStr, B.GetLength(0));
            int n = Math.Min(A.GetLength(1) - colStr, B.GetLength(1));
            res = (res == null) ? new double[m, n] : res;
            try
            {
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        res[i, j] = (A[i + rowStr, j + colStr] + B[i, j]);
            }
            catch (Exception e) { throw new Exception("Error in Dense.Plus: " + e.Message); }
            return res;
        }

        /// <summary>
        /// Add the double vector V to the diagonal, row or column of double 
        /// matrix A. orientation = 1 (row), -1 (column), 0 (diagonal)
        /// Row I is 'rowStr' or greater and the row J of A is 'rowStr + J' or greater. 
        /// Matrices can be rectangular but not square.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <param name="V">Double array V</param>
        /// <param name="rowStr">Starting row of A</param>
        /// <param name="colStr">Starting column of A</param>
        /// <param name="orientation">Adding orientation (row, column, diagonal)</param>
        /// <returns>A + V added to A</returns>
        public static double[,] Plus(this double[,] A, double[] V, int rowStr = 0, int colStr = 0, int orientation = 1)
        {
            try
            {
                switch (orientation)
                {
                    case 1:
                        int m = Math.Min(A.GetLength(1) - colStr, V.Length);
                        for (int j = 0; j < m; j++)
                            A[rowStr, j + colStr] += V[j];
                        break;
                    case -1:
                        int n = Math.Min(A.GetLength(0) - rowStr, V.Length);
                        for (int i = 0; i < n; i++)
                            A[i + rowStr, colStr] += V[i];
                        break;
                    case 0:
                        int a = Math.Min(Math.Min(A.GetLength(0), A.GetLength(1)) - rowStr, V.Length);
                        for (int i = 0; i < a; i++)
                            A[i + rowStr, i + colStr] += V[i];
                        break;
                }
            }
            catch (Exception e) { throw new Exception("Error in Dense.Plus: " + e.Message); }
            return A;
        }

        /// <summary>
        /// Subtract the submatrix column I of double matrix B to the submatrix
        /// J of double matrix A. Matrices can be rectangular but not square.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <param name="B">Double array B</param>
        /// <returns>A - B added to A</returns>
        public static double[,] Minus(this double[,] A, double[,] B)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            try
            {
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        A[i, j] -= B[i, j];
            }
            catch (Exception e) { throw new Exception("Error in Dense.Plus: " + e.Message); }
            return A;
        }
        /// <summary>
        /// Subtract the submatrix column I of double matrix B to the array
        /// res. Matrices can be rectangular but not square.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <param name="B">Double array B</param>
        /// <param name="res">Returned difference of A - B in res</param>
        /// <returns>A - B in res</returns>
        public static double[,] Minus(this double[,] A, double[,] B, ref double[,] res)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);
            res = (res == null) ? new double[m, n] : res;
            try
            {
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        res[i, j] = (A[i, j] - B[i, j]);
            }
            catch (Exception e) { throw new Exception("Error in Dense.Plus: " + e.Message); }
            return res;
        }

        /// <summary>
        /// Get the product of the diagonals of A.
        /// </summary>
        /// <param name="A">Double array</param>
        /// <returns>Product of diagonals of A</returns>
        public static double DiagProduct(this double[,] A)
        {
            if (A == null)
                throw new Exception("Matrix in DiagProduct is not valid");
            double prod = A[0, 0];
            for (int i = 1; i < A.GetLength(0); i++)
            {
                prod *= A[i, i];
            }
            return prod;
        }
        #endregion

        //========================================================================
        #region Multiply (matmul)

        /// <summary>
        /// Replace 'res' by mat-vec mutiplication of rectangular matrix A and column
        /// matrix b. Alternatively, the function can return the dot product of row
        /// 'row' of A and b.
        /// </summary>
        /// <remarks>rowStp are not included in the transpose.</remarks>
        /// <param name="A">Double array A</param>
        /// <param name="b">Double vector to multiply</param>
        /// <param name="res">Returned value of multiplications</param>
        /// <param name="rowStr">Start row in A</param>
        /// <param name="rowStp">End row in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns res = A*b</returns>
        public static double[] MatMul(this double[,] A, double[] b, ref double[] res, int rowStr = 0, int rowStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? (transposed) ? A.GetLength(1) : A.GetLength(0) : rowStp;
            if (res == null)
                res = new double[rowStp - rowStr];
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        double tmp = 0;
                        for (int j = 0; j < A.GetLength(0); j++)
                            tmp += A[j, i] * b[j];
                        res[i - rowStr] = tmp;
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        double tmp = 0;
                        for (int j = 0; j < A.GetLength(1); j++)
                            tmp += A[i, j] * b[j];
                        res[i - rowStr] = tmp;
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return res;
        }

        /// <summary>
        /// Replace 'res' by mat-vec mutiplication of rectangular matrix A and column
        /// matrix b. Alternatively, the function can return the dot product of row
        /// 'row' of A and b.
        /// </summary>
        /// <remarks>rowStp are not included in the transpose.</remarks>
        /// <param name="A">Double array A</param>
        /// <param name="b">Double vector to multiply</param>
        /// <param name="res">Returned value of multiplications</param>
        /// <param name="rowStr">Start row in A</param>
        /// <param name="rowStp">End row in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns res = A*b</returns>
        public static double[] MatMul(this double[][] A, double[] b, ref double[] res, int rowStr = 0, int rowStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? (transposed) ? A[0].Length : A.Length : rowStp;
            if (res == null)
                res = new double[rowStp - rowStr];
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        double tmp = 0;
                        for (int j = 0; j < A.Length; j++)
                            tmp += A[j][i] * b[j];
                        res[i - rowStr] = tmp;
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        double tmp = 0;
                        for (int j = 0; j < A[0].Length; j++)
                            tmp += A[i][j] * b[j];
                        res[i - rowStr] = tmp;
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return res;
        }

        /// <summary>
        /// Multiply two rectangular double matrices A and B and copy result to C.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Double array A</param>
        /// <param name="B">Double array B</param>
        /// <param name="C">Double array C</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">Ending row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">Ending column in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns C = A*B</returns>
        public static double[,] MatMul(this double[,] A, double[,] B, ref double[,] C,
                    int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            colStp = (colStp == -1) ? (transposed) ? B.GetLength(0) : B.GetLength(1) : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;
            C = (C == null) ? new double[m, n] : C;
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[j, k];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[k, j];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return C;
        }

        /// <summary>
        /// Multiply two rectangular double matrices A and B and copy result to C.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Double array A</param>
        /// <param name="B">Double jagged array B</param>
        /// <param name="C">Double array C</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">Ending row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">Ending column in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns C = A*B</returns>
        public static double[,] MatMul(this double[,] A, double[][] B, ref double[,] C,
                    int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            colStp = (colStp == -1) ? (transposed) ? B.Length : B[0].Length : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;
            C = (C == null) ? new double[m, n] : C;
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[j][k];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[k][j];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return C;
        }

        /// <summary>
        /// Multiply two rectangular double matrices A and B and copy result to C.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Double jagged array A</param>
        /// <param name="B">Double array B</param>
        /// <param name="C">Double array C</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">Ending row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">Ending column in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns C = A*B</returns>
        public static double[,] MatMul(this double[][] A, double[,] B, ref double[,] C,
                    int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.Length : rowStp;
            colStp = (colStp == -1) ? (transposed) ? B.GetLength(0) : B.GetLength(1) : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;
            C = (C == null) ? new double[m, n] : C;
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A[0].Length; k++)
                            {
                                tmp += A[i][k] * B[j, k];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A[0].Length; k++)
                            {
                                tmp += A[i][k] * B[k, j];
                            }
                            C[i - rowStr, j - colStr] = tmp;
                        }
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return C;
        }
        /// <summary>
        /// Multiply two rectangular double matrices A and B and copy result to C.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Double jagged array A</param>
        /// <param name="B">Double jagged array B</param>
        /// <param name="C">Double jagged array C</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">End row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns C = A*B</returns>
        public static double[][] MatMul(this double[][] A, double[][] B, ref double[][] C,
                    int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.Length : rowStp;
            colStp = (colStp == -1) ? (transposed) ? B.Length : B[0].Length : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;
            C = (C == null) ? Jag.NewDoubleJagged(m, n) : C;
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A[0].Length; k++)
                            {
                                tmp += A[i][k] * B[j][k];
                            }
                            C[i - rowStr][j - colStr] = tmp;
                        }
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A[0].Length; k++)
                            {
                                tmp += A[i][k] * B[k][j];
                            }
                            C[i - rowStr][j - colStr] = tmp;
                        }
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return C;
        }

        /// <summary>
        /// Multiply two rectangular double matrices A and B and copy result to C.
        /// </summary>
        /// <remarks>rowStp/colStp are not included in the transpose.</remarks>
        /// <param name="A">Double array A</param>
        /// <param name="B">Double array B</param>
        /// <param name="C">Double jagged array C</param>
        /// <param name="rowStr">Starting row in A</param>
        /// <param name="rowStp">End row in A+1</param>
        /// <param name="colStr">Starting column in A</param>
        /// <param name="colStp">End column in A+1</param>
        /// <param name="transposed">True if transposed A</param>
        /// <returns>Returns C = A*B</returns>
        public static double[][] MatMul(this double[,] A, double[,] B, ref double[][] C,
                    int rowStr = 0, int rowStp = -1, int colStr = 0, int colStp = -1, bool transposed = false)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            colStp = (colStp == -1) ? (transposed) ? B.GetLength(0) : B.GetLength(1) : colStp;
            int m = rowStp - rowStr;
            int n = colStp - colStr;
            C = (C == null) ? Jag.NewDoubleJagged(m, n) : C;
            try
            {
                if (transposed)
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[j, k];
                            }
                            C[i - rowStr][j - colStr] = tmp;
                        }
                    }
                }
                else
                {
                    for (int i = rowStr; i < rowStp; i++)
                    {
                        for (int j = colStr; j < colStp; j++)
                        {
                            double tmp = 0.0;
                            for (int k = 0; k < A.GetLength(1); k++)
                            {
                                tmp += A[i, k] * B[k, j];
                            }
                            C[i - rowStr][j - colStr] = tmp;
                        }
                    }
                }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return C;
        }

        /// <summary>
        /// Multiply the double matrix A time the matrix B stored in Sparse format. The 
        /// multiplication A·B is returned in a new matrix. 
        /// </summary>
        /// <param name="A">Dense matrix A</param>
        /// <param name="B">Sparse matrix B</param>
        /// <param name="rowStr">Starting first row in A</param>
        /// <param name="rowStp">Ending first row in A+1</param>
        /// <returns>Returns A·B</returns>
        public static double[,] MatMul(this double[,] A, Sparse B, int rowStr = 0, int rowStp = -1)
        {
            rowStp = (rowStp == -1) ? A.GetLength(0) : rowStp;
            B = B.Transpose();
            int m = rowStp - rowStr;
            int n = B.NumRow;
            double[,] res = new double[m, n];
            try
            {
                for (int i = rowStr; i < rowStp; i++)
                    for (int j = 0; j < B.NumRow; j++)
                    {
                        double sum = 0;
                        for (int k = B.Idr[j]; k < B.Idr[j + 1]; k++)
                            sum += A[i, B.Col[k]] * B.Cmp[k];
                        res[i - rowStr, j] = sum;
                    }
            }
            catch (Exception e) { throw new Exception("Error in MatMul: " + e.Message); }
            return res;
        }
        #endregion

        //========================================================================
        #region Special matrices
        /// <summary>
        /// Compute the determinant of a square or
        /// rectangular (n + 1 = row) matrix. The matrix A may be changed.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <returns>The value of the determinant</returns>
        public static double Det(this double[,] A)
        {
            int m, n;
            int[] L = null;
            double d;
            double[] B; double[,] tmp;

            m = A.GetLength(0);
            n = A.GetLength(1);
            if (m < 1 || n - m > 1 || n < m)
                throw new ArrayTypeMismatchException("Matrix in Det is not valid");

            if (m == n)
            {
                switch (m)
                {
                    case 1: return A[0, 0];
                    case 2: return A[0, 0] * A[1, 1] - A[0, 1] * A[1, 0];
                    case 3: return A[0, 0] * (A[1, 1] * A[2, 2] - A[1, 2] * A[2, 1])
                                 - A[0, 1] * (A[1, 0] * A[2, 2] - A[1, 2] * A[2, 0])
                                 + A[0, 2] * (A[1, 0] * A[2, 1] - A[1, 1] * A[2, 0]);
                    default:
                        L = null;
                        d = 1.0;
                        if (NumMethods.LUdcmp(A, ref L, ref d))
                            return d * A.DiagProduct();
                        else
                            return 0.0;
                }
            }
            else
            {
                B = new double[n];
                tmp = new double[n, n];
                switch (n) // space is n
                {
                    case 2:
                        B[0] = A[0, 1];
                        B[1] = -A[0, 0];
                        break;
                    case 3:
                        B[0] = A[0, 1] * A[1, 2] - A[0, 2] * A[1, 1];
                        B[1] = A[0, 2] * A[1, 0] - A[0, 0] * A[1, 2];
                        B[2] = A[0, 0] * A[1, 1] - A[0, 1] * A[1, 0];
                        break;
                }
                for (int i = 0; i < m; i++)
                    for (int j = 0; j < n; j++)
                        tmp[j, i + 1] = A[i, j];
                return Vec.Norm(Calc.NorPlan(tmp, 0, 1.0, ref B, false), 0);
            }
        }

        /// <summary>
        /// Make matrix Inverse of the matrix A. If scale is true perform diagonal
        /// prescaling first. If permut is true introduce a permutation matrix.
        /// </summary>
        /// <remarks>A has to be square - no error is checked.</remarks>
        /// <param name="A">Array of doubles</param>
        /// <param name="det">Determinant returned - if not needed use other signature</param>
        /// <param name="scale">if true perform diagonal prescaling first</param>
        /// <param name="permut">if true introduce a permutation matrix</param>
        /// <returns>Inverse of A</returns>
        public static double[,] Invert(this double[,] A, ref double det, bool scale = false, bool permut = false)
        {
            int n = A.GetLength(0);
            double[,] B = Init(new double[n, n], 0.0);
            double[] col; int[] indx; double t;
            indx = null; t = 1.0;
            col = new double[n];

            det = 0.0;
            double[] row = null;

            // regularization
            if (permut)
            {
                double eps = A[0, 0];
                for (int i = 1; i < n; i++)
                    eps = Math.Max(eps, Math.Abs(A[i, i]));
                double perm = permut ? Math.Sign(A[0, 0]) *
                    Math.Min(1.0, Math.Max(1.0E-12, eps * 1.0E-16)) : 0.0;
                eps *= 1.0E-16;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                        A[i, j] = Math.Abs(A[i, j]) > eps ? A[i, j] : 0.0;
                    A[i, i] += perm;
                }
            }
            if (scale)
            {
                row = new double[n];
                A = A.Normalize(null, row);
            }
            if (n < 4)
            {
                det = A.Det();
                if (Math.Abs(det) < 1.0E-16)
                    throw new Exception("Matrix in Inverse is singular");
                double pinv = 1.0 / det;
                switch (n)
                {
                    case 1: B[0, 0] = 1.0; break;
                    case 2:
                        B[0, 0] = A[1, 1]; B[0, 1] = -A[0, 1];
                        B[1, 0] = -A[1, 0]; B[1, 1] = A[0, 0];
                        break;
                    case 3:
                        B[0, 0] = A[1, 1] * A[2, 2] - A[1, 2] * A[2, 1];
                        B[0, 1] = A[0, 2] * A[2, 1] - A[0, 1] * A[2, 2];
                        B[0, 2] = A[0, 1] * A[1, 2] - A[0, 2] * A[1, 1];
                        B[1, 0] = A[1, 2] * A[2, 0] - A[1, 0] * A[2, 2];
                        B[1, 1] = A[0, 0] * A[2, 2] - A[0, 2] * A[2, 0];
                        B[1, 2] = A[0, 2] * A[1, 0] - A[0, 0] * A[1, 2];
                        B[2, 0] = A[1, 0] * A[2, 1] - A[1, 1] * A[2, 0];
                        B[2, 1] = A[0, 1] * A[2, 0] - A[0, 0] * A[2, 1];
                        B[2, 2] = A[0, 0] * A[1, 1] - A[0, 1] * A[1, 0];
                        break;
                }
                B = B.Multiply(pinv);
            }
            else if (NumMethods.LUdcmp(A, ref indx, ref t))
            {
                for (int j = 0; j < n; j++)
                {
                    Vec.Init(col, 0.0);
                    col[j] = 1.0;
                    NumMethods.LUbksb(A, indx, col);
                    Vec.CopyTo(col, B, -1, j);
                }
                det = t * A.DiagProduct();
            }
            else
            {
                throw new Exception("Matrix in Inverse is singular");
            }
            if (scale)
            {
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        B[j, i] *= row[i];
            }
            return A = B;
        }

        /// <summary>
        /// Make matrix Inverse of the matrix A. If scale is true perform diagonal
        /// prescaling first. If permut is true introduce a permutation matrix.
        /// </summary>
        /// <remarks>A has to be square - no error is checked.</remarks>
        /// <param name="A">Array of doubles</param>
        /// <param name="scale">if true perform diagonal prescaling first</param>
        /// <param name="permut">if true introduce a permutation matrix</param>
        /// <returns>Inverse of A</returns>
        public static double[,] Invert(this double[,] A, bool scale = false, bool permut = false)
        {
            int n = A.GetLength(0);
            double[,] B = Init(new double[n, n], 0.0);
            int[] indx = null; double t = 1.0;
            double[] col = new double[n];
            double[] row = null;

            // regularization
            if (permut)
            {
                double eps = A[0, 0];
                for (int i = 1; i < n; i++)
                    eps = Math.Max(eps, Math.Abs(A[i, i]));
                double perm = permut ? Math.Sign(A[0, 0]) *
                    Math.Min(1.0, Math.Max(1.0E-12, eps * 1.0E-16)) : 0.0;
                eps *= 1.0E-16;
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                        A[i, j] = Math.Abs(A[i, j]) > eps ? A[i, j] : 0.0;
                    A[i, i] += perm;
                }
            }
            if (scale)
            {
                row = new double[n];
                A = A.Normalize(null, row);
            }
            if (NumMethods.LUdcmp(A, ref indx, ref t))
            {
                for (int j = 0; j < n; j++)
                {
                    Vec.Init(col, 0.0);
                    col[j] = 1.0;
                    NumMethods.LUbksb(A, indx, col);
                    if (scale)
                        col = Vec.Multiply(col, row[j]);
                    Vec.CopyTo(col, B, -1, j);
                }
                return A = B;
            }
            else
            {
                throw new Exception("Matrix in Inverse is singular");
            }
        }

        /// <summary>
        /// Find the dimensions of the blocks in block diagonal matrix D.
        /// </summary>
        /// <param name="D">Array of doubles</param>
        /// <returns>List of dimensions of blocks</returns>
        public static List<int> FindBlocks(this double[,] D)
        {
            int n = D.GetLength(0);
            int m = D.GetLength(1);
            if (n != m)
                throw new Exception("Matrix in FindBlocks is not square");
            int old = 0, cur = 0;
            List<int> dim = new List<int>();

            for (int i = 0; i < n; i++)
            {
                for (int j = i; j < m; j++)
                    cur = (D[i, j] != 0.0) ? Math.Max(cur, j) : cur;
                if (cur == i)
                {
                    dim.Add(cur - old + 1);
                    old = i + 1; cur = old;
                }
            }
            return dim;
        }

        /// <summary>
        /// Return the Cholesky factorization of a symmetric square matrix A in L case.
        /// </summary>
        /// <remarks>Only modifies the matrix if scale = true.</remarks>
        /// <param name="A">Array of doubles</param>
        /// <param name="scale">if true perform diagonal prescaling first</param>
        /// <param name="permut">if true introduce a permutation matrix</param>
        /// <param name="lower">If lower otherwise upper</param>
        /// <returns>The Cholesky decomposition of A</returns>
        public static double[,] Cholesky(this double[,] A, bool scale = false, bool permut = false, bool lower = true)
        {
            int n = A.GetLength(0);
            double[,] L = new double[n, n];
            double scl = 1.0;
            scl = Dense.Norm(A, 0);
            scl = (scl <= 0) ? 1.0 : scl;
            if (scale)
                Dense.Divide(A, scl);
            scl = Math.Sqrt(scl);
            if (lower)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < i + 1; j++)
                    {
                        double sum = 0.0;
                        for (int k = 0; k < j; k++) sum += L[i, k] * L[j, k];
                        L[i, j] = (i == j) ? Math.Sqrt(A[i, i] - sum) :
                            (L[j, j] != 0.0) ? (A[i, j] - sum) / L[j, j] : 0.0;
                    }
                }
                if (scale)
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < i + 1; j++)
                            L[i, j] *= scl;
            }
            else
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < i + 1; j++)
                    {
                        double sum = 0.0;
                        for (int k = 0; k < j; k++) sum += L[k, i] * L[k, j];
                        L[j, i] = (i == j) ? Math.Sqrt(A[i, i] - sum) :
                            (L[j, j] != 0.0) ? (A[j, i] - sum) / L[j, j] : 0.0;
                    }
                }
                if (scale)
                    for (int i = 0; i < n; i++)
                        for (int j = 0; j < i + 1; j++)
                            L[j, i] *= scl;
            }
            return L;
        }

        /// <summary>
        /// Return the square root of square matrix A of double values.
        /// </summary>
        /// <param name="A">Input matrix for which a square root is found</param>
        /// <param name="scale">Scale to avoid rounding overflow</param>
        /// <param name="permut">Premutation to use</param>
        /// <returns>Square root matrix B = B*B</returns>
        public static double[,] Sqrt(this double[,] A, bool scale = false, bool permut = false)
        {
            int n = A.GetLength(0);
            int iter;
            double[,] Ap = Diagonal(new double[n, n], 1.0);
            double[,] inc = new double[n, n];
            double[,] B = new double[n, n];
            double[,] C = new double[n, n];
            double[,] E = new double[n, n];
            double[,] F = new double[n, n];
            double[,] G = new double[n, n];
            double scale1 = 1.0;
            if (scale) A.Divide(scale1 = A.Norm(1));
            // initial guess:
            inc = Ap.Plus(A, ref inc).Multiply(2.0);
            G = A.CopyTo(ref G).Multiply(16.0);
            E = Ap.Minus(A, ref E);
            // iterate
            for (iter = 0; iter < 21; iter++)
            {
                B = inc.CopyTo(ref B);
                F = E.CopyTo(ref F);
                E = F.MatMul(B.Invert(), ref C).MatMul(F, ref E).Multiply(-1.0); // gradient step
                inc = inc.Plus(E.Multiply(2.0, ref F), ref inc);
                if (inc.MatMul(inc, ref F).Minus(G, ref B).Norm(1) < 1.0E-12) break;
            }
            if (iter == 21) throw new Exception("No convergence in Dense Sqrt");
            return inc.Multiply(Math.Sqrt(scale1) / 4.0);
        }
        #endregion

        //========================================================================
        #region Nomralization and addition

        /// <summary>
        /// Normalize the rectangular double matrix A (not necessary square), 
        /// the rectangular rhs matrix and the vector norm. If inverse = TRUE, applies
        /// normalizations in reverse.
        /// </summary>
        /// <param name="A">Array of doubles</param>
        /// <param name="rhs">Right hand side scaled with A</param>
        /// <param name="norm">Vector of norms</param>
        /// <param name="inverse">if true use inverse</param>
        /// <returns>A = Normalized array</returns>
        public static double[,] Normalize(this double[,] A, double[] rhs = null, double[] norm = null, bool inverse = false)
        {
            int m = A.GetLength(0);
            int n = A.GetLength(1);

            if (inverse)
            {
                if (norm == null) return null;
                for (int i = 0; i < m; i++)
                {
                    for (int j = 0; j < n; j++)
                        A[i, j] /= norm[i];
                    if (rhs != null) rhs[i] /= norm[i];
                }
            }
            else
            {
                for (int i = 0; i < m; i++)
                {
                    double sum1 = 0.0, sum2;
                    for (int j = 0; j < n; j++)
                        sum1 += A[i, j] * A[i, j];
                    sum2 = Math.Sqrt(sum1);
                    if (sum2 <= 1.0E-16) continue;
                    sum2 = 1.0 / sum2;
                    for (int j = 0; j < n; j++)
                        A[i, j] *= sum2;
                    if (rhs != null) rhs[i] *= sum2;
                    if (norm != null) norm[i] = sum2;
                }
            }
            return A;
        }

        /// <summary>
        /// Add real to element D[rowStr, colStr] of the array (for a single float/double).
        /// </summary>
        /// <param name="D">Array of doubles</param>
        /// <param name="a">Double value to add to the (row, col) of D</param>
        /// <param name="rowStr">Row to add</param>
        /// <param name="colStr">Column to add</param>
        /// <param name="filter">Filter of 'small' numbers not to add</param>
        public static void Add(this double[,] D, double a, int rowStr = 0, int colStr = 0, double filter = 0.0)
        {
            if (Math.Abs(a) > filter) D[rowStr, colStr] += a;
        }

        /// <summary>
        /// Add 'A' to array 'D' beginning at array element D[rowStr, colStr], either
        /// directly or transposed.
        /// </summary>
        /// <param name="D">Array of doubles</param>
        /// <param name="A">Array of doubles</param>
        /// <param name="rowStr">Row to start add</param>
        /// <param name="colStr">Column to start add</param>
        /// <param name="filter">Filter for numbers approaching 0.0</param>
        /// <param name="transposed">Take routine A in transpose</param>
        public static void Add(this double[,] D, double[,] A, int rowStr = 0, int colStr = 0,
                                          double filter = 0.0, bool transposed = false)
        {
            if (A == null) return;
            int m = A.GetLength(0), n = A.GetLength(1);

            for (int i = 0; i < m; i++)
                for (int j = 0; j < n; j++)
                    if (Math.Abs(A[i, j]) > filter)
                        D[(transposed) ? j + rowStr : i + rowStr,
                          (transposed) ? i + colStr : j + colStr] += A[i, j];
        }
        #endregion

        //========================================================================
        #region Other functions

        /// <summary>
        /// Convert the single rectangular array, D, to a Sparse type. Every element
        /// of the array is stored *AS IS* - this is a dense Sparse format.
        /// </summary>
        /// <param name="D">Array of doubles</param>
        /// <param name="filter">Filter not to copy small doubles</param>
        /// <returns>Sparse array</returns>
        public static Sparse ToSparse(this double[,] D, double filter = 0.0, bool check = false, bool transposed = false)
        {
            Sparse B;

            int m = D.GetLength(0);
            int n = D.GetLength(1);
            int length = m * n;
            B = new Sparse(length, length, m, length, n, m, false);
            int cur = 0;
            for (int i = 0; i < m; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    B.Cmp[cur] = D[i, j];
                    B.Col[cur] = j;
                    cur++;
                }
                B.Idr[i + 1] = cur;
            }
            return B;
        }

        /// <summary>
        /// Write the array to file.
        /// </summary>
        /// <param name="A">Array of doubles to write</param>
        /// <param name="stream">Stream to use</param>
        /// <param name="rowStr">First row to write</param>
        /// <param name="rowStp">Last row to write</param>
        public static void Write(this double[,] A, StreamWriter stream, int rowStr = -1, int rowStp = -1)
        {
            rowStr = (rowStr < 0) ? 0 : rowStr;
            rowStp = (rowStp < 0) ? A.GetLength(0) : rowStp;

            for (int i = rowStr; i < rowStp; i++)
            {
                string ss = string.Format("{0,3:G}", i);
                for (int j = 0; j < A.GetLength(1); j++)
                    ss += string.Format("{0,24:0.0000000000000000E+00}", A[i, j]);
                stream.WriteLine(ss);
            }
        }

        #endregion
    }
}
