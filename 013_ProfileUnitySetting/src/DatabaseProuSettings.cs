/*
 * Holds the database location and connection string, keeping the connection string encrypted with
 * AesEncrypt in memory and decrypting it only on request. Construction can map the Database
 * section of the host settings file onto the instance. GetConnectionString encrypts a plaintext
 * mongodb value it finds and raises a save of the ConnectionString key before returning the
 * decrypted text, while SetConnectionString stores a new value, encrypted, only when it differs
 * from the current one.
 */
using System;
using System.Globalization;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Enums;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Setting
{
    /// <summary>
    /// Represents profile settings.
    /// </summary>
    public class DatabaseProuSettings : IDatabaseProuSettings, ILocalFileSettings
    {
        public const string DEFAULT_DATABASE_CONNECTION_STRING = "mongodb://localhost";

        private string _databaseConnectionString = "";
        private string _databaseLocationString = string.Empty;

        public DatabaseProuSettings(bool readSettingsFirst = true)
        {
            if (readSettingsFirst) ReadSettingFromFile();
        }

        public string DatabaseLocation
        {
            get => _databaseLocationString;
            set => _databaseLocationString = value;
        }

        public string ConnectionString
        {
            get
            {
                // An empty value is replaced by the encrypted default and cached in the field.
                if (_databaseConnectionString.IsEmpty())
                {
                    _databaseConnectionString = DEFAULT_DATABASE_CONNECTION_STRING.AesEncrypt();
                }

                return _databaseConnectionString;
            }

            set
            {
                string cs = value;

                if (cs.StartsWith("mongodb:", true, CultureInfo.InvariantCulture))
                {
                    int idx = cs.LastIndexOf("@", StringComparison.Ordinal);

                    if (idx > 0)
                    {
                        cs = cs[..idx].Replace("@", "%40") + cs[idx..];
                    }
                }

                _databaseConnectionString = cs;
            }
        }

        public string GetConnectionString()
        {
            string rawConnectionString = ConnectionString;

            // A plaintext value found here is encrypted in place and SaveRequested is raised for
            // ConnectionString, so merely reading the string can trigger a save.
            if (rawConnectionString.StartsWith("mongodb:", StringComparison.InvariantCultureIgnoreCase))
            {
                ConnectionString = rawConnectionString.AesEncrypt();
                Save(DatabaseKeyName.ConnectionString, null);
            }

            return ConnectionString.AesDecrypt();
        }

        public void SetConnectionString(string connectionString)
        {
            var currentConnectionString = GetConnectionString();

            // Equal values return without assignment, and no Save is raised here even when the
            // value changes.
            if (currentConnectionString.EqualsIc(connectionString))
            {
                return;
            }

            ConnectionString = connectionString.AesEncrypt();
        }

        public event EventHandler Saved;

        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs
            {
                DatabaseKeyName = keyName,
                CustomKeyName = customKeyName
            });

            Saved?.Invoke(this, null);
        }

        #region MyRegion

        public void ReadSettingFromFile()
        {
            RefreshFromFile();
        }

        private void RefreshFromFile()
        {
            if (!System.IO.File.Exists(EnvironmentUtility.SettingsFile))
            {
                return;
            }

            string fileText = System.IO.File.ReadAllText(EnvironmentUtility.SettingsFile);

            var hostSettings = fileText.ParseJson<HostSettingsFile>();

            if (hostSettings.Database == null) return;

            hostSettings.Database.MapTo(this);
        }

        #endregion
    }
}
