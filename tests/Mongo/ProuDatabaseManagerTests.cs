using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Mongo
{
    /// <summary>
    /// Each test starts the product database manager, as the host does, on an empty MongoDB
    /// stand-in (stubs/mongod) of its own, whatever other tests left in the shared one.
    /// </summary>
    public class ProuDatabaseManagerTests : IDisposable
    {
        private readonly MongodStandIn _mongod;
        private readonly LogManager _logManager;
        private readonly ProuDatabaseManager _database;

        public ProuDatabaseManagerTests()
        {
            _mongod = new MongodStandIn();

            _logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h006-log").FullName });
            var settings = new DatabaseProuSettings(false);
            settings.SetConnectionString($"mongodb://127.0.0.1:{_mongod.Port}");
            _database = new ProuDatabaseManager(_logManager, null, settings, null, null);
            _database.Start();
        }

        public void Dispose()
        {
            _database.Stop();
            _database.Dispose();
            _logManager.Stop();
            _mongod.Dispose();
        }

        [Fact]
        public void StartSeedsAnEmptyDatabaseAndSavedEntitiesAreFoundByFilter()
        {
            Assert.Equal(ManagerState.Started, _database.State);
            var groups = _database.GetAll<Group>();
            var administrators = Assert.Single(groups, g => g.Name == "Administrators");
            Assert.Contains(groups, g => g.Name == "Users");
            Assert.Equal(administrators.Id, Assert.Single(_database.GetAll<User>(), u => u.Name == "admin").GroupId);

            _database.Save(new FlexDiskServer { Name = "h006 server", Address = "h006.example", Port = 4443 });

            var found = _database.GetByField(Builders<FlexDiskServer>.Filter.Eq(s => s.Name, "h006 server"));
            Assert.Equal("h006.example", found.Address);
            Assert.Equal(2, _database.GetAll<FlexDiskServer>().Count);
        }

        [Fact]
        public void BulkDeleteRemovesOnlyTheListedEntities()
        {
            var kept = _database.Save(new LicenseUser { UserSid = "S-1-5-21-1" });
            var deleted = _database.Save(new LicenseUser { UserSid = "S-1-5-21-2" });

            _database.BulkDelete(new[] { deleted });

            Assert.Equal(kept.Id, Assert.Single(_database.GetAll<LicenseUser>()).Id);
        }

        [Fact]
        public void InsertBatchReportsAnInsertThatFails()
        {
            // The seeding's batch insert (internal) with a group whose id is already stored.
            var insertBatch = typeof(MongoDatabaseManager).GetMethod("InsertBatch", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeof(Group));
            var administrators = Assert.Single(_database.GetAll<Group>(), g => g.Name == "Administrators");

            Assert.Throws<TargetInvocationException>(() => insertBatch.Invoke(_database, new object[] { new[] { new Group { Id = administrators.Id, Name = "h006 copy" } } }));
        }

        [Fact]
        public void RenamingAFieldRenamesItInEveryDocumentThatHasIt()
        {
            var rename = typeof(MongoDatabaseManager).GetMethod("InternalRename", BindingFlags.NonPublic | BindingFlags.Instance).MakeGenericMethod(typeof(Group));
            var groups = new MongoClient($"mongodb://127.0.0.1:{_mongod.Port}").GetDatabase("ProfileUnityDotNet").GetCollection<BsonDocument>("Groups");
            var named = groups.CountDocuments(Builders<BsonDocument>.Filter.Exists("Name"));

            rename.Invoke(_database, new object[] { "Name", "h006Name" });

            Assert.True(named > 1);
            Assert.Equal(0, groups.CountDocuments(Builders<BsonDocument>.Filter.Exists("Name")));
            Assert.Equal(named, groups.CountDocuments(Builders<BsonDocument>.Filter.Exists("h006Name")));
        }

        [Fact]
        public void ChangedSettingsStillAskForARestartAfterAConnectivityCheck()
        {
            _database.Settings.SetConnectionString($"mongodb://127.0.0.1:{_mongod.Port}/?connectTimeoutMS=20000");

            Assert.True(_database.CanConnect(5));
            Assert.True(_database.RestartRequired);
        }

        [Fact]
        public void AggregateQueryMatchesTheSearchTermAndSortsByTheFilter()
        {
            var search = _database.AggregateQuery<Group, BsonDocument>(new QueryFilter { SearchTerm = "administrators" });
            var sorted = _database.AggregateQuery<Group, BsonDocument>(new QueryFilter { SortBy = "Name", SortOrder = "desc" });

            Assert.Equal("Administrators", Assert.Single(search)["Name"].AsString);
            Assert.Equal(new[] { "Users", "Administrators" }, sorted.Select(g => g["Name"].AsString));
        }

        [Fact]
        public void UpgradeFromNineRunsOverLegacySettingsWithNoActiveDirectoryAndNoTenant()
        {
            StringExtensions.SetJsonSerializerManager(new JsonSerializerManager());
            ObjectExtensions.SetCloneManager(new CloneManager());
            _database.Save(new KeyValue { Key = "global-settings", Value = "{\"Web\":{\"AuthenticationMode\":\"Basic\"}}" });
            // The version 12.0 step leaves a setting with no TenantId in its single-registration form.
            _database.Save(new KeyValue { Key = "azure-ad-settings", Value = "{\"ClientId\":\"h006-client\"}" });
            var versions = new MongoClient($"mongodb://127.0.0.1:{_mongod.Port}").GetDatabase("ProfileUnityDotNet").GetCollection<BsonDocument>("Version");
            var latest = versions.Find(FilterDefinition<BsonDocument>.Empty).Single()["Version"];
            versions.UpdateOne(FilterDefinition<BsonDocument>.Empty, Builders<BsonDocument>.Update.Set("Version", "9.1"));

            _database.ValidateDatabaseVersion();

            Assert.Equal(latest, versions.Find(FilterDefinition<BsonDocument>.Empty).Single()["Version"]);
        }

        [Fact]
        public void StartGoesOnTryingAfterItsThirtySecondWaitAndStartsOnceTheLoginIsRight()
        {
            using var mongod = new MongodStandIn("h006", "Standin-Db-Pass1");
            var settings = new DatabaseProuSettings(false);
            settings.SetConnectionString($"mongodb://nobody:Standin-Db-Pass1@127.0.0.1:{mongod.Port}");
            using var database = new ProuDatabaseManager(_logManager, null, settings, null, null);

            // The unknown user is refused past Start's 30 second wait; the login is then put right.
            database.Start();
            settings.SetConnectionString($"mongodb://h006:Standin-Db-Pass1@127.0.0.1:{mongod.Port}");
            for (var i = 0; i < 60 && database.State != ManagerState.Started; i++)
            {
                Thread.Sleep(500);
            }

            Assert.Equal(ManagerState.Started, database.State);
            database.Stop();
        }

        [Fact]
        public void CanConnectRefusesAServerWhoseCertificateIsNotTrusted()
        {
            // A TLS front on the stand-in with a self-signed certificate this machine does not trust.
            using var key = RSA.Create(2048);
            using var selfSigned = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var certificate = X509CertificateLoader.LoadPkcs12(selfSigned.Export(X509ContentType.Pfx), null);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(async () =>
                    {
                        using var tls = new SslStream(client.GetStream());
                        using var server = new TcpClient("127.0.0.1", _mongod.Port);
                        await tls.AuthenticateAsServerAsync(certificate);
                        await Task.WhenAny(tls.CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(tls));
                    });
                }
            });
            var settings = new DatabaseProuSettings(false);
            settings.SetConnectionString($"mongodb://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/?tls=true");
            var database = new ProuDatabaseManager(_logManager, null, settings, null, null);
            try
            {
                Assert.False(database.CanConnect(5));
            }
            finally
            {
                database.Dispose();
                listener.Stop();
            }
        }

        private class QueryFilter : IQueryFilter
        {
            public string SearchTerm { get; set; }
            public string SortBy { get; set; }
            public string SortOrder { get; set; }
            public int CurrentPage { get; set; }
            public int ItemsPerPage { get; set; }
        }
    }
}
