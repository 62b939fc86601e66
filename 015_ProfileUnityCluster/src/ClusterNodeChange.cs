using ProfileUnity.Public.Interfaces.Cluster;

namespace ProfileUnity.Cluster
{
    /// <summary>
    /// A cluster node change implementation for the cluster configuration.
    /// </summary>
    public class ClusterNodeChange : IClusterNodeChange
    {
        /// <summary>
        /// Gets or sets the cluster node change update type.
        /// </summary>
        public UpdateType Update { get; set; }

        /// <summary>
        /// Gets or sets the node address that will update the cluster.
        /// </summary>
        public string NodeAddress { get; set; }
    }
}
