/*
 * Gathers the shared steps that a subclass of the abstract ClusterSetup uses in its Run to set up
 * a node of a MongoDB and RabbitMQ cluster. These steps manage the RabbitMQ Windows service, its
 * Erlang cookie, config files, users and policies, find and wait on Windows services by executable
 * path, rebuild connection strings, and push those strings into saved settings and license
 * servers. Every helper works through the injected managers and reads the shared
 * ClusterConfiguration field, which may be null; explicit arguments come first, then that field,
 * then the saved connection strings. The string builders, the Test methods that retry a connection
 * and the Update methods that save settings are linked only by the string passed between them, so
 * the caller sets their order. Each service start or stop is usually followed by a
 * ThrowExceptionIf method that polls for a bounded time and throws if the wanted state never
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Settings;

// ReSharper disable InconsistentNaming

namespace ProfileUnity.Cluster.Setup
{
    /// <summary>
    /// Contract for a single setup run. IsRabbitInstalled is read during the steps, so it has to be
    /// set before Run for those steps to see it. MongoRestart is raised through OnMongoRestart.
    /// </summary>
    public interface IClusterSetup
    {
        void Run(IClusterConfigurationSetup clusterConfiguration = null);
        bool RabbitMQOnly { get; set; }
        bool IsRabbitInstalled { get; set; }
        event EventHandler MongoRestart;
    }

    /// <summary>
    /// Adds a Run overload that takes a username and password on top of the inherited Run.
    /// </summary>
    public interface IResetClusterSetup : IClusterSetup
    {
        void Run(string username, string password);
    }

    /// <summary>
    /// This interface and the next two add no members to IClusterSetup; each one only gives one
    /// kind of setup its own type.
    /// </summary>
    public interface IInitialClusterSetup : IClusterSetup
    {
    }

    public interface IStandaloneClusterSetup : IClusterSetup
    {
    }

    public interface IRemoteNodeClusterSetup : IClusterSetup
    {
    }

    /// <summary>
    /// Has no state beyond the injected services, the two flags and ClusterConfiguration.
    /// Subclasses supply Run and call the protected steps below.
    /// </summary>
    public abstract class ClusterSetup : IClusterSetup
    {
        public bool RabbitMQOnly { get; set; }

        /// <summary>
        /// When false, OpenFirewallPorts opens only the MongoDB port.
        /// </summary>
        public bool IsRabbitInstalled { get; set; }

        /// <summary>
        /// RabbitMQ nodes and rabbitmqctl must share the same Erlang cookie. The service keeps its
        /// copy in the Windows directory, while commands run as the current user read the copy in
        /// the user directory, so CopyRabbitMqCookies makes the two files equal.
        /// </summary>
        protected readonly FileInfo UserDirCookiePath = new FileInfo(Path.Combine(EnvironmentUtility.UserDir, ".erlang.cookie"));
        protected readonly FileInfo WinDirCookiePath = new FileInfo(Path.Combine(EnvironmentUtility.WinDir, ".erlang.cookie"));

        protected readonly IFlexDiskManager _flexDiskManager;
        protected readonly IClusterProuSettings ClusterProuSettings;
        protected readonly ICommandFactory CommandFactory;
        protected readonly IDatabaseProuSettings DatabaseProuSettings;
        protected readonly IProuMongoDbHelpers ProuMongoDbHelpers;
        protected readonly IFirewallManager FirewallManager;
        protected readonly ILogManager LogManager;
        protected readonly IMessageQueuingConnectionStringBuilder MessageQueuingConnectionStringBuilder;
        protected readonly IMessageQueuingProuSettings MessageQueuingProuSettings;
        protected readonly IMongoConnectionStringBuilder MongoConnectionStringBuilder;
        protected readonly IProuDatabaseManager ProuDatabaseManager;
        protected readonly ICertificateManager CertificateManager;
        protected readonly IStatDatabaseManager StatDatabaseManager;
        protected readonly IWebServiceManager WebServiceManager;
        protected readonly IWindowsServiceManager WindowsServiceManager;

        /// <summary>
        /// May be null. Every reader in this class checks it and falls back to other sources, and
        /// SaveClusterToDisk then clears the stored configuration.
        /// </summary>
        protected IClusterConfigurationSetup ClusterConfiguration;

        protected ClusterSetup(ILogManager logManager,
            IWindowsServiceManager windowsServiceManager,
            IMongoConnectionStringBuilder mongoConnectionStringBuilder,
            IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder,
            IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            IStatDatabaseManager statDatabaseManager,
            IDatabaseProuSettings databaseProuSettings,
            IClusterProuSettings clusterProuSettings,
            IMessageQueuingProuSettings messageQueuingProuSettings,
            IFirewallManager firewallManager,
            IFlexDiskManager flexDiskManager,
            ICommandFactory commandFactory,
            ICertificateManager certificateManager,
            IWebServiceManager webServiceManager)
        {
            LogManager = logManager;
            WindowsServiceManager = windowsServiceManager;
            MongoConnectionStringBuilder = mongoConnectionStringBuilder;
            MessageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            ProuDatabaseManager = prouDatabaseManager;
            ProuMongoDbHelpers = prouMongoDbHelpers;
            StatDatabaseManager = statDatabaseManager;
            DatabaseProuSettings = databaseProuSettings;
            ClusterProuSettings = clusterProuSettings;
            MessageQueuingProuSettings = messageQueuingProuSettings;
            FirewallManager = firewallManager;
            _flexDiskManager = flexDiskManager;
            CommandFactory = commandFactory;
            CertificateManager = certificateManager;
            WebServiceManager = webServiceManager;
        }

        /// <summary>
        /// Chooses credentials in this order: both arguments when both are non-empty; otherwise the
        /// RabbitMQ pair from ClusterConfiguration when both parts are set; otherwise the user and
        /// password parsed from the saved message queue string. In that last case it returns
        /// without doing anything when either part is missing. Passing only one argument, such as
        /// ("admin", null), replaces both values with the fallback pair.
        /// </summary>
        protected void AddRabbitMqAdminUser(string username = null, string password = null)
        {
            if (username.IsEmpty() || password.IsEmpty())
            {
                if (ClusterConfiguration != null && ClusterConfiguration.RabbitMqUsername.IsNotEmpty() && ClusterConfiguration.RabbitMqPassword.IsNotEmpty())
                {
                    LogManager.Info("Adding RabbitMQ admin creds from ClusterConfiguration");
                    username = ClusterConfiguration.RabbitMqUsername;
                    password = ClusterConfiguration.RabbitMqPassword;
                }
                else
                {
                    var connectionString = MessageQueuingProuSettings.GetConnectionString();
                    var connectionStringParams = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(connectionString);
                    if (connectionStringParams.Username.IsEmpty() || connectionStringParams.Password.IsEmpty())
                    {
                        LogManager.Info("No user detected in connection string.  ProU will skip adding user to database.");
                        return;
                    }

                    LogManager.Info("Adding RabbitMQ admin creds from connection string");
                    username = connectionStringParams.Username;
                    password = connectionStringParams.Password;
                }
            }

            if (username.IsEmpty())
            {
                return;
            }

            // Creates the user, tags it as administrator, then grants configure, write and read
            // rights on all resources (".*") in the default virtual host "/". Tags and permissions
            // need an existing user, so this order must be kept.
            CommandFactory.CreateRabbitmqctlCommand()
                .AddUser(username, password)
                .ExpectOutput(LogLevel.Warn)
                .Run();

            CommandFactory.CreateRabbitmqctlCommand()
                .SetUserTags(username, "administrator")
                .ExpectOutput(LogLevel.Warn)
                .Run();

            CommandFactory.CreateRabbitmqctlCommand()
                .SetPermissions("/", username, ".*", ".*", ".*")
                .ExpectOutput(LogLevel.Warn)
                .Run();
        }

        protected void AddRabbitMqPolicies()
        {
            // The prou-ha policy mirrors on all nodes (ha-mode all) every queue whose name starts
            // with any of the three prefixes. In the verbatim string, the doubled quotes become
            // plain quotes inside the JSON argument.
            CommandFactory.CreateRabbitmqctlCommand().SetArguments(@"set_policy prou-ha ""^FlexDisk|^ProfileUnity|^Messages"" ""{""""ha-mode"""":""""all""""}"" --apply-to queues")
                .ExpectOutput(LogLevel.Error)
                .Run();
            // The prou-fed policy applies the federation upstream set "all" to exchanges whose
            // names match the prefix pattern. The dots are escaped so they match literally, and
            // those exchanges then federate from every configured upstream.
            CommandFactory.CreateRabbitmqctlCommand().SetArguments(@"set_policy prou-fed ""^ProfileUnity\.E\."" ""{""""federation-upstream-set"""":""""all""""}"" --apply-to exchanges")
                .ExpectOutput(LogLevel.Error)
                .Run();
        }

        /// <summary>
        /// Starts the RabbitMQ service if it is stopped, because a started Erlang node creates its
        /// cookie when none exists. It then waits up to 15 seconds for the service to run. After
        /// that it polls every 2 seconds, for about 60 seconds, for the Windows-directory cookie
        /// and replaces the user copy with it. If the cookie never appears, it throws
        /// RabbitMqCookieNotFoundException.
        /// </summary>
        protected void CopyRabbitMqCookies()
        {
            // Get new cookie and save to user profile.
            LogManager.Info("Copying new cookie to user directory.");

            // The RabbitMQ service must already be installed, because the lookup result is used
            // directly.
            var ntService = GetRabbitMqNtService();
            if (!ntService.IsRunning)
            {
                WindowsServiceManager.Start(ntService.ServiceName);
            }

            ThrowExceptionIfRabbitMqIsDown(15);

            LogManager.Info("Waiting to copy cookie for RabbitMq.");

            var endTime = DateTime.Now.AddSeconds(60);
            while (true)
            {
                // The file check runs before the deadline check, so a cookie that appears right at
                // the 60-second mark is still used.
                if (File.Exists(WinDirCookiePath.FullName))
                {
                    var cookieId = File.ReadAllText(WinDirCookiePath.FullName);
                    // Only the length of the cookie is logged, not its contents.
                    LogManager.Info("Cookie ID in " + WinDirCookiePath.FullName + ": (" + cookieId.Length + " characters)");

                    LogManager.Info("Deleting user cookie: " + UserDirCookiePath.FullName);
                    // Deletes the user copy first, then copies with overwrite enabled, so the user
                    // copy always ends up matching the service copy.
                    FileUtility.DeleteReadOnlyFile(UserDirCookiePath.FullName);

                    LogManager.Info("Copying cookie: " + WinDirCookiePath.FullName + " -> " + UserDirCookiePath.FullName);
                    FileUtility.CopyReadOnlyFile(WinDirCookiePath.FullName, UserDirCookiePath.FullName, true);

                    LogManager.Info("Successfully copied cookie for RabbitMq.");
                    break;
                }

                if (DateTime.Now > endTime)
                {
                    throw new RabbitMqCookieNotFoundException("RabbitMq service cookie could not be found.");
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }
        }

        /// <summary>
        /// Builds mongod settings whose members match the net, storage and systemLog sections of
        /// mongod's YAML configuration. For a mongoPath of C:\Mongo, dbPath becomes
        /// C:\Mongo\data\db and the log file becomes C:\Mongo\log\mongod.log. bindIp lists
        /// loopback, localhost and this machine's FQDN, so other nodes can reach it by name. Port
        /// 27017 matches the port that OpenFirewallPorts opens, and logAppend adds to an existing
        /// log instead of replacing it.
        /// </summary>
        protected dynamic DefaultMongoYamlConfiguration(string mongoPath)
        {
            dynamic mongoSettings = new ExpandoObject();

            mongoSettings.net = new Dictionary<dynamic, dynamic>
            {
                {"port", 27017},
                {"bindIp", "127.0.0.1,localhost," + EnvironmentUtility.Fqdn},
                {"ipv6", true},
            };

            mongoSettings.storage = new Dictionary<dynamic, dynamic>
            {
                {"dbPath", Path.Combine(mongoPath, "data\\db") + ""}
            };

            mongoSettings.systemLog = new Dictionary<dynamic, dynamic>
            {
                {"destination", "file"},
                {"path", Path.Combine(mongoPath, "log\\mongod.log") + ""},
                {"logAppend", true}
            };

            return mongoSettings;
        }

        /// <summary>
        /// Stops the RabbitMQ service if it is found, deletes both cookie copies, and then clears
        /// the RabbitMQ folder under AppData. With the cookies gone, the next service start creates
        /// a new cookie, which CopyRabbitMqCookies can then copy.
        /// </summary>
        protected void DeleteCookieAndDatabaseForRabbitMq()
        {
            LogManager.Info("Removing cookie and RabbitMq settings directory.");

            var ntService = GetRabbitMqNtService();
            if (ntService != null)
            {
                WindowsServiceManager.Stop(ntService.ServiceName);
            }

            LogManager.Info("Deleting " + WinDirCookiePath.FullName);
            FileUtility.DeleteReadOnlyFile(WinDirCookiePath.FullName);

            LogManager.Info("Deleting " + UserDirCookiePath.FullName);
            FileUtility.DeleteReadOnlyFile(UserDirCookiePath.FullName);

            var rabbitMqDirectory = new DirectoryInfo(Path.Combine(EnvironmentUtility.AppData, "RabbitMQ"));
            LogManager.Info("Deleting " + rabbitMqDirectory.FullName);
            if (rabbitMqDirectory.Exists)
            {
                // Passes the three config file names to Empty. UpdateRabbitMqConfiguration calls
                // Empty with no list.
                rabbitMqDirectory.Empty(new List<string>
                {
                    "advanced.config",
                    "rabbitmq.config",
                    "enabled_plugins"
                });
            }
        }

        protected INtService GetFlexDiskNtService()
        {
            // Each service lookup in this class matches the executable path with a
            // case-insensitive regex. The pattern is unanchored, and its dot matches any
            // character.
            return WindowsServiceManager.FindServiceByExecutablePath(new Regex("flexdiskservice.exe", RegexOptions.IgnoreCase));
        }

        protected INtService GetMongoNtService()
        {
            return WindowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// Parses the saved MongoDB string and returns an empty string when parsing gives null.
        /// Credentials are taken from both arguments first, then the ClusterConfiguration MongoDB
        /// pair, and otherwise the ones already in the string are kept. The replica set name and
        /// the server list are replaced entirely. For example, ("rs1", null, null, "a:27017",
        /// "b:27017") gives parameters with ReplicaSetName rs1 and Servers a and b before
        /// BuildConnectionString runs.
        /// </summary>
        public string GetNewDbConnectionString(string replSetName, string username = null, string password = null, params string[] servers)
        {
            var newConnectionString = "";

            var currentString = DatabaseProuSettings.GetConnectionString();
            // Aggregate puts ", " before each entry, so servers a and b are logged as ", a, b".
            LogManager.Debug(" ** GetNewDbConnectionString servers: " + servers.Aggregate("", (current, next) => current + (", " + next)));
            LogManager.Debug(" ** GetNewDbConnectionString currentString: " + currentString.MaskUri("<masked_pwd>"));

            var newConnectionParams = MongoConnectionStringBuilder.GetConnectionStringParams(currentString);
            if (newConnectionParams == null)
            {
                return newConnectionString;
            }

            if (username.IsNotEmpty() && password.IsNotEmpty())
            {
                newConnectionParams.Username = username;
                newConnectionParams.Password = password;
            } else if (ClusterConfiguration != null && ClusterConfiguration.MongoDbUsername.IsNotEmpty() && ClusterConfiguration.MongoDbPassword.IsNotEmpty())
            {
                newConnectionParams.Username = ClusterConfiguration.MongoDbUsername;
                newConnectionParams.Password = ClusterConfiguration.MongoDbPassword;
            }

            // Important note here: We are changing the replica set name.
            newConnectionParams.ReplicaSetName = replSetName;
            newConnectionParams.Servers = servers;

            newConnectionString = MongoConnectionStringBuilder.BuildConnectionString(newConnectionParams);
            LogManager.Debug(" ** GetNewDbConnectionString newConnectionString: " + newConnectionString.MaskUri("<masked_pwd>"));

            return newConnectionString;
        }

        /// <summary>
        /// Works like GetNewDbConnectionString but uses the message queue settings and the RabbitMQ
        /// pair from ClusterConfiguration. It has no replica set and does no logging. It returns an
        /// empty string when the saved string cannot be parsed.
        /// </summary>
        protected string GetNewMqConnectionString(string username = null, string password = null, params string[] servers)
        {
            var newConnectionString = "";

            var currentString = MessageQueuingProuSettings.GetConnectionString();
            var newConnectionParams = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(currentString);
            if (newConnectionParams == null)
            {
                return newConnectionString;
            }

            if (username.IsNotEmpty() && password.IsNotEmpty())
            {
                newConnectionParams.Username = username;
                newConnectionParams.Password = password;
            } else if (ClusterConfiguration != null && ClusterConfiguration.RabbitMqUsername.IsNotEmpty() && ClusterConfiguration.RabbitMqPassword.IsNotEmpty())
            {
                newConnectionParams.Username = ClusterConfiguration.RabbitMqUsername;
                newConnectionParams.Password = ClusterConfiguration.RabbitMqPassword;
            }


            newConnectionParams.Servers = servers;

            newConnectionString = MessageQueuingConnectionStringBuilder.BuildConnectionString(newConnectionParams);

            return newConnectionString;
        }

        protected INtService GetRabbitMqNtService()
        {
            // erlsrv.exe is the Erlang service wrapper that hosts RabbitMQ as a Windows service,
            // so that is how the RabbitMQ service is found.
            return WindowsServiceManager.FindServiceByExecutablePath(new Regex("erlsrv.exe", RegexOptions.IgnoreCase));
        }

        protected void InstallRabbitService()
        {
            LogManager.Info("RabbitMQ service being installed...");

            // Runs the RabbitMQ service script's install action with no extra environment.
            // UpdateRabbitMqConfiguration runs the same action with RABBITMQ_BASE set.
            CommandFactory.CreateRabbitmqServiceCommand()
                .Install()
                .ExpectOutput(LogLevel.Warn)
                .Run();

            LogManager.Info("RabbitMQ service installed.");
        }

        public abstract void Run(IClusterConfigurationSetup clusterConfiguration);
        public event EventHandler MongoRestart;

        protected void OnMongoRestart()
        {
            // Uses this setup as the sender. The null-conditional call does nothing when there are
            // no subscribers.
            MongoRestart?.Invoke(this, new EventArgs());
        }

        protected void OpenFirewallPorts()
        {
            LogManager.Info(" ** CLUSTER:: Opening firewall ports ** ");
            // Open Ports for MongoDB
            FirewallManager.OpenPort(27017, true);
            if (IsRabbitInstalled)
            {
                // Open Ports for RabbitMQ
                FirewallManager.OpenPort(25672, true);
                FirewallManager.OpenPort(5672, true);
                FirewallManager.OpenPort(4369, true);
            }
        }

        protected void RemoveRabbitService()
        {
            LogManager.Info("RabbitMQ service being removed...");

            CommandFactory.CreateRabbitmqServiceCommand()
                .Remove()
                .ExpectOutput(LogLevel.Warn)
                .Run();

            LogManager.Info("RabbitMQ service removed.");
        }

        /// <summary>
        /// Unlike StartFlexDiskNtService and StopFlexDiskNtService, this method lets exceptions
        /// through. It stops and then starts the service found by flexdiskservice.exe, and throws
        /// NtServiceOperationException if the service is not running within about 15 seconds.
        /// </summary>
        protected void RestartFlexDiskNtService()
        {
            LogManager.Info("Restarting FlexDisk Service.");

            var flexDiskNtService = GetFlexDiskNtService();
            WindowsServiceManager.Stop(flexDiskNtService.ServiceName);
            WindowsServiceManager.Start(flexDiskNtService.ServiceName);

            ThrowExceptionIfFlexDiskIsDown(15);
        }

        /// <summary>
        /// Stores only Version, Key, MongoDbKeyFileContents and GroupedNodeAddresses. The MongoDB
        /// and RabbitMQ credentials in ClusterConfiguration are not copied. A null
        /// ClusterConfiguration clears the stored value, and the settings are saved in both cases.
        /// </summary>
        protected void SaveClusterToDisk()
        {
            LogManager.Info(" ** CLUSTER:: Saving New Cluster To Disk ** ");
            if (ClusterConfiguration == null)
            {
                ClusterProuSettings.ClusterConfiguration = null;
            }
            else
            {
                ClusterProuSettings.ClusterConfiguration = new ClusterConfiguration
                {
                    Version = ClusterConfiguration.Version,
                    Key = ClusterConfiguration.Key,
                    MongoDbKeyFileContents = ClusterConfiguration.MongoDbKeyFileContents,
                    GroupedNodeAddresses = ClusterConfiguration.GroupedNodeAddresses
                };
            }
            ClusterProuSettings.Save(DatabaseKeyName.Settings);
        }

        protected void StartFlexDiskNtService()
        {
            // Failures are only logged as warnings, so the setup keeps going whether or not the
            // service started.
            try
            {
                _flexDiskManager.StartFlexDiskNtService();
            }
            catch (Exception e)
            {
                LogManager.Warn(e, "Start flexdisk");
            }
        }

        protected void StopFlexDiskNtService()
        {
            // Failures are only logged as warnings, so the setup keeps going whether or not the
            // service stopped.
            try
            {
                _flexDiskManager.StopFlexDiskNtService();
            }
            catch (Exception e)
            {
                LogManager.Warn(e, "Stop flexdisk");
            }
        }

        protected void InstallCertificates(byte[][] certificates)
        {
            // For each certificate, AddCertificate returns a thumbprint or null. For a non-null
            // thumbprint, the certificate is copied from the My store to the Root store.
            // TestDbConnection later reads Root certificates for MongoDB authentication. An empty
            // array installs nothing.
            foreach (var bytes in certificates)
            {
                var thumb = CertificateManager.AddCertificate(bytes);
                if (thumb != null)
                {
                    CertificateManager.CopyCertificate(thumb, "My", "Root");
                }
            }
        }

        /// <summary>
        /// Retries verification until it succeeds or more than 7 minutes have passed, sleeping 10
        /// seconds after each failure. After a success it pauses 5 seconds before returning. For
        /// example, if every attempt fails quickly, about 40 attempts run before the first failure
        /// past the 7-minute mark rethrows that attempt's exception.
        /// </summary>
        protected void TestDbConnection(string connectionString)
        {
            var timer = new Stopwatch();
            var waitTimer = new Stopwatch();
            timer.Start();
            while (true)
            {
                try
                {
                    waitTimer.Start();
                    LogManager.Info(" ** CLUSTER:: Verifying connection to database after cluster change ProuMongoDbHelpers.GetConfigFile() **: " + connectionString.MaskUri());

                    // Reads the Root store of the local machine again on each attempt and keeps
                    // only certificates whose subject contains the Mongo subject text. These are
                    // passed to VerifyConnectionString.
                    var lwCerts = CertificateManager.GetCertificates("localmachine", "root")
                        .FindAll(c => c.Subject.Contains("ProfileUnity-Mongo")).ToArray();

                    LogManager.Info(" ** CLUSTER:: Using the following thumbprints for mongo authentication:");
                    foreach (var cert in lwCerts)
                    {
                        LogManager.Info(" ** CLUSTER:: lwCerts " + cert.Thumbprint);
                    }

                    MongoConnectionStringBuilder.VerifyConnectionString(connectionString, lwCerts);

                    LogManager.Info(" ** Successful connection to database after cluster change ** ");
                    Thread.Sleep(TimeSpan.FromSeconds(5));

                    break;
                }
                catch (Exception e)
                {
                    waitTimer.Stop();
                    LogManager.Info(" ** Verifying connection to database failed ** ");
                    LogManager.Debug(e);
                    if (timer.ElapsedMilliseconds > TimeSpan.FromMinutes(7).TotalMilliseconds)
                    {
                        LogManager.Info(" ** Verifying connection to database failed; throw exception (" + e.Message + ") after trying too much.");
                        // A bare throw rethrows the last exception with its original stack trace.
                        throw;
                    }

                    var computedWaitTime = TimeSpan.FromSeconds(10).Ticks;
                    if (computedWaitTime > 0)
                    {
                        Thread.Sleep(TimeSpan.FromTicks(computedWaitTime));
                    }
                }
            }
        }

        /// <summary>
        /// Same retry pattern as TestDbConnection, but for the message queue: it gives up after 5
        /// minutes with no extra log line, and it needs no certificates.
        /// </summary>
        protected void TestMqConnection(string connectionString)
        {
            var timer = new Stopwatch();
            var waitTimer = new Stopwatch();
            timer.Start();
            while (true)
            {
                try
                {
                    waitTimer.Start();
                    LogManager.Info(" ** Verifying connection to message queue after cluster change **: " + connectionString.MaskUri());
                    MessageQueuingConnectionStringBuilder.VerifyConnectionString(connectionString);
                    LogManager.Info(" ** Successful connection to message queue after cluster change ** ");

                    Thread.Sleep(TimeSpan.FromSeconds(5));

                    break;
                }
                catch (Exception e)
                {
                    waitTimer.Stop();
                    LogManager.Info(" ** Verifying connection to message queue failed ** ");
                    LogManager.Debug(e);
                    if (timer.ElapsedMilliseconds > TimeSpan.FromMinutes(5).TotalMilliseconds)
                    {
                        throw;
                    }

                    // Sleeps for what is left of a 10-second gap, based on the time waitTimer has
                    // measured, and skips the sleep when nothing is left.
                    var computedWaitTime = TimeSpan.FromSeconds(10).Ticks - waitTimer.ElapsedTicks;
                    if (computedWaitTime > 0)
                    {
                        Thread.Sleep(TimeSpan.FromTicks(computedWaitTime));
                    }
                }
            }
        }

        /// <summary>
        /// Polls every 2 seconds and looks the service up again on each pass. The running check
        /// comes before the deadline check, so even secondsToWait = 0 gives one check. With 15,
        /// checks run at about 0, 2, 4 and so on up to 16 seconds, and the method throws
        /// NtServiceOperationException once the deadline has passed.
        /// </summary>
        protected void ThrowExceptionIfFlexDiskIsDown(int secondsToWait)
        {
            LogManager.Info("Waiting {0} seconds to see if FlexDisk service is running.", secondsToWait);
            var endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var flexDiskNtService = GetFlexDiskNtService();
                if (flexDiskNtService.IsRunning)
                {
                    LogManager.Info("Verified FlexDisk service is running.", secondsToWait);
                    return;
                }

                if (DateTime.Now > endTime)
                {
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            throw new NtServiceOperationException("FlexDisk failed to startup.  Manual intervention may be needed.");
        }

        /// <summary>
        /// Mirror of ThrowExceptionIfFlexDiskIsDown: it waits for the service to be not running and
        /// throws if the service is still running after the deadline.
        /// </summary>
        protected void ThrowExceptionIfFlexDiskIsUp(int secondsToWait)
        {
            LogManager.Info("Waiting {0} seconds to see if FlexDisk service has stopped.", secondsToWait);
            var endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var flexDiskNtService = GetFlexDiskNtService();
                if (!flexDiskNtService.IsRunning)
                {
                    LogManager.Info("Verified FlexDisk service has stopped.", secondsToWait);
                    return;
                }

                if (DateTime.Now > endTime)
                {
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            throw new NtServiceOperationException("FlexDisk failed to stop.  Manual intervention may be needed.");
        }

        /// <summary>
        /// Same polling as ThrowExceptionIfFlexDiskIsDown, applied to the service whose path
        /// matches mongod.exe.
        /// </summary>
        protected void ThrowExceptionIfMongoIsDown(int secondsToWait)
        {
            LogManager.Info("Waiting {0} seconds to see if MongoDB service is running.", secondsToWait);
            var endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var mongoNtService = GetMongoNtService();
                if (mongoNtService.IsRunning)
                {
                    LogManager.Info("Verified MongoDB service is running.", secondsToWait);
                    return;
                }

                if (DateTime.Now > endTime)
                {
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            throw new NtServiceOperationException("MongoDB failed to startup.  Manual intervention may be needed.");
        }

        /// <summary>
        /// Same polling as ThrowExceptionIfFlexDiskIsDown, applied to the erlsrv.exe service.
        /// CopyRabbitMqCookies and UpdateRabbitMqConfiguration call it with 15 seconds.
        /// </summary>
        protected void ThrowExceptionIfRabbitMqIsDown(int secondsToWait)
        {
            LogManager.Info("Waiting {0} seconds to see if RabbitMq service is running.", secondsToWait);
            var endTime = DateTime.Now.AddSeconds(secondsToWait);
            while (true)
            {
                var mqNtService = GetRabbitMqNtService();
                if (mqNtService.IsRunning)
                {
                    LogManager.Info("Verified RabbitMq service is running.", secondsToWait);
                    return;
                }

                if (DateTime.Now > endTime)
                {
                    break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(2));
            }

            throw new NtServiceOperationException("RabbitMq failed to startup.  Manual intervention may be needed.");
        }

        /// <summary>
        /// Sets and saves the database string before restarting ProuDatabaseManager, so the restart
        /// happens after the new setting is stored.
        /// </summary>
        protected void UpdateDbConnectionString(string connectionString)
        {
            LogManager.Debug(" ** @@@@ DB1 SetConnectionString =  ** " + connectionString.MaskUri() + " vs " + DatabaseProuSettings.GetConnectionString().MaskUri());
            DatabaseProuSettings.SetConnectionString(connectionString);
            DatabaseProuSettings.Save(DatabaseKeyName.Settings);
            ProuDatabaseManager.Restart();
        }

        /// <summary>
        /// Loads the license servers from Mongo and picks the first enabled one whose ServerAddress
        /// equals this machine's FQDN, ignoring case. Only that server gets the new string. A null
        /// list, an empty list or no match just logs a warning and changes nothing.
        /// </summary>
        protected void UpdateLocalLicenseServerConnectionString(string connectionString)
        {
            LogManager.Info($"UpdateLocalLicenseServerConnectionString: Setting connection string to '{(string.IsNullOrEmpty(connectionString) ? "(empty)" : connectionString.MaskUri())}'");
            var allLicenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true);
            LogManager.Debug($"UpdateLocalLicenseServerConnectionString: Found {allLicenseServers?.Count() ?? 0} license servers in Mongo");

            var localContactAddress = allLicenseServers?.FirstOrDefault(x => string.Equals(x.ServerAddress, EnvironmentUtility.Fqdn, StringComparison.OrdinalIgnoreCase)
                && !x.Disabled);
            if (localContactAddress != null)
            {
                LogManager.Info($"UpdateLocalLicenseServerConnectionString: Found local license server at {localContactAddress.ServerAddress}:{localContactAddress.Port}");
                LicenseServerHelpers.SetMongoConnStrForLicenseServer(LogManager, DatabaseProuSettings, localContactAddress.ServerAddress, localContactAddress.Port, connectionString);
            }
            else
            {
                LogManager.Warn($"UpdateLocalLicenseServerConnectionString: No local license server found for {EnvironmentUtility.Fqdn} - connection string will NOT be updated");
            }
        }

        /// <summary>
        /// Saves the new string as the database setting first, then pushes it to the license
        /// servers. When a sequence is given, each listed server is updated; otherwise all servers
        /// are updated through SetMongoConnStrForAllLicenseServers. Failures are only logged as
        /// warnings. An exception during the loop skips the remaining servers, and that case is
        /// caught by the outer handler. An empty sequence updates nothing but still logs that each
        /// server was updated.
        /// </summary>
        protected void UpdateLicensingConnectionString(string connectionString, IEnumerable<LicenseServerContactAddress> currentLicenseServer = null)
        {
            LogManager.Debug(" ** @@@@ DB2 SetConnectionString =  ** " + connectionString.MaskUri() + " vs " + DatabaseProuSettings.GetConnectionString().MaskUri());
            DatabaseProuSettings.SetConnectionString(connectionString);
            DatabaseProuSettings.Save(DatabaseKeyName.Settings);
            LogManager.Debug($" ** @@@@ DB2 currentLicenseServer  **  null = {currentLicenseServer == null} count: " + (currentLicenseServer == null ? "null" : currentLicenseServer.Count().ToString()));
            try
            {
                LogManager.Info(" ** @@@@ DB1 =  ** " + DatabaseProuSettings.GetConnectionString().MaskUri());

                if (currentLicenseServer != null)
                {
                    foreach (var licenseServer in currentLicenseServer)
                    {
                        LicenseServerHelpers.SetMongoConnStrForLicenseServer(LogManager, DatabaseProuSettings, licenseServer.ServerAddress, licenseServer.Port, connectionString);
                    }
                    LogManager.Info("UDC ** CLUSTER:: Each LicenseServer updated");
                }
                else
                {
                    try
                    {
                        LicenseServerHelpers.SetMongoConnStrForAllLicenseServers(LogManager, DatabaseProuSettings, ProuDatabaseManager, connectionString);
                        LogManager.Info("UDC ** CLUSTER:: LicenseServers updated");
                    }
                    catch (Exception e)
                    {
                        LogManager.Warn("UDC ** CLUSTER:: LicenseServers was unable to update. Reason: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                LogManager.Warn("UDC ** CLUSTER:: LicenseServers was unable to update. Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Pushes the currently saved database string, unchanged, to all license servers. Failures
        /// become warnings.
        /// </summary>
        protected void UpdateConnectionStringForLicenseServers()
        {
            var connectionString = DatabaseProuSettings.GetConnectionString();
            LogManager.Debug("UDCFL ** CLUSTER:: ConnectionString = " + connectionString.MaskUri());
            try
            {
                LicenseServerHelpers.SetMongoConnStrForAllLicenseServers(LogManager, DatabaseProuSettings, ProuDatabaseManager, connectionString);
                LogManager.Debug("UDCFL ** CLUSTER:: LicenseServers ConnectionStrings updated");
            }
            catch (Exception e)
            {
                LogManager.Warn("UDCFL ** CLUSTER:: LicenseServers was unable to update. Reason: " + e.Message);
            }
        }

        protected void UpdateFlexDiskConnectionStringLocally()
        {
            try
            {
                // Any failure is logged as a warning and not rethrown.
                _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();
            }
            catch (Exception e)
            {
                LogManager.Warn("NC ** CLUSTER:: Flexdisk was unable to update. Reason: " + e.Message);
            }
        }

        protected void UpdateMqConnectionString(string connectionString)
        {
            MessageQueuingProuSettings.SetConnectionString(connectionString);
            // Saves with no DatabaseKeyName argument, unlike the database settings methods.
            MessageQueuingProuSettings.Save();
        }

        protected void UpdateRabbitMqConfiguration()
        {
            // The whole reconfiguration runs inside the scope returned by Disable64BitRedirection,
            // which is disposed when the block ends, even if an exception is thrown.
            using (CommandFactory.Disable64BitRedirection())
            {
                var ntService = GetRabbitMqNtService();
                // The service is stopped before its folder is emptied and rewritten, and the same
                // service object is started again after the reinstall.
                WindowsServiceManager.Stop(ntService.ServiceName);

                var rabbitMqDirectory = new DirectoryInfo(Path.Combine(EnvironmentUtility.AppData, "RabbitMQ"));
                LogManager.Info("Deleting " + rabbitMqDirectory.FullName);
                if (rabbitMqDirectory.Exists)
                {
                    rabbitMqDirectory.Empty();
                }

                LogManager.Info("Updating rabbitmq.config file...");
                var rabbitMqConfigFilePath = Path.Combine(EnvironmentUtility.AppData, "RabbitMQ");
                Directory.CreateDirectory(rabbitMqConfigFilePath);
                // The config sets cluster_partition_handling to autoheal and writes logs to
                // rabbit.log, rotating at 5242880 bytes (5 MiB) and keeping 10 files at info
                // level.
                File.WriteAllText(Path.Combine(rabbitMqConfigFilePath, "rabbitmq.config"), "[{rabbit,[{cluster_partition_handling, autoheal},{log, [{file, [{file, \"rabbit.log\"}, {size, 5242880}, {count, 10}, {level, info}]}]}]}].");
                // Enables the federation and management plugins. The federation plugin is what the
                // prou-fed policy in AddRabbitMqPolicies relies on.
                File.WriteAllText(Path.Combine(rabbitMqConfigFilePath, "enabled_plugins"), "[rabbitmq_federation,rabbitmq_federation_management,rabbitmq_management].");

                LogManager.Info("Running RabbitMQ service 'install' to update configuration...");
                // Runs install again with RABBITMQ_BASE pointing at the folder just written, so
                // the service uses these files and that base directory.
                CommandFactory.CreateRabbitmqServiceCommand()
                    .Install()
                    .SetEnvironmentVariable("RABBITMQ_BASE", rabbitMqConfigFilePath)
                    .ExpectOutput(LogLevel.Error)
                    .Run();

                WindowsServiceManager.Start(ntService.ServiceName);

                // After the restart, waits up to 15 seconds for the service to run, then runs
                // cluster_status through rabbitmqctl against the running node.
                ThrowExceptionIfRabbitMqIsDown(15);

                CommandFactory.CreateRabbitmqctlCommand()
                    .ClusterStatus()
                    .ExpectOutput(LogLevel.Error)
                    .Run();
            }
        }
    }
}
