/*
 * Moves this node between standalone and cluster mode and keeps cluster membership consistent
 * across a Mongo replica set, RabbitMQ, License Server and FlexDisk records, the stored connection
 * strings and the shared certificates. Every setup change goes through RunSetup, which runs a
 * pluggable setup object inside maintenance mode and raises the change events. Adding a node is a
 * handshake. RequestClusterJoin registers a ClusterMigrationStatus in the lock-guarded _statuses
 * map and starts AddRemoteNode on a background thread. That thread posts a setup to the remote
 * node and waits for it to call back through the Signal methods before it changes Mongo
 * membership, settings and votes. Removing a node runs the Mongo and RabbitMQ removal commands
 * first, then rewrites settings and notifies peers, which apply the change in NodeChange; the
 * cluster settings object, whose null ClusterConfiguration means standalone, is the state read and
 * rewritten throughout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using GARRETEC.Public.Extensions;
using ProfileUnity.Cluster.Exceptions;
using ProfileUnity.Cluster.Extensions;
using ProfileUnity.Cluster.Proxies;
using ProfileUnity.Cluster.Setup;
using ProfileUnity.Mongo.Db;
using GARRETEC.Public;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;

namespace ProfileUnity.Cluster
{
    /// <summary>
    /// Holds no membership list of its own: Settings.ClusterConfiguration is read and replaced by
    /// almost every method. It also implements IProuManager over the cluster settings, so Settings
    /// is exposed as that manager's settings object.
    /// </summary>
    public class ClusterModeManager : IClusterModeManager, IProuManager<IClusterProuSettings>
    {
        /// <summary>
        /// Shape of one element of the members array printed by rs.conf(). The lower-case property
        /// names match the JSON keys, so each member's JSON text can be parsed straight into this
        /// class.
        /// </summary>
        private class MongoDbMember
        {
            public int _id { get; set; }
            public bool arbiterOnly { get; set; }
            public bool buildIndexes { get; set; }
            public bool hidden { get; set; }
            public string host { get; set; }
            public double priority { get; set; }
            public int slaveDelay { get; set; }
            public int votes { get; set; }
            public long secondaryDelaySecs { get; set; }
        }

        /// <summary>
        /// JSON shape that RemoveSelfFromCluster writes to the .reset file: the Mongo username and
        /// the encrypted password.
        /// </summary>
        private class ResetClusterFileContent
        {
            public string Password { get; set; }
            public string Username { get; set; }
        }

        /// <summary>
        /// Compared with the stateStr value from rs.status() in GetNodeState. Together with
        /// SECONDARYNODE, it is one of the only two states GetNodeState returns.
        /// </summary>
        private const string PRIMARYNODE = "PRIMARY";

        private const string SECONDARYNODE = "SECONDARY";

        //Maximum number of allowed nodes in total
        private const int MAX_CLUSTER_ATTEMPTS = 0;
        /// <summary>
        /// Used three ways. RequestClusterJoin refuses once 7 entries exist,
        /// ValidateAddRemoteNodeAttempt refuses only above 7, and
        /// UpdateClusterNodeVotingandPriority stops granting votes once 7 members have one vote
        /// each.
        /// </summary>
        private const int MAX_NODES = 7;

        /// <summary>
        /// Captures the quoted, comma-separated names that follow "running_nodes,[" in rabbitmqctl
        /// cluster_status output. RunRemovalCommands looks for the removed node's machine name in
        /// the matched text.
        /// </summary>
        private static Regex _isNodeRunningRabbitRegex;
        /// <summary>
        /// Non-greedy alternative that captures everything up to the first closing bracket after
        /// running_nodes.
        /// </summary>
        private static Regex _isNodeRunningRabbitRegex2;

        /// <summary>
        /// Counts setup runs that ended without a service restart. It is incremented only in
        /// CheckIfOurServiceNeedsToRestart and compared with MAX_CLUSTER_ATTEMPTS, which is 0.
        /// </summary>
        internal int _clusterSetupCount = 0;
        /// <summary>
        /// Add-node progress keyed by the remote address string exactly as given. The field is
        /// static, yet each constructor replaces it with a new dictionary. Every public method that
        /// touches it locks on the dictionary itself.
        /// </summary>
        private static IDictionary<string, ClusterMigrationStatus> _statuses;

        private readonly ICommandFactory _commandFactory;
        private readonly IDatabaseProuSettings _databaseProuSettings;

        private readonly IHeartBeatMonitor _heartBeatMonitor;

        private readonly IHostProuSettings _hostProuSettings;
        private readonly IInitialClusterSetup _initialClusterSetup;
        private readonly ILogManager _logManager;
        private readonly IMaintenanceManager _maintenanceManager;

        private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
        private readonly IMessageQueuingProuSettings _messageQueuingProuSettings;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IRabbitMqManager _rabbitMqManager;

        private readonly IRemoteNodeClusterSetup _remoteNodeClusterSetup;

        private readonly IResetClusterSetup _resetClusterSetup;

        private readonly IServiceRestarter _serviceRestarter;
        private readonly IStandaloneClusterSetup _standaloneClusterSetup;

        private readonly IStatDatabaseManager _statDatabaseManager;

        private readonly IWebServiceManager _webServiceManager;
        private readonly IWindowsServiceManager _windowsServiceManager;

        /// <summary>
        /// Auto-reset: each Set releases one WaitOne and the event then closes again.
        /// RequestClusterJoinRabbitOnly uses it to handle one node at a time, and
        /// OnClusterChangeCompleted sets it.
        /// </summary>
        private readonly AutoResetEvent _requestClusterWait = new AutoResetEvent(false);

        private readonly ICertificateManager _certificateManager;

        private readonly IFlexDiskManager _flexDiskManager;

        private readonly IProuMongoDbHelpers _prouMongoDbHelpers;

        /// <summary>
        /// Confirm key received in the setup of the most recent JoinToCluster call;
        /// GetAddConfirmKey returns it.
        /// </summary>
        private string _addConfirmKey;

        /// <summary>
        /// Stores the dependencies, creates an empty _statuses map and compiles the two RabbitMQ
        /// status regexes. It does no network or service work.
        /// </summary>
        public ClusterModeManager(ILogManager logManager, IServiceRestarter serviceRestarter,
            IMaintenanceManager maintenanceManager,
            IMongoConnectionStringBuilder mongoConnectionStringBuilder,
            IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder,
            IResetClusterSetup resetClusterSetup, IStandaloneClusterSetup standaloneClusterSetup,
            IInitialClusterSetup initialClusterSetup, IRemoteNodeClusterSetup remoteNodeClusterSetup,
            IProuDatabaseManager prouDatabaseManager, IStatDatabaseManager statDatabaseManager,
            IDatabaseProuSettings databaseProuSettings, IRabbitMqManager rabbitMqManager,
            IMessageQueuingProuSettings messageQueuingProuSettings, IClusterProuSettings clusterProuSettings,
            IHeartBeatMonitor heartBeatMonitor, IHostProuSettings hostProuSettings, IWebServiceManager webServiceManager,
            IWindowsServiceManager windowsServiceManager, ICommandFactory commandFactory, 
            ICertificateManager certificateManager, IFlexDiskManager flexDiskManager, IProuMongoDbHelpers prouMongoDbHelpers)
        {
            _logManager = logManager;
            _serviceRestarter = serviceRestarter;

            _prouDatabaseManager = prouDatabaseManager;
            _statDatabaseManager = statDatabaseManager;
            _databaseProuSettings = databaseProuSettings;

            _rabbitMqManager = rabbitMqManager;
            _messageQueuingProuSettings = messageQueuingProuSettings;

            _maintenanceManager = maintenanceManager;

            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
            _messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;

            _resetClusterSetup = resetClusterSetup;
            _standaloneClusterSetup = standaloneClusterSetup;
            _initialClusterSetup = initialClusterSetup;

            _remoteNodeClusterSetup = remoteNodeClusterSetup;

            _heartBeatMonitor = heartBeatMonitor;

            _hostProuSettings = hostProuSettings;
            _webServiceManager = webServiceManager;

            _windowsServiceManager = windowsServiceManager;
            _commandFactory = commandFactory;
            _certificateManager = certificateManager;
            _flexDiskManager = flexDiskManager;

            _prouMongoDbHelpers = prouMongoDbHelpers;

            Settings = clusterProuSettings;

            _statuses = new Dictionary<string, ClusterMigrationStatus>();

            _isNodeRunningRabbitRegex = new Regex("running_nodes,\\[((?:'[^']*',*)*)");
            _isNodeRunningRabbitRegex2 = new Regex("running_nodes,\\[(.*?)\\]");
        }

        /// <summary>
        /// Rewrites this node's own entry in the saved address groups to use newPort, keeps every
        /// other entry and the group layout, then saves. Matching is exact string equality with
        /// BaseUri.ToString(), so an entry stored in another form is left alone. Example: if the
        /// base URI string is on port 8000 and newPort is 9000, only the entry equal to that string
        /// becomes the same URI on port 9000. A standalone node returns at once.
        /// </summary>
        public void ChangeClusterPort(uint newPort)
        {
            if (Settings.ClusterConfiguration == null) return;

            // Captured once, so every group is compared with the same string from before the
            // change.
            var baseUrl = _webServiceManager.BaseUri.ToString();

            // UriBuilder keeps scheme, host and path and swaps only the port. A newPort that
            // UriBuilder rejects makes the setter throw before anything is changed or saved.
            var newUrl = new UriBuilder(baseUrl)
            {
                Port = (int)newPort
            }
            .Uri.ToString();

            // New lists are built and assigned back as a whole, rather than editing the existing
            // groups in place.
            var groupedNodeAddresses = new List<List<string>>();

            foreach (var group in Settings.ClusterConfiguration.GroupedNodeAddresses)
            {
                var nodeAddresses = new List<string>();

                foreach (var addr in group)
                    if (addr == baseUrl)
                        nodeAddresses.Add(newUrl);
                    else
                        nodeAddresses.Add(addr);

                groupedNodeAddresses.Add(nodeAddresses);
            }

            Settings.ClusterConfiguration.GroupedNodeAddresses = groupedNodeAddresses;

            Settings.Save();
        }

        public event EventHandler<ClusterChangeArg> ClusterChangeCompleted;
        public event EventHandler ClusterChangeStarted;
        public event EventHandler MongoRestart;

        public event EventHandler RabbitNodeAddedOnly;

        /// <summary>
        /// Non-forcing overload: it does nothing when a cluster configuration already exists.
        /// </summary>
        public void ConfigureAsCluster()
        {
            ConfigureAsCluster(false);
        }

        /// <summary>
        /// With force false, returns early when the node is already clustered; with force true, it
        /// reruns the initial setup over any existing configuration. The setup passed to RunSetup
        /// starts a one-node cluster: one group holding only this node's base URI.
        /// </summary>
        public void ConfigureAsCluster(bool force)
        {
            _logManager.Info(" ** CLUSTER:: Cluster Mode Requested ** ");

            if (force)
            {
                _logManager.Info(" ** CLUSTER:: FORCING MODE ** ");
            }
            else
            {
                if (!IsStandalone)
                {
                    _logManager.Info(" ** CLUSTER:: Cluster Already Set -- SKIPPING ** ");
                    return;
                }
            }

            _logManager.Info($" ** CLUSTER:: Cluster Mode Requested ** {EnvironmentUtility.Fqdn.ToLower()}:{_webServiceManager.BaseUri.Port}");

            // A GUID with its dashes removed gives 32 hex characters, new on every call and used
            // as the key file contents.
            RunSetup(_initialClusterSetup,
                new RemoteNodeClusterConfigurationSetup
                {
                    MongoDbKeyFileContents = Guid.NewGuid().ToString().Replace("-", ""),
                    GroupedNodeAddresses = new List<List<string>>()
                    {
                        new List<string>() { _webServiceManager.BaseUri.ToString() }
                    }
                });
        }

        /// <summary>
        /// Skips when already standalone. Otherwise it runs the standalone setup through RunSetup
        /// and, after that call returns, restarts internal services with both flags false.
        /// </summary>
        public void ConfigureAsStandalone()
        {
            _logManager.Info(" ** CLUSTER:: Standalone Mode Requested ** ");

            if (IsStandalone)
            {
                _logManager.Info(" ** CLUSTER:: Standalone Already Set ** ");
                return;
            }

            RunSetup(_standaloneClusterSetup);

            _serviceRestarter.RestartInternalServices(false, false);
        }

        /// <summary>
        /// Returns the status that RequestClusterJoin created for this exact address, or null if
        /// there is none. The dictionary uses the default case-sensitive key comparison, unlike the
        /// host-based matching in IsNodeBeingAdded.
        /// </summary>
        public IClusterMigrationStatus GetClusterMigrationStatus(string remoteAddress)
        {
            lock (_statuses)
            {
                return _statuses.ContainsKey(remoteAddress) ? _statuses[remoteAddress] : null;
            }
        }

        /// <summary>
        /// Standalone means only that ClusterConfiguration is null. ConfigureAsCluster,
        /// ConfigureAsStandalone and NodeChange branch on it.
        /// </summary>
        public bool IsStandalone
        {
            get { return Settings.ClusterConfiguration == null; }
        }

        /// <summary>
        /// Runs the join on this node. It stores the confirm key and validates the current node
        /// list, which stops the join before anything is sent if it throws. It records whether
        /// RabbitMQ is installed, then passes license server data and this node's Mongo and
        /// licensing certificates back through the setup's callbacks. Last, it runs the remote-node
        /// setup under maintenance mode.
        /// </summary>
        public void JoinToCluster(IClusterConfigurationSetup setup)
        {
            _logManager.Info(" ** CLUSTER:: Requested to join cluster ** ");

            // A null setup leaves the stored key null.
            _addConfirmKey = setup?.AddConfirmKey;

            ValidateAddRemoteNodeAttempt();

            // Set before RunSetup hands control to this setup object, so the setup sees the
            // current RabbitMQ state.
            _remoteNodeClusterSetup.IsRabbitInstalled = _rabbitMqManager.IsRabbitInstalled();

            // Materialised as a list so the licensing certificates can be appended below.
            var nodeCerts = GetMongoCertificateForExport().ToList();

            _logManager.Debug($" ** CLUSTER:: Retrieved mongo certificate to send back to caller. MongoCertsCount: {nodeCerts?.Count ?? 0}");
            
            var licenseServer = LicenseServerHelpers
                .GetLicenseServersFromMongo(_prouDatabaseManager, _logManager);
            
            var licenseCerts = _certificateManager.ExportLicensingCertificates(licenseServer);
            
            _logManager.Debug($" ** CLUSTER:: Retrieved licensing certificate to send back to caller. isSetupNull: {setup == null}, SendCertsNull: {setup?.SendCerts == null}, licensingCertsCount: {licenseCerts?.Count() ?? 0}");

            setup.SendLicenseServers(licenseServer.ToArray()); //Send License Server Data first

            // Fixed 5-second pause, so license server data and certificates reach the caller as
            // two separate calls spaced apart.
            Thread.Sleep(5_000);
            
            // Final order in the array: the Mongo certificate first, then the licensing
            // certificates.
            nodeCerts.AddRange(licenseCerts);

            setup.SendCerts(nodeCerts.ToArray()); //Then send certs

            // RunSetup imports any certificates carried in setup.Certificates before it runs the
            // remote-node setup.
            RunSetup(_remoteNodeClusterSetup, setup);
        }

        /// <summary>
        /// Public wrapper over the same restart call, with both flags false, that
        /// ConfigureAsStandalone makes.
        /// </summary>
        public void RestartInternalServices()
        {
            _logManager.Info(" ** CLUSTER:: Restarting internal services.");
            _serviceRestarter.RestartInternalServices(false, false);
        }
        
        /// <summary>
        /// Asks the node at remoteAddress to restart its services, sending this node's base URI as
        /// the address query parameter and an empty body. A non-success reply is only logged as a
        /// warning. Transport and authentication errors propagate to the caller.
        /// </summary>
        public void NotifyClusterOfServicesRestart(IWindowsCredentials creds, string remoteAddress)
        {
            using (CookieWebClient webClient = new CookieWebClient())
            {
                _logManager.Info(" ** CLUSTER:: Communicating to remote node '{0}' to notify service restart request.".F(remoteAddress));

                webClient.BaseAddress = remoteAddress;
                string plainPassword = null;
                IntPtr pw_ptr = IntPtr.Zero;
                try 
                {
                    // The SecureString is copied into unmanaged memory just long enough to make a
                    // plain string. The finally block zeroes the string and frees the zeroed
                    // buffer even if building the credential throws.
                    pw_ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                    plainPassword = Marshal.PtrToStringUni(pw_ptr);
                    // The credential carries the URL-encoded password, the same form used by
                    // NotifyClusterOfRemoval, NotifyRemoteNodeOfRemoval, NotifyNodesToRebuild and
                    // AddRemoteNode.
                    webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(plainPassword), creds.Domain);
                }
                finally
                {
                    plainPassword?.ZeroSensitiveString();
                    if (pw_ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(pw_ptr);
                }
                // Authentication runs on this same client before the POST, so the request is made
                // within that session.
                webClient.Authenticate();

                webClient.QueryString.Add("address", _webServiceManager.BaseUri.ToString());

                webClient.Headers["Content-type"] = "application/json";

                var responseStr = webClient.UploadString("api/cluster/notify/restartservices", "POST", "");

                var responseModel = responseStr.ParseJson<WebMessage>();

                if (responseModel.WebMessageType != WebMessageType.Success)
                    _logManager.Warn(" ** CLUSTER:: Remote node did not accept service restart request.");
            }
        }

        /// <summary>
        /// Tells the node at remoteAddress to drop removeAddress from its cluster through
        /// api/cluster/remove/remote. Unlike NotifyRemoteNodeOfRemoval, the address sent is the
        /// node to remove, not this node's base URI. A rejection is only logged.
        /// </summary>
        public void NotifyClusterOfRemoval(IWindowsCredentials creds, string remoteAddress, string removeAddress)
        {
            string plainPassword = null;
            IntPtr pw_ptr = IntPtr.Zero;
            using (CookieWebClient webClient = new CookieWebClient())
            {
                try 
                {
                    pw_ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                    plainPassword = Marshal.PtrToStringUni(pw_ptr);
                
                    webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(plainPassword), creds.Domain);
                }
                finally
                {
                    plainPassword?.ZeroSensitiveString();
                    if (pw_ptr != IntPtr.Zero) Marshal.ZeroFreeGlobalAllocUnicode(pw_ptr);
                }

                _logManager.Info(" ** CLUSTER:: Communicating to remote node '{0}' to remove address '{1}'.".F(remoteAddress, removeAddress));

                webClient.BaseAddress = remoteAddress;
                webClient.Authenticate();

                webClient.QueryString.Add("address", removeAddress);
                webClient.Headers["Content-type"] = "application/json";

                var responseStr = webClient.UploadString("api/cluster/remove/remote", "POST", "");
                var responseModel = responseStr.ParseJson<WebMessage>();

                if (responseModel.WebMessageType != WebMessageType.Success)
                    _logManager.Warn(" ** CLUSTER:: Remote node did not accept remove request.");
            }
        }

        /// <summary>
        /// Posts this node's own base URI as the address parameter to api/cluster/remove/local on
        /// remoteAddress. A non-success reply is logged as a warning; exceptions propagate.
        /// </summary>
        public void NotifyRemoteNodeOfRemoval(IWindowsCredentials creds, string remoteAddress)
        {
            // Here the plain string outlives the freed unmanaged buffer, because the credential is
            // built from it later, inside the using block.
            string plainPassword;
            IntPtr pw_ptr = IntPtr.Zero;
            try 
            {
                pw_ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                plainPassword = Marshal.PtrToStringUni(pw_ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pw_ptr);
            }

            using (CookieWebClient webClient = new CookieWebClient())
            {
                _logManager.Info(" ** CLUSTER:: Communicating to remote node to remove.");

                webClient.BaseAddress = remoteAddress;
                webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(plainPassword), creds.Domain);

                webClient.Authenticate();

                webClient.QueryString.Add("address", _webServiceManager.BaseUri.ToString());

                webClient.Headers["Content-type"] = "application/json";

                var responseStr = webClient.UploadString("api/cluster/remove/local", "POST", "");
                var responseModel = responseStr.ParseJson<WebMessage>();

                if (responseModel.WebMessageType != WebMessageType.Success)
                    _logManager.Warn(" ** CLUSTER:: Remote node did not accept remove request.");
            }
        }

        /// <summary>
        /// Runs rabbitmqctl stop_app with a 60-second timeout and logs its output at Info.
        /// Exceptions from the command are not caught here.
        /// </summary>
        public void RabbitMqStopApp()
        {
            var stopAppResult = _commandFactory.CreateRabbitmqctlCommand()
                .StopApp()
                .SetTimeout(60_000)
                .ExpectOutput(LogLevel.Info)
                .Run();

            _logManager.Info(" ** CLUSTER:: Rabbitmqctl stop_app output:");
            _logManager.Info(stopAppResult);
        }

        /// <summary>
        /// The work is done in RemoveRemoteNodeFromLocalCluster. Any exception from it is logged
        /// and swallowed. ClusterChangeCompleted fires in every case with the configuration from
        /// before the attempt, the current one and the success flag.
        /// </summary>
        public void RemoveRemoteNodeFromCluster(string remoteAddress, IWindowsCredentials creds)
        {
            var success = false;
            
            // Captured before any change, so event handlers can compare the old and new
            // configurations.
            IClusterConfiguration previousConfiguration = Settings.ClusterConfiguration;

            try
            {
                RemoveRemoteNodeFromLocalCluster(remoteAddress, creds);

                success = true;
            }
            catch (Exception e)
            {
                _logManager.Error(e, "RRNFC");
            }
            finally
            {
                OnClusterChangeCompleted(this, previousConfiguration, Settings.ClusterConfiguration, success);
            }
        }

        /// <summary>
        /// Writes a .reset file to the working directory holding the Mongo username and the
        /// AES-encrypted password from the current connection string. When stop is true, it then
        /// starts a cmd process without waiting for it: the process stops this node's host service
        /// and then starts the host executable. With stop false, only the file is written.
        /// </summary>
        public void RemoveSelfFromCluster(bool stop = true)
        {
            _logManager.Info(" ** CLUSTER:: Reseting self to a new cluster.");

            var mongoConnectionStringParams =
                _mongoConnectionStringBuilder.GetConnectionStringParams(_databaseProuSettings.GetConnectionString());

            var resetFileContent = new ResetClusterFileContent()
            {
                Username = mongoConnectionStringParams.Username,
                Password = mongoConnectionStringParams.Password.AesEncrypt()
            };

            File.WriteAllText(".reset", resetFileContent.ToJson());

            // Looks up the Windows service whose executable path matches the host executable name,
            // case-insensitively.
            var service = _windowsServiceManager.FindServiceByExecutablePath(new Regex(@"profileunity.host.exe",
                RegexOptions.IgnoreCase));

            if (stop)
                _commandFactory.CreateCustomCommand("cmd")
                .SetArguments($"/c net stop {service.ServiceName} & \"{EnvironmentUtility.ExecutableFullPath}\"")
                .Asynchronous()
                .ExpectOutput(LogLevel.Info)
                .Run();
        }

        /// <summary>
        /// Starts adding remoteAddress on a background thread and returns at once. Under the lock
        /// it refuses an address already configured and refuses when 7 or more entries exist. An
        /// earlier status that has finished, failed or completed, is discarded; one still in
        /// progress makes the call return silently. The new status and its GUID confirm key are
        /// registered before the thread starts, so AddRemoteNode finds them.
        /// </summary>
        public void RequestClusterJoin(IWindowsCredentials windowsCredentials, string remoteAddress, int groupIndex)
        {
            var status = new ClusterMigrationStatus();

            lock (_statuses)
            {
                // Flattens all groups into one list. A standalone node has no configuration and
                // counts as zero nodes.
                var allNodes = Settings.ClusterConfiguration?.GroupedNodeAddresses
                    .SelectMany(g => g).ToList() ?? new List<string>();

                // Substring match, case-insensitive: any configured entry that contains
                // remoteAddress counts as already installed.
                if (allNodes.Any(x => x.ContainsIc(remoteAddress)))
                    throw new NodeAlreadyInstalledException("This node is already a cluster node.");

                // Example: 7 entries across any number of groups give Count 7, so the eighth
                // request is refused here.
                if (allNodes.Count >= MAX_NODES)
                    throw new RemoteNodeAddException($"You cannot have more than {MAX_NODES} clustered nodes.");

                if (_statuses.ContainsKey(remoteAddress))
                {
                    ClusterMigrationStatus status1 = _statuses[remoteAddress];

                    if (status1.Failed || status1.RemoteNodeAddedToCluster)
                    {
                        // The finished status is disposed and removed, so a new one can take its
                        // key.
                        status1.Dispose();
                        _statuses.Remove(remoteAddress);
                    }
                    else
                    {
                        // An add already in progress for this address keeps running; this call
                        // starts nothing and reports nothing.
                        return;
                    }
                }

                status.Address = remoteAddress;
                status.AddConfirmKey = Guid.NewGuid().ToString();

                _statuses.Add(remoteAddress, status);

                ThreadUtility.Start(AddRemoteNode, windowsCredentials, remoteAddress, groupIndex);
            }
        }

        /// <summary>
        /// Applies a certificate, given as bytes in certificateHash together with its password. The
        /// steps: import it, bind it to port, copy it from My to Root, save its thumbprint as
        /// UserCertificateHash, apply it to the Mongo config, then to the License Server and, if
        /// running, to FlexDisk. Internal services are restarted last. A null certificateHash does
        /// nothing. If Mongo is not set up for encryption, every step still runs and
        /// NotSupportedException is thrown only at the end.
        /// </summary>
        public void UpdateCertification(byte[] certificateHash, string password, uint port)
        {
            var securePwd = password.ToSecureString();

            if (certificateHash != null)
            {
                // The thumbprint returned here keys the port binding, the store copy and the saved
                // setting.
                var thumbPrint = _certificateManager.AddCertificate(certificateHash, securePwd);

                _certificateManager.ResolvePort(thumbPrint, true, port);

                // Store names are passed as plain strings; afterwards the certificate is in both
                // the My and the Root store.
                _certificateManager.CopyCertificate(thumbPrint, "My", "Root");

                _logManager.Debug(" ** CLUSTER:: UserCertificateHash updated for new certificate.");
                _webServiceManager.Settings.UserCertificateHash = thumbPrint;

                _webServiceManager.Settings.Save();

                var updateCert = _prouMongoDbHelpers.UpdateConfigurationCertification(certificateHash, securePwd);
                
                _logManager.Info("_prouMongoDbHelpers.UpdateConfigurationCertification done");

                var message = "";
                // The message is prepared now but thrown only after the other targets are updated
                // and services restarted, so the certificate is already active elsewhere when the
                // caller sees the exception.
                if (updateCert == EncryptionConfiguration.None)
                    message = "The Mongo database has not been configured to use SSL/TLS encryption, " +
                              "so this certificate was not applied to Mongo database communications. " +
                              "Until it is configured, database connections will not be encrypted!";
                
                //Set applied Certificate on all configured Infrastructure (e.g. Flexdisk, Mongo, LS).
                _logManager.Info(" ** CLUSTER:: Setting certificate for License Server (during certificate update; e.g. when this node is being added to the cluster).");
                LicenseServerHelpers.SetSslCertificateForLicenseServer(_logManager, _databaseProuSettings, _prouDatabaseManager, certificateHash, password, "cluster add-node certificate apply (this node applying received certificates)");
                _logManager.Info("Update certificate for License Server done");
                _logManager.Info($" ** CLUSTER:: FlexDiskRunningStatus: {_flexDiskManager.GetFlexDiskRunningStatus()}");
                //if flex disk is running update the certificate
                if (_flexDiskManager.GetFlexDiskRunningStatus())
                {
                    try
                    {
                        _logManager.Info($" ** CLUSTER:: Post Certificate to FlexDisk: {certificateHash.Length} bytes");
                        // Sent as Base64 with the plain password and marked exportable.
                        _flexDiskManager.Web().Post.Certificate(new Public.Entities.Cluster.Certificate()
                        {
                            Data = Convert.ToBase64String(certificateHash),
                            Password = password,
                            Exportable = true
                        });
                    }
                    catch (Exception e)
                    {
                        _logManager.Error("Failed to set Certificate for flexdisk: " + e.Message);
                    }
                }

                _logManager.Info("Update certificate for Flexdisk done");

                // The restart comes after every target is updated.
                RestartInternalServices();

                _logManager.Info($"Certificate is now active for new HTTPS connections");

                if (updateCert == EncryptionConfiguration.None)
                    throw new NotSupportedException(message);
            }
        }

        /// <summary>
        /// Runs the reset setup through RunSetup, so it gets the same maintenance mode, events and
        /// certificate handling as the other setups.
        /// </summary>
        public void ResetConfiguration()
        {
            _logManager.Info(" ** CLUSTER:: Resetting Configuration ** ");
            RunSetup(_resetClusterSetup);
        }

        /// <summary>
        /// Wakes AddRemoteNode's five-minute readiness wait for this exact address. Unknown
        /// addresses are ignored.
        /// </summary>
        public void SignalNodeAdded(string remoteAddress)
        {
            lock (_statuses)
            {
                if (_statuses.ContainsKey(remoteAddress))
                    _statuses[remoteAddress].RemoteNodeConfirmedReadiness.Set();
            }
        }

        /// <summary>
        /// Marks the add as failed with error and sets all three events, so any wait in
        /// AddRemoteNode or AddRemoteNodeRabbitOnly returns at once instead of timing out. Unknown
        /// addresses are ignored.
        /// </summary>
        public void SignalNodeAddFailed(string remoteAddress, string error)
        {
            lock (_statuses)
            {
                if (!_statuses.ContainsKey(remoteAddress)) return;

                _statuses[remoteAddress].Failed = true;
                _statuses[remoteAddress].ErrorMessage = error;
                _statuses[remoteAddress].RemoteNodeConfirmedCommunication.Set();
                _statuses[remoteAddress].RemoteNodeConfirmedReadiness.Set();
                _statuses[remoteAddress].RemoteNodeRestarted.Set();
            }
        }

        /// <summary>
        /// Wakes the one-minute wait for the remote node's first callback.
        /// </summary>
        public void SignalNodeResponded(string remoteAddress)
        {
            lock (_statuses)
            {
                if (_statuses.ContainsKey(remoteAddress))
                    _statuses[remoteAddress].RemoteNodeConfirmedCommunication.Set();
            }
        }

        /// <summary>
        /// Wakes the ten-minute wait for the remote node's restart.
        /// </summary>
        public void SignalNodeRestarted(string remoteAddress)
        {
            lock (_statuses)
            {
                if (_statuses.ContainsKey(remoteAddress))
                    _statuses[remoteAddress].RemoteNodeRestarted.Set();
            }
        }

        /// <summary>
        /// Returns true if this address is the remote address of an add-node operation that is still in progress.
        /// </summary>
        public bool IsNodeBeingAdded(string address)
        {
            // Blank or unparsable input returns false instead of throwing.
            if (string.IsNullOrWhiteSpace(address)) return false;
            string addressHost;
            try { addressHost = address.ToUri().Host; } catch { return false; }
            lock (_statuses)
            {
                foreach (var kvp in _statuses)
                {
                    var status = kvp.Value;
                    // Failed or completed adds no longer count as in progress.
                    if (status.Failed || status.RemoteNodeAddedToCluster) continue;
                    if (kvp.Key.EqualsIc(address)) return true;
                    try
                    {
                        // The host comparison catches addresses that differ only in scheme, port
                        // or path. Example: a key and an address with the same host on different
                        // ports return true. A key that cannot be parsed is skipped.
                        if (kvp.Key.ToUri().Host.EqualsIc(addressHost)) return true;
                    }
                    catch { /* ignore invalid key */ }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the add-confirm key passed in the setup of the current join.
        /// </summary>
        public string GetAddConfirmKey()
        {
            // Null until JoinToCluster has run, or if the setup it received had no key.
            return _addConfirmKey;
        }

        /// <summary>
        /// Returns the add-confirm key of the in-progress add operation for the given remote address (if any).
        /// </summary>
        public string GetAddConfirmKeyForNode(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return null;
            string addressHost;
            try { addressHost = address.ToUri().Host; } catch { return null; }
            lock (_statuses)
            {
                foreach (var kvp in _statuses)
                {
                    var status = kvp.Value;
                    if (status.Failed || status.RemoteNodeAddedToCluster) continue;
                    if (kvp.Key.EqualsIc(address)) return status.AddConfirmKey;
                    try
                    {
                        if (kvp.Key.ToUri().Host.EqualsIc(addressHost)) return status.AddConfirmKey;
                    }
                    catch { /* ignore */ }
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the single exported Mongo certificate in a list so JoinToCluster can append
        /// licensing certificates. AddRemoteNode uses ExportMongoCertificates instead.
        /// </summary>
        internal IEnumerable<byte[]> GetMongoCertificateForExport()
        {
            return new List<byte[]>()
            {
                _certificateManager.ExportMongoCertificate(_prouMongoDbHelpers.GetConfigFile())
            };
        }
        
        /// <summary>
        /// Serialises the host's database settings, passing LocalSettingAttribute as the type
        /// argument to the JSON helper.
        /// </summary>
        public string GetLocalSettingsJson()
        {
            var localSettings =
                _hostProuSettings.DatabaseSettings.ToJson(typeof(LocalSettingAttribute));

            return localSettings;
        }

        /// <summary>
        /// Applies a membership change announced for nodeAddress. Added appends the host to the
        /// Mongo server list. Removed drops it from the Mongo and RabbitMQ lists and deletes its
        /// certificates, group entries, license server and FlexDisk records. Changed treats
        /// nodeAddress as the full new Mongo connection string. Every path then updates the local
        /// License Server, saves the Mongo connection string, restarts Mongo, refreshes FlexDisk
        /// and rescans heartbeats; an update value outside these three cases saves an empty string.
        /// </summary>
        public void NodeChange(UpdateType update, string nodeAddress)
        {
            string newConnectionString = string.Empty;

            // Preserve UserCertificateHash before refresh (notifier may broadcast empty hash from old settings)
            var userCertHashBeforeRefresh = _webServiceManager.Settings.UserCertificateHash;
            _logManager.Debug("NC ** CLUSTER:: Preserving UserCertificateHash before refresh: " + (userCertHashBeforeRefresh.IsEmpty() ? "(empty)" : userCertHashBeforeRefresh));
            _hostProuSettings.DatabaseSettings.RefreshFromDatabase();
            // The hash is restored only when a non-empty value became empty; a change to another
            // non-empty value is kept.
            if (!userCertHashBeforeRefresh.IsEmpty() && _webServiceManager.Settings.UserCertificateHash.IsEmpty())
            {
                _logManager.Info("NC ** CLUSTER:: UserCertificateHash was lost during refresh, restoring: " + userCertHashBeforeRefresh);
                _webServiceManager.Settings.UserCertificateHash = userCertHashBeforeRefresh;
                _webServiceManager.Settings.Save(DatabaseKeyName.Current);
            }

            _logManager.Info("NC ** CLUSTER:: Updating connection string from API call.");

            var oldConnectionString = _databaseProuSettings.GetConnectionString();
            _logManager.Info("NC ** CLUSTER:: Old ConnectionString " + oldConnectionString.MaskUri() + " before node update, nodeAddress: " + nodeAddress);
            
            // Parsed from the connection string as it was before this call. Added and Removed edit
            // its Servers list before rebuilding.
            var mongoConnectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(oldConnectionString);
            
            _logManager.Debug("NC ** CLUSTER:: NodeChange Current Servers: " + string.Join(",", mongoConnectionStringParams.Servers));
            _logManager.Info($"NC ** CLUSTER:: NodeChange: {update}");

            switch (update)
            {
                case UpdateType.Added:

                    // Appended only when no entry contains nodeAddress followed by a colon, so a
                    // host already listed with a port is not added twice. The new entry is the
                    // bare nodeAddress, with no port.
                    if (mongoConnectionStringParams.Servers.FirstOrDefault(
                        (s) => s.IndexOfIc(nodeAddress + ":") > -1).IsEmpty())
                    {
                        mongoConnectionStringParams.Servers = mongoConnectionStringParams.Servers
                            .Concat(new List<string>() { nodeAddress }).ToArray();
                    }

                    newConnectionString =
                        _mongoConnectionStringBuilder.BuildConnectionString(mongoConnectionStringParams);

                    _logManager.Info("NC ** CLUSTER:: New ConnectionString " + newConnectionString.MaskUri() + " after node update");

                    var rabbitParms = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(_messageQueuingProuSettings.GetConnectionString());

                    rabbitParms.Servers = rabbitParms.Servers
                        .Concat(new List<string>() { nodeAddress }).ToArray();
                    
                    break;
                
                case UpdateType.Removed:
                    // Drops entries that begin with nodeAddress followed by a colon, that is,
                    // host:port forms of that host.
                    mongoConnectionStringParams.Servers = mongoConnectionStringParams.Servers
                        .Where((s) => !s.StartsWithIc(nodeAddress + ":")).ToArray();

                    newConnectionString =
                        _mongoConnectionStringBuilder.BuildConnectionString(mongoConnectionStringParams);

                    _logManager.Info("NC ** CLUSTER:: New ConnectionString " + newConnectionString.MaskUri() + " after node remove");
                    
                    _logManager.Info($"NC ** CLUSTER:: Attempting to find cert for {nodeAddress}");
                    // Searches the local-machine Root and My stores for certificates whose subject
                    // contains nodeAddress, and removes each match by its hash. If none is found,
                    // a warning about manual removal is logged.
                    var certs = _certificateManager.GetCertificates("localmachine", "root")
                        .ToList()
                        .Concat(_certificateManager.GetCertificates("localmachine", "my"))
                        .ToList()
                        .Where(c => c.Subject.Contains(nodeAddress));
                    
                    if (certs.Any())
                        foreach (X509Certificate2 cert in certs)
                        {
                            var hash = cert.GetCertHashString();
                            _logManager.Info($"NC ** CLUSTER:: Found cert for {nodeAddress} {hash}, removing");
                            _certificateManager.RemoveCertificate(hash, true);
                        }
                    else
                        _logManager.Warn($"NC ** CLUSTER:: Could NOT find cert for {nodeAddress}, manual removal may be needed.");

                    _logManager.Debug("NC ** CLUSTER:: Update mq data");
                    // RabbitMQ servers are filtered with the same host-and-colon prefix rule as
                    // Mongo, then saved at once.
                    rabbitParms = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(_messageQueuingProuSettings.GetConnectionString());

                    rabbitParms.Servers = rabbitParms.Servers
                        .Where((s) => !s.StartsWithIc(nodeAddress + ":")).ToArray();

                    _messageQueuingProuSettings.SetConnectionString(_messageQueuingConnectionStringBuilder.BuildConnectionString(rabbitParms));
                    _messageQueuingProuSettings.Save(DatabaseKeyName.Current);

                    _logManager.Debug(
                        "NC ** CLUSTER:: discover nodes");
                    // Rebuilds each group without entries that contain nodeAddress, ignoring case.
                    // A group left empty stays in the list as an empty group.
                    var nodeGroups = new List<List<string>>();
                    foreach (var nodeList in this.Settings.ClusterConfiguration.GroupedNodeAddresses)
                    {
                        var nodes = new List<string>();
                        foreach (var node in nodeList)
                            if (!node.Contains(nodeAddress, StringComparison.CurrentCultureIgnoreCase))
                            {
                                nodes.Add(node);
                                _logManager.Debug(
                                    "NC ** CLUSTER:: cluster node address included: " + node);
                            }
                            else
                            {
                                _logManager.Debug(
                                    "NC ** CLUSTER:: cluster node address EXCLUDED: " + node);
                            }

                        nodeGroups.Add(nodes);
                    }
                    
                    _logManager.Debug($"NC ** CLUSTER:: node groups found: {nodeGroups.Count()}");
                    this.Settings.ClusterConfiguration.GroupedNodeAddresses = nodeGroups;
                    
                    // License server records whose address equals nodeAddress exactly, ignoring
                    // case, are deleted from Mongo.
                    var licenseToRemove = LicenseServerHelpers
                        .GetLicenseServersFromMongo(_prouDatabaseManager, _logManager)
                        .Where(x => x.ServerAddress.Equals(nodeAddress, StringComparison.InvariantCultureIgnoreCase));

                    if (licenseToRemove.Any())
                        LicenseServerHelpers.RemoveLicenseServerFromMongo(_logManager, _prouDatabaseManager, licenseToRemove);
                    _logManager.Debug($"NC ** CLUSTER:: License servers to remove: {licenseToRemove.Count()}");

                    // FlexDisk server records are removed by the same exact, case-insensitive
                    // address match.
                    var flexDiskToRemove = _prouDatabaseManager.GetAll<FlexDiskServer>()
                        .Where(x => x.Address.Equals(nodeAddress, StringComparison.InvariantCultureIgnoreCase));

                    if (flexDiskToRemove != null) _prouDatabaseManager.BulkDelete(flexDiskToRemove);
                    
                    _logManager.Debug($"NC ** CLUSTER:: Flexdisk servers to remove: {flexDiskToRemove?.Count()}");
                    
                    Thread.Sleep(1000); //Ensure DB has completed save and is ready for new request
                    this.Settings.Save();

                    _logManager.Debug(
                        "NC ** CLUSTER:: restart heartbeat");
                    this._heartBeatMonitor.Restart();

                    // One-node test: exactly one entry remains, and it and the local base URI
                    // contain one another. Example: after removing the only other node, the sole
                    // entry is this node's URI, so the License Server service is restarted. A
                    // failed restart is only logged.
                    string localNodeAddress = _webServiceManager.BaseUri.ToString(); 
                    var groupNotifiedNodes = this.Settings.ClusterConfiguration?.GroupedNodeAddresses?.SelectMany(g => g).ToList() ?? new List<string>();
                    bool bIsOneNodeCluster = groupNotifiedNodes.Count == 1 && groupNotifiedNodes.Any(n =>
                        n.Contains(localNodeAddress, StringComparison.OrdinalIgnoreCase)
                        || localNodeAddress.Contains(n, StringComparison.OrdinalIgnoreCase));

                    if (IsStandalone | bIsOneNodeCluster)
                        try
                        {
                            _logManager.Info("NC ** CLUSTER:: System is now Standalone, restarting License Server service");
                            _windowsServiceManager
                                .ReStart("ProfileUnity.LicenseServer");
                        }
                        catch (Exception e)
                        {
                            _logManager.Warn($"NC ** CLUSTER:: Failed to restart License Server service: {e.Message}" );
                        }

                    break;
                case UpdateType.Changed:

                    // For Changed, nodeAddress is the whole new Mongo connection string, saved as
                    // it is below. It also replaces, in the RabbitMQ server list, every entry that
                    // starts with this machine's FQDN and a colon.
                    newConnectionString = nodeAddress;

                    rabbitParms = _messageQueuingConnectionStringBuilder
                        .GetConnectionStringParams(_messageQueuingProuSettings.GetConnectionString());

                    rabbitParms.Servers = rabbitParms.Servers
                        .Where((s) => !s.StartsWithIc(
                           EnvironmentUtility.Fqdn + ":")).Concat(new List<string>() { nodeAddress }).ToArray();
                    
                    _messageQueuingProuSettings.SetConnectionString(_messageQueuingConnectionStringBuilder.BuildConnectionString(rabbitParms));
                    _messageQueuingProuSettings.Save(DatabaseKeyName.Current);

                    var licenseServerToUpdate = LicenseServerHelpers
                        .GetLicenseServersFromMongo(_prouDatabaseManager, _logManager)
                        .Where(x => x.ServerAddress.Equals(nodeAddress, StringComparison.InvariantCultureIgnoreCase) && x.Disabled);

                    if (licenseServerToUpdate != null)
                    {
                        var newAddr = new List<LicenseServerContactAddress>();
                        foreach (var license in newAddr)
                        {
                            license.ServerAddress = nodeAddress;
                            newAddr.Add(license);
                        }
                        
                        LicenseServerHelpers.UpdateLicenseServerFromMongo(_prouDatabaseManager, _logManager, newAddr);
                    }
                    break;
            }
            

            // The enabled License Server record for this machine's FQDN, if any, gets the new
            // Mongo connection string. The FQDN comparison is lower-cased on both sides.
            var licenseToUpdateConnStrFor = LicenseServerHelpers
                .GetLicenseServersFromMongo(_prouDatabaseManager, _logManager)
                .Where(x => x.ServerAddress.ToLower() == EnvironmentUtility.Fqdn.ToLower()
                && !x.Disabled).FirstOrDefault();
            _logManager.Debug("NC ** CLUSTER:: Update license server conn str");
            if (licenseToUpdateConnStrFor != null)
                LicenseServerHelpers.SetMongoConnStrForLicenseServer(_logManager, _databaseProuSettings, 
                    licenseToUpdateConnStrFor.ServerAddress, licenseToUpdateConnStrFor.Port, newConnectionString);
            
            _logManager.Info("NC ** CLUSTER:: ==> Saving connection string: " + Environment.NewLine 
                + "DB: " + newConnectionString.MaskUri());

            // Saved before RestartMongoService runs.
            _databaseProuSettings.SetConnectionString(newConnectionString);
            _databaseProuSettings.Save();
            _logManager.Info("NC ** CLUSTER:: Database connection string updated.");
            
            RestartMongoService();
            
            try
            {
                // The running state is read before the settings are rewritten, so FlexDisk is only
                // stopped and started if it was running. Errors are logged as warnings and
                // swallowed.
                var flexDiskStatus = _flexDiskManager.GetFlexDiskRunningStatus();
                
                _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();
                
                if (flexDiskStatus)
                {
                    _flexDiskManager
                        .StopFlexDiskNtService();
                    _flexDiskManager.StartFlexDiskNtService();
                    _logManager.Info("NC ** CLUSTER:: Flexdisk updated and restarted (service was running)");
                }
                else
                {
                    _logManager.Info("NC ** CLUSTER:: Flexdisk settings updated (service was not running; not starting)");
                }
            }
            catch (Exception e)
            {
                _logManager.Warn("NC ** CLUSTER:: Flexdisk was unable to update. Reason: " + e.Message);
            }

            // Final step on every path: the heartbeat monitor rescans with the new membership in
            // place.
            _heartBeatMonitor.Rescan();
        }

        /// <summary>
        /// Cluster settings injected through the constructor; a null ClusterConfiguration means
        /// standalone.
        /// </summary>
        public IClusterProuSettings Settings { get; }

        /// <summary>
        /// Walks the configured nodes in group order. For each node whose URI differs from
        /// remoteAddress, it registers a status and runs AddRemoteNodeRabbitOnly on a background
        /// thread with that node as target, then blocks on _requestClusterWait. Nodes are handled
        /// one at a time. A failure throws ClusteringFailedException and ends the walk, and an
        /// in-progress status for any node makes the whole method return.
        /// </summary>
        [Obsolete("For ProU versions 6.8.5 and newer, Join Cluster with Rabbit has become opsolete.")]
        public void RequestClusterJoinRabbitOnly(IWindowsCredentials windowsCredentials, string remoteAddress)
        {
            int groupIndex = 0;
            foreach (var nodeList in this.Settings.ClusterConfiguration.GroupedNodeAddresses)
            {
                foreach (var node in nodeList)
                {
                    // Compared as Uri values rather than as raw strings.
                    var remoteUri = new Uri(remoteAddress);
                    var nodeUri = new Uri(node);

                    if (remoteUri != nodeUri)
                    {
                        // Reset before each start, so a signal left over from an earlier change
                        // cannot release the wait early.
                        _requestClusterWait.Reset();

                        ClusterMigrationStatus status = new ClusterMigrationStatus();
                        lock (_statuses)
                        {
                            if (_statuses.ContainsKey(node))
                            {
                                ClusterMigrationStatus status1 = _statuses[node];
                                if (status1.Failed || status1.RemoteNodeAddedToCluster)
                                {
                                    status1.Dispose();
                                    _statuses.Remove(node);
                                }
                                else
                                {
                                    return;
                                }
                            }

                            status.Address = node;

                            _statuses.Add(node, status);

                            ThreadUtility.Start(AddRemoteNodeRabbitOnly, windowsCredentials, node, groupIndex);
                        }

                        // Released by any OnClusterChangeCompleted call; AddRemoteNodeRabbitOnly
                        // makes one in its finally block.
                        _requestClusterWait.WaitOne();

                        _logManager.Debug(" ** CLUSTER:: Finished AddRemoteNodeRabbitOnly for {0}, Failure?: {1}, Msg: {2}",
                            node, status.Failed, status.ErrorMessage);

                        if (status.Failed)
                            throw new ClusteringFailedException(status.ErrorMessage);
                    }
                }
                ++groupIndex;
            }
        }

        /// <summary>
        /// Adds the host of address to the local replica set as a member with no vote and priority
        /// 0. It reads rs.conf() and returns unchanged if any member's host contains the host.
        /// Otherwise it picks the lowest unused _id and pushes the new member with a forced
        /// reconfig. UpdateClusterNodeVotingandPriority grants the vote later. On any error, at
        /// most 500 characters of the last command output are logged and the exception is rethrown.
        /// </summary>
        private void AddMongoDbNodeToCluster(string address, IMongoConnectionStringParams mcs)
        {
            String result = "";
            try
            {
                var host = address.ToUri().Host;

                var members = new List<MongoDbMember>();

                // Mongo cert thumbprint is only within the commands if SSL is allowed
                // and the thumbprint changes on the secondary mongo after it does its certificate apply
                string mongoCurrentThumbPrint = null;
                if (mcs.UseSsl)
                {
                    mongoCurrentThumbPrint = _certificateManager.GetMongoCurrentCertificate(_prouMongoDbHelpers.GetConfigFile())?.Thumbprint;
                    _logManager.Info(" ** CLUSTER:: Add - Found Mongo Cert - thumbPrint: " + mongoCurrentThumbPrint);
                }

                result = _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                    .MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                    .AuthenticationDb("admin")
                    .Evaluate("printjson(rs.conf())")
                    .ExpectOutput(LogLevel.Info)
                    .Run();

                // Parsed dynamically, then each member is turned back into JSON text and parsed as
                // a MongoDbMember.
                dynamic output = result.ParseJson<object>();

                foreach (var member in output.members)
                {
                    string memberString = member.ToString();
                    _logManager.Debug("** CLUSTER:: parse member json: " + memberString);
                    var memberParsed = memberString.ParseJson<MongoDbMember>();
                    // Case-insensitive substring test, so a member host with a port appended still
                    // counts as already present.
                    if (memberParsed.host.ContainsIc(host))
                    {
                        _logManager.Info(" ** CLUSTER:: Host is already in members list of nodes.  Skipping add.");
                        return;
                    }

                    members.Add(memberParsed);
                }

                // Lowest free _id. Example: existing ids 0, 1 and 3 give 2; ids 0 to 2 give 3; an
                // empty member list gives 0.
                int idToAssign = 0;

                while (!members.All(m => !m._id.Equals(idToAssign))) idToAssign++;

                // With votes 0 and priority 0, the member joins without taking part in elections.
                // force:1 applies the reconfig even when a normal reconfig would be refused.
                _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                    .MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                    .AuthenticationDb("admin")
                    .Evaluate(
                        $"cfg=rs.config();cfg.members.push({{_id:{idToAssign},host:'{host}',votes:0,priority:0}});printjson(rs.reconfig(cfg,{{force:1}}));")
                    .ExpectOutput(LogLevel.Info)
                    .Run();

                // These extra rs.conf() and rs.status() runs happen only when Info logging is on,
                // and only for their logged output; their results are not read.
                if (_logManager.LogLevel.HasFlag(LogLevel.Info))
                {
                    _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                        .MongoUsername(mcs.Username)
                        .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.conf())")
                        .ExpectOutput(LogLevel.Info)
                        .Run();

                    _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                        .MongoUsername(mcs.Username)
                        .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.status())")
                        .ExpectOutput(LogLevel.Info)
                        .Run();
                }
            }
            catch (Exception e)
            {
                var resultTruncated = string.IsNullOrEmpty(result) ? "(none)" : (result.Length > 500 ? result.Substring(0, 500) + "..." : result);
                _logManager.Error(e, "Failed to add remote node locally. May need manual intervention. Last command output (truncated): " + resultTruncated);
                throw;
            }
        }

        /// <summary>
        /// Reads rs.status() and returns PRIMARY or SECONDARY for the first member whose name
        /// contains the host of address. A null parse, any other state or no matching member
        /// returns an empty string. Errors are logged with truncated output and rethrown.
        /// </summary>
        private string GetNodeState(string address, IMongoConnectionStringParams mcs)
        {
            String result = "";
            try
            {
                var host = address.ToUri().Host;
                _logManager.Info(" ** CLUSTER:: GetNodeState - Determining the node state of " + host);

                // Mongo cert thumbprint is only within the commands if SSL is allowed
                // and the thumbprint changes on the secondary mongo after it does its certificate apply
                string mongoCurrentThumbPrint = null;
                if (mcs.UseSsl)
                {
                    mongoCurrentThumbPrint = _certificateManager.GetMongoCurrentCertificate(_prouMongoDbHelpers.GetConfigFile())?.Thumbprint;
                    _logManager.Debug(" ** CLUSTER:: GetNodeState - Found Mongo Cert - thumbPrint: " + mongoCurrentThumbPrint);
                }

                result = _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                    .MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint).AuthenticationDb("admin")
                    .Evaluate("printjson(rs.status())")
                    .ExpectOutput(LogLevel.Info)
                    .Run();

                dynamic output = result.ParseJson<object>();

                if (output == null)
                {
                    _logManager.Warn(" ** CLUSTER:: GetNodeState failed; null response");
                    return "";
                }

                foreach (var member in output.members)
                {
                    if (member.name.ToString().IndexOf(host, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Only these two states are returned as they are. Any other state, for
                        // example one reached while the member is still starting or syncing, gives
                        // an empty string, so UpdateClusterNodeVotingandPriority keeps waiting.
                        if (member.stateStr.Value == PRIMARYNODE || member.stateStr.Value == SECONDARYNODE)
                            return (string)member.stateStr.Value;

                        _logManager.Warn($" ** CLUSTER:: GetNodeState - node not available yet: {member.stateStr.Value}");
                        return "";
                    }
                }
                _logManager.Warn(" ** CLUSTER:: GetNodeState - host not found");
                return "";
            }
            catch (Exception e)
            {
                var resultTruncated = string.IsNullOrEmpty(result) ? "(none)" : (result.Length > 500 ? result.Substring(0, 500) + "..." : result);
                _logManager.Error(e, "Failed to determine the state of the node. May need manual intervention. Last command output (truncated): " + resultTruncated);
                throw;
            }
        }

        /// <summary>
        /// Gives a newly added member votes 1 and priority 1 once it reports SECONDARY. It skips
        /// when 7 or more members already hold exactly one vote each. It then polls GetNodeState
        /// once per second and, if the member never reports SECONDARY, returns without error. The
        /// reconfig targets the _id of the member, from the rs.conf() output read at the start,
        /// whose host contains this host and whose votes are 0.
        /// </summary>
        private void UpdateClusterNodeVotingandPriority(string address, IMongoConnectionStringParams mcs)
        {
            String result = "";
            try
            {
                var host = address.ToUri().Host;

                // Mongo cert thumbprint is only within the commands if SSL is allowed
                // and the thumbprint changes on the secondary mongo after it does its certificate apply
                string mongoCurrentThumbPrint = null;
                if (mcs.UseSsl)
                {
                    mongoCurrentThumbPrint = _certificateManager.GetMongoCurrentCertificate(_prouMongoDbHelpers.GetConfigFile())?.Thumbprint;
                    _logManager.Debug(" ** CLUSTER:: UpdateClusterNodeVotingandPriority - Found Mongo Cert - thumbPrint: " + mongoCurrentThumbPrint);
                }

                result = _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                    .MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                    .AuthenticationDb("admin")
                    .Evaluate("printjson(rs.conf())")
                    .ExpectOutput(LogLevel.Info)
                    .Run();

                dynamic output = result.ParseJson<object>();

                // Count the nodes with votes already, limited to 7; if 7, dont reconfig the request
                var membersList = new List<MongoDbMember>();

                foreach (var member in output.members)
                {
                    var memberParsed = ((string)member.ToString()).ParseJson<MongoDbMember>();
                    membersList.Add(memberParsed);
                }

                // Only members with exactly one vote are counted.
                var votingCount = membersList.Count(m => m.votes == 1);
                _logManager.Debug($" ** CLUSTER:: UpdateClusterNodeVotingandPriority - votes in use: {votingCount}");
                if (votingCount >= MAX_NODES)
                {
                    _logManager.Debug(
                        " ** CLUSTER:: UpdateClusterNodeVotingandPriority - 7 nodes already exist as voting members; skip reconfiguring " +
                        host);
                    return;
                }

                //see if the added node has said it's a secondary; wait if not
                bool waiting = true;
                int waitCounter = 0; // after 10 tries, skip making it a voting member
                while (waiting)
                {
                    // Trace: the counter values 0 to 10 each allow one state check, with a
                    // 1-second sleep after a miss. When the counter reaches 11, the method
                    // returns, so there are at most 11 checks.
                    if (waitCounter > 10)
                    {
                        _logManager.Warn(" ** CLUSTER:: UpdateClusterNodeVotingandPriority - " + host + " hasn't responded with a valid state; skip making it a voting member.");
                        return;
                    }

                    if (GetNodeState(address, mcs) == SECONDARYNODE)
                    {
                        _logManager.Info(" ** CLUSTER:: UpdateClusterNodeVotingandPriority - " + host + " has reported its state as SECONDARY");
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                        waitCounter++;
                    }
                }


                // find the node in the list that we are adding (has votes = 0, host)
                foreach (var member in output.members)
                {
                    // Uses the configuration read before the wait, so a member that already had a
                    // vote at that time is not reconfigured.
                    var memberParsed = ((string)member.ToString()).ParseJson<MongoDbMember>();
                    if (memberParsed.host.ContainsIc(host) && (memberParsed.votes == 0))
                    {
                        _logManager.Debug(" ** CLUSTER:: UpdateClusterNodeVotingandPriority - reconfiguring " + host +
                                 " to give it cluster voting rights");
                        // cfg is our configuration object replied from rs.conf()
                        // printjson is used in evaluate to see the results of the reconfiguration
                        var id = memberParsed._id;
                        _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                            .MongoUsername(mcs.Username)
                            .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint).AuthenticationDb("admin")
                            .Evaluate(
                                $"cfg=rs.config();cfg.members.forEach(function(m){{if(m._id=={id}){{m.votes=1;m.priority=1;}}}});printjson(rs.reconfig(cfg,{{force:1}}));"
                            )
                            .ExpectOutput(LogLevel.Info)
                            .Run();
                        break;
                    }
                }

                if (_logManager.LogLevel.HasFlag(LogLevel.Info))
                {
                    _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                        .MongoUsername(mcs.Username)
                        .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.conf())")
                        .ExpectOutput(LogLevel.Info)
                        .Run();

                    _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                        .MongoUsername(mcs.Username)
                        .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.status())")
                        .ExpectOutput(LogLevel.Info)
                        .Run();
                }
            }
            catch (Exception e)
            {
                var resultTruncated = string.IsNullOrEmpty(result) ? "(none)" : (result.Length > 500 ? result.Substring(0, 500) + "..." : result);
                _logManager.Error(e, "Failed to update remote node. May need manual intervention. Last command output (truncated): " + resultTruncated);
                throw;
            }
        }

        /// <summary>
        /// True if the exception indicates the target node is not yet listening (refused or timed out) and a retry may succeed.
        /// </summary>
        private static bool IsConnectionRefusedOrTimeout(Exception ex)
        {
            if (ex == null) return false;
            // The WebException statuses for connect failure, closed connection and timeout
            // qualify.
            if (ex is WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ConnectFailure ||
                    webEx.Status == WebExceptionStatus.ConnectionClosed ||
                    webEx.Status == WebExceptionStatus.Timeout)
                    return true;
            }
            // So do socket errors for refused and timed-out connections.
            if (ex is SocketException sockEx)
            {
                if (sockEx.SocketErrorCode == SocketError.ConnectionRefused ||
                    sockEx.SocketErrorCode == SocketError.TimedOut)
                    return true;
            }
            // Fallback on the message text: "refused", "timed out" or "timeout", ignoring case,
            // also qualify.
            var msg = ex.Message ?? "";
            if (msg.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
                msg.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            // Recurses down the InnerException chain; reaching null gives false. Example: a
            // wrapper whose inner exception is a SocketException with ConnectionRefused returns
            // true through this recursion.
            return IsConnectionRefusedOrTimeout(ex.InnerException);
        }

        /// <summary>
        /// Posts a ClusterNodeChange to each node of one group through api/cluster/nodes/change, so
        /// that node updates its connection string and certificate state. A null group or null
        /// credentials throw before any call is made. Each node contacted gets up to three
        /// attempts, retried only on refused or timed-out connections. Any other error, or the last
        /// failure, is logged and rethrown, which leaves later nodes in the group unnotified.
        /// </summary>
        private void NotifyNodesToRebuild(IWindowsCredentials creds, string remoteAddress,
            IEnumerable<string> nodeGroup, UpdateType updateType)
        {
            if (nodeGroup == null)
            {
                _logManager.Info(" ** CLUSTER:: NotifyNodesToRebuild nodeGroup IS NULL");
                throw new ArgumentNullException(
                    $"NodeGroup: Cannot notify nodes to rebuild because nodes list is null.");
            }
            _logManager.Info($" ** CLUSTER:: NotifyNodesToRebuild nodeGroup count {nodeGroup.Count()}");
            

            if (creds == null)
            {
                _logManager.Info(" ** CLUSTER:: NotifyNodesToRebuild creds IS NULL");
                throw new ArgumentNullException(
                    $"Creds: Cannot notify nodes to rebuild due to missing credentials.");
            }
            _logManager.Info(" ** CLUSTER:: NotifyNodesToRebuild creds " + creds.Domain + "-" + creds.Username);
                        
            string plainPassword;
            IntPtr pw_ptr = IntPtr.Zero;
            try 
            {
                pw_ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                plainPassword = Marshal.PtrToStringUni(pw_ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pw_ptr);
            }

            foreach (string node in nodeGroup)
            {
                // Skips entries that contain remoteAddress and, except for removals, this node's
                // own entry. Example: for Added, both the new node and this node are skipped; for
                // Removed, only the removed node is skipped, so this node posts to its own entry
                // too.
                bool bIsLocalNodeForGroup = node.Contains(remoteAddress)
                    || ((updateType != UpdateType.Removed) && node.Contains(_webServiceManager.BaseUri.ToString()));

                //Don't notify the remote node since we already sent it a new copy of the settings, if the node is a cluster already
                if (bIsLocalNodeForGroup)
                {
                    _logManager.Info(" ** CLUSTER:: Ignoring notifying " + node + " to rebuild connection string and set certificate.");
                }
                else
                {
                    _logManager.Info($" ** CLUSTER:: Notifying {node} to rebuild due to {updateType} node {remoteAddress} - connection string and set or remove certificate.");
                    //On first cluster install, the certificate is added and the services restart which causes a mq and mongo db restart
                    //If the notify command mongo or mq calls occur in the restart window, the command fails.
                    //Retry notify as much as three times and only fail out when that is done.  Space the retries out so that any
                    //node restarts have time to complete before the next retry.
                    for (int retry = 1; retry < 4; retry++)
                    {
                        try
                        {
                            using (CookieWebClient webClient = new CookieWebClient())
                            {
                                webClient.BaseAddress = node;
                                webClient.Credentials = new NetworkCredential(creds.Username,
                                    HttpUtility.UrlEncode(plainPassword), creds.Domain);

                                try
                                {
                                    webClient.Authenticate();
                                }
                                catch (AuthenticationFailedException e)
                                {
                                    _logManager.Error(" ** CLUSTER:: Authentication failed when notifying " + node + ". Error: " + e.Message);
                                    // Rethrown into the retry catch below, which applies the same
                                    // refused-or-timeout test to it.
                                    throw;
                                }

                                webClient.QueryString.Add("address", _webServiceManager.BaseUri.ToString());

                                webClient.Headers["Content-type"] = "application/json";

                                ClusterNodeChange data;

                                //On remove, we need to strip off http://
                                if (updateType == UpdateType.Removed)
                                {
                                    data = new ClusterNodeChange()
                                    {
                                        Update = updateType,
                                        NodeAddress = remoteAddress.ToUri().Host
                                    };
                                }
                                else
                                {
                                    data = new ClusterNodeChange()
                                    {
                                        Update = updateType,
                                        NodeAddress = remoteAddress.ToUri().Host
                                    };
                                }

                                var responseStr = webClient.UploadString("api/cluster/nodes/change", "POST", data.ToJson());
                                var responseModel = responseStr.ParseJson<WebMessage>();

                                // A non-success reply is only logged; the break that follows still
                                // ends the retries for this node.
                                if (responseModel.WebMessageType != WebMessageType.Success)
                                {
                                    _logManager.Error("WARNING: Failed to communicate certificates and rebuild on " + node + ": " 
                                        + responseModel.Message);
                                    _logManager.Warn("WARNING: You may need to reconfigure " + node);
                                }
                            }

                            break;
                        }
                        catch (Exception e)
                        {
                            // Trace: attempts 1 and 2 wait 35 seconds after a refused or timed-out
                            // connection, and attempt 3 rethrows. A node therefore gets at most
                            // three tries and about 70 seconds of waiting.
                            if (IsConnectionRefusedOrTimeout(e) && retry < 3)
                            {
                                _logManager.Warn($" ** CLUSTER:: Notify {node} failed (attempt {retry}/{3}): {e.Message}. Retrying in {35}s (node may be restarting).");
                                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(35));
                            }
                            else
                            {
                                _logManager.Error(e, " ** CLUSTER:: Exception occurred while notifying " + node + " to rebuild. This may prevent proper cluster synchronization.");
                                throw;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Background worker started by RequestClusterJoin. It posts to api/cluster/add a setup
        /// built from this cluster's configuration, with Version raised by one, the Mongo and
        /// RabbitMQ credentials, the confirm key and the exported certificates. The new node is
        /// placed in groupIndex. Then it waits for the remote callbacks, adds the Mongo member,
        /// saves local settings, notifies peers, restarts Mongo and grants the vote. Any failure
        /// marks the status failed with its message. Once the try is entered,
        /// ClusterChangeCompleted always fires.
        /// </summary>
        private void AddRemoteNode(IWindowsCredentials creds, string remoteAddress, int groupIndex)
        {
            // Read without the lock; RequestClusterJoin adds the status before it starts this
            // thread.
            if (!_statuses.ContainsKey(remoteAddress))
                return;

            ClusterMigrationStatus status = _statuses[remoteAddress];
            var success = false;
            IClusterConfiguration previousConfiguration = Settings.ClusterConfiguration;

            try
            {
                status.AddMessage("Communicating to remote node to add.");

                _logManager.Info(" ** CLUSTER:: Communicating to remote node '{0}' to add.".F(remoteAddress));

                string localpassword;
                IntPtr pw_ptr = IntPtr.Zero;
                try 
                {
                    pw_ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                    localpassword = Marshal.PtrToStringUni(pw_ptr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(pw_ptr);
                }
                
                using (CookieWebClient webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = status.Address;
                    webClient.Credentials = new NetworkCredential(creds.Username,
                        HttpUtility.UrlEncode(localpassword), creds.Domain);
                    webClient.Authenticate();

                    status.AddMessage("Waiting for node to communicate back.");

                    _logManager.Info(" ** CLUSTER:: Waiting for node to '{0}' communicate back.".F(remoteAddress));

                    IMongoConnectionStringParams mcs = _mongoConnectionStringBuilder
                        .GetConnectionStringParams(_databaseProuSettings.GetConnectionString());

                    IRabbitConnectionStringParams rcs =
                        _messageQueuingConnectionStringBuilder.GetConnectionStringParams(
                            _messageQueuingProuSettings.GetConnectionString());

                    // The setup sent to the remote node starts from the current configuration and
                    // is then given the credentials, keys and certificates below.
                    var remoteNodeSetup = Settings.ClusterConfiguration.MapTo<RemoteNodeClusterConfigurationSetup>();

                    // Version raised by one in the copy that is sent;
                    // SettingsUpdateOnRemoteNodeAdd later raises the local Version by one as well.
                    remoteNodeSetup.Version = Settings.ClusterConfiguration.Version + 1;
                    remoteNodeSetup.MongoDbUsername = mcs.Username;
                    remoteNodeSetup.MongoDbPassword = mcs.Password;
                    remoteNodeSetup.UseSsl = mcs.UseSsl;
                    remoteNodeSetup.RabbitMqUsername = rcs.Username;
                    remoteNodeSetup.RabbitMqPassword = rcs.Password;
                    remoteNodeSetup.RequestAddress = _webServiceManager.BaseUri.ToString();
                    remoteNodeSetup.AddConfirmKey = status.AddConfirmKey;

                    // Mongo certificates plus licensing certificates, sent together in the setup's
                    // Certificates.
                    var certsList = _certificateManager.ExportMongoCertificates(_prouMongoDbHelpers.GetConfigFile()).ToList();
                    
                    certsList.AddRange(_certificateManager.ExportLicensingCertificates(
                        LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logManager)));

                    remoteNodeSetup.Certificates = certsList.ToArray();
                    
                    // Clamping example: with 2 groups, groupIndex 5 becomes 2, which is past the
                    // last index 1, so a new group holding only remoteAddress is appended. With
                    // groupIndex 1, remoteAddress joins the second group. Later steps use the
                    // clamped value.
                    groupIndex = Math.Min(groupIndex, remoteNodeSetup.GroupedNodeAddresses.Count);
                    if (groupIndex > remoteNodeSetup.GroupedNodeAddresses.Count - 1)
                    {
                        remoteNodeSetup.GroupedNodeAddresses.Add(new List<string>() { remoteAddress });
                    }
                    else
                    {
                        remoteNodeSetup.GroupedNodeAddresses[groupIndex].Add(remoteAddress);
                    }
                    
                    var data = remoteNodeSetup.ToJson();

                    webClient.QueryString.Add("remoteAddress", remoteAddress);

                    webClient.Headers["Content-type"] = "application/json";

                    var responseStr = webClient.UploadString(
                        "api/cluster/add", "POST", data);
                    var responseModel = responseStr.ParseJson<WebMessage>();

                    // A rejection throws before any wait, and the catch marks the status failed.
                    if (responseModel.WebMessageType != WebMessageType.Success)
                        throw new CallbackFailedException(
                            $"Remote node '{remoteAddress}' rejected install request.");

                    // Three waits follow, each released by its Signal method: 1 minute for first
                    // contact, 5 for readiness and 10 for the restart. SignalNodeAddFailed
                    // releases all three at once.
                    if (!status.RemoteNodeConfirmedCommunication.WaitOne(TimeSpan.FromMinutes(1)))
                        throw new CallbackFailedException(
                            $"Remote node '{remoteAddress}' did not communicate back.");

                    status.AddMessage("Waiting for node to become a cluster node.");

                    _logManager.Info(" ** CLUSTER:: Waiting for node to '{0}' communicate back.".F(remoteAddress));

                    if (!status.RemoteNodeConfirmedReadiness.WaitOne(TimeSpan.FromMinutes(5)))
                        throw new CallbackFailedException(
                            $"Remote node '{remoteAddress}' did not communicate back.");

                    _logManager.Info(" ** CLUSTER:: Node '{0}' confirmed readiness.".F(remoteAddress));

                    // A failure signalled during the waits ends here. The status already holds
                    // Failed and the error, and the finally block raises the event with success
                    // false.
                    if (status.Failed) return;

                    status.AddMessage("Adding node to cluster.");
                    _logManager.Info(" ** CLUSTER:: Adding node '{0}' to cluster.".F(remoteAddress));
                    // Mongo membership changes only after the remote node has reported readiness.
                    AddMongoDbNodeToCluster(remoteAddress, mcs);

                    _logManager.Info(" ** CLUSTER:: Saving Settings");
                    SettingsUpdateOnRemoteNodeAdd(remoteAddress, groupIndex, mcs,
                        rcs);

                    status.AddMessage("Waiting for node to restart.");
                    _logManager.Info(" ** CLUSTER:: Waiting for node to '" + remoteAddress + "' communicate back.");
                    
                    // With RabbitMQ installed, the change is published through the queue.
                    // Otherwise the members of the new node's group are notified over HTTP, apart
                    // from the new node and this node.
                    if (_rabbitMqManager.IsRabbitInstalled())
                        _rabbitMqManager.PublishConnectionString(MqConnectionStringUpdateType.Added,
                            remoteAddress.ToUri().Host, true);
                    else
                        NotifyNodesToRebuild(creds, remoteAddress, remoteNodeSetup.GroupedNodeAddresses[groupIndex],
                            UpdateType
                                .Added);
                    
                    // Mongo restarts locally and heartbeats rescan before the wait for the remote
                    // restart.
                    RestartMongoService();
                    
                    _heartBeatMonitor.Rescan();
                    
                    if (!status.RemoteNodeRestarted.WaitOne(TimeSpan.FromMinutes(10)))
                        throw new CallbackFailedException(
                            $"Remote node '{remoteAddress}' did not communicate back.");

                    _logManager.Info(" ** CLUSTER:: Remote node '{0}' communicated back.".F(remoteAddress));

                    // The vote is granted only after the remote node reports its restart.
                    UpdateClusterNodeVotingandPriority(remoteAddress, mcs);

                    status.RemoteNodeAddedToCluster = true;
                    success = true;
                }
            }
            catch (Exception e)
            {
                _logManager.Error(e , "AddRemote");

                status.ErrorMessage = e.Message;
                status.Failed = true;
            }
            finally
            {
                OnClusterChangeCompleted(this, previousConfiguration, Settings.ClusterConfiguration, success);
            }
        }

        /// <summary>
        /// Older form of AddRemoteNode for RabbitMQ-only joins, with the same status handling,
        /// callbacks and timeouts. It posts to api/cluster/rebuild/rabbit/remote with an address
        /// query parameter. The setup it sends carries no certificates and no TLS flag, and it
        /// makes no Mongo membership or local settings changes.
        /// </summary>
        [Obsolete("For ProU versions 6.8.5 and newer, Add Remote Node with Rabbit has become opsolete.")]
        private void AddRemoteNodeRabbitOnly(IWindowsCredentials creds, string remoteAddress, int groupIndex)
        {
            if (!_statuses.ContainsKey(remoteAddress))
                return;

            ClusterMigrationStatus status = _statuses[remoteAddress];
            var success = false;
            
            IClusterConfiguration previousConfiguration = Settings.ClusterConfiguration;

            try
            {
                status.AddMessage("Communicating to remote node to add.");

                _logManager.Info(" ** CLUSTER:: Communicating to remote node '{0}' to add.".F(remoteAddress));

                using (CookieWebClient webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = status.Address;
                    // Here the SecureString password goes into NetworkCredential directly, not
                    // URL-encoded as in AddRemoteNode.
                    webClient.Credentials = new NetworkCredential(creds.Username, creds.Password,
                        creds.Domain);
                    webClient.Authenticate();
                    
                    status.AddMessage("Waiting for node to communicate back.");

                    _logManager.Info(" ** CLUSTER:: Waiting for node to '{0}' communicate back.".F(remoteAddress));
                    
                    IMongoConnectionStringParams mcs = _mongoConnectionStringBuilder
                        .GetConnectionStringParams(_databaseProuSettings.GetConnectionString());

                    IRabbitConnectionStringParams rcs =
                        _messageQueuingConnectionStringBuilder.GetConnectionStringParams(
                            _messageQueuingProuSettings.GetConnectionString());

                    var remoteNodeSetup = Settings.ClusterConfiguration.MapTo<RemoteNodeClusterConfigurationSetup>();

                    remoteNodeSetup.Version = Settings.ClusterConfiguration.Version + 1;
                    remoteNodeSetup.MongoDbUsername = mcs.Username;
                    remoteNodeSetup.MongoDbPassword = mcs.Password;
                    remoteNodeSetup.RabbitMqUsername = rcs.Username;
                    remoteNodeSetup.RabbitMqPassword = rcs.Password;
                    remoteNodeSetup.RequestAddress = _webServiceManager.BaseUri.ToString();

                    groupIndex = Math.Min(groupIndex, remoteNodeSetup.GroupedNodeAddresses.Count);
                    if (groupIndex > remoteNodeSetup.GroupedNodeAddresses.Count - 1)
                    {
                        remoteNodeSetup.GroupedNodeAddresses.Add(new List<string>() { remoteAddress });
                    }
                    else
                    {
                        remoteNodeSetup.GroupedNodeAddresses[groupIndex].Add(remoteAddress);
                    }
                    
                    remoteNodeSetup.AddConfirmKey = status.AddConfirmKey;

                    var data = remoteNodeSetup.ToJson();
                    
                    webClient.QueryString.Add("address", remoteAddress);
                    webClient.Headers["Content-type"] = "application/json";

                    var responseStr = webClient.UploadString(
                        "api/cluster/rebuild/rabbit/remote", "POST", data);
                    var responseModel = responseStr.ParseJson<WebMessage>();

                    if (responseModel.WebMessageType != WebMessageType.Success)
                        throw new CallbackFailedException($"Remote node '{remoteAddress}' rejected install request.");

                    if (!status.RemoteNodeConfirmedCommunication.WaitOne(TimeSpan.FromMinutes(1)))
                        throw new CallbackFailedException($"Remote node '{remoteAddress}' did not communicate back.");

                    status.AddMessage("Waiting for node to become a cluster node.");

                    _logManager.Info(" ** CLUSTER:: Waiting for node to '{0}' become a cluster node and confirm readiness.".F(remoteAddress));

                    if (!status.RemoteNodeConfirmedReadiness.WaitOne(TimeSpan.FromMinutes(5)))
                        throw new CallbackFailedException($"Remote node '{remoteAddress}' did not confirm readiness.");

                    if (status.Failed)
                        return;

                    status.AddMessage("Adding node to cluster.");
                    _logManager.Info(" ** CLUSTER:: Adding node '{0}' to cluster.".F(remoteAddress));

                    status.AddMessage("Waiting for node to restart.");
                    _logManager.Info(" ** CLUSTER:: Waiting for node to '" + remoteAddress + "' communicate back.");
                    
                    _heartBeatMonitor.Rescan();

                    if (!status.RemoteNodeRestarted.WaitOne(TimeSpan.FromMinutes(10)))
                        throw new CallbackFailedException(
                            $"Remote node '{remoteAddress}' did not communicate back.");

                    status.RemoteNodeAddedToCluster = true;
                    success = true;
                }
            }
            catch (Exception e)
            {
                _logManager.Error(e, "AddRemote Rab");

                status.ErrorMessage = e.Message;
                status.Failed = true;
            }
            finally
            {
                OnClusterChangeCompleted(this, previousConfiguration, Settings.ClusterConfiguration, success);
            }
        }

        /// <summary>
        /// Called from RunSetup's completion callback when needsRestart was true. When the setup
        /// limit is reached and the process is not interactive, it restarts the Windows service and
        /// returns true without counting. Otherwise it logs, restarts only the web service in a
        /// console session, increments the count and returns false. With the limit at 0, any
        /// non-negative count has reached it, so in service mode the first branch is taken.
        /// </summary>
        internal bool CheckIfOurServiceNeedsToRestart()
        {
            if (HasExceededClusterSetups() && !Environment.UserInteractive)
            {
                _logManager.Info(" **** CLUSTER:: Restarting our service (count: {0}) **** ", _clusterSetupCount);
                _serviceRestarter.RestartNtService();
                return true;
            }

            _logManager.Info(
                Environment.UserInteractive
                    ? "** YOU MAY NEED TO RESTART PROFILEUNITY SINCE YOU ARE RUNNING AS CONSOLE!!! ** \r\n ** CLUSTER:: Service Mode Off - Skip Restart (count: {0}) ** "
                    : " ** CLUSTER:: No need for a restart (count: {0}) ** ",
                _clusterSetupCount);

            if (Environment.UserInteractive)
                _webServiceManager.Restart();

            _clusterSetupCount++;
            return false;
        }

        private List<string> GetRunningRabbitMqMachines()
        {
            Match statusMatch;

            try
            {
                var statusResult = _commandFactory.CreateRabbitmqctlCommand()
                    .ClusterStatus()
                    .ExpectOutput(LogLevel.Debug)
                    .Run();

                statusMatch = _isNodeRunningRabbitRegex2.Match(statusResult);
            }
            catch
            {
                statusMatch = null;
            }

            if (statusMatch == null || !statusMatch.Success)
            {
                _logManager.Warn(" ** CLUSTER:: Could not parse RabbitMQ cluster_status.");

                return null;
            }

            var nodeList = new List<string>();

            foreach (var group in statusMatch.Groups)
            {
                string s = group.ToString().Trim('[', ']');
                nodeList.Add(s);
            }

            return nodeList;
        }

        /// <summary>
        /// Example: with _clusterSetupCount at 0 and MAX_CLUSTER_ATTEMPTS at 0, 0 &gt;= 0 is true.
        /// </summary>
        internal bool HasExceededClusterSetups()
        {
            return _clusterSetupCount >= MAX_CLUSTER_ATTEMPTS;
        }

        /// <summary>
        /// _requestClusterWait is set before the event is raised, so RequestClusterJoinRabbitOnly
        /// is released even if a handler throws.
        /// </summary>
        private void OnClusterChangeCompleted(object sender, IClusterConfiguration previous, IClusterConfiguration current, bool success)
        {
            _requestClusterWait.Set();

            ClusterChangeCompleted?.Invoke(sender, new ClusterChangeArg(previous, current, success));
        }

        private void OnClusterChangeStarted()
        {
            ClusterChangeStarted?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Passes the setup's MongoRestart on to this class's subscribers with the original sender.
        /// RunSetup attaches it only around setups that are not RabbitMQ-only.
        /// </summary>
        private void OnMongoRestart(object sender, EventArgs e)
        {
            MongoRestart?.Invoke(sender, e);
        }

        [Obsolete("For ProU versions 6.8.5 and newer, Rabbit functionality has become opsolete.")]
        private void OnRabbitNodeAddedOnly(object sender, EventArgs e)
        {
            RabbitNodeAddedOnly?.Invoke(sender, e);
        }

        /// <summary>
        /// Restarts the database manager until its State is Started, waiting 5 seconds before every
        /// attempt after the first. There is no attempt limit: each failure is logged and the loop
        /// continues.
        /// </summary>
        private void ReconnectToDatabase()
        {
            int dbAttemptCount = 0;

            do
            {
                dbAttemptCount++;

                try
                {
                    if (dbAttemptCount > 1)
                    {
                        _logManager.Info(" ** CLUSTER:: Waiting 5 seconds before trying to restart database again...");
                        System.Threading.Thread.Sleep(5000);
                        _logManager.Info($" ** CLUSTER:: Attempt #{dbAttemptCount} to restart database.");
                    }

                    _prouDatabaseManager.Restart();
                }
                catch (Exception e)
                {
                    _logManager.Info(" ** CLUSTER:: Could not start database.");
                    _logManager.Error(e);
                }
            } while (_prouDatabaseManager.State != ManagerState.Started);
        }

        /// <summary>
        /// Same loop for RabbitMQ, with no attempt limit and 5-second spacing. It returns at once
        /// when RabbitMQ is not installed.
        /// </summary>
        private void ReconnectToMessageQueue()
        {
            int amqpAttemptCount = 0;

            if (!_rabbitMqManager.IsRabbitInstalled()) return;

            do
            {
                amqpAttemptCount++;

                try
                {
                    if (amqpAttemptCount > 1)
                    {
                        _logManager.Info(" ** CLUSTER:: Waiting 5 seconds before trying to restart message queue again...");
                        System.Threading.Thread.Sleep(5000);
                        _logManager.Info($" ** CLUSTER:: Attempt #{amqpAttemptCount} to restart message queue.");
                    }
                    
                    _rabbitMqManager.Restart();
                }
                catch (Exception e)
                {
                    _logManager.Info(" ** CLUSTER:: Could not start message queue.");
                    _logManager.Error(e);
                }
            } while (_rabbitMqManager.State != ManagerState.Started);
        }

        /// <summary>
        /// Order matters here. The removal commands run first, using the old connection parameters.
        /// Then settings and connection strings are rewritten and both managers restarted until
        /// running. Only after that is the configuration saved, the peers notified, the host
        /// cluster settings updated and the heartbeat monitor restarted.
        /// </summary>
        private void RemoveRemoteNodeFromLocalCluster(string remoteAddress, IWindowsCredentials creds)
        {
            IMongoConnectionStringParams mcs = _mongoConnectionStringBuilder
                .GetConnectionStringParams(_databaseProuSettings.GetConnectionString());

            IRabbitConnectionStringParams rcs =
                _messageQueuingConnectionStringBuilder.GetConnectionStringParams(
                    _messageQueuingProuSettings.GetConnectionString());

            _logManager.Info(" ** CLUSTER:: Attempting to remove remote node " + remoteAddress + " from this cluster.");
            
            RunRemovalCommands(remoteAddress, mcs);

            SettingsUpdateOnRemoteNodeRemove(remoteAddress, mcs, rcs);
            
            ReconnectToDatabase();
            ReconnectToMessageQueue();
            
            _logManager.Info(" ** CLUSTER:: *** SAVING SETTINGS (RN)***");
            
            // Repeats the exact-match removal already done in SettingsUpdateOnRemoteNodeRemove and
            // raises Version again, so one removal raises Version by two in total.
            var groupedNodeAddresses = this.Settings.ClusterConfiguration.GroupedNodeAddresses;

            foreach (List<string> nodeList in groupedNodeAddresses)
            {
                var matchingAddress = nodeList.FirstOrDefault(x => x == remoteAddress);
                _logManager.Debug(" ** CLUSTER:: RemoteClusterNodeReference from local GroupedNodeAddresses settings: " + matchingAddress);
                nodeList.Remove(remoteAddress);
            }
            this.Settings.ClusterConfiguration.GroupedNodeAddresses = groupedNodeAddresses;
            this.Settings.ClusterConfiguration.Version =
                this.Settings.ClusterConfiguration.Version + 1; //Up the cluster version so other nodes know
            this.Settings.Save();

            // broadcastUpdates is false because this method notifies the peers itself just below.
            _hostProuSettings.Save(broadcastUpdates: false);

            _logManager.Info(" ** CLUSTER:: Notifying all nodes of update via fabric OR API.");
            if (_rabbitMqManager.IsRabbitInstalled())
            {
                _rabbitMqManager.PublishClusterNodes(false);
                _rabbitMqManager.PublishConnectionString(MqConnectionStringUpdateType.Removed,
                    remoteAddress.ToUri().Host);
            }
            else
            {
                // Without RabbitMQ, each remaining group is notified over HTTP as a removal. A
                // failure here propagates to RemoveRemoteNodeFromCluster, which logs it.
                foreach (List<string> nodeGroup in this.Settings.ClusterConfiguration.GroupedNodeAddresses)
                    NotifyNodesToRebuild(creds, remoteAddress, nodeGroup, UpdateType.Removed);
            }
            
            //Notify any external node the removal
             _hostProuSettings.Cluster.ClusterConfiguration = this.Settings.ClusterConfiguration;
             _hostProuSettings.Cluster.Save(); 

            _heartBeatMonitor.Restart();
        }

        /// <summary>
        /// Removes address from the RabbitMQ cluster when RabbitMQ is installed, then from the
        /// local replica set. RabbitMQ: cluster_status is polled every 5 seconds for about 30
        /// seconds, until the node's machine name leaves running_nodes. remove_cluster_node is
        /// issued only if the output cannot be parsed or the node never leaves. Mongo: the member
        /// is found by host in rs.conf() and spliced out by array position with a forced reconfig.
        /// </summary>
        private void RunRemovalCommands(string address, IMongoConnectionStringParams mcs)
        {
            String result = "";

            try
            {
                var timeOut = DateTime.Now.AddSeconds(30);

                var rabbitMachine = address.GetRabbitMachineName();
                bool bRunForcedRemove = false;

                if (_rabbitMqManager.IsRabbitInstalled())
                {
                    while (true)
                    {
                        result = _commandFactory.CreateRabbitmqctlCommand()
                            .ClusterStatus()
                            .ExpectOutput(LogLevel.Info)
                            .Run();

                        var runningNodes = _isNodeRunningRabbitRegex.Match(result);

                        if (!runningNodes.Success)
                        {
                            var resultTruncated = string.IsNullOrEmpty(result) ? "(none)" : (result.Length > 300 ? result.Substring(0, 300) + "..." : result);
                            _logManager.Info(" ** CLUSTER:: Could not parse RabbitMQ status (output truncated): " + resultTruncated + ". Will continue the removal process.");
                            _logManager.Warn("Manual removal of RabbitMQ node may be needed.");
                            bRunForcedRemove = true;
                            break;
                        }

                        // Plain substring test on the matched text, so any running name that
                        // contains the machine name keeps the loop waiting.
                        if (runningNodes.Value.Contains(rabbitMachine))
                        {
                            _logManager.Info(" ** CLUSTER:: Remote node is still connected to RabbitMQ cluster.");
                        }
                        else
                        {
                            _logManager.Info(" ** CLUSTER:: Remote node seems to be disconnected. Continuing on to remove from cluster.");
                            break;
                        }

                        if (DateTime.Now > timeOut)
                        {
                            _logManager.Info(" ** CLUSTER:: Remote node never seemed to disconnect. Will continue the removal process.");
                            _logManager.Warn(" ** CLUSTER:: Manual removal of RabbitMQ node may be needed.");
                            bRunForcedRemove = true;
                            break;
                        }

                        _logManager.Info(" ** CLUSTER:: Waiting 5 more seconds and checking RabbitMQ cluster status for remote node.");
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                    }
                }

                if (bRunForcedRemove)
                {
                    result =
                        _commandFactory.CreateRabbitmqctlCommand()
                            .RemoveClusterNode(rabbitMachine, false)
                            .ExpectOutput(LogLevel.Debug)
                            .Run();

                    // Only output containing this exact error text fails the removal; any other
                    // output lets it continue.
                    if (result.Contains("Error: unable to connect"))
                        throw new ClusteringFailedException(
                            "Failed to stop RabbitMQ App:\r\n{0}.".F(result));
                }

                var host = address.ToUri().Host;
                var index = 0;

                // Mongo cert thumbprint is only within the commands if SSL is allowed
                // and the thumbprint changes on the secondary mongo after it does its certificate apply
                string mongoCurrentThumbPrint = null;
                if (mcs.UseSsl)
                {
                    mongoCurrentThumbPrint = _certificateManager.GetMongoCurrentCertificate(_prouMongoDbHelpers.GetConfigFile())?.Thumbprint;
                    _logManager.Info(" ** CLUSTER::RRC Found Mongo Cert - thumbPrint: " + mongoCurrentThumbPrint);
                }

                result = _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation).MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint).AuthenticationDb("admin")
                    .Evaluate("printjson(rs.conf())")
                    .ExpectOutput(LogLevel.Debug)
                    .Run();

                dynamic statusOutput = result.ParseJson<object>();

                // We should never hit this case, but to be safe we should ensure this work so we end up in a sane state
                var statusCode = statusOutput.Property("code");
                // A code property equal to 76 is handled as the not-in-a-replica-set case and ends
                // the method without error.
                if (statusCode != null && (int)statusCode == 76)
                {
                    _logManager.Info(" ** CLUSTER:: This node is not part of a replicated set.");
                    return;
                }

                // If there are no members, return.
                var memberChecker = statusOutput.Property("members");
                if (memberChecker == null)
                {
                    _logManager.Info(" ** CLUSTER:: No members found in this replicated set.");
                    return;
                }

                var notFound = true;
                var allChecked = new List<string>();
                foreach (var member in statusOutput.members)
                {
                    string host1 = member.host.Value;
                    host1 = host1.ToUri().Host;
                    // A member host without a dot gets this machine's domain appended, so a
                    // single-label name and an FQDN compare equal.
                    if (!host1.Contains("."))
                        host1 = host1 + "." + EnvironmentUtility.DomainName;

                    allChecked.Add(host1);
                    if (host.EqualsIc(host1))
                    {
                        _logManager.Info("Node found: {0}", host1);
                        // Setting notFound false marks a match,
                        // and index then holds that member's array position.
                        notFound = false;
                        break;
                    }

                    index++;
                }

                if (notFound)
                {
                    _logManager.Info(" ** CLUSTER:: Could not locate node by address: {0}", host);
                    _logManager.Info(" ** CLUSTER:: Nodes found: {0}".F(string.Join(",", allChecked)));
                    return;
                }

                // splice(index,1) removes that one array element. Example: a match on the third
                // member gives index 2.
                _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation).MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint).AuthenticationDb("admin")
                    .Evaluate(
                        "cfg=rs.config();cfg.members.splice({0},1);printjson(rs.reconfig(cfg,{{force:1}}));".F(index))
                    .ExpectOutput(LogLevel.Info)
                    .Run();

                // The final rs.conf() output is kept in result only so it can appear in the error
                // log.
                result = _commandFactory.CreateMongoCommand(_databaseProuSettings.DatabaseLocation)
                    .MongoUsername(mcs.Username)
                    .MongoPassword(mcs.Password).UseTls(mcs.UseSsl, mongoCurrentThumbPrint)
                    .AuthenticationDb("admin")
                    .Evaluate("printjson(rs.conf())")
                    .ExpectOutput(LogLevel.Info)
                    .Run();
            }
            catch (Exception e)
            {
                var resultTruncated = string.IsNullOrEmpty(result) ? "(none)" : (result.Length > 500 ? result.Substring(0, 500) + "..." : result);
                _logManager.Error(e, "Failed to remove remote node locally. May need manual intervention. Last command output (truncated): " + resultTruncated);
                throw;
            }
        }

        /// <summary>
        /// Runs every cluster setup change. A null setup is logged and ignored. Inside maintenance
        /// mode it raises ClusterChangeStarted, stops heartbeats and RabbitMQ, and imports any
        /// certificates from setup. It forwards MongoRestart for setups that are not RabbitMQ-only,
        /// runs the setup, then pauses 5 seconds and invokes FinishedTransformation. Errors are
        /// logged as fatal and rethrown. ClusterChangeCompleted fires in every case, and migrate
        /// reports whether Run finished.
        /// </summary>
        private void RunSetup(IClusterSetup clusterSetup, IClusterConfigurationSetup setup = null)
        {
            if (clusterSetup == null)
            {
                _logManager.Info(" ** CLUSTER:: Setup Not Defined ** ");
                return;
            }

            _logManager.Info(" ** CLUSTER:: Change Taking Effect ** ");

            // The count check is read before the work starts and decides whether the callback run
            // when maintenance mode ends restarts the service, so this call's own setup never
            // changes the decision for this same call.
            bool needsRestart = HasExceededClusterSetups();

            _maintenanceManager.RunInMaintenanceMode(() =>
            {
                OnClusterChangeStarted();

                _heartBeatMonitor.Stop();

                //Changing the cluster setup restarts services - Do not attemt to publish
                //to rabbitmq after that point
                _rabbitMqManager.Stop(shuttingDown: false);
                // We can't stop Mongo yet because it manages the UI

                _logManager.Debug(" ** CLUSTER:: Connection string (masked): " + (_databaseProuSettings.ConnectionString?.MaskUri() ?? "(null)"));

                _logManager.Debug($" ** CLUSTER::setup null? {setup == null} | setup.Certificates null?: {setup?.Certificates == null}");
                if (setup?.Certificates != null)
                {
                    foreach (var clusterCert in setup.Certificates)
                    {
                        // Each certificate is imported into My; a null thumbprint skips the copy
                        // to Root for that certificate.
                        var certThumbPrint = _certificateManager.AddCertificate(clusterCert);

                        if (certThumbPrint != null)
                            _certificateManager.CopyCertificate(certThumbPrint, "My", "Root");
                    }
                }

                bool migrate = false;

                if (!clusterSetup.RabbitMQOnly)
                    // Only turn this on if we are setting up mongo, members, and votes
                    clusterSetup.MongoRestart += OnMongoRestart;

                IClusterConfiguration previousConfiguration = Settings.ClusterConfiguration;

                try
                {
                    clusterSetup.Run(setup);
                    _logManager.Debug(" ** CLUSTER:: clusterSetup.Run(setup); completed.");
                    
                    _logManager.Debug(" ** CLUSTER:: Updating connection string on host: " +
                                      _databaseProuSettings.ConnectionString.MaskUrlUsernamePassword());
                    _logManager.Info(" ** CLUSTER:: Cluster Change Completed ** ");
                    migrate = true;
                    
                    // clusterSetup.Run(setup) returns before the remote node actually finishes restarting
                    // so the status set calls are delayed by 5s to reduce the amount of time from complete
                    // to the finally block and provide some buffer time before the source node slams the
                    // database away.

                    if (clusterSetup.IsRabbitInstalled)
                        OnRabbitNodeAddedOnly(null, null);

                    // Wait a few seconds before accessing mq server
                    Thread.Sleep(5_000);
                    
                    // Trigger finished transformation event (to start last steps after transformation)
                    setup?.FinishedTransformation?.Invoke();
                }
                catch (ClusteringFailedException error)
                {
                    // The three handlers differ only in the tag they log; each rethrows into
                    // RunInMaintenanceMode.
                    _logManager.Fatal(error, "RunSetup 1");
                    throw;
                }
                catch (NtServiceOperationException error)
                {
                    _logManager.Fatal(error, "RunSetup 2");
                    throw;
                }
                catch (Exception error)
                {
                    _logManager.Fatal(error, "RunSetup 3");
                    throw;
                }
                finally
                {
                    // The handler is detached in finally, so repeated runs with the same setup
                    // object do not stack subscriptions.
                    OnClusterChangeCompleted(this, previousConfiguration, Settings.ClusterConfiguration, migrate);
                    
                    if (!clusterSetup.RabbitMQOnly)
                        clusterSetup.MongoRestart -= OnMongoRestart;
                }
            }, _ => { if (needsRestart) CheckIfOurServiceNeedsToRestart(); });
        }

        /// <summary>
        /// Records the added node in this node's own settings. It stores the node's address with
        /// this node's port and raises Version by one. It appends the host to the Mongo server list
        /// and sets the new connection string, then refreshes FlexDisk. It adds the host to the
        /// RabbitMQ servers only when the node joins this node's own group, then updates the local
        /// License Server. Host settings are saved with the same UserCertificateHash guard as
        /// NodeChange, and GlobalLastModified is checked to confirm it advanced.
        /// </summary>
        private void SettingsUpdateOnRemoteNodeAdd(string address, int groupIndex, IMongoConnectionStringParams mp, IRabbitConnectionStringParams rp)
        {
            //Replace the port with this node's port
            var uri = new Uri(address);

            // Example: a remote address on port 8000, while this node listens on 443, is stored
            // with :443. If this node listens on 80, no port is written and the scheme's default
            // applies.
            StringBuilder builder = new StringBuilder(uri.Scheme)
                .Append("://")
                .Append(uri.Host);
            if (_webServiceManager.BaseUri.Port != 80)
                builder.Append(":")
                    .Append(_webServiceManager.BaseUri.Port);
            builder.Append(uri.PathAndQuery);
            
            address = builder.ToString();

            _logManager.Info($" ** CLUSTER:: Updating settings file after remote node add to cluster, address = {address}, groupIndex = {groupIndex}, Settings.ClusterConfiguration.GroupedNodeAddresses.Count = {Settings.ClusterConfiguration.GroupedNodeAddresses.Count}");

            // Same clamp-and-append rule as in AddRemoteNode.
            groupIndex = Math.Min(groupIndex, Settings.ClusterConfiguration.GroupedNodeAddresses.Count);
            if (groupIndex > Settings.ClusterConfiguration.GroupedNodeAddresses.Count - 1)
            {
                Settings.ClusterConfiguration.GroupedNodeAddresses.Add(new List<string>() { address });
            }
            else
            {
                Settings.ClusterConfiguration.GroupedNodeAddresses[groupIndex].Add(address);
            }

            Settings.ClusterConfiguration.Version = Settings.ClusterConfiguration.Version + 1;
            _logManager.Debug($" ** CLUSTER:: Updating settings file after remote node add to cluster, Settings.ClusterConfiguration.Version = {Settings.ClusterConfiguration.Version}");

            // Mongo params
            var mongoServers = new List<string>(mp.Servers);
            // Only the host is appended, with no port.
            mongoServers.Add(address.ToUri().Host);
            mp.Servers = mongoServers.ToArray();

            string connectionString = _mongoConnectionStringBuilder.BuildConnectionString(mp);

            _databaseProuSettings.SetConnectionString(connectionString);
            
            try
            {
                var flexDiskStatus = _flexDiskManager.GetFlexDiskRunningStatus();

                // As in NodeChange, FlexDisk settings are rewritten, and the service is cycled
                // only if it was running; errors are logged and swallowed.
                _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();
                if (flexDiskStatus)
                {
                    _flexDiskManager
                        .StopFlexDiskNtService();
                    _flexDiskManager.StartFlexDiskNtService();
                    _logManager.Info(" ** CLUSTER:: Flexdisk updated and restarted (service was running)");
                }
                else
                {
                    _logManager.Info(" ** CLUSTER:: Flexdisk settings updated (service was not running; not starting)");
                }
            }
            catch (Exception e)
            {
                _logManager.Warn("NC ** CLUSTER:: Flexdisk was unable to update. Reason: " + e.Message);
            }

            // RabbitMQ servers change only when the new node lands in the same group as this node.
            if (Settings.ClusterConfiguration.GetLocalGroupIndex() == groupIndex)
            {
                // Rabbit params
                var rabbitServers = new List<string>(rp.Servers);
                rabbitServers.Add(address.ToUri().Host);
                rp.Servers = rabbitServers.ToArray();

                string mq_connectionString = _messageQueuingConnectionStringBuilder.BuildConnectionString(rp);

                _messageQueuingProuSettings.SetConnectionString(mq_connectionString);
            }

            //do we have a local license server with this connection string in config? update conn str
            var licenseToUpdateConnStrFor = LicenseServerHelpers
                .GetLicenseServersFromMongo(_prouDatabaseManager, _logManager)
                .Where(x => x.ServerAddress.ToLower() == EnvironmentUtility.Fqdn.ToLower()
                && !x.Disabled).FirstOrDefault();
            
            if (licenseToUpdateConnStrFor != null)
                LicenseServerHelpers.SetMongoConnStrForLicenseServer(_logManager, _databaseProuSettings, 
                    licenseToUpdateConnStrFor.ServerAddress, licenseToUpdateConnStrFor.Port, connectionString);

            _logManager.Info(" ** CLUSTER:: *** SAVING SETTINGS - CLUSTER CONFIGURATION UPDATE ***");
            // Save user certificate hash before save/refresh (notifier may broadcast empty hash from old settings)
            var userCertHashBefore = _webServiceManager.Settings.UserCertificateHash;
            _logManager.Debug(" ** CLUSTER:: Preserving UserCertificateHash before save: " + (userCertHashBefore.IsEmpty() ? "(empty)" : userCertHashBefore));
            // Snapshot used to check whether the save below is visible when the settings are read
            // back.
            var globalLastModifiedBeforeSave = _hostProuSettings.DatabaseSettings.GlobalLastModified;
            _hostProuSettings.Save(broadcastUpdates: false);
            
            if (!userCertHashBefore.IsEmpty() && _webServiceManager.Settings.UserCertificateHash.IsEmpty())
            {
                _logManager.Info(" ** CLUSTER:: UserCertificateHash was lost during refresh, restoring: " + userCertHashBefore);
                _webServiceManager.Settings.UserCertificateHash = userCertHashBefore;
                _webServiceManager.Settings.Save(DatabaseKeyName.Current);
            }
            
            var globalLastModifiedAfterSave = _hostProuSettings.DatabaseSettings.GlobalLastModified;
            // If the timestamp did not advance, one refresh after 100 ms is tried, with the same
            // hash guard. If it still has not advanced, that is only logged as an error.
            if (globalLastModifiedAfterSave <= globalLastModifiedBeforeSave)
            {
                _logManager.Info($" ** CLUSTER:: GlobalLastModified did not change after save. Previous: {globalLastModifiedBeforeSave}, Current: {globalLastModifiedAfterSave}. This may indicate a read consistency issue. Retrying refresh...");
                var userCertHashBeforeRetry = _webServiceManager.Settings.UserCertificateHash;
                System.Threading.Thread.Sleep(100);
                _hostProuSettings.DatabaseSettings.RefreshFromDatabase();
                if (!userCertHashBeforeRetry.IsEmpty() && _webServiceManager.Settings.UserCertificateHash.IsEmpty())
                {
                    _logManager.Info(" ** CLUSTER:: UserCertificateHash was lost during retry refresh, restoring: " + userCertHashBeforeRetry);
                    _webServiceManager.Settings.UserCertificateHash = userCertHashBeforeRetry;
                    _webServiceManager.Settings.Save(DatabaseKeyName.Current);
                }
                globalLastModifiedAfterSave = _hostProuSettings.DatabaseSettings.GlobalLastModified;
                if (globalLastModifiedAfterSave <= globalLastModifiedBeforeSave)
                {
                    _logManager.Error($" ** CLUSTER:: GlobalLastModified still not updated after retry. Database save may have failed or there's a replication delay.");
                }
            }
        }


        /// <summary>
        /// Removes address by exact string match from every group, drops groups left empty and
        /// raises Version by one. It then removes every Mongo and RabbitMQ server entry that
        /// contains the host, ignoring case, sets both connection strings and saves the cluster
        /// settings. Example: groups [[A],[B,C]] with A removed become [[B,C]].
        /// </summary>
        private void SettingsUpdateOnRemoteNodeRemove(string address, IMongoConnectionStringParams mp, IRabbitConnectionStringParams rp)
        {
            _logManager.Info(" ** CLUSTER:: Removing remote node '{0}' from configuration".F(address));

            var groupedNodeAddresses = this.Settings.ClusterConfiguration.GroupedNodeAddresses;

            foreach (List<string> nodeList in groupedNodeAddresses)
            {
                var matchingAddress = nodeList.FirstOrDefault(x => x == address);
                _logManager.Debug(" ** CLUSTER:: SettingsUpdateOnRemoteNodeRemove from local GroupedNodeAddresses settings: " + matchingAddress);
                nodeList.Remove(address);
            }

            this.Settings.ClusterConfiguration.GroupedNodeAddresses = groupedNodeAddresses;

            this.Settings.ClusterConfiguration.GroupedNodeAddresses =
                this.Settings.ClusterConfiguration.GroupedNodeAddresses.Where(g => g.Count > 0).ToList();
            
            this.Settings.ClusterConfiguration.Version =
                this.Settings.ClusterConfiguration.Version + 1;

            var hostToRemove = address.ToUri().Host;

            // Mongo params
            var mongoServers = new List<string>(mp.Servers);
            _logManager.Info(" ** CLUSTER:: Listing current DB Servers:");
            foreach (var s in mongoServers)
            {
                _logManager.Info("DB Server: {0}".F(s));
            }
            
            // Substring match on the host, so host:port entries are removed as well.
            mongoServers.RemoveAll(x => x.ContainsIc(hostToRemove));
            _logManager.Info(" ** CLUSTER:: Listing updated DB Servers:");
            foreach (var s in mongoServers)
            {
                _logManager.Info(" ** CLUSTER:: DB Server: {0}".F(s));
            }
            
            mp.Servers = mongoServers.ToArray();

            string connectionString = _mongoConnectionStringBuilder.BuildConnectionString(mp);

            // Rabbit params
            var rabbitServers = new List<string>(rp.Servers);

            _logManager.Info("Listing current MQ Servers:");
            foreach (var s in rabbitServers)
            {
                _logManager.Info(" ** CLUSTER:: MQ Server: {0}".F(s));
            }
            
            rabbitServers.RemoveAll(x => x.ContainsIc(hostToRemove));
            
            _logManager.Info("Listing updated MQ Servers:");
            foreach (var s in rabbitServers)
            {
                _logManager.Info(" ** CLUSTER:: MQ Server: {0}".F(s));
            }
            rp.Servers = rabbitServers.ToArray();

            string mq_connectionString = _messageQueuingConnectionStringBuilder.BuildConnectionString(rp);

            _databaseProuSettings.SetConnectionString(connectionString);
            _messageQueuingProuSettings.SetConnectionString(mq_connectionString);

            this.Settings.Save();
        }

        /// <summary>
        /// Throws RemoteNodeAddException when more than 7 entries are configured, or when two
        /// entries are equal after lower-casing and trimming. Example: two entries that differ only
        /// in case or surrounding spaces fail as duplicates. A standalone node has no entries and
        /// passes.
        /// </summary>
        private void ValidateAddRemoteNodeAttempt()
        {
            var allNodes = Settings.ClusterConfiguration
                ?.GroupedNodeAddresses.SelectMany(g => g).ToList() ?? new List<string>();
            
            if (allNodes.Count > MAX_NODES)
                throw new RemoteNodeAddException($"Exceeded node allocation count: {MAX_NODES}");

            var dup = allNodes
                .GroupBy(x => x.ToLower().Trim())
                .Where(group => group.Count() > 1)
                .Select(group => group.Key).Any();

            if (dup) throw new RemoteNodeAddException("Cannot add duplicate node");
        }

        /// <summary>
        /// Finds the Windows service whose executable path matches mongod.exe, ignoring case, and
        /// restarts it by name. NodeChange and AddRemoteNode call it after changing the connection
        /// string.
        /// </summary>
        private void RestartMongoService()
        {
            var mongoSvc =
                _windowsServiceManager.FindServiceByExecutablePath(new Regex(@"mongod.exe",
                    RegexOptions.IgnoreCase));
            _windowsServiceManager.ReStart(mongoSvc.ServiceName);
        }
    }
}
