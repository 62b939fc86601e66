namespace ProfileUnity.Public.Extensions {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using System.IO;
	using System.Reflection;

	/// <summary>
	/// Assembly access extensions for System.Reflection.Assembly
	/// </summary>
	[ExcludeFromCodeCoverage]
	public static class AssemblyExtensions {
		/// <summary>
		/// Maps each lowercased resource name to its real casing, shared across every assembly seen
		/// and filled under a lock on this map.
		/// </summary>
		private static readonly IDictionary<string, string>	_resourceMap	= new Dictionary<string, string>();
		/// <summary>
		/// Full names of assemblies whose resource names are already in the map, so each assembly
		/// is scanned only once.
		/// </summary>
		private static readonly IList<string>				_assemblyMap	= new List<string>();

		/// <summary>
		/// Gets an assembly attribute from an Assembly
		/// </summary>
		/// <typeparam name="T">The attribute type to search for</typeparam>
		/// <param name="value">The assembly to search in</param>
		/// <returns>The attribute, if found</returns>
		public static T GetAssemblyAttribute<T>(this Assembly value) where T : Attribute {
			if (value == null) {
				return null;
			}

			object[]	attributes	= value.GetCustomAttributes(typeof(T), true);
			return attributes.Length > 0 ? (T)attributes[0] : null;
		}

		/// <summary>
		/// Gets the manifest resource, optionally ignoring casing
		/// </summary>
		/// <param name="value">The Assembly in which to search for the resource</param>
		/// <param name="name">The resource name</param>
		/// <param name="ignoreCasing">True to ignore casing when searching</param>
		/// <returns>The Stream resource</returns>
		public static Stream GetManifestResourceStream(this Assembly value, string name, bool ignoreCasing) {
			// Case-sensitive lookups go straight to the runtime and never touch the shared maps.
			if (!ignoreCasing) {
				return value.GetManifestResourceStream(name);
			}

			string	key	= name.ToLower();

			lock (_resourceMap) {
				if (!_assemblyMap.Contains(value.FullName)) {
					_assemblyMap.Add(value.FullName);
					foreach (string resource in value.GetManifestResourceNames()) {
						string	k	= resource.ToLower();
						// When two names differ only by case, the first one listed keeps the
						// entry.
						if (!_resourceMap.ContainsKey(k)) {
							_resourceMap.Add(k, resource);
						}
					}
				}

				// Null when no resource matches the name in any casing.
				return !_resourceMap.ContainsKey(key) ? null : value.GetManifestResourceStream(_resourceMap[key]);
			}
		}
	}
}
