/*
 * Checks how ClusterModeManager.NodeChange updates this member when another node joins and then
 * leaves. Before the calls, the test stores a cluster configuration with one group holding the
 * local and second node. It also sets a queue connection string naming both hosts and saves two
 * FlexDiskServer records in a MongodStandIn database. After Added, the Mongo connection string
 * gains the node's host. After Removed, that host is gone from both connection strings, from the
 * stored node groups and from the FlexDisk servers, and the license server service is restarted.
 * Stored settings are read back into a fresh ClusterProuSettings so the saved state is checked.
 */
using System;
using System.IO;
using System.Linq;
using Messages.Broker;
using NSubstitute;
using ProfileUnity.Cluster;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Mongo.Db.Prou;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Settings;
using ProfileUnity.Tests.Support;

namespace ProfileUnity.Tests.Cluster
{
    /// <summary>
    /// A cluster member told that a node joined and then left, as the cluster API tells it, with the
    /// settings and records kept in a MongoDB stand-in of its own. Windows services, certificate
    /// stores and the other nodes are out of reach here and are substitutes.
    /// </summary>
    public class ClusterModeManagerTests
    {
        [Fact]
        public void NodeAddedThenRemovedIsRecordedInConnectionStringAndStoredNodeList()
        {
            var json = new JsonSerializerManager();
            StringExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetCloneManager(new CloneManager());
            // A static override, so the executable path resolves to a fresh temp folder. The
            // finally block clears it so later tests see the real path.
            EnvironmentUtility.ExecutableFullPathOverride = Directory.CreateTempSubdirectory("h015-cluster").FullName;
            try
            {
                using var mongod = new MongodStandIn();
                var logManager = Substitute.For<ILogManager>();
                var databaseSettings = new DatabaseProuSettings(false);
                databaseSettings.SetConnectionString($"mongodb://127.0.0.1:{mongod.Port}");
                using var database = new ProuDatabaseManager(logManager, null, databaseSettings, null, null);
                database.Start();

                const string local = "https://h015-local.test:8000/", node = "h015-node2.test";
                // GroupedNodeAddresses is a list of groups. Here one group holds both URLs, and
                // the local one equals the BaseUri given to the web service below.
                var cluster = new ClusterProuSettings { ClusterConfiguration = new ClusterConfiguration { GroupedNodeAddresses = [[local, $"https://{node}:8000/"]] } };
                var messageQueuing = new MessageQueuingProuSettings();
                messageQueuing.SetConnectionString($"amqp://h015-local.test,{node}");
                // Builds the database-backed host settings around any ClusterProuSettings. The
                // same wiring serves the live settings and, later, a fresh object filled from the
                // database.
                HostProuSettingsDatabase NewDatabaseSettings(ClusterProuSettings clusterSettings) =>
                    new(logManager, database, new ActiveDirectoryProuSettings(), new AuditProuSettings(), clusterSettings,
                        new GlobalVariableProuSettings(), new PathOverrideProuSettings(), new HeartBeatMonitorProuSettings(),
                        new InventoryProuSettings(), new LicenseProuSettings(), messageQueuing, new NotificationProuSettings(),
                        new ProfileDiskProuSettings(), new RemoteProuSettings(), new RetentionProuSettings(), new RoleProuSettings(),
                        new WebProuSettings(), new ReportSettings(), new AvdAppAttachSettings(), new MiscellaneousSettings());
                var hostSettings = new HostProuSettings(logManager, null, null,
                    new HostProuSettingsFile(logManager, new LoggingProuSettings(), databaseSettings), NewDatabaseSettings(cluster));
                ((IClusterProuSettings)cluster).Save();
                database.Save(new FlexDiskServer { Name = "h015 node2", Address = node, Port = 4443 });
                database.Save(new FlexDiskServer { Name = "h015 local", Address = "h015-local.test", Port = 4443 });

                var webService = Substitute.For<IWebServiceManager>();
                webService.Settings.Returns(new WebProuSettings());
                // BaseUri is the local URL, which tells the manager which grouped address is its
                // own.
                webService.BaseUri.Returns(new Uri(local));
                var windowsServices = Substitute.For<IWindowsServiceManager>();
                IClusterModeManager manager = new ClusterModeManager(logManager, Substitute.For<IServiceRestarter>(),
                    Substitute.For<IMaintenanceManager>(), new MongoConnectionStringBuilder(), new MessageQueuingConnectionStringBuilder(),
                    null, null, null, null, database, Substitute.For<IStatDatabaseManager>(), databaseSettings,
                    Substitute.For<IRabbitMqManager>(), messageQueuing, cluster, Substitute.For<IHeartBeatMonitor>(), hostSettings,
                    webService, windowsServices, Substitute.For<ICommandFactory>(), Substitute.For<ICertificateManager>(),
                    Substitute.For<IFlexDiskManager>(), Substitute.For<IProuMongoDbHelpers>());

                manager.NodeChange(UpdateType.Added, node);

                Assert.Equal($"mongodb://127.0.0.1:{mongod.Port},{node}", databaseSettings.GetConnectionString());

                manager.NodeChange(UpdateType.Removed, node);

                var stored = new ClusterProuSettings();
                // Reloads from the database into a new object, so the asserts below check what was
                // saved and not the in-memory cluster object.
                NewDatabaseSettings(stored).RefreshFromDatabase();
                Assert.Equal($"mongodb://127.0.0.1:{mongod.Port}", databaseSettings.GetConnectionString());
                Assert.DoesNotContain(node, messageQueuing.GetConnectionString());
                // One group remains after the removal, and it holds only the local URL.
                Assert.Equal(new[] { local }, Assert.Single(stored.ClusterConfiguration.GroupedNodeAddresses));
                var flexDiskServers = database.GetAll<FlexDiskServer>().Select(s => s.Address).ToList();
                Assert.DoesNotContain(node, flexDiskServers);
                // Only the server whose address is the removed node is deleted; the local server
                // record stays.
                Assert.Contains("h015-local.test", flexDiskServers);
                // Left alone in the cluster, the node restarts its license server.
                windowsServices.Received().ReStart("ProfileUnity.LicenseServer");

                database.Stop();
            }
            finally
            {
                EnvironmentUtility.ExecutableFullPathOverride = null;
            }
        }
    }
}
