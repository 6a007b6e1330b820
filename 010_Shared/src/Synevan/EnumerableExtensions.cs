namespace Synevan
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Collections.ObjectModel;
	using System.Windows;
	using System.Windows.Controls;

	#region class EnumerableExtensions

	/// <summary>
	/// Class EnumerableExtensions.
	/// </summary>
	public static class EnumerableExtensions
	{
		#region Public Methods and Operators

		/// <summary>
		/// Adds the range.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="items">The items.</param>
		public static void AddRange<T>(this ObservableCollection<T> me, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				// Each Add raises its own CollectionChanged event.
				me.Add(item);
			}
		}

		/// <summary>
		/// Removes the items.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="items">The items.</param>
		public static void RemoveItems<T>(this IList<T> me, IEnumerable<T> items)
		{
			foreach (var item in items)
			{
				// Removes one occurrence per item. Items not in the list are ignored.
				me.Remove(item);
			}
		}

		/// <summary>
		/// Eaches the specified FNC.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="fnc">The FNC.</param>
		public static void Each<T>(this IEnumerable<T> me, Action<T> fnc)
		{
			// Runs immediately, unlike a deferred query.
			foreach (var item in me)
			{
				fnc(item);
			}
		}

		/// <summary>
		/// Appends the specified items.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="items">The items.</param>
		/// <returns>T[].</returns>
		public static T[] Append<T>(this T[] me, params T[] items)
		{
			// Builds a new array and leaves the original unchanged.
			var lst = me.ToList();
			lst.AddRange(items);
			return lst.ToArray();
		}

		/// <summary>
		/// Determines whether [is null or empty].
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <returns><c>true</c> if [is null or empty] [the specified me]; otherwise, <c>false</c>.</returns>
		public static bool IsNullOrEmpty<T>(this IEnumerable<T> me)
		{
			// Any stops at the first element, so only one item of a lazy sequence is pulled.
			return me == null || !me.Any();
		}

		/// <summary>
		/// Determines whether [has item] [the specified me].
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <returns><c>true</c> if [has item] [the specified me]; otherwise, <c>false</c>.</returns>
		public static bool HasItem<T>(this IEnumerable<T> me)
		{
			return me != null && me.Any();
		}

		/// <summary>
		/// Hases the item.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <returns>true if has any element, otherwise false</returns>
		public static bool HasItem<T>(this T[] me)
		{
			// Chosen over the IEnumerable overload for arrays. It checks Length without
			// enumerating.
			return me != null && me.Length != 0;
		}

		/// <summary>
		/// Converts UIElementCollection to enumerable.
		/// </summary>
		/// <param name="me">Me.</param>
		/// <returns>IEnumerable{UIElement}.</returns>
		public static IEnumerable<UIElement> ToEnumerable(this UIElementCollection me)
		{
			var lst = new List<UIElement>();

			// Copies the current children, so later changes to the collection are not reflected.
			for (var i = 0; i < me.Count; i++)
				lst.Add(me[i]);

			return lst;
		}

		/// <summary>
		/// Mins the items.
		/// </summary>
		/// <typeparam name="T"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="fnc">The FNC.</param>
		/// <param name="tolerance">Tolerance value</param>
		/// <returns>T[].</returns>
		public static T[] MinItems<T>(this IEnumerable<T> me, Func<T, double> fnc, double tolerance = 0)
		{
			// An array is reused as is; any other sequence is enumerated once, because the data is
			// read several times below.
			var all = me as T[] ?? me.ToArray();
			// An empty input yields null rather than an empty array.
			if (all.IsNullOrEmpty())
				return null;

			// Each projection is computed once. OrderBy is stable, so equal values keep their
			// input order.
			var allPair = all.Select(i => new { T = i, Value = fnc(i) }).ToArray();
			allPair = allPair.OrderBy( i => i.Value).ToArray();

			var first = allPair.First();

			var items = new List<T>{first.T};

			//skip first
			if (allPair.Length < 2)
				return items.ToArray();

			for (var i = 1; i < allPair.Length; i++)
			{
				var item = allPair[i];
				// The values are sorted ascending, so the first value beyond tolerance ends the
				// run. Example: values 1.0, 1.05 and 2.0 with tolerance 0.1 return the first two.
				if (item.Value - first.Value > tolerance)
					break;

				items.Add(item.T);
			}

			return items.ToArray();
		}

		/// <summary>
		/// Determines whether any element satisfies the specified function.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="me"> </param>
		/// <param name="fnc"> The FNC. </param>
		/// <returns> </returns>
		public static bool Exists<T>(this IEnumerable<T> me, Func<T, bool> fnc)
		{
			// Equivalent to Any with the predicate.
			return me.Any(i => fnc(i));
		}

		/// <summary>
		/// Returns the maximal element of the given sequence, based on
		/// a projection.
		/// </summary>
		/// <typeparam name="TSource">The type of the elements of <paramref name="source"/>.</typeparam>
		/// <typeparam name="TKey">The type of the key returned by <paramref name="selector"/>.</typeparam>
		/// <param name="source">Source sequence.</param>
		/// <param name="selector">Selector to use to pick the results to compare</param>
		/// <returns>The maximal element, according to the projection.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="source"/> or<paramref name="selector"/> is null</exception>
		/// <exception cref="InvalidOperationException"><paramref name="source"/> is empty</exception>
		public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
		{
			return source.MaxBy(selector, null);
		}

		/// <summary>
		/// Returns the maximal element of the given sequence, based on
		/// a projection and a comparer.
		/// </summary>
		/// <typeparam name="TSource">The type of the elements of <paramref name="source"/>.</typeparam>
		/// <typeparam name="TKey">The type of the key returned by <paramref name="selector"/>.</typeparam>
		/// <param name="source">Source sequence.</param>
		/// <param name="selector">Selector to use to pick the results to compare</param>
		/// <param name="comparer">Comparer to use to compare keys.</param>
		/// <returns>The maximal element, according to the projection.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="source"/> or<paramref name="selector"/> is null</exception>
		/// <exception cref="InvalidOperationException"><paramref name="source"/> is empty</exception>
		public static TSource MaxBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (selector == null)
				throw new ArgumentNullException("selector");

			// A null comparer means the default ordering for TKey.
			comparer = comparer ?? Comparer<TKey>.Default;

			using (var sourceIterator = source.GetEnumerator())
			{
				// Checked before reading Current, so an empty sequence throws instead of yielding
				// a default.
				if (!sourceIterator.MoveNext())
					throw new InvalidOperationException("Sequence contains no elements");

				var max = sourceIterator.Current;
				var maxKey = selector(max);

				while (sourceIterator.MoveNext())
				{
					var candidate = sourceIterator.Current;
					var candidateProjected = selector(candidate);

					// The comparison is strictly greater, so on ties the first maximal element is
					// kept.
					if (comparer.Compare(candidateProjected, maxKey) > 0)
					{
						max = candidate;
						maxKey = candidateProjected;
					}
				}
				return max;
			}
		}

		/// <summary>
		/// Returns the minimal element of the given sequence, based on
		/// the given projection.
		/// </summary>
		/// <remarks>
		/// If more than one element has the minimal projected value, the first
		/// one encountered will be returned. This operator uses immediate execution, but
		/// only buffers a single result (the current minimal element).
		/// </remarks>
		/// <typeparam name="TSource">Type of the source sequence</typeparam>
		/// <typeparam name="TKey">Type of the projected element</typeparam>
		/// <param name="source">Source sequence</param>
		/// <param name="selector">Selector to use to pick the results to compare</param>
		/// <returns>The minimal element, according to the projection.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="source"/> or<paramref name="selector"/> is null</exception>
		/// <exception cref="InvalidOperationException"><paramref name="source"/> is empty</exception>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector)
		{
			return source.MinBy(selector, null);
		}

		/// <summary>
		/// Returns the minimal element of the given sequence, based on
		/// the given projection and the specified comparer for projected values.
		/// </summary>
		/// <remarks>
		/// If more than one element has the minimal projected value, the first
		/// one encountered will be returned. This operator uses immediate execution, but
		/// only buffers a single result (the current minimal element).
		/// </remarks>
		/// <typeparam name="TSource">Type of the source sequence</typeparam>
		/// <typeparam name="TKey">Type of the projected element</typeparam>
		/// <param name="source">Source sequence</param>
		/// <param name="selector">Selector to use to pick the results to compare</param>
		/// <param name="comparer">Comparer to use to compare projected values</param>
		/// <returns>The minimal element, according to the projection.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="source"/> or<paramref name="selector"/> is null</exception>
		/// <exception cref="InvalidOperationException"><paramref name="source"/> is empty</exception>
		public static TSource MinBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> selector, IComparer<TKey> comparer)
		{
			if (source == null)
				throw new ArgumentNullException("source");

			if (selector == null)
				throw new ArgumentNullException("selector");

			comparer = comparer ?? Comparer<TKey>.Default;


			using (var sourceIterator = source.GetEnumerator())
			{
				if (!sourceIterator.MoveNext())
					throw new InvalidOperationException("Sequence contains no elements");

				var min = sourceIterator.Current;
				var minKey = selector(min);

				while (sourceIterator.MoveNext())
				{
					var candidate = sourceIterator.Current;
					var candidateProjected = selector(candidate);

					if (comparer.Compare(candidateProjected, minKey) < 0)
					{
						min = candidate;
						minKey = candidateProjected;
					}
				}
				return min;
			}
		}

		/// <summary>
		/// Distinct collection by distinctProperty.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="source">The source.</param>
		/// <param name="equalFnc">The FNC for determit two items are equal</param>
		/// <returns>IEnumerable{T}.</returns>
		public static IEnumerable<T> DistinctBy<T>(
			this IEnumerable<T> source, Func<T, T, bool> equalFnc)
		{
			/* Distinct extension uses Default Comparer which uses IEquatable<"T"> or Object.Equals
			 * To Distinct with T member property we give object comparer with Func<T, T, bool>
			 */
			return source.Distinct(new FncComparer<T>(equalFnc));
		}

		/// <summary>
		/// Alls the is.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <typeparam name="TKey"> </typeparam>
		/// <param name="me">Me.</param>
		/// <param name="keySelector">The key selector.</param>
		/// <returns>bool.</returns>
		public static bool AllIs<T, TKey>(this IEnumerable<T> me, Func<T, TKey> keySelector)
		{
			// Empty input gives false. Otherwise the result is true only when every key is equal.
			// The sequence is enumerated twice.
			if (me.Count() == 0)
				return false;
			return me.GroupBy(keySelector).Count() == 1;
		}

		/// <summary>
		/// Inners the specified lst.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="me">The object.</param>
		/// <param name="lst">The LST.</param>
		/// <returns>bool.</returns>
		public static bool In<T>(this T me, params T[] lst)
		{
			// params allows value.In(a, b, c). Uses the default equality for T.
			return lst.Contains(me);
		}

		/// <summary>
		/// Addeds the range.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="lst">The LST.</param>
		/// <param name="items">The items.</param>
		/// <returns>List{``0}.</returns>
		public static List<T> AddedRange<T>(this List<T> lst, IEnumerable<T> items)
		{
			// Returns the same list so calls can be chained.
			lst.AddRange(items);
			return lst;
		}

		private class FncComparer<T> : IEqualityComparer<T>
		{
			private readonly Func<T, T, bool> _equalFnc;
			public FncComparer(Func<T, T, bool> equalFnc)
			{
				_equalFnc = equalFnc;
			}

			public bool Equals(T x, T y)
			{
				return _equalFnc(x, y);
			}

			public int GetHashCode(T obj)
			{
				// Every item hashes alike, so Distinct compares each item with Equals against all
				// kept ones. The cost grows with the square of the count.
				return 0; //comparison will be performed with Equals method
			}
		}
		#endregion
	}

	#endregion
}
