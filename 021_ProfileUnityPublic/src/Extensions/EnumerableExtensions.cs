namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// Utilities, options, and such on IEnumerable
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class EnumerableExtensions {
		/// <summary>
		/// Convert all to a list
		/// </summary>
		/// <typeparam name="TS">Source</typeparam>
		/// <typeparam name="T">Target</typeparam>
		/// <param name="source">The source</param>
		/// <param name="converter">The converter to use to convert</param>
		/// <returns>The target list</returns>
		public static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter) {
			// The whole source is buffered first, so a lazy sequence is enumerated once, at the
			// moment of the call.
			return new List<TS>(source).ConvertAll(converter);
		}

		/// <summary>
		/// Find all and return a list
		/// </summary>
		/// <typeparam name="T">The type to find all items of</typeparam>
		/// <param name="source">The source</param>
		/// <param name="predicate">The predicate to base our search on</param>
		/// <returns>List of all that found</returns>
		public static List<T> FindAll<T>(this IEnumerable<T> source, Predicate<T> predicate) {
			// Buffers the source eagerly, like ConvertAll, then filters the copy.
			return new List<T>(source).FindAll(predicate);
		}

		/// <summary>
		/// Perform an action on each element of an IEnumerable
		/// </summary>
		/// <typeparam name="T">The type to perform the action on</typeparam>
		/// <param name="source">The source</param>
		/// <param name="action">The action to perform</param>
		public static void ForEach<T>(this IEnumerable<T> source, Action<T> action) {
			// Runs immediately. If the action throws, the loop stops and earlier calls keep their
			// effects.
			foreach (var item in source) {
				action(item);
			}
		}

		/// <summary>
		/// Perform an action on each element of an IEnumerable
		/// </summary>
		/// <typeparam name="T1">The type to perform the action on</typeparam>
		/// <typeparam name="T2">The type of the second parameter</typeparam>
		/// <param name="source">The source</param>
		/// <param name="t2">The T2 we can easily supply</param>
		/// <param name="action">The action to perform</param>
		public static void ForEach<T1, T2>(this IEnumerable<T1> source, T2 t2, Action<T1, T2> action) {
			// The same t2 instance is passed to every call.
			foreach (var item in source) {
				action(item, t2);
			}
		}

		/// <summary>
		/// Gets an import name
		/// </summary>
		/// <typeparam name="T">The type of item in the list</typeparam>
		/// <param name="list">The source list</param>
		/// <param name="prop">The property on which to rename</param>
		/// <param name="name">The name of the thing</param>
		/// <param name="i">The import counter appended to the name</param>
		/// <returns>Import Name</returns>
		public static string GetImportName<T>(this IEnumerable<T> list, Func<T, string> prop, string name, int i = 0) {
			// For name "Foo" this tries "Foo - Imported", then "Foo - Imported (1)", then "(2)",
			// and so on until a name is unused.
			string	updatedName	= "{0} - Imported{1}".F(name, i == 0 ? "" : " ({0})".F(i));
			// Materialized once, so each recursive step reuses the array instead of enumerating
			// the source again.
			var		enumerable	= list as T[] ?? list.ToArray();
			if (enumerable.Where(x => prop(x) == updatedName).Count() >= 1) {
				// The comparison with == is ordinal and case-sensitive, so names that differ only
				// in casing count as free.
				return GetImportName(enumerable, prop, name, i + 1);
			}

			return updatedName;
		}

		/// <summary>
		/// Ordering extension in addition to Linq
		/// The reason we have to rebuild this method is the issue with reflection needing to know the exact type.
		/// </summary>
		/// <typeparam name="T">The type of entity we're working with when ordering</typeparam>
		/// <param name="entities">The source list to be ordered</param>
		/// <param name="propertyName">The property on which to order, possibly with sort suffix ASC or DESC</param>
		/// <returns>The sorted set</returns>
		public static IEnumerable<T> OrderBy<T>(this IEnumerable<T> entities, string propertyName) {
			if (entities == null) {
				return null;
			}

			if (propertyName.IsEmpty()) {
				return entities;
			}

			// The spec is "Property [direction]", such as "Name desc". Only the first letter of
			// the second token is read, and any tokens after it are ignored.
			string[]	tokens	= propertyName.Split(' ');
			if (tokens.Length > 1 && tokens[1].ToLower().StartsWith("d")) {
				// Only the bare property name is passed on, so OrderByDescending cannot send the
				// call back here.
				return OrderByDescending(entities, tokens[0]);
			}

			// The property is found on the element type T, ignoring
			// case, and only among public instance properties.
			var			propertyInfo = typeof(T).GetProperty(tokens[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (propertyInfo == null) {
				// An unknown property name leaves the sequence in its given order rather than
				// throwing.
				return entities;
			}

			// Deferred, so sorting happens when the result is enumerated. Values are compared as
			// objects, so the property type has to be comparable.
			return entities.OrderBy(e => propertyInfo.GetValue(e, null));
		}

		/// <summary>
		/// Ordering extension in addition to Linq
		/// The reason we have to rebuild this method is the issue with reflection needing to know the exact type.
		/// </summary>
		/// <typeparam name="T">The type of entity we're working with when ordering</typeparam>
		/// <param name="entities">The source list to be ordered</param>
		/// <param name="propertyName">The property on which to order, possibly with sort suffix ASC or DESC</param>
		/// <returns>The sorted set</returns>
		public static IEnumerable<T> OrderByDescending<T>(this IEnumerable<T> entities, string propertyName) {
			if (entities == null) {
				return null;
			}

			if (propertyName.IsEmpty()) {
				return entities;
			}

			string[]	tokens	= propertyName.Split(' ');
			// Mirror of OrderBy: a second token starting with "a" switches to ascending, and
			// anything else stays descending.
			if (tokens.Length > 1 && tokens[1].ToLower().StartsWith("a")) {
				return OrderBy(entities, tokens[0]);
			}

			var			propertyInfo = typeof(T).GetProperty(tokens[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (propertyInfo == null) {
				return entities;
			}

			// Deferred like OrderBy, and its values are also compared as objects.
			return entities.OrderByDescending(e => propertyInfo.GetValue(e, null));
		}

		/// <summary>
		/// Returns true if the IEnumerable are identical to the target IEnumerable
		/// </summary>
		/// <param name="source">The source IEnumerable in the comparison</param>
		/// <param name="target">The target IEnumerable in the comparison</param>
		/// <returns>True if the IEnumerables are the same</returns>
		public static bool SameAs(this IEnumerable<string> source, IEnumerable<string> target) {
			// Two nulls are the same, while exactly one null is not.
			if (source == null && target == null) {
				return true;
			}

			if (source == null || target == null) {
				return false;
			}

			if (ReferenceEquals(source, target)) {
				return true;
			}

			// Walks both sequences in step, so order matters and the first difference ends the
			// walk. Each sequence is enumerated at most once.
			using (var sourceEnumerator	= source.GetEnumerator()) {
				using (var targetEnumerator = target.GetEnumerator()) {
					while (true) {
						bool sourceNext = sourceEnumerator.MoveNext();
						bool targetNext = targetEnumerator.MoveNext();
						if (sourceNext && !targetNext) {
							return false;
						}
						
						if (!sourceNext && targetNext) {
							return false;
						}
						
						// Both sequences ended together with no difference found.
						if (!sourceNext) {
							return true;
						}
						
						// A null element on either side counts as a difference, even when both are
						// null.
						if (sourceEnumerator.Current == null || targetEnumerator.Current == null) {
							return false;
						}
						
						// Ordinal, case-sensitive string comparison.
						if (sourceEnumerator.Current != targetEnumerator.Current) {
							return false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true if the IEnumerable holds, in the same order, items that are the same as
		/// those of the target IEnumerable
		/// </summary>
		/// <param name="source">The source IEnumerable in the comparison</param>
		/// <param name="target">The target IEnumerable in the comparison</param>
		/// <returns>True if the IEnumerables are the same</returns>
		public static bool SameAs<T>(this IEnumerable<T> source, IEnumerable<T> target) where T : Interfaces.Object.ISameAs<T> {
			if (source == null && target == null) {
				return true;
			}

			if (source == null || target == null) {
				return false;
			}

			if (ReferenceEquals(source, target)) {
				return true;
			}

			using (var sourceEnumerator	= source.GetEnumerator()) {
				using (var targetEnumerator = target.GetEnumerator()) {
					while (true) {
						bool sourceNext = sourceEnumerator.MoveNext();
						bool targetNext = targetEnumerator.MoveNext();
						if (sourceNext != targetNext) {
							return false;
						}

						if (!sourceNext) {
							return true;
						}

						// As for strings, a null item on either side counts as a difference.
						if (!Utility.Compare.SameAs(sourceEnumerator.Current, targetEnumerator.Current)) {
							return false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns true if the dictionaries are identical to the target dictionary
		/// </summary>
		/// <param name="source">The source dictionary being compared to the target</param>
		/// <param name="target">The target dictionary in the comparison</param>
		/// <returns>True if the dictionaries are identical</returns>
		public static bool SameAs<T, TT>(this IDictionary<T, TT> source, IDictionary<T, TT> target) {
			if (source == null && target == null) {
				return true;
			}
			
			if (source == null || target == null) {
				return false;
			}

			if (ReferenceEquals(source, target)) {
				return true;
			}
			
			// Equal counts plus no source key missing from the target means the key sets are
			// identical.
			if (source.Count != target.Count) {
				return false;
			}
			
			if (source.Keys.Except(target.Keys).Any()) {
				return false;
			}

			foreach (var key in source.Keys) {
				var sourceValue	= source[key];
				var targetValue	= target[key];

				// A value implementing ISameAs is judged by its own SameAs alone, not by the Equals
				// check below.
				if (sourceValue is Interfaces.Object.ISameAs<TT>	originalSame &&  !originalSame.SameAs(targetValue)) {
					return false;
				}

				// Without an Equals override, reference-type values only match when they are the
				// same instance.
				if (!(sourceValue is Interfaces.Object.ISameAs<TT>) && !object.Equals(sourceValue, targetValue)) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Joins an IEnumerable return string
		/// </summary>
		/// <typeparam name="T">The Type in the IEnumerable to process</typeparam>
		/// <param name="source">The source IEnumerable</param>
		/// <param name="separator">The separator between elements</param>
		/// <param name="fmtString">The format substring after the {0:</param>
		/// <returns>A joined string representing the elements in the list and the succinctness of method ourselves</returns>
		public static string JoinToString<T>(this IEnumerable<T> source, string separator = "", string fmtString = null) {
			// fmtString goes after "{0:", so "x2" turns 255 into "ff". Formatting uses the current
			// culture.
			return fmtString == null ? string.Join(separator, source) : string.Join(separator, source.Select(x => string.Format("{0:" + fmtString + "}", x)));
		}

		/// <summary>
		/// Joins an IEnumerable return string
		/// This format allows the calling method to take control of the formatting
		/// </summary>
		/// <typeparam name="T">The Type in the IEnumerable to process</typeparam>
		/// <param name="source">The source IEnumerable</param>
		/// <param name="separator">The separator between elements</param>
		/// <param name="fmtFunc">The formatting function which, given the type, certainly can't be more simple</param>
		/// <returns>A joined string representing the elements in the list and the formatting control left to the calling method</returns>
		public static string JoinToString<T>(this IEnumerable<T> source, string separator, Func<T, string> fmtFunc) {
			return string.Join(separator, source.Select(x => fmtFunc(x)));
		}
	}
}
