/*
 * Wraps a ClusterConfiguration as cluster settings and turns a save into two events: SaveRequested
 * with the key names first, then Saved. Nothing is persisted here; SaveRequested subscribers do
 * that work, and Saved fires afterward either way.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Cluster.Settings
{
    public class ClusterProuSettings : IClusterProuSettings
    {
        [GlobalSetting]
        public ClusterConfiguration ClusterConfiguration { get; set; }
        [System.Web.Script.Serialization.ScriptIgnore]
        ProfileUnity.Public.Interfaces.Cluster.IClusterConfiguration IClusterProuSettings.ClusterConfiguration { 
            get => ClusterConfiguration;
            // The interface setter maps any implementation onto the concrete class, so the stored
            // object is always a ClusterConfiguration; null clears it.
            set => ClusterConfiguration = (value != null) ? value.MapTo<ClusterConfiguration>() : null; 
        } // IClusterConfiguration

        [System.Web.Script.Serialization.ScriptIgnore]
        public string ReplicaSetName => @"ProuDb0";

        /// <summary>
        /// Save yourself
        /// </summary>
        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName =  customKeyName});
            // Passes null as event args, so handlers must not read them.
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;

        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;
    }
}
