/*
 * Defines a base GPO with a display name and id, and a ProfileUnity GPO backup adding OU, loopback
 * flag, INI path, startup and logoff scripts with their run orders, an MQ connection string and
 * storage credential strings.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.GroupPolicy;

namespace ProfileUnity.Web.GroupPolicy.Items
{
    public class Gpo
    {
        public string DisplayName { get; set; }

        public string Id { get; set; }
    }

    public class ProfileUnityGpoBackup: Gpo, IProfileUnityGpoBackup
    {
        /// <summary>
        /// The three storage credential strings start empty rather than null.
        /// </summary>
        public string AzureStorageCredentials { get; set; } = "";

        public string GoogleStorageCredentials { get; set; } = "";

        public string S3StorageCredentials { get; set; } = "";

        public string Ou { get; set; }

        public bool EnableLoopback { get; set; }

        public string IniPath { get; set; }

        public GpoScriptOrderType LogoffScriptOrder { get; set; }

        public GpoScript[] LogoffScripts { get; set; }

        public string MqConnectionString { get; set; }

        public GpoScriptOrderType StartupScriptOrder { get; set; }

        public GpoScript[] StartupScripts { get; set; }
    }
}
