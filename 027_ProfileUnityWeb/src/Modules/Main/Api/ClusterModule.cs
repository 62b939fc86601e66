/*
 * Serves a node's cluster-management web API and carries out the join handshake between two nodes.
 * Each handler starts from a success WebMessage, checks authorization, does its work, and replaces
 * the message with an error message if anything throws, so a caller gets a WebMessage back
 * whenever the handler runs to completion. When PostAdd tells this node to join,
 * ConvertToClusterNode reports each stage to the requesting node through the CommunicateWithCaller
 * overloads. Those callbacks land in the requester's GetAddTest, which turns them into signals on
 * the cluster mode manager. Leaving a cluster notifies the first reachable other node before this
 * node is configured as standalone, and GetNodes hides entries matching the static
 * NodesBeingRemoved list.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using System.Net;
using ProfileUnity.Web.Cluster.Proxies;
using ProfileUnity.Web.Exceptions;

using Nancy.ModelBinding;
#endregion

namespace ProfileUnity.Web.Modules.Main.Api
{
    /// <summary>
    ///     Class ClusterModule.
    ///     Implements the <see cref="AuthenticatedApiModule" />
    /// </summary>
    /// <seealso cref="AuthenticatedApiModule" />
    public partial class ClusterModule : AuthenticatedApiModule
    {

        #region Fields

        private readonly IClusterModeManager _clusterModeManager;
        private readonly IClusterProuSettings _clusterProuSettings;

        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IRabbitMqManager _rabbitMqManager;

        /// <summary>
        /// Being static, this single list and its lock are shared by every instance of the module.
        /// GetNodes locks it and drops heartbeat entries whose server string contains one of these
        /// addresses.
        /// </summary>
        private static readonly IList<string> NodesBeingRemoved = new List<string>();
        #endregion

        #region Constructor
        /// <summary>
        ///     Constructor
        /// </summary>
        public ClusterModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager,
            IRoleManager roleManager, IClusterProuSettings clusterProuSettings, IClusterModeManager clusterModeManager,
            IFlexDiskManager flexDiskManager, IRabbitMqManager rabbitMqManager, IHeartBeatMonitor heartBeatMonitor,
            IProuMongoDbHelpers prouMongoDbHelpers, ILicenseManager licenseManager)
            : base(
                logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager,
                roleManager, licenseManager, prouMongoDbHelpers, "cluster")
        {
            _clusterProuSettings = clusterProuSettings;
            _clusterModeManager = clusterModeManager;
            _flexDiskManager = flexDiskManager;
            _rabbitMqManager = rabbitMqManager;
            _heartBeatMonitor = heartBeatMonitor;


            // Every handler is passed to RerouteOrRun as a delegate. Other nodes reach add/test
            // and rabbit/settings through the api/cluster/add/test and api/cluster/rabbit/settings
            // paths used in CommunicateWithCaller and GetGroupRabbitMqSettings.
            Get["add/status"] = o => RerouteOrRun(GetAddStatus);
            Get["add/test"] = o => RerouteOrRun(GetAddTest);

            Get["nodes"] = o => RerouteOrRun(GetNodes);
            Get["activenodes"] = o => RerouteOrRun(GetActiveNodes);
            Get["clustersites"] = o => RerouteOrRun(GetClusterSites);
            Get["rabbit/settings"] = o => RerouteOrRun(GetRabbitSettings);
            Get["licenseservers"] = o => RerouteOrRun(GetLicenseServers);

            Post["nodes/change"] = o => RerouteOrRun(PostNodesChange);
            Post["add"] = o => RerouteOrRun(PostAdd);
            Post["add/request"] = o => RerouteOrRun(PostAddRequest);
            Post["remove/local"] = o => RerouteOrRun(PostRemoveLocal);
            Post["remove/local/request"] = o => RerouteOrRun(PostRemoveLocalRequest);
            Post["remove/remote"] = o => RerouteOrRun(PostRemoveRemote);
            Post["remove/remote/request"] = o => RerouteOrRun(PostRemoveRemoteRequest);
            Post["standalone"] = o => RerouteOrRun(PostStandalone);
            Post["notify/portchange"] = o => RerouteOrRun(PostPortChangeNotify);
        }
        #endregion

        /// <summary>
        /// Returns the migration status the cluster mode manager holds for a joining node. The
        /// address query value is normalized through ToUri, the same way GetAddTest does it. A null
        /// status leaves Tag unset, so the caller still receives a plain success message.
        /// </summary>
        private object GetAddStatus()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();
                var address = Request.Query.address;
                address = ((string)address).ToUri().ToString();

                var pulses = _clusterModeManager.GetClusterMigrationStatus(address);
                if (pulses != null)
                    msg.Tag = pulses;
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Receives the progress callbacks a joining node sends through CommunicateWithCaller,
        /// keyed by that node's normalized address. Absent flags become false through
        /// GetValueOrDefault, so a call with no flag raises no signal but still returns success.
        /// </summary>
        private object GetAddTest()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();
                var address = Request.Query.address;
                address = ((string)address).ToUri().ToString();

                string errorMessage = Request.Query.errorMessage;
                var error = ((bool?)Request.Query.error).GetValueOrDefault();
                var test = ((bool?)Request.Query.test).GetValueOrDefault();
                var confirm = ((bool?)Request.Query.confirm).GetValueOrDefault();
                var restarted = ((bool?)Request.Query.restarted).GetValueOrDefault();

                // At most one signal is raised per call, checked in the order error, test,
                // confirm, restarted. For example, test=true together with confirm=true only calls
                // SignalNodeResponded.
                if (error)
                    _clusterModeManager.SignalNodeAddFailed(address, errorMessage);
                else if (test)
                    _clusterModeManager.SignalNodeResponded(address);
                else if (confirm)
                    _clusterModeManager.SignalNodeAdded(address);
                else if (restarted)
                    _clusterModeManager.SignalNodeRestarted(address);

            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Lists heartbeat data as grid results. The summary is a collection of groups, each a list
        /// of node entries, and entries for nodes currently being removed are taken out first.
        /// </summary>
        private object GetNodes()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();
                var pulses = _heartBeatMonitor.GetClusterSummary();

                // The lock keeps the shared static list from changing during the scan. Each group
                // loses at most one entry per address being removed, because FirstOrDefault picks
                // only the first server string that contains that address.
                lock (NodesBeingRemoved)
                {
                    foreach (var beingRemoved in NodesBeingRemoved)
                    {
                        foreach (var node in pulses)
                        {
                            var currentProcessing = node.FirstOrDefault(x => x.Server.Contains(beingRemoved));
                            if (currentProcessing != null)
                                node.Remove(currentProcessing);
                        }
                    }
                }


                // pulses.Count here is the number of groups, not the number of node entries.
                var response = WrapGridResults(pulses, 1, -1, pulses.Count);
                msg.Tag = response;
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        private object GetActiveNodes()
        {
            var msg = CreateSuccessMessage();

            // Without a cluster configuration, this returns a one-item list holding the local FQDN
            // instead of reading heartbeats.
            if (_clusterProuSettings.ClusterConfiguration == null)
            {
                msg.Tag = new List<string> { EnvironmentUtility.Fqdn };
                return msg;
            }

            try
            {
                ThrowErrorIfNotAuthorized();
                // The HashSet keeps a server that appears in several groups only once.
                var nodes = new HashSet<string>();
                var pulses = _heartBeatMonitor.GetClusterSummary();
                foreach (var cluster in pulses)
                {

                    foreach (var node in cluster)
                        nodes.Add(node.Server);

                }

                msg.Tag = nodes;

            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Gets Cluster Sites for Cluster Membership Management
        /// </summary>
        /// <returns></returns>
        private object GetClusterSites()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();

                if (_clusterProuSettings.ClusterConfiguration == null)
                {
                    msg.Tag = new List<string> { "Default" };
                    return msg;
                }

                var listofformattedsitenames = new List<string>();

                var sites = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses;

                for (int site = 0; site < sites.Count(); site++)
                {
                    listofformattedsitenames.Add(FormatSiteHosts(sites, site));
                }

                msg.Tag = listofformattedsitenames;
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }

            return msg;
        }


        public static string FormatSiteHosts(List<List<string>> groupedNodeAddresses, int site)
        {
            // site is a zero-based index into the group list; a value outside the list makes the
            // List indexer throw.
            var nodeAddresses = groupedNodeAddresses[site];

            if (nodeAddresses.Count() > 1)
            {
                // Each address becomes a token list, so the comparisons below work on whole
                // host-name parts rather than on single characters.
                var listsOfTokens = nodeAddresses.Select(a => TokenizeURL(a)).ToList();

                // Drops the first token from every list while all lists are non-empty and start
                // with the same string (ordinal, case-sensitive). The loop stops as soon as any
                // list runs out, so identical addresses shrink to empty lists and end up as empty
                // strings.
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.First() == listsOfTokens[0].First()))
                {
                    listsOfTokens = listsOfTokens.Select(a => a.Skip(1).ToList()).ToList();
                }

                // reverse our comparison. strip matching tokens from the end if possible.
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.Last() == listsOfTokens[0].Last()))
                {
                    // Same as the prefix pass but from the end. In the example, "8000", ":",
                    // "local", ".", "corp" and "." go in turn, leaving ["pu-a"] and ["pu-b"].
                    listsOfTokens = listsOfTokens.Select(a => a.Take(a.Count() - 1).ToList()).ToList();
                }

                // clean up and put list back together.
                nodeAddresses = listsOfTokens.Select(a => a.JoinToString("")).ToList();
            }

            // The label number is the zero-based index plus one, and the shortened addresses are
            // joined with ", ".
            return "Site " + (site + 1) + ": " + nodeAddresses.JoinToString(", ");
        }

        /// <summary>
        /// Splits a string so that each run of name characters is one token and every other
        /// character is a token of its own. For example, "a.b:80" gives ["a", ".", "b", ":", "80"].
        /// Because wasAlphaNum starts as true, a string that begins with a separator gets a leading
        /// "" token, and an empty string gives [""].
        /// </summary>
        public static List<string> TokenizeURL(string url)
        {
            var listofTokens = new List<string>();
            var currentToken = "";
            bool wasAlphaNum = true;
            foreach (char ch in url)
            {
                var isAlphaNum = IsNameChar(ch);
                // A name character extends the current token only when the previous character was
                // also one. A separator, or a name character after a separator, closes the current
                // token and starts a new one.
                if (isAlphaNum && wasAlphaNum)
                    currentToken += ch;
                else
                {
                    listofTokens.Add(currentToken);
                    currentToken = ch.ToString();
                }
                wasAlphaNum = isAlphaNum;
            }

            // The last token is added after the loop, so the list always has at least one element.
            listofTokens.Add(currentToken);

            return listofTokens;
        }

        /// <summary>
        /// Name characters are letters and digits as char.IsLetterOrDigit defines them, plus '-',
        /// so hyphenated host names such as "pu-a" stay one token.
        /// </summary>
        private static bool IsNameChar(char ch)
        {
            if (char.IsLetterOrDigit(ch))
                return true;
            return ch == '-';
        }


        /// <summary>
        /// Supplies this node's RabbitMQ cookie and machine name. GetGroupRabbitMqSettings on
        /// another node of the same group reads them from here.
        /// </summary>
        private object GetRabbitSettings()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();

                var cookie = _rabbitMqManager.GetCookie();
                var name = _rabbitMqManager.GetMachineName();
                LogManager.Debug("*** ClusterModule::GetRabbitSettings: Name: {0}", name);
                msg.Tag = new RabbitMqSettings
                {
                    Cookie = cookie,
                    MachineName = name
                };
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Returns the license server addresses read from Mongo through LicenseServerHelpers.
        /// </summary>
        private object GetLicenseServers()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();
                var servers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true);
                msg.Tag = servers;
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }


        /// <summary>
        /// Applies a cluster change reported by another node. Both the address query value and
        /// Windows credentials are required. The address is normalized and only logged, while the
        /// bound body's Update, NodeAddress and Certificates go to NodeChange.
        /// </summary>
        private object PostNodesChange()
        {
            var msg = CreateSuccessMessage();
            try
            {
                LogManager.Info(" ** CLUSTER:: PostNodesChange entry.");
                ThrowErrorIfNotAuthorized();
                var body = this.Bind<ClusterNodeChanges>();

                string address = Request.Query.address;
                if (address.IsEmpty())
                    throw new ClusterModeException("Need to know which machine notified us of changes to cluster.");

                address = address.ToUri().ToString();

                var creds = GetCurrentCredentials() as IWindowsCredentials;
                if (creds == null)
                    throw new InvalidCredentialException("Windows credentials are needed.");

                LogManager.Info($" ** CLUSTER:: Notified to rebuild connection string via {body.Update} and certificates by user '{creds.Username}' on machine '{address}', nodeaddress: {body.NodeAddress}.");

                _clusterModeManager.NodeChange(body.Update, body.NodeAddress, body.Certificates);
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }

            return msg;
        }

        /// <summary>
        /// Handles a request for this node to join a cluster. After validation,
        /// ConvertToClusterNode is started through ThreadUtility.Start. This response only says the
        /// request was accepted; the join's outcome is reported through callbacks to
        /// body.RequestAddress.
        /// </summary>
        private object PostAdd()
        {
            var msg = CreateSuccessMessage();

            try
            {

                ThrowErrorIfNotAuthorized();

                var body = this.Bind<RemoteNodeClusterConfigurationSetup>();

                // This query value becomes remoteNodeAddress in ConvertToClusterNode, and that is
                // the address this node reports as its own in every callback to the requester.
                string address = Request.Query.address;
                if (address.IsEmpty())
                    throw new ClusterModeException("Need to know which machine requested us to be added into cluster.");

                address = address.ToUri().ToString();

                // The session's Windows credentials are captured here and reused for every later
                // callback and remote call of the join.
                var creds = GetCurrentCredentials() as IWindowsCredentials;
                if (creds == null)
                    throw new InvalidCredentialException("Windows credentials are needed.");

                LogManager.Info(" ** CLUSTER:: Notified to become a cluster node by user '{0}' on machine '{1}'.", creds.Username, body.RequestAddress);
                ThreadUtility.Start<RemoteNodeClusterConfigurationSetup, string, IWindowsCredentials>(ConvertToClusterNode, body, address, creds);
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }

            return msg;

        }

        /// <summary>
        /// Asks the node at the address query value to join this cluster in the group given by
        /// groupIndex, then deploys client settings through this server's own API. If the
        /// deployment throws, the response is an error even though RequestClusterJoin has already
        /// returned.
        /// </summary>
        private object PostAddRequest()
        {
            var msg = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();

                string address = Request.Query.address;
                // A groupIndex that converts to null, for example when it is absent, becomes 0,
                // the first group.
                int groupIndex = StringExtensions.ToNullableInt(Request.Query.groupIndex.Value) ?? 0;

                if (address.IsEmpty())
                    throw new ClusterModeException("Need to know which machine we are requesting to join cluster.");

                var creds = GetCurrentCredentials() as IWindowsCredentials;
                if (creds == null)
                    throw new InvalidCredentialException("Windows credentials are needed.");

                // The raw address is logged, but the normalized form is what RequestClusterJoin
                // receives.
                var val = address.ToUri().ToString();
                LogManager.Info("Telling remote node '" + address + "' to join cluster.");
                _clusterModeManager.RequestClusterJoin(creds, val, groupIndex);
                DeployClientSettings(creds);
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }

            return msg;
        }

        /// <summary>
        /// Leaves the cluster. NotifyClusterOfRemoval runs first because it reads the current node
        /// list from the cluster configuration. If it throws (for example, without Windows
        /// credentials), ConfigureAsStandalone is skipped and an error message is returned.
        /// </summary>
        private object PostRemoveLocalRequest()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();

                LogManager.Info("Removing self from cluster...");
                NotifyClusterOfRemoval();
                _clusterModeManager.ConfigureAsStandalone();
            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }
            return msg;
        }

        /// <summary>
        /// Reads no query or body; it only restarts the internal services through the cluster mode
        /// manager.
        /// </summary>
        private object PostPortChangeNotify()
        {
            var msg = CreateSuccessMessage();
            try
            {
                ThrowErrorIfNotAuthorized();

                _clusterModeManager.RestartInternalServices();

            }
            catch (Exception ex)
            {
                msg = CreateErrorMessage(ex);
            }

            return msg;
        }

        /// <summary>
        /// Calls this server's own deploy/profilediskconfiguration endpoint with the caller's
        /// Windows credentials, authenticating first. The address query value is this server's base
        /// URI. The reply is only logged: a Failure response does not throw, but transport or
        /// authentication errors propagate to PostAddRequest.
        /// </summary>
        private void DeployClientSettings(IWindowsCredentials creds)
        {
            using (var wc = new CookieWebClient())
            {
                string uri = WebServiceManager.BaseUri.ToString();
                LogManager.Info("Calling deploy/profilediskconfiguration, address: " + uri);
                wc.BaseAddress = uri;
                wc.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                wc.Authenticate("authenticate");

                wc.QueryString.Add("address", uri);
                wc.Headers["Content-type"] = "application/json";

                var resp = wc.UploadString("api/server/deploy/profilediskconfiguration", "POST", "");
                var msg = resp.ParseJson<WebMessage>(false);
                LogManager.Info($@"ClusterModule::DeployClientSettings-> {msg.WebMessageType} - {msg.Message}");
            }
        }

        /// <summary>
        /// Prepares this node for removal and tells one other cluster node about it. Windows
        /// credentials are required up front, and their absence throws before anything else
        /// happens.
        /// </summary>
        private void NotifyClusterOfRemoval()
        {

            var creds = GetCurrentCredentials() as IWindowsCredentials;

            if (creds == null)
            {
                LogManager.Debug($@"NCoR: creds null: {(creds == null)}");
                throw new InvalidCredentialException("Windows credentials are needed.");
            }

            // make sure this node stops rabbit prior to removal.
            try
            {
                // A failure to stop RabbitMQ is only logged as a warning, so the notification
                // below still runs.
                if (_rabbitMqManager.IsRabbitInstalled())
                {
                    LogManager.Info("Stopping RabbitMQ App locally so the cluster can remove this machine.");
                    _rabbitMqManager.Stop(false);
                    _clusterModeManager.RabbitMqStopApp();
                }
            }
            catch (Exception ex)
            {
                LogManager.Warn(NonTranslateRes.ClusterMessageFailedToStopLocalRabbitMqApp);
                LogManager.Warn(ex,"Notify cluster removed");
            }


            string localAddress = WebServiceManager.BaseUri.ToString();

            // Every group's addresses are flattened into one sequence, and this node's own base
            // URI is skipped using a case-insensitive comparison. Nodes are tried in configuration
            // order. The loop stops at the first notification that does not throw. If every node
            // fails, only warnings are logged and the method returns normally, so
            // PostRemoveLocalRequest still goes on to ConfigureAsStandalone.
            var servers = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g);
            foreach (var address in servers.Where(n => !n.EqualsIc(localAddress)))
            {
                LogManager.Debug("Contacting this node of removal: {0}".F(address));

                try
                {
                    _clusterModeManager.NotifyClusterOfRemoval(creds, address, localAddress);
                    break; // <-- This is done, and we can just exit.
                }
                catch (Exception ex)
                {
                    LogManager.Warn("Failed to contact this node for removal: {0}".F(address));
                    LogManager.Warn(ex);
                }
            }
        }

        /// <summary>
        /// Shorthand for a plain progress callback: with the default testOnly true it sends "test",
        /// and with false it sends "confirm".
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds,
            bool testOnly = true)
        {
            CommunicateWithCaller(callerAddress, remoteAddress, creds, testOnly, false, false);
        }

        /// <summary>
        /// Sends one progress callback to the requester's add/test endpoint and repeats until that
        /// endpoint answers Success. Each attempt builds a fresh client, authenticates, and sets
        /// the address query value to remoteAddress so the requester can match the callback to this
        /// node.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds,
            bool testOnly, bool restarted, bool error, string errorMessage = "")
        {
            WebMessage msg;
            // With a 15 second pause before every attempt after the first, the eight attempts
            // allowed to loop wait 8 × 15 = 120 seconds in total before the ninth starts.
            // Thread.Sleep blocks the calling thread for the whole wait.
            var retryWaitNoSecs = 15;
            int retry = 0;
            do
            {
                if (retry > 0)
                {
                    LogManager.Info(string.Format(" ** CLUSTER:: Waiting {0} seconds before re-sending callback err: {1}, restarted:{2}, testonly: {3}", retryWaitNoSecs,error,restarted,testOnly));
                    System.Threading.Thread.Sleep(retryWaitNoSecs * 1000);
                }

                using (var wc = new CookieWebClient())
                {
                    wc.BaseAddress = callerAddress;
                    wc.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                    wc.Authenticate("authenticate");

                    wc.QueryString.Add("address", remoteAddress);

                    // Flag precedence mirrors GetAddTest: an error wins over restarted, and
                    // restarted wins over test/confirm.
                    if (error)
                    {
                        wc.QueryString.Add("error", "true");
                        wc.QueryString.Add("errormessage", errorMessage);
                    }
                    else if (restarted)
                    {
                        LogManager.Info("-> Restarted and Finished sent");
                        wc.QueryString.Add("restarted", "true");
                    }

                    else
                    {
                        wc.QueryString.Add(testOnly ? "test" : "confirm", "true");
                    }

                    // Exceptions from Authenticate, DownloadString or ParseJson are not caught
                    // here, so they leave the method at once without further attempts.
                    var r = wc.DownloadString("api/cluster/add/test");
                    msg = r.ParseJson<WebMessage>(false);

                    LogManager.Info(string.Format(" ** CLUSTER:: Attempt to callback resulted in: {0}, {1}", msg.WebMessageType, msg.Message));

                    // Once retry reaches 8 (the ninth attempt), this throws
                    // CallbackFailedException carrying that reply's message, after the reply has
                    // been logged.
                    if (retry > 7)
                    {
                        var ex = new CallbackFailedException("Caller failed to accept communication with error: " + msg.Message);
                        throw ex;
                    }
                }
                // The do-while condition makes Success the only way to leave the loop normally.
                retry++;
            } while (msg.WebMessageType != WebMessageType.Success);
        }

        /// <summary>
        /// Sends certificate data to the requester's api/server/certificate/add endpoint as JSON of
        /// a RemoteNodeClusterConfigurationSetup with only Certificates set. It retries every 15
        /// seconds until the reply is Success.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds,
            byte[][] data)
        {
            var retryWaitNoSecs = 15;
            int retry = 0;
            WebMessage msg;

            do
            {
                if (retry > 0)
                {
                    LogManager.Info(" ** CLUSTER:: Waiting 15 seconds before re-sending certificates");
                    System.Threading.Thread.Sleep(retryWaitNoSecs * 1000);
                }
                using (var wc = new CookieWebClient())
                {
                    wc.BaseAddress = callerAddress;
                    wc.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                    wc.Authenticate("authenticate");

                    wc.QueryString.Add("address", remoteAddress);
                    wc.Headers["Content-type"] = "application/json";

                    var rnccs = new RemoteNodeClusterConfigurationSetup
                    {
                        Certificates = data
                    };

                    var json = rnccs.ToJson();
                    try
                    {
                        // Upload or parse exceptions are caught here, unlike in the progress
                        // overload. Authenticate above is outside this try, so its exceptions
                        // still propagate immediately.
                        var r = wc.UploadString("api/server/certificate/add", "POST", json);
                        msg = r.ParseJson<WebMessage>(false);
                    }
                    catch (Exception ex)
                    {
                        // While retry is 7 or less, a failed call sets msg to null so the loop
                        // condition repeats it. On the ninth attempt, the exception is turned into
                        // a Failure message for the error text.
                        if(retry > 7)
                            msg = new WebMessage { WebMessageType = WebMessageType.Failure, Message = ex.Message + " " + ex.InnerException };
                        else
                        {
                            msg = null;
                            LogManager.Info(string.Format(" ** CLUSTER:: Exception calling api/server/certificate/add. Attempt {0} or 8",retry+1));
                        }
                    }

                    // On the ninth attempt, the user name and domain are appended to the message
                    // and CallbackFailedException is thrown.
                    if (retry > 7)
                    {
                        msg.Message = msg.Message + Environment.NewLine + creds.Username + " " + creds.Domain;
                        var ex = new CallbackFailedException("Caller failed to communicate certificates: " + msg.Message);
                        throw ex;
                    }
                }
                retry++;
            } while ((msg == null || (msg.WebMessageType != WebMessageType.Success)));
        }

        /// <summary>
        /// Sends the license server addresses to the requester's
        /// api/server/licensing/serveraddresses/add endpoint. It uses the same retry scheme as the
        /// certificate overload: a 15 second wait, null msg on caught exceptions, and a throw on
        /// the ninth attempt.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds,
            LicenseServerContactAddress[] servers)
        {
            var retryWaitNoSecs = 15;
            int retry = 0;
            WebMessage msg;

            do
            {
                if (retry > 0)
                {
                    LogManager.Info(" ** CLUSTER:: Waiting 15 seconds before re-sending license addresses");
                    System.Threading.Thread.Sleep(retryWaitNoSecs * 1000);
                }
                using (var wc = new CookieWebClient())
                {
                    wc.BaseAddress = callerAddress;
                    wc.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                    wc.Authenticate("authenticate");

                    wc.QueryString.Add("address", remoteAddress);
                    wc.Headers["Content-type"] = "application/json";

                    var rnccs = new RemoteNodeClusterConfigurationSetup
                    {
                        LicenseServers = servers
                    };

                    var json = rnccs.ToJson();
                    // The full JSON body, including every license server address, is written to
                    // the debug log on each attempt.
                    LogManager.Debug(" ** CLUSTER:: Re-sending license addresses to caller: " + json);

                    try
                    {
                        var r = wc.UploadString("api/server/licensing/serveraddresses/add", "POST", json);
                        msg = r.ParseJson<WebMessage>(false);
                    }
                    catch (Exception ex)
                    {
                        if (retry > 7)
                            msg = new WebMessage { WebMessageType = WebMessageType.Failure, Message = ex.Message + " " + ex.InnerException };
                        else
                        {
                            msg = null;
                            LogManager.Info(string.Format(" ** CLUSTER:: Exception calling api/server/licensing/serveraddresses/add. Attempt {0} or 8", retry+1));
                        }
                    }

                    if (retry > 7)
                    {
                        msg.Message = msg.Message + Environment.NewLine + creds.Username + " " + creds.Domain;
                        var ex = new CallbackFailedException("Caller failed to communicate certificates: " + msg.Message);
                        throw ex;
                    }
                }
                retry++;
            } while ((msg == null || (msg.WebMessageType != WebMessageType.Success)));
        }

        /// <summary>
        /// Fills the proxy's RabbitMQ cookie and machine name for the group that contains
        /// thisAddress. A group with only this node uses local values, and a larger group fetches
        /// them from its other members.
        /// </summary>
        [Obsolete("For ProU versions 6.8.5 and newer, Rabbit functionality has become opsolete.")]
        private void GetGroupRabbitMqSettings(RemoteNodeClusterConfigurationSetup proxy, string thisAddress, IWindowsCredentials creds)
        {
            // List.Contains is an exact, case-sensitive match on the address string. A node
            // missing from every group throws ClusterModeException.
            var group = proxy.GroupedNodeAddresses.FirstOrDefault(g => g.Contains(thisAddress));
            if (group == null)
                throw new ClusterModeException("Configuration invalid: Don't know which group this node belongs in.");

            if (group.Count == 1)
            {
                proxy.RabbitMqCookie = _rabbitMqManager.GetCookie();
                proxy.RabbitMqMachineName = _rabbitMqManager.GetMachineName();
            }
            else
            {
                // The loop does not stop after a success, so the last member that answers
                // correctly supplies the values. Members that fail are logged at debug level only.
                // If none succeed, the proxy keeps whatever cookie and machine name it already
                // held.
                foreach (var address in group)
                {
                    try
                    {
                        if (thisAddress.EqualsIc(address))
                            continue;

                        using (var wc = new CookieWebClient())
                        {
                            wc.BaseAddress = address.ToUri().ToString();
                            wc.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                            wc.Authenticate("authenticate");

                            var r = wc.DownloadString("api/cluster/rabbit/settings");
                            var msg = r.ParseJson<WebMessage<RabbitMqSettings>>(false);
                            var tag = msg.Tag;

                            // A reply counts only if it is Success and carries a non-empty cookie
                            // and machine name. Anything else throws into the catch below and
                            // moves on to the next member.
                            if (msg.WebMessageType != WebMessageType.Success || tag == null || tag.Cookie.IsEmpty() || tag.MachineName.IsEmpty())
                            {
                                throw new CallbackFailedException("Failed to retrieve Rabbit Settings: {0}".F(msg.Message));
                            }

                            proxy.RabbitMqCookie = tag.Cookie;
                            proxy.RabbitMqMachineName = tag.MachineName;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManager.Debug(ex, "Could not retrieve Rabbit Settings from : {0}".F(address));
                    }
                }
            }
        }

        /// <summary>
        /// Runs the joining side of the handshake in order. It confirms it can reach the requester,
        /// refuses if this host is already in a multi-node cluster, subscribes for the Mongo
        /// restart, gathers RabbitMQ settings, and hands the proxy with its callback delegates to
        /// JoinToCluster. Any exception along the way is reported to the requester as an error
        /// callback.
        /// </summary>
        private void ConvertToClusterNode(RemoteNodeClusterConfigurationSetup proxy, string remoteNodeAddress,
            IWindowsCredentials creds)
        {
            // Each action captures proxy.RequestAddress, remoteNodeAddress and creds, so every
            // callback reaches the same requester with the same identity and credentials.
            Action tellCallerWejustTested = () =>
            {
                LogManager.Info(" ** CLUSTER:: Telling caller we can communicate back.");

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds);
            };

            Action communicateNodeTransformation = () =>
            {
                LogManager.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' we restarted MongoDB.");

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, testOnly: false);
            };

            Action tellCallerAlreadyClustered = () =>
            {
                LogManager.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' error response.");

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds,
                    testOnly: false, restarted: false, error: true,
                    errorMessage: "This node already belongs to a cluster with more than 1 node.");
            };

            Action tellCallerAlreadyRestartedAndGood = () =>
            {
                LogManager.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' we finished transformation and restarting.");

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds,
                    testOnly: false, restarted: true, error: false);
            };

            Action<byte[][]> tellCallerCertificates = cert =>
            {
                LogManager.Info(" ** CLUSTER:: Sending certificates to caller " + proxy.RequestAddress);

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, cert);
            };

            Action<LicenseServerContactAddress[]> tellCallerLicenseServers = servers =>
            {
                LogManager.Info(" ** CLUSTER:: Sending license servers to caller " + proxy.RequestAddress);

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, servers);
            };

            // The handler is declared as null first so the lambda can refer to itself and
            // unsubscribe on its first call. It therefore sends the confirm callback at most once
            // per join, and any error from that callback is only logged.
            EventHandler mongoRestartHandler = null;

            mongoRestartHandler = (sender, args) =>
            {
                try
                {
                    _clusterModeManager.MongoRestart -= mongoRestartHandler;
                    communicateNodeTransformation();
                }
                catch (Exception ex)
                {
                    LogManager.Error(ex,"Conv to cluster");
                }
            };

            try
            {
                // If this first callback throws, the catch below tries to send an error callback
                // to the same address.
                tellCallerWejustTested();

                LogManager.Info(" ** CLUSTER:: Checking if node transformation needed...");
                var remoteHost = remoteNodeAddress.ToUri().Host;
                // Without a cluster configuration the node list is empty, so the already-clustered
                // check never applies.
                var allNodes = _clusterProuSettings.ClusterConfiguration?.GroupedNodeAddresses
                    .SelectMany(g => g) ?? new List<string>();
                if (allNodes.Count() > 1 && allNodes.Any(x => remoteHost.EqualsIc(x.ToUri().Host)))
                {
                    LogManager.Info(" ** CLUSTER:: This node already belongs to a cluster with more than 1 node.");

                    tellCallerAlreadyClustered();
                    return;
                }

                // The subscription is made before JoinToCluster runs, so the restart handler is
                // already registered when the join starts.
                _clusterModeManager.MongoRestart += mongoRestartHandler;


                if(_rabbitMqManager.IsRabbitInstalled())
                    GetGroupRabbitMqSettings(proxy, remoteNodeAddress, creds);

                // JoinToCluster receives these delegates on the proxy; through them it can report
                // the finished transformation, certificates and license servers back to the
                // requester.
                proxy.FinishedTransformation = tellCallerAlreadyRestartedAndGood;
                proxy.SendCerts = tellCallerCertificates;
                proxy.SendLicenseServers = tellCallerLicenseServers;
                _clusterModeManager.JoinToCluster(proxy);
            }
            catch (Exception ex)
            {
                // The nested try keeps a failure to deliver the error callback from escaping this
                // background method; both failures end up in the log.
                LogManager.Error(ex,"Conv to cluster 2");
                // always let caller know outstanding failure.
                try
                {
                    LogManager.Info("Letting the caller know we have failed transformation.");
                    CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds,
                        testOnly: false, restarted: false, error: true, errorMessage: ex.Message);
                }
                catch (Exception anotherEx)
                {
                    LogManager.Error("Couldn't let caller know that this node failed to convert.");
                    LogManager.Error(anotherEx,"Conv to cluster 3");
                }
            }
        }
    }
}
