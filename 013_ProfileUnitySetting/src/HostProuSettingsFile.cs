/*
 * Combines the database and logging settings objects into one host settings file on disk. The
 * constructor connects both objects' SaveRequested events to one handler. It then runs a one-time
 * import from the legacy settings file, so a save request from either object rewrites the whole
 * file. Saving serializes this object with ToJson and writes only when the text differs from what
 * is already on disk. RefreshFromFile reloads both objects and writes nothing.
 */
using System;
using System.IO;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    public class HostProuSettingsFile : IProuSettingsFile
    {
        public HostProuSettingsFile(ILogManager logManager, ILoggingProuSettings loggingProuSettings, IDatabaseProuSettings databaseProuSettings)
        {
            _logManager = logManager;
            Logging = loggingProuSettings;
            Database = databaseProuSettings;
            // Both handlers are attached before ImportFromLegacy runs, so a save requested by
            // either object during the import already reaches SaveToFile.
            Database.SaveRequested += OnSaveRequested;
            Logging.SaveRequested += OnSaveRequested;
            ImportFromLegacy();
        }

        public IDatabaseProuSettings Database { get; }

        public ILoggingProuSettings Logging { get; }

        public void RefreshFromFile()
        {
            _logManager.Info("Refreshing settings from files.");
            Logging.ReadSettingFromFile();
            Database.ReadSettingFromFile();
        }

        /// <summary>
        /// With no path, the default settings file is used. Otherwise path is a folder and
        /// settings.json goes inside it: path C:\Backup writes C:\Backup\settings.json. Returns
        /// true only when the file was written, meaning it was missing or its text differed from
        /// the new JSON.
        /// </summary>
        public bool SaveToFile(string path = null)
        {
            bool saveNeeded = false;
            var output = this.ToJson();

            var settingsFile = string.IsNullOrEmpty(path) ? EnvironmentUtility.SettingsFile : Path.Combine(path, "settings.json");

            if (File.Exists(settingsFile))
            {
                // This is an exact, case-sensitive string comparison, so even a difference only in
                // whitespace counts as a change and triggers a write.
                if (!File.ReadAllText(settingsFile).Equals(output))
                {
                    saveNeeded = true;
                }
            }
            else
            {
                saveNeeded = true;
            }

            if (saveNeeded)
            {
                File.WriteAllText(settingsFile, output);
                _logManager.Info("Settings saved to file.");
            }
            else
            {
                _logManager.Info("No changes. Settings not saved to file.");
            }

            return saveNeeded;
        }

        /// <summary>
        /// A call written as SaveToFile() binds to this overload rather than the one with the
        /// optional parameter. So the import and OnSaveRequested both write to
        /// EnvironmentUtility.SettingsFile.
        /// </summary>
        public bool SaveToFile()
        {
            bool saveNeeded = false;
            var output = this.ToJson();

            if (File.Exists(EnvironmentUtility.SettingsFile))
            {
                if (!File.ReadAllText(EnvironmentUtility.SettingsFile).Equals(output))
                {
                    saveNeeded = true;
                }
            }
            else
            {
                saveNeeded = true;
            }

            if (saveNeeded)
            {
                File.WriteAllText(EnvironmentUtility.SettingsFile, output);
                _logManager.Info("Settings saved to file.");
            }
            else
            {
                _logManager.Info("No changes. Settings not saved to file.");
            }

            return saveNeeded;
        }

        /// <summary>
        /// Imports only when the .legacy copy of the old settings file exists and at least one of
        /// its database or log flags is still false.
        /// </summary>
        private void ImportFromLegacy()
        {
            if (File.Exists(LegacyHostSettingsFile.Filename + ".legacy"))
            {
                _logManager.Info("Legacy settings file found.");

                var legacy = File.ReadAllText(LegacyHostSettingsFile.Filename + ".legacy").ParseJson<LegacyHostSettingsFile>();

                var saveNeeded = false;

                if (!legacy.ImportedDatabaseSettings || !legacy.ImportedLogSettings)
                {
                    // Import Database Settings
                    if (legacy.DatabaseConnectionString.StartsWith("mongodb"))
                    {
                        // A value starting with mongodb is taken as plain text. Any other value is
                        // tried as an encrypted string.
                        Database.SetConnectionString(legacy.DatabaseConnectionString);
                    }
                    else if (legacy.DatabaseConnectionString.TryDecrypt(true, out var legacyConnectionString))
                    {
                        if (legacyConnectionString.Contains("Data Source"))
                        {
                            _logManager.Info("Sqlite3 detected. Database needs to be upgraded first.");
                            // Returning here leaves both flags unset, leaves the legacy file
                            // untouched and skips the save, so the import is tried again the next
                            // time this class is constructed.
                            return;
                        }

                        Database.SetConnectionString(legacyConnectionString);
                    }
                    else
                    {
                        _logManager.Info("Legacy connection string could not be decrpted.");
                    }

                    // Set even when decryption failed, so a string that cannot be decrypted is not
                    // retried.
                    legacy.ImportedDatabaseSettings = true;

                    // Import Log Settings
                    Logging.Level = legacy.LogLevel;

                    // A path naming an existing file is cut to its folder, so C:\Logs\host.log
                    // becomes C:\Logs. A folder or a missing path is kept as given.
                    Logging.Path = File.Exists(legacy.LogPath)
                                       ? Path.GetDirectoryName(legacy.LogPath)
                                       : legacy.LogPath;

                    legacy.ImportedLogSettings = true;

                    // ImportComplete also needs ImportedMiscSettings, which this method never
                    // sets. The legacy file is deleted only if that flag was already true in it.
                    // Otherwise the file is rewritten with the two new flags, so the next run
                    // skips this block.
                    if (legacy.ImportComplete)
                    {
                        File.Delete(LegacyHostSettingsFile.Filename + ".legacy");
                    }
                    else
                    {
                        File.WriteAllText(LegacyHostSettingsFile.Filename + ".legacy", legacy.ToJson());
                    }

                    saveNeeded = true;
                }

                if (saveNeeded)
                {
                    SaveToFile();
                }
            }
        }

        /// <summary>
        /// The event arguments are ignored, so a request for any key writes the whole file.
        /// </summary>
        private void OnSaveRequested(object sender, DatabaseKeyValueEventArgs eventArgs)
        {
            SaveToFile();
        }

        private readonly ILogManager _logManager;
    }
}
