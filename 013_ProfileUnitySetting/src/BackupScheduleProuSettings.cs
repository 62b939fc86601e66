/*
 * Extends the database settings with logging options and a second read of the host settings file.
 * Construction runs the base read, then, when readSettingsFirst is true, this class's own read,
 * which first points the EnvironmentUtility executable-path override at the current working
 * directory. Only the Database section of the parsed file is mapped onto the instance; Level and
 * Path are set separately, and Path is validated before it is stored.
 */
using System;
using System.IO;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    public class BackupScheduleProuSettings : DatabaseProuSettings, IBackupScheduleProuSettings
    {
        private string _logPath = "logs";

        public BackupScheduleProuSettings(bool readSettingsFirst = true)
            : base(readSettingsFirst)
        {
            if (readSettingsFirst) ReadSettingFromFile();
        }

        /// <summary>
        /// This hides rather than overrides the base method, so a call through a
        /// DatabaseProuSettings reference runs the base read without the working-directory
        /// override.
        /// </summary>
        public new void ReadSettingFromFile()
        {
            RefreshFromFile();
        }

        private void RefreshFromFile()
        {
            // The override is set before the file check and stays set after this method returns; a
            // missing settings file leaves current values in place.
            EnvironmentUtility.ExecutableFullPathOverride = Directory.GetCurrentDirectory();

            if (!File.Exists(EnvironmentUtility.SettingsFile))
            {
                return;
            }

            string fileText = File.ReadAllText(EnvironmentUtility.SettingsFile);

            var hostSettings = fileText.ParseJson<HostSettingsFile>();

            if (hostSettings.Database == null) return;

            hostSettings.Database.MapTo(this);
        }

        public string Level { get; set; }

        public string Path
        {
            // An empty stored path reads back as a single backslash; the initial value is "logs".
            get => _logPath.IsEmpty() ? @"\" : _logPath;
            set
            {
                // Assigning the current value skips validation, and a value that fails
                // ValidateLogPath leaves the previous path unchanged with no error reported to the
                // caller.
                if (_logPath is not null && _logPath.Equals(value))
                {
                    return;
                }

                try
                {
                    ValidateLogPath(value);
                    _logPath = value;
                }
                catch
                {
                    // just ignore for now, as this shouldn't bubble to the process
                }
            }
        }

        public void ValidateLogLevel(object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Relative paths are resolved under the executable directory. An existing directory
        /// passes; otherwise the directory is created and a temp file is written and deleted to prove
        /// write access. Any failure becomes InvalidConfigurationValueException.
        /// </summary>
        public void ValidateLogPath(object value)
        {
            if (value == null || value.ToString().IsEmpty())
            {
                throw new InvalidConfigurationValueException(nameof(Path), value);
            }

            try
            {
                string testPath = value.ToString();

                if (!System.IO.Path.IsPathRooted(testPath))
                {
                    // For example, "logs" becomes ExecutableDirectory followed by "\logs".
                    testPath = $@"{EnvironmentUtility.ExecutableDirectory}\{testPath}";
                }

                if (Directory.Exists(testPath))
                {
                    return;
                }

                Directory.CreateDirectory(testPath);

                // Attempt to create a file
                string tempFile = System.IO.Path.Combine(testPath, "temp.log");
                // The handle is disposed before Delete so the file is no longer open when it is
                // removed.
                File.Create(tempFile).Dispose();
                File.Delete(tempFile);
            }
            catch (Exception)
            {
                throw new InvalidConfigurationValueException(nameof(Path), value);
            }
        }

        internal class HostSettingsFile
        {
            public DatabaseSettings Database { get; set; }

            public LoggingSettings Logging { get; set; }

            internal class DatabaseSettings
            {
                public string DatabaseLocation { get; set; }

                public string ConnectionString { get; set; }
            }

            internal class LoggingSettings
            {
                public string Level { get; set; }

                public string Path { get; set; }
            }
        }
    }
}
