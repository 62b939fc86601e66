namespace ProfileUnity.Public.Extensions {
	using System.Collections.Generic;
	using System.Dynamic;

	/// <summary>
	/// Utilities on ExpandoObjects using reflection
	/// </summary>
	public static class ExpandoObjectExtensions {
		/// <summary>
		/// Returns true if the dynamic object contains the property
		/// </summary>
		/// <param name="value">The dynamic object being searched</param>
		/// <param name="property">The property name being searched for on the dynamic object</param>
		/// <returns>True if the property is found on the dynamic object</returns>
		public static bool HasProperty(this ExpandoObject value, string property) {
			// ExpandoObject implements IDictionary<string, object>, so this cast always succeeds.
			// The key lookup is case-sensitive.
			return ((IDictionary<string, object>)value).ContainsKey(property);
		}
	}
}
