/*
 * Checks that the audit manager turns entity saves into audit records in the database. The test
 * sets the static serializer and clone managers, connects a ProuDatabaseManager to a
 * MongodStandIn, and initializes the audit manager before the database starts. It then saves a new
 * group and renames it as the seeded admin. It expects one Addition record for the group and
 * exactly one Modification record whose details still hold the old name.
 */
using System.IO;
using System.Linq;
using NSubstitute;
using ProfileUnity.Audit;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Audit
{
    public class AuditManagerTests
    {
        [Fact]
        public void ChangingAnEntityWritesAModificationRecordWithTheDifference()
        {
            var json = new JsonSerializerManager();
            // The static managers are set before anything below saves or compares entities through
            // the extension methods.
            StringExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetCloneManager(new CloneManager());
            using var mongod = new MongodStandIn();
            var logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h013-log").FullName });
            var databaseSettings = new DatabaseProuSettings(false);
            databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{mongod.Port}");
            using var database = new ProuDatabaseManager(logManager, null, databaseSettings, null, null);
            var auditManager = new AuditManager(logManager, database, Substitute.For<ISessionManager>(), Substitute.For<IFlexDiskManager>(),
                new AuditProuSettings(), Substitute.For<IConfigurationManager>(), Substitute.For<IEntityLockManager>());
            // Audit initialization comes before the database starts and before the two saves it
            // has to record.
            auditManager.Initialize();
            database.Start();
            var admin = database.GetAll<User>().Single(u => u.Name == "admin");

            // The first save creates the group and gives it an Id; the second save, with the same
            // Id, is the change to be audited.
            var group = database.Save(new Group { Name = "h013 group" }, admin.Id);
            group.Name = "h013 renamed";
            database.Save(group, admin.Id);

            // Assert.Single with a predicate fails on zero or several matches, so the rename must
            // yield exactly one Modification record.
            var record = Assert.Single(database.GetAll<AuditRecord>(), r => r.EntryType == AuditEntryType.Modification);
            Assert.Equal(group.Id, record.EntityId);
            Assert.Equal("h013 renamed", record.EntityName);
            Assert.Equal("admin", record.EntityLastModifiedBy);
            Assert.Contains("h013 group", record.Details);
            Assert.Single(database.GetAll<AuditRecord>(), r => r.EntryType == AuditEntryType.Addition && r.EntityId == group.Id);

            database.Stop();
            logManager.Stop();
        }
    }
}
