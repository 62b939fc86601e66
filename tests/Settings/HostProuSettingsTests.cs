using System.IO;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Settings;

using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Settings
{
    public class HostProuSettingsTests
    {
        [Fact]
        public void SavedSettingsAreReadBackFromFileAndDatabase()
        {
            var json = new JsonSerializerManager();
            StringExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetCloneManager(new CloneManager());
            EnvironmentUtility.ExecutableFullPathOverride = Directory.CreateTempSubdirectory("h013-settings").FullName;
            try
            {
                using var mongod = new MongodStandIn();
                var logging = new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h013-log").FullName };
                var logManager = new LogManager(logging);
                var databaseSettings = new DatabaseProuSettings(false);
                databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{mongod.Port}");
                using var database = new ProuDatabaseManager(logManager, null, databaseSettings, null, null);
                database.Start();

                HostProuSettings NewHostSettings(LoggingProuSettings loggingSettings, DatabaseProuSettings dbSettings) =>
                    new(logManager, null, null, new HostProuSettingsFile(logManager, loggingSettings, dbSettings),
                        new HostProuSettingsDatabase(logManager, database, new ActiveDirectoryProuSettings(), new AuditProuSettings(),
                            new ClusterProuSettings(), new GlobalVariableProuSettings(), new PathOverrideProuSettings(),
                            new HeartBeatMonitorProuSettings(), new InventoryProuSettings(), new LicenseProuSettings(),
                            new MessageQueuingProuSettings(), new NotificationProuSettings(), new ProfileDiskProuSettings(),
                            new RemoteProuSettings(), new RetentionProuSettings(), new RoleProuSettings(), new WebProuSettings(),
                            new ReportSettings(), new AvdAppAttachSettings(), new MiscellaneousSettings()));
                var saving = NewHostSettings(logging, databaseSettings);
                var reading = NewHostSettings(new LoggingProuSettings(), new DatabaseProuSettings(false));

                saving.Audit.DaysToKeep = 45;
                saving.MessageQueuing.MachineName = "h013-node";
                saving.Logging.Level = "Warning";
                saving.Save(broadcastUpdates: false);
                reading.Refresh(restartServices: false);

                Assert.Equal(45u, reading.Audit.DaysToKeep);
                Assert.Equal("h013-node", reading.MessageQueuing.MachineName);
                Assert.Equal("Warning", reading.Logging.Level);
                Assert.Equal($"mongodb://127.0.0.1:{mongod.Port}", reading.Database.GetConnectionString());
                Assert.DoesNotContain("h013-node", database.GetKeyValue(EnvironmentUtility.GlobalSettingKey));
                Assert.Contains("h013-node", database.GetKeyValue(EnvironmentUtility.LocalSettingKey));

                database.Stop();
                logManager.Stop();
            }
            finally
            {
                EnvironmentUtility.ExecutableFullPathOverride = null;
            }
        }

        [Fact]
        public void ANewLogFolderIsMadeAndTaken()
        {
            var folder = Path.Combine(Path.GetTempPath(), "h013-newlog-" + Guid.NewGuid().ToString("n"));
            try
            {
                var logging = new LoggingProuSettings { Path = folder };

                Assert.Equal(folder, logging.Path);
                Assert.True(Directory.Exists(folder));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
