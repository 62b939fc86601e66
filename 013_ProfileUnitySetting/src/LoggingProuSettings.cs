/*
 * Holds the log level and log folder. Both are loaded from the host settings file when the object
 * is constructed. Setters validate before storing, so an invalid value throws
 * InvalidConfigurationValueException and the previous value stays. Any error while reading the
 * file is swallowed, which leaves the defaults (Info and logs\) in place.
 */
using System;
using System.IO;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    public class LoggingProuSettings : ILoggingProuSettings, ILocalFileSettings
    {
        public LoggingProuSettings()
        {
            ReadSettingFromFile();
        }

        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public string Level
        {
            // A level that was never set reads as the Info name of the LogLevel enum.
            get => _logLevel ?? Public.Enums.LogLevel.Info.ToString();
            set
            {
                ValidateLogLevel(value);
                _logLevel = value;
            }
        }

        [GlobalSetting]
        public string Path
        {
            // The default is relative and is resolved against the executable's folder during
            // validation.
            get => _logPath ?? "logs\\";
            set
            {
                if (_logPath != null && _logPath.Equals(value)) return;

                ValidateLogPath(value);
                _logPath = value;
            }
        }

        public void ValidateLogLevel(object value)
        {
            // Parsing ignores case, so "info" is accepted and stored with its casing as given.
            if (value == null || !Enum.TryParse(value.ToString(), true, out Public.Enums.LogLevel _))
                throw new InvalidConfigurationValueException("Level", value);
        }

        /// <summary>
        /// A relative path is joined to the executable's folder, so logs\ becomes
        /// ExecutableDirectory\logs\. An existing folder passes at once with no write test.
        /// Otherwise the folder is created, then temp.log is created and deleted. A failure at any
        /// step becomes InvalidConfigurationValueException, and a folder created before the failure
        /// stays on disk.
        /// </summary>
        public void ValidateLogPath(object value)
        {
            if (value == null || value.ToString().IsEmpty()) throw new InvalidConfigurationValueException("Path", value);

            try
            {
                var path = value.ToString();
                if (!System.IO.Path.IsPathRooted(path))
                {
                    path = EnvironmentUtility.ExecutableDirectory + "\\" + path;
                }

                if (Directory.Exists(path)) return;

                // Creates the folder given by the path, so the temp file write below can test it.
                Directory.CreateDirectory(path);

                var tempfile = System.IO.Path.Combine(path, "temp.log");
                var fs = File.Create(tempfile);
                fs.Dispose();

                File.Delete(tempfile);
            }
            catch (Exception) { throw new InvalidConfigurationValueException("Path", value); }
        }

        public void Save(Public.Enums.DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        private string _logLevel;
        private string _logPath;

        public void ReadSettingFromFile()
        {
            // Every exception is swallowed, so a missing, unreadable or invalid file leaves the
            // current values unchanged.
            try { RefreshFromFile(); }
            catch
            {
                // ignored
            }
        }

        private void RefreshFromFile()
        {
            if (!File.Exists(EnvironmentUtility.SettingsFile)) return;

            var hostSettingsFile = File.ReadAllText(EnvironmentUtility.SettingsFile).ParseJson<HostSettingsFile>();
            var logging = hostSettingsFile.Logging;
            // A file without a Logging section changes nothing. Otherwise MapTo copies the section
            // onto this object.
            if (logging == null) return;

            logging.MapTo(this);
        }
    }
}
