/*
 * Describes a cluster: key file contents returned trimmed, a version starting at 1, a key set to a
 * new GUID, the local node's FQDN (excluded from JSON), and node addresses grouped as a list of
 * lists beside an obsolete flat list.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Utility;
using System.Text.Json.Serialization;

namespace ProfileUnity.Settings
{
    public class ClusterConfiguration : IClusterConfiguration
    {
        private string _mongoKeyFileContents;

        [GlobalSetting]
        public string MongoDbKeyFileContents
        {
            // Only the returned value is trimmed; the stored text keeps its whitespace, and null
            // stays null.
            get => _mongoKeyFileContents?.Trim();
            set => _mongoKeyFileContents = value;
        }

        [GlobalSetting]
        public long Version { get; set; } = 1;

        /// <summary>
        /// Each new instance gets a fresh GUID until a value is assigned.
        /// </summary>
        [GlobalSetting]
        public string Key { get; set; } = Guid.NewGuid().ToString();

        [JsonIgnore]
        public string LocalNode { get; } = EnvironmentUtility.Fqdn;

        [Obsolete("Use GroupedNodeAddresses instead.")]
        public List<string> NodeAddresses { get; set; } = new List<string>();

        [GlobalSetting]
        public List<List<string>> GroupedNodeAddresses { get; set; } = new List<List<string>>();
    }
}
