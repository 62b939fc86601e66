/*
 * Each test gets its own setup: the constructor starts a local mongod, a log manager writing to a
 * new temporary folder, a database manager connected over loopback to that mongod's port, and the
 * local credential service reading through that manager. Dispose stops them in reverse order. The
 * tests save users with hashed passwords and then check sign-in two ways: through the
 * authentication manager reading a JSON request body, and through the service's own validation
 * calls.
 */
using System;
using System.IO;
using System.Text;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Tests.Support;
using ProfileUnity.WindowsManagement.Security.Authentication;
using ProfileUnity.WindowsManagement.Security.Credentials;

namespace ProfileUnity.Tests.ActiveDirectory
{
    /// <summary>
    /// Console users signing in against the users the database manager keeps, on a MongoDB
    /// stand-in of the test's own.
    /// </summary>
    public class LocalSignInTests : IDisposable
    {
        private readonly MongodStandIn _mongod;
        private readonly LogManager _logManager;
        private readonly ProuDatabaseManager _database;
        private readonly LocalCredentialValidationService _local;

        public LocalSignInTests()
        {
            _mongod = new MongodStandIn();
            _logManager = new LogManager(new LoggingProuSettings { Path = System.IO.Directory.CreateTempSubdirectory("h001b-log").FullName });
            var settings = new DatabaseProuSettings(false);
            settings.SetConnectionString($"mongodb://127.0.0.1:{_mongod.Port}");
            _database = new ProuDatabaseManager(_logManager, null, settings, null, null);
            // The manager is started before the service is built on it and before any test saves a
            // user, since both go through it.
            _database.Start();
            _local = new LocalCredentialValidationService(_database);
        }

        public void Dispose()
        {
            _database.Stop();
            _database.Dispose();
            _logManager.Stop();
            _mongod.Dispose();
        }

        [Fact]
        public void LoginBodySignsALocalUserInByItsStoredHash()
        {
            _database.Save(new User { Name = "h001b-user", Password = HashUtility.CreateHash("S3cret!pass"), Type = UserCategoryType.Local });
            var authentication = new AuthenticationManager(_logManager, _local, new WindowsCredentialValidationService(_logManager));

            // The property names are unquoted and the name differs in case from the stored
            // "h001b-user", yet local credentials come back with the name exactly as sent.
            var credentials = authentication.Authenticate(new MemoryStream(Encoding.UTF8.GetBytes(@"{username:""H001B-User"",password:""S3cret!pass""}")));

            Assert.IsType<LocalCredentials>(credentials);
            Assert.Equal("H001B-User", credentials.Username);
        }

        [Fact]
        public void OnlyTheRightPasswordOfAnUnlinkedLocalUserValidates()
        {
            _database.Save(new User { Name = "h001b-linked", Password = HashUtility.CreateHash("S3cret!pass"), Type = UserCategoryType.Local, LinkToLdap = true });
            _database.Save(new User { Name = "h001b-off", Password = HashUtility.CreateHash("S3cret!pass"), Type = UserCategoryType.Local, Disabled = true });

            // The test saves no admin, so that account exists once the database has started; it
            // validates with an empty password and with no other.
            Assert.True(_local.ValidateCredentials(_local.GetCredentials("admin", "")));
            Assert.False(_local.ValidateCredentials(_local.GetCredentials("admin", "anything")));
            // A linked user fails even with its right password, while a disabled user still
            // validates; being disabled is reported separately by IsUserDisabled, whose name match
            // ignores case.
            Assert.False(_local.ValidateCredentials(_local.GetCredentials("h001b-linked", "S3cret!pass")));
            Assert.True(_local.ValidateCredentials(_local.GetCredentials("h001b-off", "S3cret!pass")));
            Assert.False(_local.ValidateCredentials(_local.GetCredentials("h001b-off", "s3cret!pass")));
            Assert.True(_local.IsUserDisabled("H001B-OFF"));
            Assert.False(_local.IsUserDisabled("admin"));
        }
    }
}
