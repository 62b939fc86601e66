/*
 * Extends Gpo with the settings IProfileUnityGpoBackup requires: the OU, the loopback flag, an INI
 * path, startup and logoff scripts with their order, and a connection string.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.GroupPolicy;

namespace ProfileUnity.AspNet.Model.Gpo
{
    public class ProfileUnityGpoBackup : Gpo, IProfileUnityGpoBackup
    {
        public string Ou { get; set; }
        public bool EnableLoopback { get; set; }
        public string IniPath { get; set; }
        public GpoScriptOrderType LogoffScriptOrder { get; set; }
        public GpoScript[] LogoffScripts { get; set; }
        public string MqConnectionString { get; set; }
        public GpoScriptOrderType StartupScriptOrder { get; set; }
        public GpoScript[] StartupScripts { get; set; }
        /// <summary>
        /// The three storage credential strings start empty rather than null, unlike the other
        /// strings in this class.
        /// </summary>
        public string AzureStorageCredentials { get; set; } = "";
        public string GoogleStorageCredentials { get; set; } = "";
        public string S3StorageCredentials { get; set; } = "";
    }
}
