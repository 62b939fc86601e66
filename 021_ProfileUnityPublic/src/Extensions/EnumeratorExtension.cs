namespace ProfileUnity.Public.Extensions {
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;

	/// <summary>
	/// Extensions on IEnumerator implementations
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class EnumeratorExtension {
		/// <summary>
		/// Moves to next and returns result, if there is one
		/// </summary>
		/// <typeparam name="T">The IEnumerator opaque type</typeparam>
		/// <param name="enumerator">The enumerator to advance</param>
		/// <returns>The current element after advancing</returns>
		public static T GetNext<T>(this IEnumerator<T> enumerator) {
			// The result of MoveNext is discarded, so the end cannot be told apart from an
			// element. What Current holds past the end depends on the enumerator.
			enumerator.MoveNext();
			return enumerator.Current;
		}
	}
}
