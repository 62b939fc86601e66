using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Tests.Public
{
    public class ConfigurationChangeAndMaskTests
    {
        private static Configuration WithPath(string fullPath)
        {
            var configuration = new Configuration { Name = "Office" };
            configuration.Paths.Add(new ProfileUnity.Public.Entities.Modules.Path { FullPath = fullPath, Sequence = 1 });
            return configuration;
        }

        [Fact]
        public void ConfigurationSaveSeesAChangeInsideAModuleList()
        {
            // Saving a configuration keeps a revision only when SameAs finds a change.
            Assert.True(WithPath(@"C:\Tools").SameAs(WithPath(@"C:\Tools")));
            Assert.False(WithPath(@"C:\Tools").SameAs(WithPath(@"D:\Tools")));
        }

        private class Schedule
        {
            public TimeSpan Interval { get; set; }
            public IEnumerable<string> Servers { get; set; }
        }

        [Fact]
        public void AuditDifferenceComparesStructAndSequenceProperties()
        {
            Schedule Make(int minutes, string server) => new Schedule { Interval = TimeSpan.FromMinutes(minutes), Servers = new List<string> { server } };

            Assert.Null(Comparer.GetDifferential(Make(5, "db1"), Make(5, "db1")));
            Assert.Equal(2, Comparer.GetDifferential(Make(5, "db1"), Make(10, "db2")).Differences.Count);
        }

        [Fact]
        public void ConnectionStringShownToUsersHidesOnlyThePassword()
        {
            var masked = "mongodb://prou:s3cr3t@db1.example.local:27017/ProfileUnity".MaskUri("<masked_pwd>");

            Assert.Equal("mongodb://prou:<masked_pwd>@db1.example.local:27017/ProfileUnity", masked);
        }

        [Fact]
        public void MaskingAzureSettingsLeavesTheStoredSecretsAlone()
        {
            ObjectExtensions.SetCloneManager(new CloneManager());
            var settings = new AzureADSettings { AppRegistrations = new List<AzureAppRegistration> { new AzureAppRegistration { ClientId = "app1", ClientSecret = "s3cret-value" } } };

            var masked = (AzureADSettings)settings.Mask();

            Assert.Equal("s3c******************", masked.AppRegistrations[0].ClientSecret);
            Assert.Equal("s3cret-value", settings.AppRegistrations[0].ClientSecret);
        }
    }
}
