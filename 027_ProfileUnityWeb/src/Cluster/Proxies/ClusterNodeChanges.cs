/*
 * Holds one cluster node change: the update kind, certificate bytes and the node's address.
 */
using ProfileUnity.Public.Interfaces.Cluster;

namespace ProfileUnity.Web.Cluster.Proxies
{
    class ClusterNodeChanges : IClusterNodeChange
    {
        public UpdateType Update { get; set; }
        public byte[][] Certificates { get; set; }
        public string NodeAddress { get; set; }
    }
}
