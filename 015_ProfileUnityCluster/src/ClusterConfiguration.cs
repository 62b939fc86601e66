/*
 * Holds the cluster-wide settings: key file contents, a version, a random key, this machine's name
 * and node address lists. Members marked GlobalSetting are the shared ones; LocalNode is read once
 * per instance and left out of script serialization.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Cluster
{
    public class ClusterConfiguration : IClusterConfiguration
    {
        private string _mongoKeyFileContents;

        [GlobalSetting]
        public string MongoDbKeyFileContents
        {
            get
            {
                // Trimmed on every read, so whitespace around a stored value never reaches
                // callers; null stays null.
                return _mongoKeyFileContents?.Trim();
            }

            set
            {
                _mongoKeyFileContents = value;
            }
        }
        
        [GlobalSetting]
        public long Version { get; set; } = 1;

        [GlobalSetting]
        public string Key { get; set; } = Guid.NewGuid().ToString();

        [System.Web.Script.Serialization.ScriptIgnore]
        public string LocalNode { get; } = EnvironmentUtility.Fqdn;

        [Obsolete("Use GroupedNodeAddresses instead.")]
        public List<string> NodeAddresses { get; set; } = new List<string>();

        [GlobalSetting]
        public List<List<string>> GroupedNodeAddresses { get; set; } = new List<List<string>>();
    }
}
