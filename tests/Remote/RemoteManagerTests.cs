using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ProfileUnity.Logger;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Remote;
using ProfileUnity.Setting;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Remote
{
    public class RemoteManagerTests
    {
        [Fact]
        public void StatisticsArePostedToTheAddressTheSettingsName()
        {
            var json = new JsonSerializerManager();
            StringExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetCloneManager(new CloneManager());
            using var mongod = new MongodStandIn();
            var logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h013-log").FullName });
            var databaseSettings = new DatabaseProuSettings(false);
            databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{mongod.Port}");
            using var database = new ProuDatabaseManager(logManager, null, databaseSettings, null, null);
            database.Start();
            database.Save(new Filter { Name = "h013 filter", Disabled = true });

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            string path = null, body = null;
            var receiving = new Thread(() =>
            {
                var context = listener.GetContext();
                path = context.Request.Url.AbsolutePath;
                body = new StreamReader(context.Request.InputStream).ReadToEnd();
                context.Response.Close();
            });
            receiving.Start();
            var settings = new RemoteProuSettings { RemoteUrl = address };

            new RemoteManager(logManager, settings, database).SendLocalStatistics();
            Assert.True(receiving.Join(TimeSpan.FromSeconds(30)), "no statistics request arrived");

            Assert.Equal("/api/statistics", path);
            Assert.Contains("\"Filters\":[{\"Disabled\":true}]", body);
            Assert.DoesNotContain("h013 filter", body);
            Assert.True(DateTime.UtcNow - settings.LastPost < TimeSpan.FromMinutes(1));

            database.Stop();
            logManager.Stop();
        }
    }
}
