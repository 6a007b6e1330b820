using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Synevan.Numeric
{
    /// <summary>
    /// This module performs operations on vectors stored as arrays (double[], int[])
    /// and on sparse vectors stored as dictionaries (row, value). Operations with two
    /// operands and no result argument work in place on the first operand and return it;
    /// operations with a result argument write to the result (created when null).
    /// </summary>
    public static class Vec
    {
        //========================================================================
        #region Initialization - create or initialize an array to one value
        /// <summary>
        /// Initialize all elements of vector a with value.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="value">Value to initialize</param>
        /// <returns>Initialized vector</returns>
        public static double[] Init(this double[] a, double value = 0.0)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = value;
            return a;
        }

        /// <summary>
        /// Initialize all elements of vector a with value.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <param name="value">Value to initialize</param>
        /// <returns>Initialized vector</returns>
        public static int[] Init(this int[] a, int value = 0)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = value;
            return a;
        }

        /// <summary>
        /// Resize vector a to length n. Kept entries are copied, new entries are set to value.
        /// </summary>
        /// <param name="a">Vector of doubles (may be null)</param>
        /// <param name="n">New length</param>
        /// <param name="value">Value of the new entries</param>
        /// <returns>Vector of length n</returns>
        public static double[] ReNew(double[] a, int n, double value = 0.0)
        {
            if (a != null && a.Length == n) return a;
            double[] res = new double[n];
            int m = (a == null) ? 0 : Math.Min(a.Length, n);
            for (int i = 0; i < m; i++)
                res[i] = a[i];
            for (int i = m; i < n; i++)
                res[i] = value;
            return res;
        }

        /// <summary>
        /// Resize vector a to length n. Kept entries are copied, new entries are set to value.
        /// </summary>
        /// <param name="a">Vector of integers (may be null)</param>
        /// <param name="n">New length</param>
        /// <param name="value">Value of the new entries</param>
        /// <returns>Vector of length n</returns>
        public static int[] ReNew(int[] a, int n, int value = 0)
        {
            if (a != null && a.Length == n) return a;
            int[] res = new int[n];
            int m = (a == null) ? 0 : Math.Min(a.Length, n);
            for (int i = 0; i < m; i++)
                res[i] = a[i];
            for (int i = m; i < n; i++)
                res[i] = value;
            return res;
        }
        #endregion

        //========================================================================
        #region Copy
        /// <summary>
        /// Copy the entries str..stp-1 of a to b, starting at the first entry of b.
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="b">Target vector (created when null or too short)</param>
        /// <param name="str">First entry of a to copy</param>
        /// <param name="stp">End entry of a+1 (-1 = length of a)</param>
        /// <returns>b</returns>
        public static double[] CopyTo(this double[] a, double[] b, int str = 0, int stp = -1)
        {
            return CopyTo(a, b, str, stp, -str, 0.0, 1.0);
        }

        /// <summary>
        /// Copy the entries str..stp-1 of a to b with offset ofs: b[i+ofs] = keep*b[i+ofs] + factor*a[i].
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="b">Target vector (created when null or too short)</param>
        /// <param name="str">First entry of a to copy</param>
        /// <param name="stp">End entry of a+1 (-1 = length of a)</param>
        /// <param name="ofs">Offset added to the index in a to give the index in b</param>
        /// <param name="keep">Factor on the existing entries of b</param>
        /// <param name="factor">Factor on the copied entries of a</param>
        /// <returns>b</returns>
        public static double[] CopyTo(this double[] a, double[] b, int str, int stp, int ofs, double keep = 0.0, double factor = 1.0)
        {
            stp = (stp == -1) ? a.Length : stp;
            if (b == null || b.Length < stp + ofs)
                b = ReNew(b, Math.Max(stp + ofs, 0));
            for (int i = str; i < stp; i++)
                b[i + ofs] = keep * b[i + ofs] + factor * a[i];
            return b;
        }

        /// <summary>
        /// Copy the entries str..stp-1 of a to b, starting at the first entry of b.
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="b">Target vector (created when null or too short)</param>
        /// <param name="str">First entry of a to copy</param>
        /// <param name="stp">End entry of a+1 (-1 = length of a)</param>
        /// <returns>b</returns>
        public static double[] CopyTo(this double[] a, ref double[] b, int str = 0, int stp = -1)
        {
            b = CopyTo(a, b, str, stp);
            return b;
        }

        /// <summary>
        /// Copy the entries str..stp-1 of a to b, starting at the first entry of b.
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="b">Target vector (created when null or too short)</param>
        /// <param name="str">First entry of a to copy</param>
        /// <param name="stp">End entry of a+1 (-1 = length of a)</param>
        /// <returns>b</returns>
        public static int[] CopyTo(this int[] a, int[] b, int str = 0, int stp = -1)
        {
            stp = (stp == -1) ? a.Length : stp;
            if (b == null || b.Length < stp - str)
                b = ReNew(b, stp - str);
            for (int i = str; i < stp; i++)
                b[i - str] = a[i];
            return b;
        }

        /// <summary>
        /// Copy the entries str..stp-1 of a to b, starting at the first entry of b.
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="b">Target vector (created when null or too short)</param>
        /// <param name="str">First entry of a to copy</param>
        /// <param name="stp">End entry of a+1 (-1 = length of a)</param>
        /// <returns>b</returns>
        public static int[] CopyTo(this int[] a, ref int[] b, int str = 0, int stp = -1)
        {
            b = CopyTo(a, b, str, stp);
            return b;
        }

        /// <summary>
        /// Copy vector a to a row (or, when row is -1 and col is set, a column) of matrix A.
        /// </summary>
        /// <param name="a">Source vector</param>
        /// <param name="A">Target matrix</param>
        /// <param name="row">Row of A (-1 = first row unless col is set)</param>
        /// <param name="col">Column of A (-1 = copy to a row)</param>
        /// <returns>A</returns>
        public static double[,] CopyTo(this double[] a, double[,] A, int row = -1, int col = -1)
        {
            if (row == -1 && col >= 0)
            {
                int m = Math.Min(a.Length, A.GetLength(0));
                for (int i = 0; i < m; i++)
                    A[i, col] = a[i];
            }
            else
            {
                row = (row == -1) ? 0 : row;
                int n = Math.Min(a.Length, A.GetLength(1));
                for (int j = 0; j < n; j++)
                    A[row, j] = a[j];
            }
            return A;
        }

        /// <summary>
        /// Return the entries of a selected by map: res[i] = a[map[i]].
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="map">Indexes in a of the kept entries</param>
        /// <returns>Shrunk vector</returns>
        public static double[] Shrink(double[] a, int[] map)
        {
            if (a == null || map == null) return a;
            double[] res = new double[map.Length];
            for (int i = 0; i < map.Length; i++)
                res[i] = a[map[i]];
            return res;
        }

        /// <summary>
        /// Swap the entries i and j of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="i">First index</param>
        /// <param name="j">Second index</param>
        /// <returns>a with swapped entries</returns>
        public static double[] SwapValues(double[] a, int i, int j)
        {
            double tmp = a[i];
            a[i] = a[j];
            a[j] = tmp;
            return a;
        }

        /// <summary>
        /// Convert the vector of integers a to doubles.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <returns>Vector of doubles</returns>
        public static double[] ToDouble(int[] a)
        {
            double[] res = new double[a.Length];
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i];
            return res;
        }
        #endregion

        //========================================================================
        #region Basic vector operations
        /// <summary>
        /// Add b to a in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector to add</param>
        /// <returns>a + b in a</returns>
        public static double[] Plus(this double[] a, double[] b)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] += b[i];
            return a;
        }

        /// <summary>
        /// Sum of a and b stored in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector to add</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>a + b in res</returns>
        public static double[] Plus(this double[] a, double[] b, double[] res)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i] + b[i];
            return res;
        }

        /// <summary>
        /// Add b to the entries str.. of a in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector to add</param>
        /// <param name="str">Entry of a where b starts</param>
        /// <returns>a + b in a</returns>
        public static double[] Add(this double[] a, double[] b, int str = 0)
        {
            for (int i = 0; i < b.Length; i++)
                a[str + i] += b[i];
            return a;
        }

        /// <summary>
        /// Add the value s to all entries of a in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="s">Value to add</param>
        /// <returns>a + s in a</returns>
        public static double[] Plus(this double[] a, double s)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] += s;
            return a;
        }

        /// <summary>
        /// Add the entries of b to the entries idx of a: res[idx[k]] = a[idx[k]] + b[k],
        /// or res[idx[k]] = b[k] when replace is true.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Values to add</param>
        /// <param name="idx">Indexes in a of the values of b</param>
        /// <param name="res">Result (created as a copy of a when null)</param>
        /// <param name="replace">Replace the entries instead of adding</param>
        /// <returns>res</returns>
        public static double[] Plus(this double[] a, double[] b, int[] idx, double[] res, bool replace = false)
        {
            if (res == null) res = CopyTo(a, new double[a.Length]);
            for (int k = 0; k < idx.Length; k++)
            {
                int i = idx[k];
                if (i < 0) continue;
                res[i] = (replace ? 0.0 : a[i]) + b[k];
            }
            return res;
        }

        /// <summary>
        /// Difference of a and b stored in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector to subtract</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>a - b in res</returns>
        public static double[] Minus(this double[] a, double[] b, double[] res = null)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i] - b[i];
            return res;
        }

        /// <summary>
        /// Subtract the value s from all entries of a in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="s">Value to subtract</param>
        /// <returns>a - s in a</returns>
        public static double[] Minus(this double[] a, double s)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] -= s;
            return a;
        }

        /// <summary>
        /// Difference of a and b stored in res.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <param name="b">Vector to subtract</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>a - b in res</returns>
        public static int[] Minus(this int[] a, int[] b, int[] res = null)
        {
            res = (res == null) ? new int[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i] - b[i];
            return res;
        }

        /// <summary>
        /// Multiply a by factor in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="factor">Factor to multiply</param>
        /// <returns>a scaled by factor</returns>
        public static double[] Multiply(this double[] a, double factor)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] *= factor;
            return a;
        }

        /// <summary>
        /// Multiply a by factor and store in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="factor">Factor to multiply</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>a scaled by factor in res</returns>
        public static double[] Multiply(this double[] a, double factor, double[] res)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i] * factor;
            return res;
        }

        /// <summary>
        /// Multiply a by b entry by entry in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Factors of the entries</param>
        /// <returns>a scaled by b</returns>
        public static double[] Multiply(this double[] a, double[] b)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] *= b[i];
            return a;
        }

        /// <summary>
        /// Multiply a by b entry by entry and store in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Factors of the entries</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>a scaled by b in res</returns>
        public static double[] Multiply(this double[] a, double[] b, ref double[] res)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = a[i] * b[i];
            return res;
        }

        /// <summary>
        /// Multiply a by factor in place (same as Multiply).
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="factor">Scale factor</param>
        /// <returns>a scaled by factor</returns>
        public static double[] Scale(this double[] a, double factor)
        {
            return Multiply(a, factor);
        }

        /// <summary>
        /// Divide a by factor in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="factor">Divide factor</param>
        /// <returns>a divided by factor</returns>
        public static double[] Divide(this double[] a, double factor)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] /= factor;
            return a;
        }

        /// <summary>
        /// Change the sign of a in place.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>-a in a</returns>
        public static double[] Negate(this double[] a)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = -a[i];
            return a;
        }

        /// <summary>
        /// Replace the entries of a by their absolute values.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>|a| in a</returns>
        public static double[] Abs(this double[] a)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = Math.Abs(a[i]);
            return a;
        }

        /// <summary>
        /// Replace the entries of a by their absolute values.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <returns>|a| in a</returns>
        public static int[] Abs(this int[] a)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = Math.Abs(a[i]);
            return a;
        }

        /// <summary>
        /// Entry by entry maximum of a and b stored in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector of doubles</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>max(a, b) in res</returns>
        public static double[] Max(this double[] a, double[] b, double[] res = null)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = Math.Max(a[i], b[i]);
            return res;
        }

        /// <summary>
        /// Entry by entry minimum of a and b stored in res.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector of doubles</param>
        /// <param name="res">Result (created when null)</param>
        /// <returns>min(a, b) in res</returns>
        public static double[] Min(this double[] a, double[] b, double[] res = null)
        {
            res = (res == null) ? new double[a.Length] : res;
            for (int i = 0; i < a.Length; i++)
                res[i] = Math.Min(a[i], b[i]);
            return res;
        }

        /// <summary>
        /// Product of the vector a and the jagged matrix M: res = a·M, or res = M·a when transposed.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="M">Jagged matrix</param>
        /// <param name="res">Result (created when null)</param>
        /// <param name="str">First entry of res</param>
        /// <param name="stp">End entry of res+1</param>
        /// <param name="transposed">True for M·a</param>
        /// <param name="check">Check that the lengths of a and M agree</param>
        /// <returns>a·M in res</returns>
        public static double[] VecMul(this double[] a, double[][] M, ref double[] res, int str = 0, int stp = -1, bool transposed = false, bool check = false)
        {
            if (check && a.Length != (transposed ? M[0].Length : M.Length))
                throw new ArrayTypeMismatchException("Vector and Matrix are not compliant in VecMul (v x M)");
            return M.MatMul(a, ref res, str, stp, !transposed);
        }
        #endregion

        //========================================================================
        #region Norms, extreme values and comparison
        /// <summary>
        /// Norm of a: 1 = maximum absolute value, otherwise Euclidean norm.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="type">Norm type</param>
        /// <returns>Norm of a</returns>
        public static double Norm(this double[] a, int type = 0)
        {
            double d = 0.0;
            if (type == 1)
            {
                for (int i = 0; i < a.Length; i++)
                    d = Math.Max(d, Math.Abs(a[i]));
                return d;
            }
            for (int i = 0; i < a.Length; i++)
                d += a[i] * a[i];
            return Math.Sqrt(d);
        }

        /// <summary>
        /// Scale a in place to unit norm of the given type (see Norm). A zero vector is not changed.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="type">Norm type</param>
        /// <returns>Normalized a</returns>
        public static double[] Normalize(this double[] a, int type = 0)
        {
            double d = Norm(a, type);
            return (d > 0.0) ? Divide(a, d) : a;
        }

        /// <summary>
        /// Scale a in place to unit Euclidean norm if its norm is larger than tol.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="tol">Smallest norm to normalize</param>
        /// <returns>Normalized a</returns>
        public static double[] Normalize(this double[] a, double tol)
        {
            double d = Norm(a, 0);
            return (d > tol) ? Divide(a, d) : a;
        }

        /// <summary>
        /// Euclidean distance between the points a and b.
        /// </summary>
        /// <param name="a">Point coordinates</param>
        /// <param name="b">Point coordinates</param>
        /// <returns>Distance</returns>
        public static double DistanceTo(this double[] a, double[] b)
        {
            double d = 0.0;
            for (int i = 0; i < a.Length; i++)
                d += (a[i] - b[i]) * (a[i] - b[i]);
            return Math.Sqrt(d);
        }

        /// <summary>
        /// Sum of the entries of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Sum</returns>
        public static double Sum(this double[] a)
        {
            double d = 0.0;
            for (int i = 0; i < a.Length; i++)
                d += a[i];
            return d;
        }

        /// <summary>
        /// Sum of the entries of a.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <returns>Sum</returns>
        public static long Sum(this int[] a)
        {
            long d = 0;
            for (int i = 0; i < a.Length; i++)
                d += a[i];
            return d;
        }

        /// <summary>
        /// Largest entry of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Maximum value</returns>
        public static double MaxVal(this double[] a)
        {
            double d = double.MinValue;
            for (int i = 0; i < a.Length; i++)
                d = Math.Max(d, a[i]);
            return d;
        }

        /// <summary>
        /// Largest entry of a.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <returns>Maximum value</returns>
        public static int MaxVal(this int[] a)
        {
            int d = int.MinValue;
            for (int i = 0; i < a.Length; i++)
                d = Math.Max(d, a[i]);
            return d;
        }

        /// <summary>
        /// Smallest entry of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Minimum value</returns>
        public static double MinVal(this double[] a)
        {
            double d = double.MaxValue;
            for (int i = 0; i < a.Length; i++)
                d = Math.Min(d, a[i]);
            return d;
        }

        /// <summary>
        /// Largest absolute value of the entries of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Maximum absolute value</returns>
        public static double MaxValAbs(this double[] a)
        {
            double d = 0.0;
            for (int i = 0; i < a.Length; i++)
                d = Math.Max(d, Math.Abs(a[i]));
            return d;
        }

        /// <summary>
        /// Largest absolute value of the entries of a.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <returns>Maximum absolute value</returns>
        public static int MaxValAbs(this int[] a)
        {
            int d = 0;
            for (int i = 0; i < a.Length; i++)
                d = Math.Max(d, Math.Abs(a[i]));
            return d;
        }

        /// <summary>
        /// Smallest absolute value of the entries of a.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Minimum absolute value</returns>
        public static double MinValAbs(this double[] a)
        {
            double d = double.MaxValue;
            for (int i = 0; i < a.Length; i++)
                d = Math.Min(d, Math.Abs(a[i]));
            return d;
        }

        /// <summary>
        /// Index of the largest entry of a (first one if several).
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <returns>Index of the maximum</returns>
        public static int MaxIdx(double[] a)
        {
            int k = 0;
            for (int i = 1; i < a.Length; i++)
                if (a[i] > a[k]) k = i;
            return k;
        }

        /// <summary>
        /// Check if a and b have the same length and their entries differ by at most tol.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="b">Vector of doubles</param>
        /// <param name="tol">Tolerance</param>
        /// <returns>True if equal</returns>
        public static bool Equal(this double[] a, double[] b, double tol = 0.0)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (Math.Abs(a[i] - b[i]) > tol) return false;
            return true;
        }

        /// <summary>
        /// Check if a and b have the same length and entries.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <param name="b">Vector of integers</param>
        /// <returns>True if equal</returns>
        public static bool Equal(this int[] a, int[] b)
        {
            if (a == null || b == null) return a == b;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Check if a contains the value.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <param name="value">Value to find</param>
        /// <returns>True if found</returns>
        public static bool Contains(int[] a, int value)
        {
            for (int i = 0; i < a.Length; i++)
                if (a[i] == value) return true;
            return false;
        }
        #endregion

        //========================================================================
        #region Sparse vectors (row, value)
        /// <summary>
        /// Add the value s to row of the sparse vector V, or set it if replace is true.
        /// Values not larger than filter in absolute value are skipped.
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="s">Value</param>
        /// <param name="row">Row of the value</param>
        /// <param name="filter">Filter not to add small values</param>
        /// <param name="replace">Replace the existing value</param>
        public static void Add(this Dictionary<int, double> V, double s, int row, double filter = 0.0, bool replace = false)
        {
            if (Math.Abs(s) > filter)
            {
                double old;
                V[row] = (!replace && V.TryGetValue(row, out old)) ? old + s : s;
            }
        }

        /// <summary>
        /// Add factor times the entries of v to the sparse vector V starting at row rowStr.
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="v">Values</param>
        /// <param name="rowStr">Row of the first value</param>
        /// <param name="filter">Filter not to add small values</param>
        /// <param name="replace">Replace the existing values</param>
        /// <param name="factor">Factor on the values</param>
        public static void Add(this Dictionary<int, double> V, double[] v, int rowStr, double filter = 0.0, bool replace = false, double factor = 1.0)
        {
            if (v == null) return;
            for (int i = 0; i < v.Length; i++)
                Add(V, factor * v[i], rowStr + i, filter, replace);
        }

        /// <summary>
        /// Add factor times the sparse vector W to the sparse vector V with row offset rowStr.
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="W">Sparse vector to add</param>
        /// <param name="rowStr">Row offset</param>
        /// <param name="filter">Filter not to add small values</param>
        /// <param name="replace">Replace the existing values</param>
        /// <param name="factor">Factor on the values</param>
        public static void Add(this Dictionary<int, double> V, Dictionary<int, double> W, int rowStr, double filter = 0.0, bool replace = false, double factor = 1.0)
        {
            if (W == null) return;
            foreach (var item in W)
                Add(V, factor * item.Value, rowStr + item.Key, filter, replace);
        }

        /// <summary>
        /// Multiply the sparse vector V by factor in place.
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="factor">Factor to multiply</param>
        /// <returns>V scaled by factor</returns>
        public static Dictionary<int, double> Multiply(this Dictionary<int, double> V, double factor)
        {
            foreach (int row in V.Keys.ToArray())
                V[row] *= factor;
            return V;
        }

        /// <summary>
        /// Convert the sparse vector V to a vector of length n (rows from n on are skipped).
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="n">Length of the vector</param>
        /// <returns>Vector of doubles</returns>
        public static double[] ToVector(this Dictionary<int, double> V, int n)
        {
            double[] res = new double[n];
            if (V == null) return res;
            foreach (var item in V)
                if (item.Key >= 0 && item.Key < n)
                    res[item.Key] = item.Value;
            return res;
        }

        /// <summary>
        /// Carry the sparse vector V, given by rows of A, over to the columns of A: res = Aᵀ·V.
        /// </summary>
        /// <param name="V">Sparse vector by rows of A</param>
        /// <param name="A">Sparse matrix</param>
        /// <returns>Sparse vector by columns of A</returns>
        public static Dictionary<int, double> SyncWith(this Dictionary<int, double> V, Sparse A)
        {
            var res = new Dictionary<int, double>();
            if (A == null || A.IsEmpty) return res;
            foreach (var item in V)
            {
                int i = item.Key;
                if (i < 0 || i >= A.NumRow) continue;
                for (int k = A.Idr[i]; k < A.Idr[i + 1]; k++)
                    Add(res, A.Cmp[k] * item.Value, A.Col[k], double.NegativeInfinity);
            }
            return res;
        }
        #endregion

        //========================================================================
        #region Write
        /// <summary>
        /// Write the vector to file.
        /// </summary>
        /// <param name="a">Vector of doubles</param>
        /// <param name="stream">Stream to use</param>
        /// <param name="title">Title</param>
        /// <param name="rowStr">First row to write</param>
        /// <param name="rowStp">Last row+1 to write</param>
        public static void Write(this double[] a, StreamWriter stream, string title = "Vector", int rowStr = -1, int rowStp = -1)
        {
            rowStr = (rowStr < 0) ? 0 : rowStr;
            rowStp = (rowStp < 0) ? a.Length : rowStp;
            WriteTitle(stream, title);
            for (int i = rowStr; i < rowStp; i++)
                stream.WriteLine(string.Format("{0,3:G}", i + 1) + string.Format("{0,24:0.0000000000000000E+00}", a[i]));
        }

        /// <summary>
        /// Write the vector to file, numCol values a line.
        /// </summary>
        /// <param name="a">Vector of integers</param>
        /// <param name="stream">Stream to use</param>
        /// <param name="title">Title</param>
        /// <param name="numCol">Number of values a line</param>
        public static void Write(this int[] a, StreamWriter stream, string title = "Vector", int numCol = 1)
        {
            numCol = Math.Max(1, numCol);
            WriteTitle(stream, title);
            for (int i = 0; i < a.Length; i += numCol)
            {
                string str = string.Format("{0,3:G}", i + 1);
                for (int j = i; j < Math.Min(i + numCol, a.Length); j++)
                    str += string.Format("{0,8:G}", a[j]);
                stream.WriteLine(str);
            }
        }

        /// <summary>
        /// Write the sparse vector to file by increasing rows.
        /// </summary>
        /// <param name="V">Sparse vector</param>
        /// <param name="stream">Stream to use</param>
        /// <param name="title">Title</param>
        public static void Write(this Dictionary<int, double> V, StreamWriter stream, string title = "Vector")
        {
            WriteTitle(stream, title);
            foreach (int row in V.Keys.OrderBy(k => k))
                stream.WriteLine(string.Format("{0,3:G}", row + 1) + string.Format("{0,24:0.0000000000000000E+00}", V[row]));
        }

        internal static void WriteTitle(StreamWriter stream, string title)
        {
            string line = "--------------------------------------------------------------------------------";
            stream.WriteLine("");
            stream.WriteLine(line);
            stream.WriteLine(title);
            stream.WriteLine(line);
        }
        #endregion
    }
}
