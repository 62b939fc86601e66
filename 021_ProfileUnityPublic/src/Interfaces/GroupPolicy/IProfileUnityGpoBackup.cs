/*
 * Holds the settings passed with a directory to IGpoManager.PrepareProfileUnityTemplate. These are
 * the INI path, the loopback flag, the message queue connection, cloud storage credentials, and
 * startup and logoff scripts, each script set with its own order type.
 */
using Newtonsoft.Json;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.GroupPolicy
{
    public interface IProfileUnityGpoBackup
    {
        string AzureStorageCredentials { get; set; }
        bool EnableLoopback { get; set; }
        string GoogleStorageCredentials { get; set; }
        string IniPath { get; set; }

        GpoScriptOrderType LogoffScriptOrder { get; set; }

        GpoScript[] LogoffScripts { get; set; }
        string MqConnectionString { get; set; }
        string S3StorageCredentials { get; set; }

        GpoScriptOrderType StartupScriptOrder { get; set; }

        GpoScript[] StartupScripts { get; set; }
    }
}
