using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Synevan.Numeric
{
	public static class Extensions
	{
		const double PI2 = 2.0 * Math.PI;

		/// <summary>
		/// Accuracy of ToString() measured in number of digits
		/// </summary>
		public static int Digits { get; set; }

		static Extensions()
		{
			// Two decimal places by default for Round and ToRoundedString.
			Digits = 2;
		}

		/// <summary>
		/// Given a type, retrieve the first attribute of the given type
		/// </summary>
		/// <typeparam name="T">Type of the Attribute</typeparam>
		/// <param name="thisType">the type</param>
		/// <returns>attribute</returns>
		public static T FirstAttribute<T>(this Type thisType) where T : Attribute
		{
			// Attributes are read without inheritance on each type while base types are walked by
			// hand, so the nearest declaring type wins. Returns null when no type in the chain
			// carries T.
			for (Type tp = thisType; tp != null; tp = tp.BaseType)
			{
				var attr = tp.GetCustomAttributes(typeof(T), false);
				if (attr.Length != 0) return attr[0] as T;
			}
			return default(T);
		}
		/// <summary>
		/// Given a memberInfo, retrieve the first attribute of the given type
		/// </summary>
		/// <typeparam name="T">Type of the Attribute</typeparam>
		/// <param name="info">the MemberInfo</param>
		/// <returns>attribute</returns>
		public static T FirstAttribute<T>(this MemberInfo info) where T : Attribute
		{
			// Returns null when the member carries no T.
			var attr = info.GetCustomAttributes(typeof(T), false);
			if (attr.Length == 0) return default(T);
			return attr[0] as T;
		}
		public static T Retrieve<T>(this IEnumerable<T> collection, T obj)
		{
			// Returns the stored element equal to obj, or obj itself when none matches, so callers
			// can reuse an existing instance.
			foreach (T cur in collection)
				if (cur.Equals(obj)) return cur;
			return obj;
		}
		public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
		{
			// Deferred: keys are collected afresh on each enumeration, and the first element per
			// key is kept in source order.
			HashSet<TKey> keys = new HashSet<TKey>();
			foreach (T element in source)
			{
				TKey elementValue = keySelector(element);
				if (keys.Contains(elementValue)) continue;
				keys.Add(elementValue);
				yield return element;
			}
		}

		/// <summary>
		/// To initialize a list to the given value
		/// </summary>
		/// <typeparam name="T">type of the members</typeparam>
		/// <param name="list">the list</param>
		/// <param name="count">max size of the list</param>
		/// <param name="value">value to initialize it to</param>
		/// <returns>the initialized list</returns>
		public static List<T> Init<T>(this List<T> list, int count, T value)
		{
			for (int i = 0; i < count; i++)
			{
				// Only the first count entries are set: a longer list keeps its tail, and a
				// shorter one grows.
				if (i >= list.Count) list.Add(value);
				else list[i] = value;
			}
			return list;
		}
		/// <summary>
		///  Creates a new list with the newSize elements of the original list 
		///  Zero is put when expanding the original list
		///  Point being that if the caller is listening 
		///  to an event, e.g. onChanged, it will be notified
		/// </summary>
		/// <param name="list">the list</param>
		/// <param name="newSize">the new size</param>
		/// <returns>the combine list</returns>
		public static List<int> ReNew(this List<int> list, int newSize)
		{
			// The same instance comes back only when the size is unchanged; otherwise a new list
			// is returned, so the caller must store the result. Example: {4, 5, 6} to size 5 gives
			// {4, 5, 6, 0, 0}.
			if (list.Count == newSize) return list;

			List<int> lst = new List<int>();
			for (int i = 0; i < Math.Min(list.Count, newSize); i++) lst.Add(list[i]);
			for (int i = Math.Min(list.Count, newSize); i < newSize; i++) lst.Add(0);
			return lst;
		}
		/// <summary>
		/// Sum first up to count (if specified) entries of a list
		/// </summary>
		/// <param name="list">list</param>
		/// <param name="count">number of terms</param>
		/// <returns>sum</returns>
		public static long Sum(this List<int> list, int count = -1)
		{
			long res = 0;
			// A count of -1 sums the whole list; the long total avoids int overflow.
			count = count == -1 ? list.Count : count;
			for (int i = 0; i < count; i++)
			{
				res += list[i];
			}
			return res;
		}

		#region double[] Extensions
		/// <summary>
		/// Extension: returns the hash-code for an Array containg double type items
		/// </summary>
		/// <param name="a">the double array</param>
		/// <returns>the hashcode</returns>
		public static long GetArrayHashCode(this double[] a)
		{
			const long start = 23; // Large Prime Number
			const long hasher = 37; // Large Prime Number
			// unchecked lets the product wrap, and the result depends on element order.
			return a.Aggregate(start, (current, t) => unchecked(current * hasher ^ t.GetHashCode()));
		}
		/// <summary>
		/// Return the angle normalized in the range [0, 2π)
		/// </summary>
		/// <param name="thisValue">the angle</param>
		/// <returns>Normalized angle within 2π</returns>
		public static double NormalizedAngle(this double thisValue)
		{
			double res = thisValue;
			// One turn is added or removed per pass, so the work grows with the size of the angle.
			// Example: -π/2 gives 3π/2 and 2π gives 0. NaN passes through unchanged.
			if (res < 0.0)
			{ // Bring down to Zero to 2.0 * PI
				while (res < 0.0) res += PI2;
			}
			else if (res >= PI2)
			{ // Bring down to 2.0 * PI to Zero
				while (res >= PI2) res -= PI2;
			}
			return res;
		}

		public static Vector DirVector(this double angle, Vector vec = default(Vector))
		{
			// Vector is a struct, so vec is a copy and only the returned value carries the result.
			// The same holds for ToPoint and ToVector.
			vec.X = Math.Cos(angle);
			vec.Y = Math.Sin(angle);
			return vec;
		}
		public static double[][] DirMatrix(this double angle, double[][] mtx = null)
		{
			if (mtx == null) mtx = Jag.NewDoubleJagged(2, 2);
			var cos = Math.Cos(angle);
			var sin = Math.Sin(angle);
			// Rows are (cos, sin) and (-sin, cos): for angle π/2 this gives {{0, 1}, {-1, 0}}. A
			// supplied mtx must be at least 2 x 2.
			mtx[0][0] = cos; mtx[0][1] = sin;
			mtx[1][0] = -sin; mtx[1][1] = cos;
			return mtx;
		}
		public static Point ToPoint(this double[] arr, Point pnt = default(Point))
		{
			pnt.X = arr[0]; pnt.Y = arr[1];
			return pnt;
		}

		public static Vector ToVector(this double[] arr, Vector vec = default(Vector))
		{
			vec.X = arr[0]; vec.Y = arr[1];
			return vec;
		}
		/// <summary>
		/// Returns the angle the perpendicular of a +ve-clockwise line at 0
		/// </summary>
		/// <param name="thisValue">angle</param>
		/// <returns>perpendicular angle</returns>
		public static double GetRightTurnAngle(this double thisValue)
		{
			// Example: 0 gives 3π/2, while GetLeftTurnAngle of 0 gives π/2.
			return NormalizedAngle(thisValue - 0.5 * Math.PI);
		}
		public static double GetLeftTurnAngle(this double thisValue)
		{
			return NormalizedAngle(thisValue + 0.5 * Math.PI);
		}
		/// <summary>
		/// Simple angle conversion from radians to degrees
		/// </summary>
		/// <param name="thisValue">angle in radians</param>
		/// <returns>angle in degrees</returns>
		public static double ToDegrees(this double thisValue)
		{
			return thisValue / Math.PI * 180.0;
		}
		/// <summary>
		/// Simple angle conversion from degrees to radians
		/// </summary>
		/// <param name="thisValue">angle in degrees</param>
		/// <returns>angle in radians</returns>
		public static double ToRadians(this double thisValue)
		{
			return (thisValue * Math.PI) / 180.0;
		}
		/// <summary>
		/// Format the double as a string after rounding off to Extensions.Digits 
		/// decimal places. If Digits is not positive, the rounded value is given 
		/// in full representation. Using CultureInfo Invariant Culture
		/// </summary>
		/// <param name="value">input double</param>
		/// <returns>round double</returns>
		public static string ToRoundedString(this double value)
		{
			double val = value.Round();
			// The invariant culture keeps '.' as the separator whatever the machine locale.
			// Example: with Digits 2, 3.14159 formats as "3.14".
			return Digits > 0
				? val.ToString(string.Format("F{0}", Digits), CultureInfo.InvariantCulture)
				: val.ToString(CultureInfo.InvariantCulture);
		}
		/// <summary>
		/// Round a double by specified decimal places.
		/// Extensions.Digits specify the no of decimal places, negative to round to powers of ten
		/// </summary>
		/// <param name="value">input double</param>
		/// <returns>rounded value</returns>
		public static double Round(this double value)
		{
			// Math.Round rounds midpoints to even by default and rejects more than 15 digits.
			if (Digits >= 0)
				return Math.Round(value, Digits);
			// Negative Digits round to powers of ten: Digits -2 gives tol 100, so 1234 becomes
			// 1200.
			var tol = Math.Pow(10, -Digits);
			return Math.Round(value / tol, 0) * tol;
		}
		/// <summary>
		/// Determines whether a double is normal zero
		/// </summary>
		/// <param name="value">the double to test</param>
		/// <returns>true if close to zero</returns>
		public static bool IsZero(this double value) { return Math.Abs(value) < double.Epsilon; }
		#endregion //double[] Extensions

		#region Vector Extensions

		/// <summary>
		/// Given a WPF vector input, calculates its direction bounded within 2π measured clockwise
		/// </summary>
		/// <param name="vec">fuckin WPF vector</param>
		/// <returns>direction <0, 2π)</returns>
		public static double DirAngle(this Vector vec)
		{
			// A zero or infinite length returns 0 before normalizing.
			if (vec.Length <= 0.0 || vec.Length > double.MaxValue)
				return 0.0;
			var ue = vec; ue.Normalize();

			// Account for floating point error while calculating the 
			// angle, otherwise an exception is thrown by Math.Acos() 
			ue.X = Math.Max(-1.0, Math.Min(1, ue.X));
			ue.Y = Math.Max(-1.0, Math.Min(1, ue.Y));

			var ang = Math.Acos(ue.X);
			// Acos alone covers only [0, π], so a y below -1e-8 marks the lower half plane and
			// mirrors the angle. Example: (0, -1) gives 3π/2. A tiny negative y within the
			// threshold stays near 0 rather than near 2π.
			if (Math.Asin(ue.Y) < -1.0e-8)
			{
				// The vector is located in the third or the fourth quadrant
				ang = PI2 - ang;
			}

			return ang;
		}

		/// <summary>
		/// Rotates a Vector by the specified angle (counter clockwise)
		/// </summary>
		/// <param name="vector">fuckin WPF vector</param>
		/// <param name="angle">angle in radians</param>
		/// <returns>rotated vector</returns>
		public static Vector Rotate(this Vector vector, double angle)
		{
			double cos = Math.Cos(angle); double sin = Math.Sin(angle);
			double vec1 = vector.X * cos - vector.Y * sin;
			double vec2 = vector.X * sin + vector.Y * cos;
			return new Vector(vec1, vec2);
		}

		public static double[] ToArray(this Vector pnt, double[] arr = null)
		{
			// A supplied arr needs at least two entries.
			if (arr == null) arr = new double[2];
			arr[0] = pnt.X; arr[1] = pnt.Y;
			return arr;
		}

		#endregion //Vector Extensions

		#region Point Extensions

		/// <summary>
		/// Calculates the distance BETWEEN 2 points
		/// </summary>
		/// <param name="thisPoint">a point</param>
		/// <param name="other">other point</param>
		/// <returns>distance</returns>
		public static double DistanceToPoint(this Point thisPoint, Point other)
		{
			return (thisPoint - other).Length;
		}
		/// <summary>
		/// Calculates the angle between 2 2D points
		/// </summary>
		/// <param name="thisPoint">source point</param>
		/// <param name="other">target point</param>
		/// <returns>angle in <0, 2π) radians</returns>
		public static double DirectionToPoint(this Point thisPoint, Point other)
		{
			// Atan2 returns (-π, π]; normalizing maps this to [0, 2π).
			return NormalizedAngle(Math.Atan2(other.Y - thisPoint.Y, other.X - thisPoint.X));
		}
		/// <summary>
		/// Multiplies the position vectors of a point with a factor
		/// </summary>
		/// <param name="thisPoint">point</param>
		/// <param name="factor">multiplier</param>
		/// <returns>resultant point</returns>
		public static Point Mult(this Point thisPoint, double factor)
		{
			return new Point(thisPoint.X * factor, thisPoint.Y * factor);
		}
		/// <summary>
		/// Evaluate if two points agree with each other
		/// </summary>
		/// <param name="thisPoint">a point</param>
		/// <param name="other">other point</param>
		/// <param name="tolr">tolerance</param>
		/// <returns>true or false</returns>
		public static bool CloseTo(this Point thisPoint, Point other, double tolr = 0.00000001)
		{
			// The comparison is strict, so a distance equal to tolr is not close.
			var diff = other - thisPoint;
			return diff.Length < tolr;
		}

		public static Box ToBox(this Rect rect, Box box = null)
		{
			// New arrays replace those of box. TopLeft is the (X, Y) minimum corner and
			// BottomRight the maximum in WPF's y-down frame, so Bot and Top stay min and max.
			if (box == null) box = new Box(2);
			box.Bot = rect.TopLeft.ToArray();
			box.Top = rect.BottomRight.ToArray();
			return box;
		}
		public static double[] ToArray(this Point pnt, double[] arr = null)
		{
			if (arr == null) arr = new double[2];
			arr[0] = pnt.X; arr[1] = pnt.Y;
			return arr;
		}

		#endregion //Point Extensions
	}

	public static class Jag
	{
		/// <summary>
		/// Get a new allocated integer jagged with the specified rows and cols first dimensions
		/// </summary>
		/// <param name="row">number of rows</param>
		/// <param name="col">number of cols</param>
		/// <returns>allocated</returns>
		public static int[][] NewIntJagged(int row, int col)
		{
			var A = new int[row][];
			for (int r = 0; r < row; r++) A[r] = new int[col];
			return A;
		}
		/// <summary>
		/// Get a new allocated double jagged with the specified rows and cols first dimensions
		/// </summary>
		/// <param name="row">number of rows</param>
		/// <param name="col">number of cols</param>
		/// <returns>allocated</returns>
		public static double[][] NewDoubleJagged(int row, int col)
		{
			var A = new double[row][];
			for (int r = 0; r < row; r++) A[r] = new double[col];
			return A;
		}
		public static double[][] Init(this double[][] A, double value)
		{
			for (int r = 0; r < A.GetLength(0); r++)
				Vec.Init(A[r], value);
			return A;
		}
		/// <summary>
		/// Get a new allocated double jaggered
		/// </summary>
		public static double[][,] NewDoubleJagged(int num, int row, int col)
		{
			// An array of num separate row x col matrices.
			var A = new double[num][,];
			for (int i = 0; i < num; i++) A[i] = new double[row, col];
			return A;
		}
		#region transformations

		/// <summary>
		/// Convert a jagged double array to a rectangular array 
		/// </summary>
		/// <param name="A">jagged array</param>
		/// <param name="transposed">transposed or not</param>
		/// <returns>matrix</returns>
		public static double[,] ToMatrix(this double[][] A, bool transposed = false)
		{
			// The column count comes from A[0], so every row must be at least that long.
			var rowCount = transposed ? A[0].Length : A.Length;
			var colCount = transposed ? A.Length : A[0].Length;
			var mat = new double[rowCount, colCount];

			try
			{
				if (transposed)
				{
					for (int i = 0; i < rowCount; i++)
					{
						for (int j = 0; j < colCount; j++)
						{
							mat[i, j] = A[j][i];
						}
					}
				}
				else
				{
					for (int i = 0; i < rowCount; i++)
					{
						for (int j = 0; j < colCount; j++)
						{
							mat[i, j] = A[i][j];
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error in Jagged.ToMatrix()): " + ex.Message);
			}

			return mat;
		}

		/// <summary>
		/// To copy a matrix jagged (rowStr:rowStp, colStr:colStp), optimized for range tranposition
		/// </summary>
		/// <param name="A">matrix jagged</param>
		/// <param name="b">destinated vector</param>
		/// <param name="row">row index of matrix jagged</param>
		/// <param name="colStr">starting column</param>
		/// <param name="colStp">stoping column (not included)</param>
		/// <param name="transposed">transposed or not</param>
		public static double[] CopyTo(this double[][] A, ref double[] b, int row = -1, int colStr = 0, int colStp = -1, bool transposed = false)
		{
			// With transposed, row selects the column of A that is read, and colStr..colStp span
			// rows of A. Example: a 3 x 2 A, transposed with row 1, gives {A[0][1], A[1][1],
			// A[2][1]}.
			row = row == -1 ? 0 : row;
			colStp = colStp == -1 ? (transposed ? A.Length : A[0].Length) : colStp;
			var m = colStp - colStr; // number of columns is constant in range tranposition
			// A supplied b is reused and needs at least colStp - colStr entries.
			if (b == null) b = new double[m];

			try
			{
				if (transposed)
				{
					for (int i = colStr; i < colStp; i++)
					{
						b[i - colStr] = A[i][row];
					}
				}
				else
				{
					for (int i = colStr; i < colStp; i++)
					{
						b[i - colStr] = A[row][i];
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Error in Array.CopyTo: " + ex.Message);
			}

			return b;
		}
		#endregion //transformations

		#region arithmetics

		/// <summary>
		/// Gets the double[][] multiplied with a double
		/// </summary>
		/// <param name="A">jagged array</param>
		/// <param name="factor">real number</param>
		/// <param name="res">result</param>
		/// <returns>jag x factor</returns>
		public static double[][] Multiply(this double[][] A, double factor, ref double[][] res)
		{
			var rows = A.Length; var cols = A[0].Length;
			// res may be A itself, since each entry is read before it is written.
			if (res == null) res = NewDoubleJagged(rows, cols);
			for (int i = 0; i < rows; i++)
				for (int j = 0; j < cols; j++)
					res[i][j] = A[i][j] * factor;
			return res;
		}
		/// <summary>
		/// Gets the double[][] plus another
		/// </summary>
		/// <param name="A">jagged array</param>
		/// <param name="B">another jagged array</param>
		/// <param name="res">result</param>
		/// <returns>jag1 + jag2</returns>
		public static double[][] Plus(this double[][] A, double[][] B, ref double[][] res)
		{
			var rows = A.Length; var cols = A[0].Length;
			if (res == null) res = NewDoubleJagged(rows, cols);
			for (int i = 0; i < rows; i++)
				for (int j = 0; j < cols; j++)
					res[i][j] = A[i][j] + B[i][j];
			return res;
		}

		/// <summary>
		/// To average out the matrix along rows or columns
		/// </summary>
		/// <param name="A">jagged matrix</param>
		/// <param name="res">result</param>
		/// <param name="rowStr">start row number</param>
		/// <param name="rowStp">stop row number(not included\)</param>
		/// <param name="colStr">start column number</param>
		/// <param name="colStp">stop column number(not included\)</param>
		/// <returns>averaged vector</returns>
		public static double[] Average(this double[][] A, ref double[] res, int rowStr = 0, int rowStp = 0, int colStr = 0, int colStp = 0)
		{
			// rowStp takes precedence: a non-zero rowStp averages rows into one value per column;
			// otherwise a non-zero colStp averages columns into one value per row. With both zero,
			// res is returned untouched, possibly null. The stop must exceed the start. Example:
			// rows {1, 2} and {3, 4} with rowStp 2 give {2, 3}.
			if (rowStp != 0)
			{
				if (res == null) res = new double[A[0].Length];
				for (int j = 0; j < A[0].Length; j++)
				{
					res[j] = A[rowStr][j];
					for (int i = rowStr + 1; i < rowStp; i++)
						res[j] += A[i][j];
					res[j] /= (rowStp - rowStr);
				}
			}
			else if (colStp != 0)
			{
				if (res == null) res = new double[A.Length];
				for (int i = 0; i < A.Length; i++)
				{
					res[i] = A[i][colStr];
					for (int j = colStr + 1; j < colStp; j++)
						res[i] += A[i][j];
					res[i] /= colStp - colStr;
				}
			}
			return res;
		}
		#endregion //arithmetics

		/// <summary>
		/// Given 2 CoSys, this method finds the oriented outer normal of "one" 
		/// w.r.t the orientation of "two" (they need not be of same row spans)
		/// </summary>
		/// <param name="sysOne">CoSys one</param>
		/// <param name="sysTwo">CoSys two</param>
		/// <returns>sysOne with correct orientation</returns>
		public static double[][] Align(this double[][] sysOne, double[][] sysTwo)
		{
			// When the first axes point apart, both the first and the last rows are negated, which
			// keeps the sign of the determinant.
			if (Calc.DotProduct(sysOne[0], sysTwo[0]) < 0.0)
			{
				// Negate the head - and the outer normal
				Vec.Negate(sysOne[0]);
				Vec.Negate(sysOne[sysOne.Length - 1]);
			}
			return sysOne;
		}
		/// <summary>
		/// To flip the rows of the coordinate system in the 
		/// right or left turn along with the normal vectors
		/// </summary>
		/// <param name="LCS">coordinate system</param>
		/// <param name="clockwise">to tell rotating direction</param>
		/// <returns>modified local coordinate system</returns>
		public static double[][] Rotate(this double[][] LCS, bool clockwise = true)
		{
			// Negating one row and then swapping first and last keeps handedness. In 2D, axes
			// (1,0) and (0,1) become (0,-1) and (1,0) when clockwise.
			var dim = LCS.Length;
			// Turning right from the axis is clockwise
			Vec.Negate(LCS[clockwise ? dim - 1 : 0]);
			// Swap position such as the normal vector stays 
			// anchored at the source point of the axis
			Dense.SwapRows(LCS, 0, dim - 1);
			return LCS;
		}
		/// <summary>
		/// To flip a 2D jagged coordinate system
		/// </summary>
		/// <param name="LCS">coordinate system</param>
		/// <returns>modified local coordinate system</returns>
		public static double[][] Flip(this double[][] LCS)
		{
			// The same negate-and-swap pattern, so handedness is kept.
			var dim = LCS.Length;
			Vec.Negate(LCS[dim - 1]);
			Dense.SwapRows(LCS, 0, 1);
			return LCS;
		}
		
		/// <summary>
		/// Given a list of integers as block sizes in order, combine
		/// items which become very huge or tiny than specific criteria
		/// </summary>
		/// <param name="oldBlocks">existing blocks</param>
		/// <param name="minLarge">min criteria to merge huge blocks</param>
		/// <param name="maxSmall">max criteria to merge tiny blocks</param>
		/// <returns>new list of blocks</returns>
		public static List<int> Agglomerate(this List<int> oldBlocks, int minLarge, int maxSmall)
		{
			List<int> newBlocks = new List<int>();
			// num holds the index in newBlocks of the latest large block.
			int num = -1, n = 0;
			for (int i = 0; i < oldBlocks.Count; i++)
			{
				var cur = oldBlocks[i];
				// Example with minLarge 10 and maxSmall 2: {1, 12, 2, 5, 1} gives {1, 15, 5}.
				// Small blocks before the first large one stay separate. Later small blocks join
				// the latest large block, even across medium ones, and the total is unchanged.
				if (cur >= minLarge)
				{
					num = n;
					newBlocks.Add(cur);
					n++;
				}
				else if (cur <= maxSmall && cur > 0 && num > -1)
				{
					if (num > -1)
						newBlocks[num] += cur;
				}
				else
				{
					newBlocks.Add(cur);
					n++;
				}
			}
			return newBlocks;
		}
		/// <summary>
		/// Given a list of vectors, clones the list and retrieves a cloned list with deep copies of the vectors
		/// </summary>
		/// <param name="oldLst">the list to clone</param>
		/// <returns>the cloned list</returns>
		public static List<double[]> Clone(this List<double[]> oldLst)
		{
			return oldLst.Select(a => a.CopyTo(new double[a.Length])).ToList();
		}
	}

	public class IntArrayComparerContent : IEqualityComparer<Int32[]>
	{
		public bool Equals(Int32[] a, Int32[] b)
		{
			// Arrays are compared as multisets: order is ignored and duplicates count. Sorting
			// clones leaves the callers' arrays in their original order.
			if (a.Length != b.Length)
				return false;
			a = (Int32[])a.Clone();
			Array.Sort(a);
			b = (Int32[])b.Clone();
			Array.Sort(b);
			return a.SequenceEqual(b);
		}
		public int GetHashCode(Int32[] a)
		{
			var c = a.CopyTo(new int[a.Length]);
			// Sorting before hashing matches the order-free Equals; the arithmetic wraps on
			// overflow.
			Array.Sort(c);
			return c.Aggregate(17, (acc, i) => acc * 23 + i * 389);
		}
	}
	public class DoubleArrayComparer : IEqualityComparer<Double[]>
	{
		public bool Equals(Double[] a, Double[] b)
		{
			// Exact, order-sensitive comparison with no tolerance.
			return a.Length == b.Length && a.SequenceEqual(b);
		}
		public int GetHashCode(Double[] obj)
		{
			return string.Join(" ", obj).GetHashCode();
		}
	}
}
