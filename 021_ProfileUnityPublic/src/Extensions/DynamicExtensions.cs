namespace ProfileUnity.Public.Extensions {
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.Dynamic;

	/// <summary>
	/// Utilities on dynamic objects using reflection
	/// </summary>
	[ExcludeFromCodeCoverage]

	public static class DynamicExtensions {
		/// <summary>
		/// Returns true if the dynamic object contains the property
		/// </summary>
		/// <param name="obj">The dynamic object being searched</param>
		/// <param name="property">The property name being searched for on the dynamic object</param>
		/// <returns>True if the property is found on the dynamic object</returns>
		public static bool HasProperty(dynamic obj, string property) {
			// ExpandoObject members are dictionary keys, not CLR properties, so reflection would
			// not find them.
			if (obj is ExpandoObject) {
				return ((IDictionary<string, object>)obj).ContainsKey(property);
			}

			if (obj is Newtonsoft.Json.Linq.JObject) {
				// A JObject has its own key lookup. Its members are JSON properties, not reflected
				// properties.
				return (bool)((dynamic)obj).ContainsKey(property);
			}

			// Any other object is checked by reflection for a public property with exactly this
			// name and case.
			return ((object)obj).GetType().GetProperty(property) != null;
		}
	}
}
