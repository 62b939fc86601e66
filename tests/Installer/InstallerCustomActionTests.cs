/*
 * Calls the installer custom actions directly with a session handle string. Their input is set as
 * session properties, often as key=value pairs in CustomActionData. The tests read back the
 * properties the actions set, or the config files they rewrite in a temporary folder. The checks
 * cover password and username rules, install and MongoDB folder validation, merging legacy app
 * settings into the new config, and stamping the upgrade file with the old version.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ProfileUnity.Installer.CustomActions;
using CoreActions = ProfileUnity.Core.CustomActions.CustomActions;
using InstallerActions = ProfileUnity.Installer.CustomActions.CustomActions;

namespace ProfileUnity.Tests.Installer
{
    /// <summary>
    /// The custom actions run as Windows Installer calls them, with a session handle; the msi.dll
    /// stand-in (stubs/msi) holds the session's properties.
    /// </summary>
    public class InstallerCustomActionTests : IDisposable
    {
        /// <summary>
        /// Incremented atomically so that every test instance, each theory case included, gets its
        /// own handle and so its own set of properties, even when tests run in parallel.
        /// </summary>
        private static int _lastHandle = 100;
        private readonly string _handle = Interlocked.Increment(ref _lastHandle).ToString();
        private readonly string _folder = Directory.CreateTempSubdirectory("installer-").FullName;

        /// <summary>
        /// A new wrapper is made on each use; properties persist between uses because they belong
        /// to the handle, not to the object.
        /// </summary>
        private MsiSession Session => new MsiSession(_handle);

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Eight characters with an uppercase letter or a # pass. Seven characters fail, as do only
        /// lowercase letters with a digit, an added *, an accented letter, and MyAdmin#2024 with
        /// the user admin.
        /// </summary>
        [Theory]
        [InlineData("Abcdefg1", "1")]
        [InlineData("abc#defg1", "1")]
        [InlineData("Abcdef1", "0")]
        [InlineData("MyAdmin#2024", "0")]
        [InlineData("abcdefgh1", "0")]
        [InlineData("Abcdefg1*", "0")]
        [InlineData("Abcdéfg1", "0")]
        public void PasswordMustMeetTheDatabaseRules(string password, string met)
        {
            Session.SetProperty("USER", "admin");
            Session.SetProperty("USER_PASSWORD", password);

            // The action returns 0 whether or not the rules are met; the outcome shows only in the
            // flag, 1 or 0.
            Assert.Equal(0, InstallerActions.ValidatePasswordString(_handle));
            Assert.Equal(met, Session.GetProperty("PWD_REQUIREMENT_MET"));
        }

        /// <summary>
        /// Letters, digits, _ and - pass; two characters, an @, and eighteen characters each fail.
        /// </summary>
        [Theory]
        [InlineData("prou_admin-1", "1")]
        [InlineData("ab", "0")]
        [InlineData("admin@corp", "0")]
        [InlineData("a23456789012345678", "0")]
        public void UsernameMustMeetTheDatabaseRules(string username, string met)
        {
            Session.SetProperty("USER", username);

            Assert.Equal(0, InstallerActions.ValidateUsernameString(_handle));
            Assert.Equal(met, Session.GetProperty("USER_REQUIREMENT_MET"));
        }

        [Fact]
        public void InstallPathThatIsADriveRootIsFlagged()
        {
            Session.SetProperty("APPDIR", Path.GetPathRoot(_folder));
            InstallerActions.ValidateInstallPath(_handle);
            Assert.Equal("1", Session.GetProperty("PATH_IS_DRIVELETTER"));

            Session.SetProperty("APPDIR", _folder);
            InstallerActions.ValidateInstallPath(_handle);
            Assert.Equal("0", Session.GetProperty("PATH_IS_DRIVELETTER"));
        }

        [Fact]
        public void MongoFolderGetsMongoDbSubfolderOnlyWhenValid()
        {
            Session.SetProperty("CustomActionData", "folderToValidate=" + _folder);
            InstallerActions.ValidateMongoFolder(_handle);
            Assert.Equal(Path.Combine(_folder, "MongoDB"), Session.GetProperty("MONGO_INSTALL_DIR"));
            Assert.Equal("", Session.GetProperty("MONGO_INSTALLDIR_ERR"));

            // A relative path sets an error text and leaves MONGO_INSTALL_DIR at the value from
            // the earlier valid call.
            Session.SetProperty("CustomActionData", "folderToValidate=relative" + Path.DirectorySeparatorChar + "data");
            InstallerActions.ValidateMongoFolder(_handle);
            Assert.NotEqual("", Session.GetProperty("MONGO_INSTALLDIR_ERR"));
            Assert.Equal(Path.Combine(_folder, "MongoDB"), Session.GetProperty("MONGO_INSTALL_DIR"));
        }

        [Fact]
        public void LegacyAppSettingsWinOverTheNewConfig()
        {
            // The legacy exe.config holds Port 8001 and a key the new file lacks; the new
            // dll.config holds Port 8000 and a key of its own.
            WriteConfig("ProfileUnity.Host.exe.config", ("Port", "8001"), ("IsAmazonEnvironment", "true"));
            WriteConfig("ProfileUnity.Host.dll.config", ("Port", "8000"), ("LogLevel", "Info"));
            Session.SetProperty("CustomActionData", "proudirectory=" + _folder);

            Assert.Equal(0, InstallerActions.MergeAppSettingsFromLegacyConfig(_handle));

            // Trace: Port becomes 8001 from the legacy file, IsAmazonEnvironment is added and
            // LogLevel is kept; the legacy file is then renamed with a .old suffix.
            Assert.Equal("8001", ReadSetting("ProfileUnity.Host.dll.config", "Port"));
            Assert.Equal("true", ReadSetting("ProfileUnity.Host.dll.config", "IsAmazonEnvironment"));
            Assert.Equal("Info", ReadSetting("ProfileUnity.Host.dll.config", "LogLevel"));
            Assert.False(File.Exists(Path.Combine(_folder, "ProfileUnity.Host.exe.config")));
            Assert.True(File.Exists(Path.Combine(_folder, "ProfileUnity.Host.exe.config.old")));
        }

        [Fact]
        public void CoreMergePrefersThePreservedConfigAndMarksItMerged()
        {
            // Three values for Port: 8002 in the preserved .old file, 8001 in exe.config and 8000
            // in dll.config.
            WriteConfig("ProfileUnity.Host.exe.config.old", ("Port", "8002"));
            WriteConfig("ProfileUnity.Host.exe.config", ("Port", "8001"));
            WriteConfig("ProfileUnity.Host.dll.config", ("Port", "8000"));
            Session.SetProperty("CustomActionData", "proudirectory=" + _folder);

            Assert.Equal(0, CoreActions.MergeAppSettingsFromLegacyConfig(_handle));

            // The preserved .old value wins, and that file is renamed with a .merged suffix.
            Assert.Equal("8002", ReadSetting("ProfileUnity.Host.dll.config", "Port"));
            Assert.True(File.Exists(Path.Combine(_folder, "ProfileUnity.Host.exe.config.old.merged")));
        }

        [Fact]
        public void UpgradeFileIsStampedWithTheOldVersion()
        {
            Session.SetProperty("CustomActionData", "proudirectory=" + _folder + ";oldversion=6.8.7.1234");

            Assert.Equal(0, CoreActions.StampUpgradeFile(_handle));

            // The file holds only the old version and a line ending.
            Assert.Equal("6.8.7.1234" + Environment.NewLine, File.ReadAllText(Path.Combine(_folder, ".upgrade")));
        }

        /// <summary>
        /// Writes a minimal .NET config: a configuration root holding an appSettings list with one
        /// add element per key and value.
        /// </summary>
        private void WriteConfig(string name, params (string Key, string Value)[] settings)
        {
            var appSettings = new XElement("appSettings");
            foreach (var (key, value) in settings)
            {
                appSettings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }

            new XElement("configuration", appSettings).Save(Path.Combine(_folder, name));
        }

        /// <summary>
        /// Returns the value of the first add element with the key, or null when none matches.
        /// </summary>
        private string ReadSetting(string name, string key)
        {
            foreach (var add in XElement.Load(Path.Combine(_folder, name)).Element("appSettings").Elements("add"))
            {
                if ((string)add.Attribute("key") == key)
                {
                    return (string)add.Attribute("value");
                }
            }

            return null;
        }
    }
}
