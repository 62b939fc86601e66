/*
 * Cluster configuration stored together with the time it was last updated.
 */
using System;
using ProfileUnity.Settings;

namespace ProfileUnity.Cluster.Settings;

internal class ClusterSettingsFile
{
    public ClusterConfiguration ClusterConfiguration { get; set; } = new();
    public DateTime LastUpdate { get; set; }
}
