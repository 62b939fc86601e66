/*
 * Resets a clustered node to standalone operation. Run stops the FlexDisk service and both
 * database managers and updates the local license server connection string, then rebuilds the
 * local Mongo instance in MongoSetup, points FlexDisk at it, restarts FlexDisk and saves the
 * cluster state to disk. MongoSetup restarts Mongo with TLS, replication and security removed,
 * drops the local database and adds a user. It then restarts Mongo with authorization enabled and
 * the old TLS settings, and builds, tests and stores a single-host connection string. The
 * credential fields are set by the two-argument Run; AddMongoDbUser fills any that are still null
 * from the current connection string.
 */
using ProfileUnity.Cluster.Exceptions;
using ProfileUnity.Cluster.Extensions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Utility;
using System;
using System.Threading;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Mongo.Db;

namespace ProfileUnity.Cluster.Setup
{
    public sealed class ResetSetup : ClusterSetup, IResetClusterSetup
    {
        /// <summary>
        /// Credentials for the Mongo user and the new connection string. They stay set after a run,
        /// so a later Run(setup) reuses them.
        /// </summary>
        private string _password;
        private string _username;

        public ResetSetup(
            ILogManager logManager,
            IWindowsServiceManager windowsServiceManager,
            IMongoConnectionStringBuilder mongoConnectionStringBuilder,
            IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder,
            IProuDatabaseManager prouDatabaseManager,
            IStatDatabaseManager statDatabaseManager,
            IDatabaseProuSettings databaseProuSettings,
            IProuMongoDbHelpers prouDatabaseHelpers,
            IClusterProuSettings clusterProuSettings,
            IMessageQueuingProuSettings messageQueuingProuSettings,
            IFirewallManager firewallManager,
            IFlexDiskManager flexDiskManager,
            ICommandFactory commandFactory,
            ICertificateManager certMgr,
            IWebServiceManager webServiceManager)
            : base(
                logManager,
                windowsServiceManager,
                mongoConnectionStringBuilder,
                messageQueuingConnectionStringBuilder,
                prouDatabaseManager,
                prouDatabaseHelpers,
                statDatabaseManager,
                databaseProuSettings,
                clusterProuSettings,
                messageQueuingProuSettings,
                firewallManager,
                flexDiskManager,
                commandFactory,
                certMgr,
                webServiceManager)
        {
        }

        /// <summary>
        /// Mongo is rebuilt only after FlexDisk and both database managers are stopped. FlexDisk's
        /// connection string is updated only after MongoSetup has stored the new database
        /// connection string.
        /// </summary>
        public override void Run(IClusterConfigurationSetup setup)
        {
            ClusterConfiguration = setup;

            LogManager.Info(" ** CLUSTER:: Resetting As Standalone ** ");

            StopFlexDiskNtService();
            UpdateLocalLicenseServerConnectionString("");
            ProuDatabaseManager.Stop(false);
            StatDatabaseManager.Stop(false);

            MongoSetup();
            UpdateFlexDiskConnectionStringLocally();
            StartFlexDiskNtService();

            SaveClusterToDisk();
        }

        /// <summary>
        /// Passes null as the setup, so ClusterConfiguration becomes null for this run.
        /// </summary>
        public void Run(string username, string password)
        {
            _username = username;
            _password = password;
            Run(null);
        }

        private void AddMongoDbUser()
        {
            var connectionString = DatabaseProuSettings.GetConnectionString();
            var connectionStringParams = MongoConnectionStringBuilder.GetConnectionStringParams(connectionString);
            // The fallback applies only to null, so an empty string passed to Run is kept as
            // given.
            _username = _username ?? connectionStringParams.Username;
            _password = _password ?? connectionStringParams.Password;

            // Shared retry pattern: counter rises in finally after each failed attempt. Failures
            // at counter 0, 1 and 2 wait 10 seconds each, and a failure at counter 3 throws. That
            // allows four attempts with up to 30 seconds of waiting.
            int counter = 0;

            while (true)
            {
                try
                {
                    // Reading the users first only checks that Mongo answers with parseable JSON.
                    // Any exception here, including one from member access on the dynamic result,
                    // is caught below as a failed attempt.
                    var responseObj = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation).
                        Use("admin").
                        Evaluate("JSON.stringify(db.getUsers())").
                        ExpectOutput(LogLevel.Debug).
                        Run().
                        ParseJson<dynamic>(false);

                    if (responseObj.users.Count == null)
                        throw new ClusteringFailedException("Failed to read response from Mongo.");

                    // Add user to the admin db.
                    CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation).
                        Use("admin").
                        EvaluateFromStdin(MongoUserScript.Replace(_username, _password, "prou_services")).
                        ExpectOutput(LogLevel.Debug).
                        Run();

                    // Reached only after both the read and the user script ran without throwing.
                    break;
                }
                catch (Exception ex)
                {
                    LogManager.Warn(ex, "Add mongo user");

                    if (counter > 2)
                        throw new ClusteringFailedException("Mongo failed to create a user.");

                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    counter++;
                }
            }
        }

        /// <summary>
        /// Drops Mongo's local database, which holds replication state such as the oplog and
        /// replica set configuration. It uses the same four-attempt retry as AddMongoDbUser.
        /// </summary>
        private void DeleteMongoLocalDb()
        {
            int counter = 0;

            while (true)
            {
                try
                {
                    var dbLocation = DatabaseProuSettings.DatabaseLocation;
                    var responseObj = CommandFactory.CreateMongoCommand(dbLocation).
                        Use("local").
                        Evaluate("printjson(db.dropDatabase())").
                        ExpectOutput(LogLevel.Debug).
                        Run().
                        ParseJson<dynamic>(false);

                    // errmsg is only logged. Success depends on ok being 1.
                    if (responseObj.errmsg != null)
                    {
                        LogManager.Info("Mongo Error Response: {0}", responseObj.errmsg);
                    }

                    if (!(responseObj.ok == 1))
                        throw new ClusteringFailedException("Failed to read response from Mongo.");

                    break;
                }
                catch (Exception ex)
                {
                    LogManager.Warn(ex, "Delete mongo");

                    if (counter > 2)
                        throw new ClusteringFailedException("Mongo failed to delete local database.");

                    Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    counter++;
                }
            }
        }

        private void MongoSetup()
        {
            var mongoSvc = GetMongoNtService();
            var configFilePath = mongoSvc.GetConfigurationPath();
            var configFile = ProuDatabaseManager.GetConfigFile(configFilePath);
            // The TLS section is kept so it can be restored after the temporary unsecured restart.
            var tls = configFile.Net.Tls;

            // With security and replication removed, the shell commands below run without
            // credentials against a non-replica-set instance.
            configFile.Net.Tls = null;
            configFile.Replication = null;
            configFile.Security = null;

            WindowsServiceManager.Stop(mongoSvc.ServiceName);
            ProuDatabaseManager.SaveConfigFile(configFile, configFilePath);
            WindowsServiceManager.Start(mongoSvc.ServiceName);

            ThrowExceptionIfMongoIsDown(15);

            // The local database is dropped and the user added while authorization is still off.
            DeleteMongoLocalDb();
            AddMongoDbUser();

            WindowsServiceManager.Stop(mongoSvc.ServiceName);
            // Replication stays null, so the restarted instance runs standalone, now with
            // authorization and its previous TLS settings.
            configFile.Security = new Security { Authorization = "enabled" };
            configFile.Net.Tls = tls;
            ProuDatabaseManager.SaveConfigFile(configFile, configFilePath);
            WindowsServiceManager.Start(mongoSvc.ServiceName);

            // The connection string lists only this machine's host, taken from its FQDN.
            var hosts = new[]
            {
                EnvironmentUtility.Fqdn.ToUri().Host
            };

            // The connection string is tested before OnMongoRestart and before it is written to
            // the database and licensing settings.
            var connectionString = GetNewDbConnectionString(null, _username, _password, hosts); 
            TestDbConnection(connectionString);
            OnMongoRestart();
            UpdateDbConnectionString(connectionString);
            UpdateLicensingConnectionString(connectionString, null);
        }
    }
}
