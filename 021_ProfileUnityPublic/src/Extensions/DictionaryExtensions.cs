namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Linq;

	/// <summary>
	/// Utilities, options, and such on IDictionary, like cloning and removing.
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class DictionaryExtensions {
		/// <summary>
		/// This helper method simply does a foreach, and adds every element in the collection to the dictionary.
		/// This could be in one of the collection classes instead, but exists here for logical grouping
		/// </summary>
		/// <typeparam name="T">The type of object in the dictionary</typeparam>
		/// <param name="target">The source dictionary, must be a reference type</param>
		/// <param name="source">The list of objects you're going to add to the dictionary</param>
		public static void AddRange<T>(this ICollection<T> target, IEnumerable<T> source) {
			// Both arguments are checked before any item is added.
			if (target == null) {
				throw new ArgumentNullException("target");
			}

			if (source == null) {
				throw new ArgumentNullException("source");
			}

			// Items go in one at a time through Add. If an Add throws, such as on a duplicate
			// dictionary key, the items already added stay.
			foreach (var item in source) {
				target.Add(item);
			}
		}

		/// <summary>
		/// Returns a ReadOnlyDictionary derived from the IDictionary 
		/// </summary>
		/// <typeparam name="TKey">The key is a type of TKey</typeparam>
		/// <typeparam name="TValue">The value is a type of TValue</typeparam>
		/// <param name="dictionary">The source dictionary</param>
		/// <returns>A ReadOnlyDictionary, which, while reference, cannot be modified as you'd expect a read only object to be</returns>
		public static ReadOnlyDictionary<TKey, TValue> AsReadOnly<TKey, TValue>(this IDictionary<TKey, TValue> dictionary) {
			// The wrapper reads the given dictionary live, so later changes made through the
			// original still show through it.
			return new ReadOnlyDictionary<TKey, TValue>(dictionary);
		}

		/// <summary>
		/// Returns true if the dictionaries are equivalent
		/// </summary>
		/// <param name="source">The source dictionary being compared to the target</param>
		/// <param name="target">The target dictionary in the comparison</param>
		/// <returns>True if the dictionaries are identical</returns>
		public static bool SameAs(this IDictionary<string, string> source, IDictionary<string, string> target) {
			// A null target never counts as the same.
			if (target == null) {
				return false;
			}

			if (ReferenceEquals(source, target)) {
				return true;
			}

			// Equal counts plus every source key present in the target means the key sets are
			// identical.
			if (source.Count != target.Count) {
				return false;
			}

			foreach (var key in source.Keys) {
				if (!target.ContainsKey(key)) {
					return false;
				}

				var sourceValue	 = source[key];
				var targetValue	 = target[key];
				
				// String != compares ordinally and case-sensitively. Two null values count as
				// equal.
				if (sourceValue != targetValue) {
					return false;
				}
			}

			return true;
		}
	}
}
