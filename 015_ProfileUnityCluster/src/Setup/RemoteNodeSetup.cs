/*
 * Turns the local server into a remote member of a cluster, using the IClusterConfigurationSetup
 * passed to Run. Run stores and validates that configuration, then closes a stale web port and
 * opens the firewall ports. Unless RabbitMQOnly is set, it also stops FlexDisk and both database
 * managers, and MongoSetup rewrites the MongoDB configuration as a replica-set member with a fresh
 * data directory. Run then restarts everything in reverse order and saves the new connection
 * strings. The connection-string helpers read the inherited ClusterConfiguration property, so Run
 * must assign it before they are called. Separate helpers join a RabbitMQ cluster and write its
 * cookie files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Cluster.Exceptions;
using ProfileUnity.Cluster.Extensions;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Cluster.Setup
{
    /// <summary>
    /// All setup state lives in the inherited ClusterConfiguration property, which Run assigns
    /// before any other step.
    /// </summary>
    public sealed class RemoteNodeSetup : ClusterSetup, IRemoteNodeClusterSetup
    {
        public RemoteNodeSetup(ILogManager logManager, IWindowsServiceManager windowsServiceManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IProuDatabaseManager prouDatabaseManager, IStatDatabaseManager statDatabaseManager, IDatabaseProuSettings databaseProuSettings, IProuMongoDbHelpers prouDatabaseHelpers, IClusterProuSettings clusterProuSettings, IMessageQueuingProuSettings messageQueuingProuSettings, IFirewallManager firewallManager, IFlexDiskManager flexDiskManager, ICommandFactory commandFactory, ICertificateManager certMgr, IWebServiceManager webServiceManager)
            : base(logManager, windowsServiceManager, mongoConnectionStringBuilder, messageQueuingConnectionStringBuilder, prouDatabaseManager, prouDatabaseHelpers, statDatabaseManager, databaseProuSettings, clusterProuSettings, messageQueuingProuSettings, firewallManager, flexDiskManager, commandFactory, certMgr, webServiceManager) { }

        public override void Run(IClusterConfigurationSetup setup)
        {
            // The property is set before the null check, and the private helpers read this
            // property rather than the setup argument.
            this.ClusterConfiguration = setup;

            if (this.ClusterConfiguration == null)
            {
                throw new RemoteNodeAddException("Proper node configuration settings not provided.");
            }

            // GetNewMqConnectionString relies on this group being non-null, so a node with no
            // group is rejected here.
            if (ClusterConfiguration.GetLocalGroup() == null)
            {
                throw new RemoteNodeAddException("This node must belong to a group.");
            }

            this.LogManager.Info(" ** CLUSTER:: Setting As Remote Node ** ");

            // The stale port is closed before OpenFirewallPorts runs, so the ports opened for the
            // current setup are not closed afterwards.
            ClearFirewallPorts(setup);
            OpenFirewallPorts();

            // When RabbitMQOnly is true, only the firewall steps above run; no database or
            // FlexDisk service is touched.
            if (!RabbitMQOnly)
            {
                var isFlexDiskRunning = this._flexDiskManager.GetFlexDiskRunningStatus();

                //If FlexDisk service is running, we need to stop it: primarily because MongoDB will not be running, so FlexDisk won't be able to stat its config queue
                if (isFlexDiskRunning)
                {
                    StopFlexDiskNtService();
                }

                // The databases are stopped in the order stat, then prou, and restarted in reverse
                // after MongoSetup has rewritten the MongoDB configuration.
                StatDatabaseManager.Stop();

                UpdateLocalLicenseServerConnectionString("");

                ProuDatabaseManager.Stop();

                MongoSetup();

                this.ProuDatabaseManager.Start();
                this.StatDatabaseManager.Start();

                // Runs only after MongoSetup has saved the replica-set connection string.
                UpdateConnectionStringForLicenseServers();

                // Regardless of whether we stopped it or not, now we update the DB connection string that FlexDisk should use
                UpdateFlexDiskConnectionStringLocally();

                // Uses the status captured before the stop, so a FlexDisk service that was not
                // running beforehand stays stopped.
                if (isFlexDiskRunning)
                {
                    StartFlexDiskNtService();
                }
            }
        }

        private void ClearFirewallPorts(IClusterConfigurationSetup clusterConfigurationSetup)
        {
            string existingUrl;
            try
            {
                // Takes the first address in any group that holds this server's host,
                // matched on host only, so a port change still matches. First throws
                // InvalidOperationException when no group holds the host, which is logged and
                // rethrown.
                existingUrl = clusterConfigurationSetup.GroupedNodeAddresses.SelectMany(x => x).First(node => node.ToUri().Host == this.WebServiceManager.BaseUri.Host);
            }
            catch (InvalidOperationException)
            {
                this.LogManager.Error("In " + nameof(RemoteNodeSetup) + " during ClearFirewallPorts call, new node host was not found in " + nameof(clusterConfigurationSetup.GroupedNodeAddresses));
                throw;
            }
            // For example, if the local BaseUri uses port 8000 and the matching group entry says
            // 9000, port 8000 is closed. If both are 8000, nothing is closed.
            if (this.WebServiceManager.BaseUri.Port != existingUrl.ToUri().Port)
            {
                this.FirewallManager.ClosePort(this.WebServiceManager.BaseUri.Port);
            }

        }

        /// <summary>
        /// Moves the old MongoDB data directory aside and recreates it empty. An empty configured
        /// path falls back to the service's own path, and the method returns without change if no
        /// path is found or the directory does not exist.
        /// </summary>
        private void BackupDbPath(string dbPath, INtService ntService)
        {
            dbPath = (dbPath.IsEmpty() ? ntService.GetDbPath() : dbPath).Trim();
            if (dbPath.IsEmpty())
            {
                // no reason to continue, because the old path has no determination.
                return;
            }
            if (!Directory.Exists(dbPath))
            {
                // no reason to continue, because the old path does not exist (and thus, there is nothing to back up).
                return;
            }
            // Appending a separator makes GetDirectoryName return the path itself without a
            // trailing separator. So "C:\data\db" is renamed to a sibling
            // "C:\data\db.<timestamp>", with the timestamp produced by ToFilename.
            var newDbPath = "{0}.{1}".F(Path.GetDirectoryName(dbPath + "\\"), DateTime.Now.ToFilename());
            Directory.Move(dbPath, newDbPath);
            Directory.CreateDirectory(dbPath); //recreate the original path and any other paths alongside so that MongoDB doesn't fail
            this.LogManager.Info("Old database directory backed up to: {0}", newDbPath);
        }

        private string GetNewDbConnectionString(string replicaSetName)
        {
            this.LogManager.Info("GetNewDbConnectionString replicaSetName {0}", replicaSetName);
            var cs = MongoConnectionStringBuilder.GetConnectionStringParams(null);
            cs.ReplicaSetName = replicaSetName;
            cs.Username = ClusterConfiguration.MongoDbUsername;
            cs.Password = ClusterConfiguration.MongoDbPassword;
            cs.UseSsl = ClusterConfiguration.UseSsl;

            var allNodes = new List<string>();
            allNodes.AddRange(ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g).ConvertAll(x => x.ToUri().Host));
            cs.Servers = allNodes.ToArray();

            return MongoConnectionStringBuilder.BuildConnectionString(cs);
        }

        /// <summary>
        /// Unlike the database string, only the hosts of the local group are listed as RabbitMQ
        /// servers.
        /// </summary>
        private string GetNewMqConnectionString()
        {
            var cs = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(null);
            cs.Username = ClusterConfiguration.RabbitMqUsername;
            cs.Password = ClusterConfiguration.RabbitMqPassword;

            var allNodes = new List<string>();
            allNodes.AddRange(ClusterConfiguration.GetLocalGroup().ConvertAll(x => x.ToUri().Host));
            cs.Servers = allNodes.ToArray();

            return MessageQueuingConnectionStringBuilder.BuildConnectionString(cs);
        }

        /// <summary>
        /// Makes at most two join attempts. After the first RabbitmqctlConnectErrorException the
        /// cookies are copied and the join is retried, and a second such failure is rethrown. Other
        /// exceptions leave the loop at once.
        /// </summary>
        private void JoinRabbitMqCluster(string callerMachineName)
        {
            // Callers machine name will not have rabbit@ prefix, which is required.
            if (!callerMachineName.Contains("@"))
            {
                callerMachineName = "rabbit@" + callerMachineName;
            }

            this.LogManager.Info("Calling join_cluster on RabbitMQ cluster: " + callerMachineName);
            var retryCopyCookie = true;
            while (true)
            {
                try
                {
                    this.CommandFactory.CreateRabbitmqctlCommand().JoinToClusterAsDisk(callerMachineName).ExpectOutput(LogLevel.AllExceptDebug).Run();
                    break;
                }
                catch (RabbitmqctlConnectErrorException ex)
                {
                    this.LogManager.Warn(ex, "rabbit");
                    if (!retryCopyCookie)
                    {
                        throw;
                    }
                    retryCopyCookie = false;
                    LogManager.Info("Attempting to copy cookie to see if this fixes connection issue...");
                    CopyRabbitMqCookies();
                }
            }
        }

        /// <summary>
        /// Stops MongoDB, writes the key file, and edits the configuration to set the key file and
        /// replica-set name. It then backs up the data directory, saves, restarts, and stores a
        /// tested replica-set connection string.
        /// </summary>
        private void MongoSetup()
        {
            var mongoNtService = GetMongoNtService();

            WindowsServiceManager.Stop(mongoNtService.ServiceName);

            // Write the DB keyFile to the AppData/MongoDB folder
            var keyFilePath = Path.Combine(EnvironmentUtility.AppData, "MongoDB", "mongodb-keyfile");
            FileUtility.WriteAllText(keyFilePath, this.ClusterConfiguration.MongoDbKeyFileContents!);

            // replication variables
            var replicaSetName = ClusterProuSettings.ReplicaSetName;

            // get reference to the configuration file
            var configurationPath = mongoNtService.GetConfigurationPath();
            var mongoConfigFile = ProuDatabaseManager.GetConfigFile(configurationPath);

            mongoConfigFile.Security.KeyFile = keyFilePath;
            // This replaces the whole Replication section with a new object holding only the
            // replica-set name.
            mongoConfigFile.Replication = new Replication { ReplSetName = replicaSetName };

            // backup old database
            var dbPath = mongoConfigFile.Storage.DbPath;
            // The backup runs while the service is stopped and before it restarts, so MongoDB
            // comes back up on the recreated empty directory.
            BackupDbPath(dbPath, mongoNtService);

            // save
            ProuDatabaseManager.SaveConfigFile(mongoConfigFile, configurationPath);

            WindowsServiceManager.Start(mongoNtService.ServiceName); // starting mongo
            // The restart is checked before any connection string is built; if MongoDB is not up,
            // the base helper throws and the remaining steps are skipped.
            ThrowExceptionIfMongoIsDown(15);
            OnMongoRestart();

            LogManager.Debug("RemoteNodeSetup string cs = GetNewDbConnectionString(replicaSetName);");
            var cs = GetNewDbConnectionString(replicaSetName);
            LogManager.Debug("RemoteNodeSetup string cs = GetNewDbConnectionString(replicaSetName);: " + cs.MaskUri());
            // UpdateDbConnectionString runs only if TestDbConnection returns normally.
            TestDbConnection(cs);
            UpdateDbConnectionString(cs);
        }

        /// <summary>
        /// Writes the given cookie to the Windows-directory cookie file while the RabbitMQ service
        /// is stopped. The user-directory file is overwritten if present, otherwise copied from the
        /// Windows one, and the service is then restarted and checked.
        /// </summary>
        private void PlantCookieForRabbitMq(string cookieId)
        {
            this.LogManager.Info("Planting RabbitMQ cookies.");
            var rabbitNtService = GetRabbitMqNtService();

            WindowsServiceManager.Stop(rabbitNtService.ServiceName);

            FileUtility.WriteToReadOnlyFile(WinDirCookiePath.FullName, cookieId);

            if (File.Exists(UserDirCookiePath.FullName))
            {
                FileUtility.WriteToReadOnlyFile(UserDirCookiePath.FullName, cookieId);
            }
            else
            {
                FileUtility.CopyReadOnlyFile(WinDirCookiePath.FullName, UserDirCookiePath.FullName, true);
            }

            WindowsServiceManager.Start(rabbitNtService.ServiceName);
            ThrowExceptionIfRabbitMqIsDown(15);
        }
    }
}
