/*
 * Switches this node from cluster mode to standalone mode. Run stops the dependent services and
 * reworks the local MongoDB instance through MongoSetup, which uses two retrying helpers to clear
 * replication state and recreate the database user. It then restarts the services, and
 * ResetClusterDocumentsForStandalone deletes records and certificates that belong to other nodes.
 * The earlier node address groups are read before anything changes, because the cleanup at the end
 * needs them after the saved cluster configuration is set to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ProfileUnity.Cluster.Exceptions;
using ProfileUnity.Cluster.Extensions;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Interfaces.MessageBroker;

namespace ProfileUnity.Cluster.Setup
{
    public sealed class StandaloneSetup : ClusterSetup, IStandaloneClusterSetup
    {
        public StandaloneSetup(ILogManager logManager, IWindowsServiceManager windowsServiceManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IProuDatabaseManager prouDatabaseManager, IStatDatabaseManager statDatabaseManager, Public.Interfaces.Settings.IDatabaseProuSettings databaseProuSettings, IProuMongoDbHelpers prouDatabaseHelpers, Public.Interfaces.Settings.IClusterProuSettings clusterProuSettings, Public.Interfaces.Settings.IMessageQueuingProuSettings messageQueuingProuSettings, Public.Interfaces.Firewall.IFirewallManager firewallManager, IFlexDiskManager flexDiskManager, ICommandFactory commandFactory, Public.Interfaces.Certificate.ICertificateManager certMgr, Public.Interfaces.Web.IWebServiceManager webServiceManager)
            : base(logManager, windowsServiceManager, mongoConnectionStringBuilder, messageQueuingConnectionStringBuilder, prouDatabaseManager, prouDatabaseHelpers, statDatabaseManager, databaseProuSettings, clusterProuSettings, messageQueuingProuSettings, firewallManager, flexDiskManager, commandFactory, certMgr, webServiceManager)
        {
        }

        public override void Run(IClusterConfigurationSetup setup)
        {
            // The null-conditional leaves this null when no cluster configuration is saved, and
            // certificate cleanup is then skipped.
            var previousNodeAddresses = ClusterProuSettings.ClusterConfiguration?.GroupedNodeAddresses;
            ClusterConfiguration = setup;
            LogManager.Info(" ** CLUSTER:: Setting As Standalone ** ");

            // The status is read once, so FlexDisk is restarted at the end only if it was running
            // here at the start.
            var isFlexDiskRunning = _flexDiskManager.GetFlexDiskRunningStatus();
            if (isFlexDiskRunning)
            {
                StopFlexDiskNtService();
            }

            StatDatabaseManager.Stop();

            // The local license server connection string is cleared before the product database
            // stops, so nothing points at the old setup while Mongo is rebuilt.
            UpdateLocalLicenseServerConnectionString("");

            ProuDatabaseManager.Stop();

            MongoSetup();

            // The databases restart in the reverse of their stop order, after MongoSetup has
            // stored the new connection string.
            ProuDatabaseManager.Start();
            StatDatabaseManager.Start();

            UpdateFlexDiskConnectionStringLocally();

            if (isFlexDiskRunning)
            {
                StartFlexDiskNtService();
            }

            ResetClusterDocumentsForStandalone(previousNodeAddresses);
        }

        /// <summary>
        /// Reads the credentials from the stored connection string and lists the admin users as a
        /// check that Mongo answers. It then runs the user script with those credentials on the
        /// admin database.
        /// </summary>
        private void AddMongoDbUser(string username = null, string password = null)
        {
            var connectionString = DatabaseProuSettings.GetConnectionString();
            var connectionStringParams = MongoConnectionStringBuilder.GetConnectionStringParams(connectionString);
            var tryCount = 0; //Retry 3 times, 10 seconds apart, before giving up on adding the user.
            while (true)
            {
                try
                {
                    var result = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
                        .Use("admin")
                        .Evaluate("JSON.stringify(db.getUsers())")
                        .ExpectOutput(LogLevel.Debug)
                        .Run();
                    var parsedResult = result.ParseJson<dynamic>();
                    // A null count means the reply had no usable users list, and throwing here
                    // sends it down the retry path like any other error.
                    if (parsedResult.users.Count == null)
                    {
                        throw new ClusteringFailedException("Failed to read response from Mongo.");
                    }

                    CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation).Use("admin").EvaluateFromStdin(MongoUserScript.Replace(connectionStringParams.Username, connectionStringParams.Password)).ExpectOutput(LogLevel.Debug).Run();
                    break;
                }
                catch (Exception e)
                {
                    LogManager.Warn(e, "Add mongodb user");
                    // tryCount goes up in finally after the check, so the check sees 0, 1, 2 and
                    // then 3. The fourth failure throws, which gives four attempts with three
                    // waits of 10 seconds.
                    if (tryCount > 2)
                    {
                        throw new ClusteringFailedException("Mongo failed to create a user.");
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    tryCount++;
                }
            }
        }

        /// <summary>
        /// Drops MongoDB's "local" database, which holds replication state such as the replica set
        /// config and oplog. This lets the server run as a plain standalone instance. It uses the
        /// same four-attempt, 10-second retry scheme as AddMongoDbUser.
        /// </summary>
        private void DeleteMongoLocalDb()
        {
            var tryCount = 0; //Retry 3 times, 10 seconds apart, before giving up on deleting the database.
            var connectionString = DatabaseProuSettings.GetConnectionString();
            var connectionStringParams = MongoConnectionStringBuilder.GetConnectionStringParams(connectionString);
                
            while (true)
            {
                try
                {
                    var result = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
                        .Use("local")
                        .Evaluate("printjson(db.dropDatabase())")
                        .ExpectOutput(LogLevel.Debug)
                        .Run();
                    var parsedResult = result.ParseJson<dynamic>();
                    // errmsg is only logged, and the result is judged by the ok field alone.
                    if (parsedResult.errmsg != null)
                    {
                        LogManager.Info("Mongo Error Response: {0}", parsedResult.errmsg);
                    }

                    if (parsedResult.ok != 1)
                    {
                        throw new ClusteringFailedException("Failed to read response from Mongo.");
                    }

                    break;
                }
                catch (Exception e)
                {
                    LogManager.Warn(e, "Delete local db");
                    if (tryCount > 2)
                    {
                        throw new ClusteringFailedException("Mongo failed to delete local database.");
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    tryCount++;
                }
            }
        }

        /// <summary>
        /// Restarts Mongo in two phases. The first runs without replication or security so the
        /// local database can be dropped and the user added. The second restores authorization and
        /// TLS and switches connection strings to this host.
        /// </summary>
        private void MongoSetup()
        {
            var mongoNtService = GetMongoNtService();
            var configurationPath = mongoNtService.GetConfigurationPath();
            var configFile = ProuDatabaseManager.GetConfigFile(configurationPath);
            // The TLS block is kept here so it can be put back in the second phase.
            var sslInfo = configFile.Net.Tls;
            configFile.Net.Tls = null;
            // Binds to every IPv6 and IPv4 interface.
            configFile.Net.BindIp = "::,0.0.0.0";
            configFile.Replication = null;
            // With security removed, the first restart accepts the unauthenticated commands that
            // the two helpers send.
            configFile.Security = null;
            WindowsServiceManager.Stop(mongoNtService.ServiceName);
            ProuDatabaseManager.SaveConfigFile(configFile, configurationPath);

            WindowsServiceManager.Start(mongoNtService.ServiceName);

            // Mongo must be reachable at this point, because the drop and the user creation both
            // connect to the restarted server.
            ThrowExceptionIfMongoIsDown(15);
            DeleteMongoLocalDb();

            AddMongoDbUser();

            WindowsServiceManager.Stop(mongoNtService.ServiceName);
            // Authorization is turned on only after the user exists, so the new connection
            // string's credentials can log in.
            configFile.Security = new Public.Utility.Security { Authorization = "enabled" };
            configFile.Net.Tls = sslInfo;
            ProuDatabaseManager.SaveConfigFile(configFile, configurationPath);

            WindowsServiceManager.Start(mongoNtService.ServiceName);

            // The new connection string names only this machine's FQDN host, so it no longer lists
            // other nodes.
            var connectionString = GetNewDbConnectionString(null, null, null, new[] { EnvironmentUtility.Fqdn.ToUri().Host });
            // The connection is tested before UpdateDbConnectionString stores it.
            TestDbConnection(connectionString);

            UpdateDbConnectionString(connectionString);

            OnMongoRestart();
            Thread.Sleep(2000);

            // Keeps only the license servers whose address matches this host. The query is lazy,
            // so it runs again when UpdateLicensingConnectionString enumerates it.
            var allRemoteLicenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true).Where(x => x.ServerAddress.Equals(EnvironmentUtility.Fqdn.ToUri().Host, StringComparison.OrdinalIgnoreCase));
            // An empty match changes only the log message, and both paths pass the same sequence
            // on.
            if (allRemoteLicenseServers.Count() > 0)
            {
                LogManager.Debug("Update local Licensing Connection String for " + EnvironmentUtility.Fqdn.ToUri().Host);
            }
            else
            {
                LogManager.Debug("Update local Licensing Connection String: missing server info. ");
            }

            UpdateLicensingConnectionString(connectionString, allRemoteLicenseServers);
        }

        /// <summary>
        /// Deletes license server and FlexDisk records for other hosts and certificates for earlier
        /// cluster nodes. It then saves a null cluster configuration.
        /// </summary>
        private void ResetClusterDocumentsForStandalone(IEnumerable<IEnumerable<string>> originalNodeSettings = null)
        {
            var fqdnHost = EnvironmentUtility.Fqdn.ToUri().Host;
            // A license server record survives only if both its address and its machine GUID match
            // this machine. A matching host with a different GUID is still deleted.
            var nonLocalLicenseServers = ProuDatabaseManager.GetAll<LicenseServerContactAddress>().Where(x => !x.ServerAddress.Equals(fqdnHost, StringComparison.InvariantCultureIgnoreCase) || !x.MachineGuid.Equals(EnvironmentUtility.MachineGuid, StringComparison.InvariantCultureIgnoreCase));
            LogManager.Info("ResetClusterDocumentsForStandalone: Remove nonLocalLicenseServers: " + string.Join(",", nonLocalLicenseServers.Select(x => x.ServerAddress)));
            // The lazy query is enumerated by the log line and again by this delete.
            ProuDatabaseManager.BulkDelete(nonLocalLicenseServers);

            var nonLocalFlexDiskServers = ProuDatabaseManager.GetAll<FlexDiskServer>().Where(x => !x.Address.Equals(fqdnHost, StringComparison.InvariantCultureIgnoreCase));
            LogManager.Info("ResetClusterDocumentsForStandalone: Remove nonLocalFlexDiskServers: " + string.Join(",", nonLocalFlexDiskServers.Select(x => x.Address)));
            // The delete runs only when at least one FlexDisk server with a different address
            // exists.
            if (nonLocalFlexDiskServers != null && nonLocalFlexDiskServers.Count() > 0)
            {
                ProuDatabaseManager.BulkDelete(nonLocalFlexDiskServers);
            }

            if (originalNodeSettings != null)
            {
                var addressesToRemove = new List<string>();
                foreach (var nodeGroup in originalNodeSettings)
                {
                    // Groups are flattened, and each address is compared by its URI host.
                    // Duplicate hosts are not removed from the list.
                    foreach (var address in nodeGroup.Where(n => !n.ToUri().Host.Equals(fqdnHost, StringComparison.OrdinalIgnoreCase)))
                    {
                        addressesToRemove.Add(address.ToUri().Host);
                    }
                }

                LogManager.Info("ResetClusterDocumentsForStandalone: Remove nonLocalNodeCertificates: " + string.Join(",", addressesToRemove));
                // Certificates for the listed hosts are removed, with the current Mongo config
                // file passed alongside them.
                CertificateManager.RemoveNonLocalNodeCertificates(ProuMongoDbHelpers.GetConfigFile(), addressesToRemove);
            }

            // Note: We must reset the ClusterConfiguration settings to null, so that w/e depends on ClusterConfiguration != null to determine whether or not we're in Cluster mode really is.
            ClusterProuSettings.ClusterConfiguration = null;
            LogManager.Info("ResetClusterDocumentsForStandalone: Save");
            // The null configuration is written back under the Cluster key so that the standalone
            // state persists.
            ClusterProuSettings.Save(DatabaseKeyName.Cluster);
        }
    }
}
