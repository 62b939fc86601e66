/*
 * Saveable cluster settings: a get-only replica set name and a settable cluster configuration
 * object.
 */
#region

using ProfileUnity.Public.Interfaces.Manager;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IClusterProuSettings : IProuSettings, ISaveSettings
    {
        string ReplicaSetName { get; }
        Cluster.IClusterConfiguration ClusterConfiguration { get; set; }
    }
}
