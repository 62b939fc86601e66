namespace ProfileUnity.Public.Extensions {
	using System.Collections.Generic;
	using System.Diagnostics.CodeAnalysis;
	using ProfileUnity.Public.Interfaces.Cluster;
	using ProfileUnity.Public.Utility;

	/// <summary>
	/// Utility extensions on cluster configurations
	/// </summary>
	[ExcludeFromCodeCoverage]
	public static class ClusterConfigurationExtensions {
		/// <summary>
		/// Gets the local node's group
		/// </summary>
		/// <param name="configuration">The cluster configuration</param>
		/// <returns>A list of strings representing the local group, or null if not found</returns>
		public static List<string> GetLocalGroup(this IClusterConfiguration configuration) {
			// Only the host part of the local FQDN is tested against each node address. The first
			// group holding a match wins.
			string uri = EnvironmentUtility.Fqdn.ToUri().Host;
			foreach (var group in configuration.GroupedNodeAddresses) {
				foreach (var node in group) {
					if (node.ContainsIc(uri)) {
						return group;
					}
				}
			}

			// Null when no group matches, including when there are no groups.
			return null;
		}

		/// <summary>
		/// Gets the local node's group index
		/// </summary>
		/// <param name="configuration">The cluster configuration</param>
		/// <returns>An int representing the local group index, or -1 if not found</returns>
		public static int GetLocalGroupIndex(this IClusterConfiguration configuration) {
			string	uri		= EnvironmentUtility.Fqdn.ToUri().Host;
			// Zero-based position in enumeration order, so it points at the same group
			// GetLocalGroup returns.
			int		result	= 0;

			foreach (var group in configuration.GroupedNodeAddresses) {
				foreach (var node in group) {
					if (node.ContainsIc(uri)) {
						return result;
					}
				}

				result++;
			}

			// -1 when no group holds the local host.
			return -1;
		}
	}
}
