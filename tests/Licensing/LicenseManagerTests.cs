using System;
using System.IO;
using System.Linq;
using System.Text;
using Messages.Broker;
using ProfileUnity.Licensing;
using ProfileUnity.Logger;
using ProfileUnity.MessageBroker;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Setting;
using ProfileUnity.Settings;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Licensing
{
    /// <summary>
    /// The licence manager as the host builds it, on a MongoDB stand-in of its own, on a single server (no cluster, so
    /// the message broker publishes nothing).
    /// </summary>
    public class LicenseManagerTests : IDisposable
    {
        private readonly MongodStandIn _mongod = new MongodStandIn();
        private readonly LogManager _logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h030-log").FullName });
        private readonly ProuDatabaseManager _database;
        private readonly LicenseManager _licenseManager;

        public LicenseManagerTests()
        {
            var databaseSettings = new DatabaseProuSettings(false);
            databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{_mongod.Port}");
            _database = new ProuDatabaseManager(_logManager, null, databaseSettings, null, null);
            _database.Start();

            var rabbitMqManager = new RabbitMqManager(_logManager, new MessageQueuingConnectionStringBuilder(), new MessageQueuingProuSettings(), new ClusterProuSettings(), databaseSettings, null, new MongoConnectionStringBuilder(), null);
            _licenseManager = new LicenseManager(_logManager, rabbitMqManager, new ActiveDirectoryProuSettings(), _database, new ClusterProuSettings(), new LicenseProuSettings());
        }

        public void Dispose()
        {
            _licenseManager.Stop();
            _database.Stop();
            _database.Dispose();
            _logManager.Stop();
            _mongod.Dispose();
        }

        [Fact]
        public void StatusPingsTakeSeatsOfTheLicenseUntilItsUserCountIsReached()
        {
            // The licence object is handed over by the test itself and loaded without verification.
            _database.Save(NamedLicense(maxUsers: 2));
            _licenseManager.StartNoValidation();

            Assert.True(_licenseManager.ClientStatusPing(User("S-1-5-21-1"), DateTime.UtcNow));
            Assert.True(_licenseManager.ClientStatusPing(User("S-1-5-21-2"), DateTime.UtcNow));
            Assert.False(_licenseManager.ClientStatusPing(User("S-1-5-21-3"), DateTime.UtcNow));
            Assert.True(_licenseManager.ClientStatusPing(User("S-1-5-21-1"), DateTime.UtcNow));

            var info = Assert.Single(_licenseManager.GetInfo());
            Assert.Equal(("2", "2"), (info.TotalLicenses, info.UsedLicenses));
            Assert.Equal(new[] { "S-1-5-21-1", "S-1-5-21-2" }, _licenseManager.GetAllUsersNotDeleted(null, out _).Select(u => u.UserSid).OrderBy(s => s));
            Assert.Equal("S-1-5-21-3", Assert.Single(_licenseManager.GetAllFailedUsers(null, out _)).UserSid);
        }

        [Fact]
        public void AnExpiredTermLicenseTakesNoSeats()
        {
            var license = NamedLicense(maxUsers: 2);
            license.LicenseType = "Subscription";
            license.ValidUntil = DateTime.Now.AddDays(-1).ToString("M/d/yyyy");
            _database.Save(license);
            _licenseManager.StartNoValidation();

            Assert.False(_licenseManager.ClientStatusPing(User("S-1-5-21-1"), DateTime.UtcNow));
            Assert.True(Assert.Single(_licenseManager.GetInfo()).IsEphemeralExpired);
        }

        [Fact]
        public void ALicenseDocumentIsRejectedAsShippedSinceNoCertificateIsEmbedded()
        {
            var document = "<license><organization>h030 Org</organization><contactName>h030</contactName>" +
                           "<contactEmail>h030@example.com</contactEmail><contactNumber>0</contactNumber>" +
                           "<validUntil>12/31/2099</validUntil><licenseVersion>ProfileUnity</licenseVersion><maxUsers>10</maxUsers>" +
                           "<licenseComputer>No</licenseComputer><licenseConcurrent>No</licenseConcurrent>" +
                           "<licenseType>Perpetual</licenseType><signature>c2lnbmF0dXJl</signature></license>";
            var code = Convert.ToBase64String(Encoding.UTF8.GetBytes(document));

            Assert.Equal("h030 Org", _licenseManager.ConvertLicenseCode(code).Organization);
            Assert.Throws<LicenseException>(() => _licenseManager.Add(code));
            Assert.Empty(_database.GetAll<License>());
        }

        [Fact]
        public void StartDropsAStoredLicenseItCannotVerify()
        {
            _database.Save(NamedLicense(maxUsers: 2));
            _database.Save(new LicenseUser { UserSid = "S-1-5-21-1" });

            _licenseManager.Start();

            Assert.Empty(_database.GetAll<License>());
            Assert.Empty(_database.GetAll<LicenseUser>());
        }

        private static License NamedLicense(int maxUsers)
        {
            return new License
            {
                Organization = "h030 Org",
                ValidUntil = "12/31/2099",
                LicenseType = "Perpetual",
                ProductType = LicenseProductType.ProfileUnity,
                MaxUsers = maxUsers,
                Mode = LicenseModeType.NamedUser,
                RawLicense = "h030-license",
                Signature = "c2lnbmF0dXJl"
            };
        }

        private static LicenseUser User(string sid)
        {
            return new LicenseUser { UserSid = sid, UserName = sid, Domain = "H030", ComputerName = "PC-" + sid };
        }
    }
}
