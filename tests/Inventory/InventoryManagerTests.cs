using System.IO;
using System.Linq;
using ProfileUnity.Inventory;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Mongo.Db.Stat;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Setting;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Inventory
{
    public class InventoryManagerTests
    {
        [Fact]
        public void StartPurgesInventoryRecordsOlderThanTheDaysToKeep()
        {
            using var mongod = new MongodStandIn();
            var logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h017-log").FullName });
            var databaseSettings = new DatabaseProuSettings(false);
            databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{mongod.Port}");
            using var database = new ProuDatabaseManager(logManager, null, databaseSettings, null, null);
            using var stats = new StatDatabaseManager(logManager, null, databaseSettings, database, null, null);
            stats.Start();
            stats.Save(new SystemCollector { ComputerName = "h017 old", Timestamp = DateTime.Now.AddDays(-40) });
            stats.Save(new SystemCollector { ComputerName = "h017 recent", Timestamp = DateTime.Now.AddDays(-1) });
            var inventoryManager = new InventoryManager(logManager, stats, new InventoryProuSettings { AutoPurge = true, DaysToKeep = 30 });

            inventoryManager.Start();

            // The first purge runs on its own thread as soon as the manager starts.
            var deadline = DateTime.Now.AddSeconds(20);
            while (stats.GetAll<SystemCollector>().Count > 1 && DateTime.Now < deadline)
                Thread.Sleep(100);
            Assert.Equal("h017 recent", Assert.Single(stats.GetAll<SystemCollector>()).ComputerName);
            inventoryManager.Stop();
            stats.Stop();
            logManager.Stop();
        }
    }
}
