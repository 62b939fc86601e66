/*
 * Holds the message broker connection string in encrypted form, plus the communication type,
 * deployment path and overwrite flag. GetConnectionString decrypts the stored value. If it finds
 * plain text first, it encrypts that text in place and requests a save. SetConnectionString
 * compares against the decrypted current value and stores a new value encrypted.
 */
using System;
using System.IO;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    public class MessageQueuingProuSettings : IMessageQueuingProuSettings
    {
        public const string DEFAULT_MESSAGE_BROKER_CONNECTION_STRING = "amqp://localhost";

        [LocalSetting]
        public string ConnectionString { get; set; } = "amqp://localhost".AesEncrypt();

        [LocalSetting]
        public string MachineName { get; set; }

        [GlobalSetting]
        public CommunicationType CommunicationType { get; set; }

        public string GetConnectionString()
        {
            var connection = ConnectionString;
            if (connection.StartsWith("amqp", StringComparison.InvariantCultureIgnoreCase))
            {
                ConnectionString = connection.AesEncrypt();
                Save(Public.Enums.DatabaseKeyName.MachineSettings, null);
            }

            var plainText = ConnectionString.AesDecrypt();

            return plainText;
        }

        [GlobalSetting]
        public bool OverwriteOnDeploy { get; set; }

        public string DeploymentPath { get; set; } = Path.Combine($@"\\{EnvironmentUtility.DomainName}", "netlogon", "ProfileUnity");

        public void SetConnectionString(string connectionString)
        {
            // Equality ignores case. This read may itself trigger a save if the stored value was
            // plain text. A changed value is only stored, and no save is raised here.
            if (GetConnectionString().EqualsIc(connectionString)) return;

            ConnectionString = connectionString.AesEncrypt();
        }

        public void Save(Public.Enums.DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;
    }
}
