/*
 * Holds the log level and log folder, and checks a new folder before accepting it. Setting Path
 * runs ValidateLogPath. That method resolves a relative folder against the executable's directory
 * and creates a missing folder. It proves the new folder writable and turns any failure into
 * InvalidConfigurationValueException. Save raises SaveRequested and then Saved, and leaves the
 * actual storing to subscribers.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.IO;
namespace ProfileUnity.GpoUtility.Configuration
{
    public class GpoProuSettings : ILoggingProuSettings, ILocalFileSettings
    {
        private string _logPath;

        public string Level { get; set; }

        public string Path
        {
            // Until a non-empty path is stored, readers get a single backslash rather than null or
            // empty.
            get => _logPath.IsNotEmpty() ? _logPath : @"\";
            set
            {
                // Assigning the value already held skips validation. The first assignment always
                // validates because _logPath starts null.
                if (_logPath != null && _logPath.Equals(value))
                {
                    return;
                }
                ValidateLogPath(value);
                // The value is stored as given, so a relative path stays relative here even though
                // it was checked against the executable's directory.
                _logPath = value;
            }
        }

        public void ReadSettingFromFile()
        {
            throw new NotImplementedException();
        }

        public void ValidateLogLevel(object value)
        {
            throw new NotImplementedException();
        }

        public void ValidateLogPath(object value)
        {
            // Strictly check values before changing the property
            if (value == null || value.ToString().IsEmpty())
            { throw new InvalidConfigurationValueException(nameof(Path), value); }

            try
            {
                var pathToCheck = value.ToString();
                if (!System.IO.Path.IsPathRooted(pathToCheck))
                {
                    pathToCheck = EnvironmentUtility.ExecutableDirectory + @"\" + pathToCheck;
                }

                // Only a folder that does not exist yet is created and write-tested; an existing
                // folder passes without the write test.
                if (!Directory.Exists(pathToCheck))
                {
                    // Creates the folder, then creates and deletes temp.log inside the path
                    // as a write test.
                    Directory.CreateDirectory(pathToCheck);
                    var tempPath = System.IO.Path.Combine(pathToCheck, "temp.log");
                    File.Create(tempPath).Dispose();
                    File.Delete(tempPath);
                }
            }
            catch (Exception)
            {
                throw new InvalidConfigurationValueException(nameof(Path), value);
            }
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;
    }
}
