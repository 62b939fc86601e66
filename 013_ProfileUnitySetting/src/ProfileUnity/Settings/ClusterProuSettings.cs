/*
 * Wraps a cluster configuration stored as a global setting and exposes a fixed replica set name.
 * Save raises SaveRequested with the key names, then Saved with null event data.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Settings;
using System.Text.Json.Serialization;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Settings
{
    public class ClusterProuSettings : IClusterProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public ClusterConfiguration ClusterConfiguration { get; set; }

        [JsonIgnore]
        IClusterConfiguration IClusterProuSettings.ClusterConfiguration
        {
            get => ClusterConfiguration;
            // Assigning through the interface copies any IClusterConfiguration into a concrete
            // ClusterConfiguration via MapTo, so the public property holds this class's type; null
            // clears it.
            set => ClusterConfiguration = value != null ? value.MapTo<ClusterConfiguration>() : null;
        }

        [JsonIgnore]
        public string ReplicaSetName
        {
            // The name is a constant, neither stored nor serialized.
            get => "ProuDb0";
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }
    }
}
