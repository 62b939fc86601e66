/*
 * Runs the cluster-management HTTP API for a node: admin-only endpoints report join status, list
 * nodes, active servers and sites, return RabbitMQ and license-server settings, and drive joining
 * and leaving the cluster. Joining is a conversation between two nodes. The node asked to join
 * runs ConvertToClusterNode through ThreadUtility.Start, which calls back into the requesting
 * node's add/test and add/confirm endpoints with retries and pushes certificates and
 * license-server addresses. add/confirm accepts the joining node's local-settings JSON only when
 * an HMAC over its normalized form matches, then stores a sanitized copy under a per-machine key.
 * Every endpoint reports failures inside the returned WebMessage. The endpoints share the injected
 * managers, the current ClusterConfiguration and the static NodesBeingRemoved list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Web;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model.Cluster;
using ProfileUnity.AspNet.Model.Server.Certificate;
using ProfileUnity.Cloud;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;

namespace ProfileUnity.AspNet.Controllers.Api
{
    /// <summary>
    /// Manage cluster configuration.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    // ReSharper disable once MissingXmlDoc
    public class ClusterController : ApiControllerBase
    {
        /// <summary>
        /// Injected services, read directly by the endpoints. The join helpers also capture them in
        /// lambdas that ConvertToClusterNode hands to the cluster mode manager, so these services
        /// are used after the request that started a join has returned.
        /// </summary>
        private readonly IClusterModeManager _clusterModeManager;
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Inject objects into controller.
        /// </summary>
        /// <param name="clusterModeManager">Cluster Mode Manager</param>
        /// <param name="clusterProuSettings">Cluster settings</param>
        /// <param name="flexDiskManager">Flex Disk access objects.</param>
        /// <param name="heartBeatMonitor">Heart beat access objects.</param>
        // ReSharper disable once TooManyDependencies
        public ClusterController(IClusterModeManager clusterModeManager, IClusterProuSettings clusterProuSettings,
            IFlexDiskManager flexDiskManager, IHeartBeatMonitor heartBeatMonitor, ILogManager logManager, 
            IProuDatabaseManager prouDatabaseManager, IRabbitMqManager rabbitMqManager, IRoleManager roleManager, 
            ISessionManager sessionManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            // Only the seven cluster services are stored here; the logger, role, session and
            // message-factory services go to ApiControllerBase, which supplies _logger,
            // RequiresClaims and the success and error message helpers used throughout.
            _clusterModeManager = clusterModeManager;
            _clusterProuSettings = clusterProuSettings;
            _flexDiskManager = flexDiskManager;
            _heartBeatMonitor = heartBeatMonitor;
            _prouDatabaseManager = prouDatabaseManager;
            _rabbitMqManager = rabbitMqManager;
            _webServiceManager = webServiceManager;
        }

        /// <summary>
        /// Cluster Addition Status
        /// </summary>
        /// <param name="address">Address</param>
        /// <returns>Web Message.</returns>
        [HttpGet("add/status")]
        public WebMessage GetAddStatus([FromQuery]string address)
        {
            // RequiresClaims runs before the try block, so anything it throws is not turned into
            // an error WebMessage by this method's catch.
            RequiresClaims(new[] { "admin" });

            // Each endpoint starts with a success message and swaps it for CreateErrorMessage when
            // an exception is caught, so failures reach the client in the reply body rather than
            // as a thrown exception.
            WebMessage message = CreateSuccessMessage();

            try
            {
                // Normalizes the address to the ToUri().ToString() form, the same form GetAddTest
                // and PostAddConfirm pass to the cluster mode manager, so a status recorded during
                // a join is looked up under a matching key.
                string uriString = address.ToUri().ToString();

                IClusterMigrationStatus status = _clusterModeManager.GetClusterMigrationStatus(uriString);

                // When the manager has no migration status for the address, Tag stays unset and
                // the reply is still a success.
                if (status != null)
                {
                    message.Tag = status;
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }


        /// <summary>
        /// Cluster Addition Test [DEV]
        /// </summary>
        /// <param name="address">Address</param>
        /// <param name="errorMessage">Error Message</param>
        /// <param name="error">Error</param>
        /// <param name="test">Test</param>
        /// <param name="confirm">Confirm</param>
        /// <param name="restarted">Restarted</param>
        /// <returns>Web Message.</returns>
        [HttpGet("add/test")]
        public WebMessage GetAddTest([FromQuery]string address,[FromQuery] string errorMessage,[FromQuery] bool? error, [FromQuery] bool? test,
            [FromQuery] bool? confirm, [FromQuery] bool? restarted)
        {
            RequiresClaims(new[] { "admin" });

            WebMessage message = CreateSuccessMessage();

            try
            {
                // Callers from CommunicateWithCaller send the joining node's address, which is
                // normalized here the same way GetAddStatus normalizes it before the lookup.
                string uriString = address.ToUri().ToString();

                // Flags that are absent from the query string bind as null and are treated as
                // false.
                if (error == null)
                {
                    error = false;
                }

                if (test == null)
                {
                    test = false;
                }

                if (confirm == null)
                {
                    confirm = false;
                }

                if (restarted == null)
                {
                    restarted = false;
                }

                // Only the first true flag is acted on, checked in the order error, test, confirm,
                // restarted; with no flag set the call does nothing and still succeeds.
                // CommunicateWithCaller sends exactly one of these flags on each request.
                if (error.Value)
                {
                    _clusterModeManager.SignalNodeAddFailed(uriString, errorMessage);
                }
                else if (test.Value)
                {
                    _clusterModeManager.SignalNodeResponded(uriString);
                }
                else if(confirm.Value)
                {
                    _clusterModeManager.SignalNodeAdded(uriString);
                }
                else if (restarted.Value)
                {
                    _clusterModeManager.SignalNodeRestarted(uriString);
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }


        /// <summary>
        /// Confirm node addition with local settings (JSON query from remote node)
        /// </summary>
        /// <param name="request">Contains address to generated certificate, machine name, and local settings.</param>
        /// <returns>Web Message.</returns>
        [HttpPost("add/confirm")]
        public WebMessage PostAddConfirm([FromBody] ClusterAddConfirmRequest request)
        {
            RequiresClaims(new[] { "admin" });

            WebMessage message;
            try
            {
                // The checks below run in order: presence, length, HTTPS prefix, URI parsing,
                // membership or pending-add status, then a loopback or private host check. Any one
                // of them failing throws ClusterModeException, so SignalNodeAdded at the end is
                // never reached.
                message = CreateSuccessMessage();

                // Validate address
                if (request?.Address == null || request.Address.Trim().Length == 0)
                {
                    throw new ClusterModeException("Address is required.");
                }

                // The trimmed string is what IsNodeBeingAdded receives, while
                // GetAddConfirmKeyForNode and SignalNodeAdded receive u.ToString(), the parsed URI
                // form.
                var address = request.Address.Trim();
                if (address.Length > 2048)
                {
                    throw new ClusterModeException("Address is too long.");
                }

                if (!address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ClusterModeException("Address must use HTTPS scheme.");
                }

                // Validate URI
                Uri u;
                try
                {
                    // Only UriFormatException and ArgumentException are wrapped with a friendlier
                    // message; any other exception from ToUri falls through to the outer catch
                    // unchanged.
                    u = address.ToUri();
                }
                catch (Exception ex) when (ex is UriFormatException or ArgumentException)
                {
                    throw new ClusterModeException("Address is not a valid URI.", ex);
                }

                _logger.Debug(" ** CLUSTER:: Begin GetLicensingCertificateForExport for " + u.Scheme + " " + u.Host);

                // Local guard: scheme must be HTTPS and node must be a known cluster member
                // (target existing node) or a pending-add address (new node joining).
                if (u.Scheme != Uri.UriSchemeHttps || (!IsApprovedClusterNode(u.Host) && !_clusterModeManager.IsNodeBeingAdded(address)))
                {
                    throw new ClusterModeException("Address must be an approved HTTPS cluster node.");
                }

                // Reject localhost and private/loopback IPs using shared helper
                if (ClusterSecurityUtility.IsLoopbackOrPrivateHost(u.Host))
                {
                    throw new ClusterModeException("Address must not be localhost or a private/loopback IP.");
                }

                // Hostname and node identity
                string host = u.Host;
                // We'll key-store local settings using the provided machine name if available; otherwise, use the address host
                string machineForKey = !string.IsNullOrWhiteSpace(request.MachineName) ? request.MachineName.Trim() : host;

                // Local settings are optional. When none are sent, no signature is checked or
                // required, nothing is stored, and the node is still signaled as added below.
                if (!string.IsNullOrWhiteSpace(request.LocalSettings))
                {
                    _logger.Debug(
                        $" ** CLUSTER:: PostAddConfirm (receiver): LocalSettings length={request.LocalSettings?.Length ?? 0}, fingerprint={ClusterSecurityUtility.GetDebugFingerprint(request.LocalSettings)}, signature length={request.LocalSettingsSignature?.Trim()?.Length ?? 0}");

                    // Validate, normalize, and integrity-protect the settings payload
                    // Canonicalize using NormalizeForHmac (UTF-8 no BOM) to match signature and database write
                    string normalized;
                    try
                    {
                        // The HMAC is computed over this canonical form instead of the raw request
                        // text, so whitespace or encoding differences that NormalizeForHmac
                        // removes do not break the signature.
                        normalized = LocalSettingsValidator.NormalizeForHmac(request.LocalSettings);

                        _logger.Debug(
                            $" ** CLUSTER:: PostAddConfirm (receiver): NormalizeForHmac succeeded, canonical length={normalized?.Length ?? 0}, fingerprint={ClusterSecurityUtility.GetDebugFingerprint(normalized)}");
                    }
                    catch (ArgumentException ex)
                    {
                        _logger.Debug(" ** CLUSTER:: PostAddConfirm (receiver): NormalizeForHmac failed: " + ex.Message);
                        throw new ClusterModeException("Local settings JSON invalid: " + ex.Message, ex);
                    }

                    // A joining node is verified with the per-node add-confirm key, and an
                    // existing member with the cluster's shared key. For example, if
                    // IsNodeBeingAdded returns false and ClusterConfiguration is null, signingKey
                    // is null and the request is refused just below.
                    bool nodeBeingAdded = _clusterModeManager.IsNodeBeingAdded(address);
                    string signingKey = nodeBeingAdded
                        ? _clusterModeManager.GetAddConfirmKeyForNode(u.ToString())
                        : _clusterProuSettings.ClusterConfiguration?.Key;
                    _logger.Debug(
                        $" ** CLUSTER:: PostAddConfirm (receiver): nodeBeingAdded={nodeBeingAdded}, using {(nodeBeingAdded ? "AddConfirmKey" : "ClusterConfiguration.Key")}, {ClusterSecurityUtility.GetDebugClusterKeyDescription(signingKey)}.");

                    if (string.IsNullOrWhiteSpace(signingKey))
                    {
                        throw new ClusterModeException(
                            "Local settings cannot be accepted: cluster key is not available.");
                    }

                    // CommunicateWithCallerConfirmWithLocalSettings signs its own NormalizeForHmac
                    // output and sends that same string, so this check passes only when
                    // normalizing that text again yields the same string and both sides hold the
                    // same key.
                    byte[] expectedBytes =
                        ClusterSecurityUtility.ComputeLocalSettingsHmacBytes(normalized, signingKey);
                    string receivedBase64 = request.LocalSettingsSignature?.Trim();
                    if (string.IsNullOrEmpty(receivedBase64))
                    {
                        _logger.Debug(" ** CLUSTER:: PostAddConfirm (receiver): signature missing (empty or null).");
                        throw new ClusterModeException("Local settings signature is missing or invalid.");
                    }
                    byte[] receivedBytes;
                    try
                    {
                        // A signature that is not valid Base64 is rejected with a generic message;
                        // the decode error itself is only logged.
                        receivedBytes = Convert.FromBase64String(receivedBase64);
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(" ** CLUSTER:: PostAddConfirm (receiver): signature Base64 decode failed: " + ex.Message);
                        throw new ClusterModeException("Local settings signature is invalid.");
                    }
                    // hmacMatch only feeds the debug log below; the check that decides whether to
                    // throw repeats the comparison.
                    bool byteLengthMatch = receivedBytes != null && receivedBytes.Length == expectedBytes.Length;
                    bool hmacMatch = byteLengthMatch && CryptographicOperations.FixedTimeEquals(expectedBytes,
                        receivedBytes);
                    _logger.Debug(
                        $" ** CLUSTER:: PostAddConfirm (receiver): expectedBytes length={(expectedBytes != null ? expectedBytes.Length : 0)}, receivedBytes length={(receivedBytes != null ? receivedBytes.Length : 0)}, lengthMatch={byteLengthMatch}, hmacMatch={hmacMatch}");
                    if (!hmacMatch)
                    {
                        _logger.Debug(
                            " ** CLUSTER:: PostAddConfirm (receiver): HMAC mismatch. Compare payload fingerprints in sender vs receiver logs.");
                    }

                    // The length test runs first, and FixedTimeEquals then compares the
                    // equal-length arrays in time that does not depend on where the first
                    // differing byte is.
                    if (receivedBytes == null || receivedBytes.Length != expectedBytes.Length ||
                        !CryptographicOperations.FixedTimeEquals(expectedBytes, receivedBytes))
                    {
                        throw new ClusterModeException("Local settings signature is missing or invalid.");
                    }

                    string sanitized;
                    try
                    {
                        // Sanitizing works on the raw request.LocalSettings, not on the normalized
                        // text, and its output is what gets stored; a validation failure rejects
                        // the whole confirm, so the node is not signaled as added.
                        sanitized = LocalSettingsValidator.ValidateAndSanitize(request.LocalSettings);
                    }
                    catch (ArgumentException ex)
                    {
                        throw new ClusterModeException("Invalid local settings: " + ex.Message, ex);
                    }

                    // Persist local settings using the per-machine key convention so each node has its own entry
                    string key = EnvironmentUtility.GetLocalSettingKeyForMachine(machineForKey);
                    // The key is derived from the machine name, falling back to the URI host, so
                    // each node's settings live under their own entry. For example, a blank
                    // MachineName with host "n2" stores under GetLocalSettingKeyForMachine("n2").
                    _prouDatabaseManager.SetKeyValue(key, sanitized);
                    _logger.Info($" ** CLUSTER:: Stored remote node '{host}' local settings in database (key: {key}).");
                }
                else
                {
                    _logger.Debug(" ** CLUSTER:: PostAddConfirm: no local settings provided for '" + host + "'.");
                }

                // Reached only after every check above has passed, or when no settings were sent
                // at all.
                _clusterModeManager.SignalNodeAdded(u.ToString());
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// Tells whether a host name matches the host of any address in the current cluster
        /// configuration. It returns false for a blank name, a null configuration or a null node
        /// list, and PostAddConfirm falls back to the pending-add check in that case.
        /// </summary>
        private bool IsApprovedClusterNode(string nodeName)
        {
            if (string.IsNullOrWhiteSpace(nodeName))
            {
                return false;
            }

            var config = _clusterProuSettings.ClusterConfiguration;
            if (config?.GroupedNodeAddresses == null)
            {
                return false;
            }

            // Every configured address is parsed with ToUri and only its host is kept, so the
            // scheme and port are ignored. The query is lazy and Any stops at the first host for
            // which EqualsIc returns true.
            var allHosts = config.GroupedNodeAddresses.SelectMany(g => g).Select(addr => addr.ToUri().Host);
            _logger.Debug($" ** CLUSTER:: PostAddConfirm: IsApprovedClusterNode checking, approved groups count: {config.GroupedNodeAddresses.Count}, total nodes: {config.GroupedNodeAddresses.SelectMany(g => g).Count()}.");

            return allHosts.Any(host => host.EqualsIc(nodeName));
        }

        /// <summary>
        /// Returns a list of PULSE summaries of known nodes in the cluster.
        /// </summary>
        [HttpGet("nodes")]
        public WebMessage GetNodes()
        {
            RequiresClaims(new[] { "admin" });

            var message = CreateSuccessMessage();

            try
            {
                // The heartbeat summary is grouped into collections; entries for nodes listed in
                // NodesBeingRemoved are dropped from it before it is returned.
                var nodes = _heartBeatMonitor.GetClusterSummary();

                lock (NodesBeingRemoved)
                {
                    foreach (var beingRemoved in NodesBeingRemoved)
                    {
                        foreach (var nodeCollection in nodes)
                        {
                            // Matching is a substring test on Server. For each entry in
                            // NodesBeingRemoved, only the first matching node in each collection
                            // is removed.
                            var found = nodeCollection.FirstOrDefault(x => x.Server.Contains(beingRemoved));
                            if (found != null)
                                nodeCollection.Remove(found);
                        }
                    }
                }

                // nodes.Count here counts the collections in the summary, not the individual nodes
                // inside them.
                message.Tag = WrapGridResults(nodes, -1, 1, nodes.Count);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// Returns a list of URLS that are active, according to PULSE
        /// </summary>
        [HttpGet("activenodes")]
        public WebMessage GetActiveNodes()
        {
            RequiresClaims(new[] { "admin" });

            var message = CreateSuccessMessage();

            // Singleton Mode
            if (_clusterProuSettings.ClusterConfiguration == null)
            {
                // With no cluster configuration this node is the only member, so only its FQDN is
                // returned. This branch sits outside the try, so an exception reading Fqdn is not
                // converted to an error message.
                message.Tag = new List<string> { EnvironmentUtility.Fqdn };
            }
            else
            {
                try
                {

                    // A server reported in more than one collection is listed once. For example,
                    // collections [a, b] and [b, c] give the set {a, b, c}.
                    var hashSet = new HashSet<string>();
                    var nodes = _heartBeatMonitor.GetClusterSummary();

                    foreach (var nodeCollection in nodes)
                    {
                        foreach (var node in nodeCollection)
                        {
                            hashSet.Add(node.Server);
                        }
                    }

                    message.Tag = hashSet;
                }
                catch (Exception ex)
                {
                    message = CreateErrorMessage(ex);
                }
            }

            return message;
        }

        /// <summary>
        /// Returns a list of cluster sites and their nodes by FQDN.
        /// </summary>
        [HttpGet("clustersites")]
        public WebMessage GetClusterSites()
        {
            RequiresClaims(new[] { "admin" });

            var message = CreateSuccessMessage();

            try
            {
                if (_clusterProuSettings.ClusterConfiguration == null)
                {
                    // A standalone node reports one site named "Default" rather than an empty
                    // list.
                    message.Tag = new List<string> { "Default" };
                }
                else
                {
                    var list = new List<string>();
                    var groupedNodeAddresses = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses;
                    // Produces one entry per group of node addresses, in group order, labelled
                    // from 1.
                    for (int site = 0; site < groupedNodeAddresses.Count(); site++)
                    {
                        list.Add(FormatSiteHosts(groupedNodeAddresses, site));
                    }
                    message.Tag = list;
                }
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        /// <summary>
        /// Builds a compact label for one site by removing the tokens that all of the site's
        /// addresses share at the start and at the end. For example, "w1.d" and "w2.d" become
        /// ["w1", ".", "d"] and ["w2", ".", "d"]; no prefix is shared, the suffix loop removes "d"
        /// and then ".", and the result is "Site 1: w1, w2". A site with a single address is shown
        /// unchanged.
        /// </summary>
        private static string FormatSiteHosts(List<List<string>> groupedNodeAddresses, int site)
        {
            List<string> sublist = groupedNodeAddresses[site];

            if (sublist.Count() > 1)
            {
                // Can we compprime?
                var listsOfTokens = sublist.Select(a => TokenizeURL(a)).ToList();

                // Find shared prefixes
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.First() == listsOfTokens[0].First()))
                {
                    // The prefix loop stops as soon as any token list is empty or the lists' first
                    // tokens differ. Identical addresses are therefore stripped down to empty
                    // strings.
                    listsOfTokens = listsOfTokens.Select(a => a.Skip(1).ToList()).ToList();
                }

                // Find shared suffixes
                while (listsOfTokens.All(a => a.Any()) && listsOfTokens.All(a => a.Last() == listsOfTokens[0].Last()))
                {
                    // Suffixes are stripped from whatever the prefix loop left, one trailing token
                    // at a time, until the last tokens differ or a list is empty.
                    listsOfTokens = listsOfTokens.Select(a => a.Take(a.Count() - 1).ToList()).ToList();
                }

                // We have new, optimized names
                sublist = listsOfTokens.Select(a => a.JoinToString("")).ToList();
            }

            // Joins the shortened names with ", " behind a one-based site number.
            return $"Site {(site + 1)}: {sublist.JoinToString(", ")}";
        }

        /// <summary>
        /// Splits a string into runs of letters, digits and hyphens, with every other character as
        /// a one-character token. For example, "a:/b" gives ["a", ":", "/", "b"]. Joining the
        /// tokens always rebuilds the input, which is what lets FormatSiteHosts strip tokens and
        /// join the rest back together.
        /// </summary>
        internal static List<string> TokenizeURL(string url)
        {
            var tokens = new List<string>();
            var currentToken = "";
            // Starting with true means a leading name character begins the first token. A leading
            // separator instead flushes an empty token first, so ".x" gives ["", ".", "x"].
            var lastWasNameChar = true;

            foreach (var ch in url)
            {
                var isNameChar = IsNameChar(ch);
                if (lastWasNameChar && isNameChar)
                {
                    currentToken += ch;
                }
                else
                {
                    // A new token begins whenever the character is a separator or follows a
                    // separator, so consecutive separators such as "//" become separate tokens.
                    tokens.Add(currentToken);
                    currentToken = ch.ToString();
                }

                lastWasNameChar = isNameChar;
            }

            // Flushes the last token. An empty input therefore returns a single empty token rather
            // than an empty list.
            tokens.Add(currentToken);

            return tokens;
        }

        /// <summary>
        /// Only letters, digits and '-' count as name characters, so dots, colons, slashes and port
        /// digits after ':' all split tokens.
        /// </summary>
        private static bool IsNameChar(char ch)
        {
            if (char.IsLetterOrDigit(ch))
                return true;

            return ch == '-';
        }

        /// <summary>
        /// Returns the rabbit settings for a cluster node
        /// </summary>
        [HttpGet("rabbit/settings")]
        public WebMessage GetRabbitSettings()
        {
            RequiresClaims(new[] { "admin" });

            var response = CreateSuccessMessage();

            try
            {
                // GetGroupRabbitMqSettings on a joining node calls this endpoint on its group
                // peers to copy their cookie and machine name.
                var cookie = _rabbitMqManager.GetCookie();
                string name = _rabbitMqManager.GetMachineName();
                _logger.Debug("*** ClusterModule::GetRabbitSettings: Name: {0}", name);

                response.Tag = new RabbitMqSettings
                {
                    Cookie = cookie,
                    MachineName = name,
                };

            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }

            return response;
        }

        /// <summary>
        /// Returns a list of license servers.
        /// </summary>
        [HttpGet("licenseservers")]
        public WebMessage GetLicenseServers()
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();

            try
            {
                // Reads the license servers through the shared helper using this controller's
                // database manager and logger.
                var servers = ProfileUnity.Public.Utility.LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logger, true);
                
                query.Tag = servers;
            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }

        /// <summary>
        /// Notify server of node changes. This is recommended to be called by an active node, 
        /// rather than the node being changed (because the node being changed is restarting some 
        /// services when this gets called.
        /// </summary>
        [HttpPost("nodes/change")]
        public WebMessage PostNodesChange([FromQuery]string address, [FromBody]ClusterNodeChanges proxy)
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();

            try
            {
                _logger.Info(" ** CLUSTER:: PostNodesChange entry.");

                // The address only identifies the notifying machine; it has to be present, and its
                // normalized form appears only in the log line below.
                var host = address;

                if (host.IsEmpty())
                {
                    throw new ClusterModeException("Need to know which machine notified us of changes to cluster.");
                }

                var host2 = host.ToUri().ToString();

                // Only Windows credentials are accepted; a session with any other kind of
                // credentials gets an InvalidCredentialException in the reply.
                var creds = GetCurrentCredentials() as IWindowsCredentials;

                if (creds == null)
                {
                    throw new InvalidCredentialException("Windows credentials are needed.");
                }

                // A missing request body leaves proxy null, so the property reads here throw and
                // the caller receives an error message.
                _logger.Info($" ** CLUSTER:: Notified to rebuild connection string via {proxy.Update} and certificates by user '{creds.Username}' on machine '{host2}', nodeaddress: {proxy.NodeAddress}.");

                // The update kind and node address from the body are passed straight through to
                // the cluster mode manager.
                _clusterModeManager.NodeChange(proxy.Update, proxy.NodeAddress);

            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }

        /// <summary>
        /// Request a node add itself to the cluster.
        /// </summary>
        /// <param name="remoteAddress">Address of server who will send the request.</param>
        /// <param name="proxy">Object containing some needed information to create the cluster.</param>
        [HttpPost("add")]
        public WebMessage PostAdd([FromQuery]string remoteAddress, [FromBody]RemoteNodeClusterConfigurationSetup proxy)
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();

            try
            {
                // The normalized remoteAddress becomes remoteNodeAddress in ConvertToClusterNode
                // and is sent back as the "address" query value in every callback.
                if (remoteAddress.IsEmpty())
                {
                    throw new ClusterModeException("Need to know which machine requested us to be added into cluster.");
                }

                var host = remoteAddress.ToUri().ToString();

                var creds = GetCurrentCredentials() as IWindowsCredentials;

                if (creds == null)
                {
                    throw new InvalidCredentialException("Windows credentials are needed.");
                }

                // ConvertToClusterNode is handed to ThreadUtility.Start, and the reply returns a
                // success as soon as that call does. Later join failures are reported to
                // proxy.RequestAddress through the error callback, not through this reply.
                _logger.Info(" ** CLUSTER:: Notified to become a cluster node by user '{0}' on machine '{1}'.",
                    creds.Username, proxy.RequestAddress);

                // Must fidget so we can return before restarting our services
                ThreadUtility.Start(ConvertToClusterNode, proxy, host, creds);

            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }

        /// <summary>
        /// Static, so it is shared by every controller instance in the process; GetNodes locks on
        /// the list itself while reading it.
        /// </summary>
        private static readonly IList<string> NodesBeingRemoved = new List<string>();


        /// <summary>
        /// Tells a remote machine to join our cluster.
        /// </summary>
        [HttpPost("add/request")]
        public WebMessage PostAddRequest([FromQuery]string address, [FromQuery]string groupIndex)
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();
            var host = address;

            try
            {
                // A missing or non-numeric groupIndex falls back to group 0.
                var index = groupIndex.ToNullableInt() ?? 0;

                if (host.IsEmpty())
                {
                    throw new ClusterModeException("Need to know which machine we are requesting to join cluster.");
                }

                var creds = GetCurrentCredentials() as IWindowsCredentials;

                if (creds == null)
                {
                    throw new InvalidCredentialException("Windows credentials are needed.");
                }

                if (creds == null)
                {
                    throw new InvalidCredentialException("Windows credentials are needed.");
                }

                // The manager receives the normalized URI string, while the log shows the address
                // as typed.
                var remote = host.ToUri().ToString();

                _logger.Info("Telling remote node '" + host + "' to join cluster.");


                // The client settings deployment runs only after RequestClusterJoin returns
                // without throwing; a failed request skips it and is reported in the reply.
                _clusterModeManager.RequestClusterJoin(creds, remote, index);

                DeployClientSettings(creds);
            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }


        /// <summary>
        /// Removes a node from a cluster
        /// </summary>
        [HttpPost("remove/local/request")]
        public WebMessage PostRemoveLocalRequest()
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();

            try
            {
                _logger.Info("Removing self from cluster...");

                // Removal is announced to the other nodes first, while this node's cluster
                // configuration still lists them, and only then is the node reconfigured as
                // standalone.
                NotifyClusterOfRemoval();

                _clusterModeManager.ConfigureAsStandalone();
            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }

        /// <summary>
        /// Kicks off the Cluster service's restart of Internal Services.
        /// </summary>
        [HttpPost("notify/restartservices")]
        public WebMessage PostRestartServicesNotify()
        {
            RequiresClaims(new[] { "admin" });

            var query = CreateSuccessMessage();

            try
            {
                // Returns as soon as the manager call does; whatever it throws is turned into an
                // error reply.
                _clusterModeManager.RestartInternalServices();
            }
            catch (Exception ex)
            {
                query = CreateErrorMessage(ex);
            }

            return query;
        }

        /// <summary>
        /// Calls this server's own deploy/profilediskconfiguration endpoint as the current Windows
        /// user, passing the server's own base URI as the address.
        /// </summary>
        private void DeployClientSettings(IWindowsCredentials creds)
        {
            string password;
            var passwordPtr = IntPtr.Zero;
            try
            {
                // The SecureString is copied into a managed string for NetworkCredential; the
                // unmanaged buffer is zeroed and freed in the finally block even when the copy
                // fails.
                passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                password = Marshal.PtrToStringUni(passwordPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }

            // invoke rest service
            using (var webClient = new CookieWebClient())
            {
                var restServiceUrl = _webServiceManager.BaseUri.ToString();

                _logger.Info("Calling deploy/profilediskconfiguration, address: " + restServiceUrl);

                webClient.BaseAddress = restServiceUrl;
                // The password is URL-encoded before it goes into NetworkCredential, as in the
                // callback helpers below.
                webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(password), creds.Domain);
                webClient.Authenticate();

                webClient.QueryString.Add("address", restServiceUrl);
                webClient.Headers["Content-type"] = "application/json";
                // The POST body is empty; the only input the endpoint gets is the address query
                // value.
                string responseText = webClient.UploadString("api/server/deploy/profilediskconfiguration", "POST", "");

                var response = responseText.ParseJson<WebMessage>();

                // The deployment result is only logged; an error reply from the endpoint does not
                // make PostAddRequest fail.
                _logger.Info($"ClusterModule::DeployClientSettings-> {response.WebMessageType} - {response.Message}");
            }
        }

        private void NotifyClusterOfRemoval()
        {
            try
            {
                // Failing to stop RabbitMQ is only logged as a warning, and the removal notice is
                // still sent.
                if (_rabbitMqManager.IsRabbitInstalled())
                {
                    _logger.Info("Stopping RabbitMQ App locally so the cluster can remove this machine.");

                    // We need to remove any cmd.exe, erlang.exe processes we've started as part of rabbit
                    // App and Plugin commands. Something is holding some Rabbit process open in new 
                    // versions, so we need this
                    _rabbitMqManager.Stop();

                    // Stop and disable the rabbit mq app on this machine (prior to tell nodes that this one 
                    // is no longer part of the cluster
                    _clusterModeManager.RabbitMqStopApp();
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(Localization.Properties.NonTranslateRes.ClusterMessageFailedToStopLocalRabbitMqApp);
                _logger.Warn(ex, "Notify cluster removed");
            }

            // This node is identified by its base URI string, and configured addresses matching it
            // by EqualsIc are skipped.
            var localAddress = _webServiceManager.BaseUri.ToString();

            // Get all of the remote addresses of our nodes
            var groups = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g);
            var remoteAddresses = groups.Where(n => !n.EqualsIc(localAddress));

            // Many clusters will only have 1 node, in which case this is pointless.
            if (remoteAddresses.Any())
            {
                // Credentials are checked only when there is at least one other node to contact; a
                // single-node cluster needs none.
                var creds = GetCurrentCredentials() as IWindowsCredentials;

                if (creds == null)
                {
                    _logger.Debug($"NCoR: creds null: {creds == null}");
                    throw new InvalidCredentialException("Windows credentials are needed.");
                }

                // Loop until one is successful (a hack, I know).
                foreach (var remoteAddress in remoteAddresses)
                {
                    // Other nodes are tried in configuration order. One successful notice is
                    // enough, so the method returns right after it.
                    _logger.Debug(StringExtensions.F("Contacting this node of removal: {0}", remoteAddress));

                    try
                    {
                        // If every node fails, each failure is logged and the method returns
                        // without throwing, so PostRemoveLocalRequest still switches this node to
                        // standalone.
                        _clusterModeManager.NotifyClusterOfRemoval(creds, remoteAddress, localAddress);

                        // break out
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(StringExtensions.F("Failed to contact this node for removal: {0}", remoteAddress));
                        _logger.Warn(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Short form used for the "can communicate" step: no restart or error flags, and by
        /// default a test callback.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds, bool testOnly = true)
        {
            CommunicateWithCaller(callerAddress, remoteAddress, creds, testOnly, false, false);
        }

        /// <summary>
        /// Calls GetAddTest on the requesting node (callerAddress) with the joining node's address
        /// and one status flag, repeating every 15 seconds until the reply is Successful. At most
        /// nine requests are made: when count reaches 8, the method throws CallbackFailedException
        /// after that request.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds, bool testOnly, bool restarted, 
            bool error, string errorMessage = "")
        {
            WebMessage response;
            int count = 0;

            do
            {
                // No delay before the first attempt; every retry waits 15 seconds and blocks the
                // calling thread.
                if (count > 0)
                {
                    _logger.Info($" ** CLUSTER:: Waiting 15 seconds before re-sending callback err: {error}, restarted:{restarted}, testonly: {testOnly}");
                    System.Threading.Thread.Sleep(15000);
                }

                using (var webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = callerAddress;

                    string password = null;
                    IntPtr ptr = IntPtr.Zero;

                    try
                    {
                        ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                        password = Marshal.PtrToStringUni(ptr);
                        // The managed password copy goes through ZeroSensitiveString and the
                        // unmanaged buffer is zeroed and freed, even when building the credential
                        // throws.
                        webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(password),
                            creds.Domain);
                    }
                    finally
                    {
                        if (password != null)
                        {
                            password.ZeroSensitiveString();
                        }
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                        }
                    }

                    webClient.Authenticate();

                    webClient.QueryString.Add("address", remoteAddress);

                    // Exactly one flag is sent, chosen in the order error, restarted, then test or
                    // confirm according to testOnly.
                    if (error)
                    {
                        webClient.QueryString.Add("error", "true");
                        webClient.QueryString.Add("errormessage", errorMessage);
                    }
                    else if (restarted)
                    {
                        _logger.Info("-> Restarted and Finished sent");
                        webClient.QueryString.Add("restarted", "true");
                    }
                    else
                    {
                        webClient.QueryString.Add(testOnly ? "test" : "confirm", "true");
                    }

                    // This is a GET to the caller's api/cluster/add/test endpoint. Network and
                    // parse exceptions are not caught here, so they end the retry loop and
                    // propagate at once.
                    string responseText = webClient.DownloadString("api/cluster/add/test");

                    response = responseText.ParseJson<WebMessage>();

                    _logger.Info($" ** CLUSTER:: Attempt to callback resulted in: {response.WebMessageType}, {response.Message}");

                    // Checked after the request is made, so the ninth attempt throws whatever its
                    // reply was.
                    if (count > 7)
                    {
                        throw new CallbackFailedException("Caller failed to accept communication with error: " +
                                                         response.Message);
                    }
                }
                count++;
            }
            while (response.WebMessageType != WebMessageType.Successful);

        }

        /// <summary>
        /// Sends our local settings to the caller as part of confirm, so the target node can store them during handshake.
        /// </summary>
        private void CommunicateWithCallerConfirmWithLocalSettings(string callerAddress, string remoteAddress, IWindowsCredentials creds)
        {
            // Like CommunicateWithCaller, this retries every 15 seconds. It stops with
            // CallbackFailedException when the ninth attempt throws or gets a reply that is not
            // Successful.
            WebMessage response = null;
            int count = 0;
            // The settings JSON is read once, before any attempt; null becomes an empty string,
            // which is then normalized, or replaced with "{}" if normalization rejects it.
            var localSettingsJson = _clusterModeManager.GetLocalSettingsJson() ?? string.Empty;

            do
            {
                if (count > 0)
                {
                    _logger.Info(" ** CLUSTER:: Waiting 15 seconds before re-sending confirm with local settings");
                    System.Threading.Thread.Sleep(15000);
                }

                using (var webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = callerAddress;

                    IntPtr ptr = IntPtr.Zero;
                    string password = null;

                    try
                    {
                        ptr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                        password = Marshal.PtrToStringUni(ptr);
                        webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(password),
                            creds.Domain);
                    }
                    finally
                    {
                        if (password != null)
                        {
                            password.ZeroSensitiveString();
                        }
                        if (ptr != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeGlobalAllocUnicode(ptr);
                        }
                    }

                    webClient.Authenticate();

                    webClient.Headers["Content-type"] = "application/json";

                    // Normalize and compute integrity signature so the target node can verify
                    // Canonicalize for HMAC; keep LocalSettings string as-is so it matches what we sign
                    string normalizedForSignature;
                    try
                    {
                        // The signature is computed over the canonical text, and that same text,
                        // not the raw JSON, is sent as LocalSettings, so PostAddConfirm can
                        // normalize it again and compare.
                        normalizedForSignature = LocalSettingsValidator.NormalizeForHmac(localSettingsJson);

                        _logger.Debug(
                            $" ** CLUSTER:: add/confirm (sender): localSettings length={localSettingsJson?.Length ?? 0}, canonical fingerprint={ClusterSecurityUtility.GetDebugFingerprint(normalizedForSignature)}");
                    }
                    catch (ArgumentException ex)
                    {
                        _logger.Debug(" ** CLUSTER:: add/confirm (sender): NormalizeForHmac failed, using {}: " + ex.Message);
                        // Settings that fail normalization are sent as an empty JSON object and
                        // still signed, so the confirm can succeed without transferring any
                        // settings.
                        normalizedForSignature = "{}";
                    }
                    // Use AddConfirmKey for new nodes; fall back to ClusterConfiguration.Key for legacy
                    var signingKey = _clusterModeManager.GetAddConfirmKey() ?? _clusterProuSettings.ClusterConfiguration?.Key ?? string.Empty;
                    _logger.Debug($" ** CLUSTER:: add/confirm (sender): {ClusterSecurityUtility.GetDebugClusterKeyDescription(string.IsNullOrEmpty(signingKey) ? null : signingKey)}");
                    var signature = ClusterSecurityUtility.ComputeLocalSettingsHmac(normalizedForSignature, signingKey);

                    _logger.Debug(
                        $" ** CLUSTER:: add/confirm (sender): signature length={signature?.Length ?? 0}. Compare payload fingerprints with receiver PostAddConfirm logs.");

                    // MachineName lets PostAddConfirm store these settings under this machine's
                    // own key; Address is the joining node's address, which the receiver checks
                    // against its member list and pending adds.
                    var request = new ClusterAddConfirmRequest
                    {
                        Address = remoteAddress,
                        MachineName = EnvironmentUtility.MachineName,
                        LocalSettings = normalizedForSignature,
                        LocalSettingsSignature = signature
                    };
                    var jsonBody = request.ToJson();

                    try
                    {
                        // An exception on an attempt before the ninth is only logged, and response
                        // keeps whatever value it had, so the loop keeps retrying.
                        var responseText = webClient.UploadString("api/cluster/add/confirm", "POST", jsonBody);
                        response = responseText.ParseJson<WebMessage>();

                        _logger.Info($" ** CLUSTER:: Confirm with local settings callback resulted in: {response.WebMessageType}, {response.Message}");
                    }
                    catch (Exception ex)
                    {
                        // If this is the last retry, fail fast
                        if (count > 7)
                        {
                            throw new CallbackFailedException("Caller failed to accept confirm with local settings: " + ex.Message);
                        }

                        _logger.Info(
                            $" ** CLUSTER:: Exception calling api/cluster/add/confirm. Attempt {count + 1} or 8");
                    }

                    // On the ninth attempt an unsuccessful reply throws; a Successful reply on any
                    // attempt ends the loop.
                    if (count > 7 && response != null && response.WebMessageType != WebMessageType.Successful)
                    {
                        throw new CallbackFailedException("Caller failed to accept confirm with local settings: " + response.Message);
                    }
                }

                count++;
            }
            while (response == null || response.WebMessageType != WebMessageType.Successful);
        }



        /// <summary>
        /// Pushes certificate data to callerAddress's api/server/certificate/add endpoint with the
        /// same 15-second retry pattern. The password is converted once before the loop and reused
        /// for every attempt.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds, byte[][] data)
        {
            WebMessage response;
            int count = 0;

            string password;
            IntPtr passwordPtr = IntPtr.Zero;
            try
            {
                passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                password = Marshal.PtrToStringUni(passwordPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }

            do
            {
                if (count > 0)
                {
                    _logger.Info(" ** CLUSTER:: Waiting 15 seconds before re-sending certificates");
                    System.Threading.Thread.Sleep(15000);
                }

                using (var webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = callerAddress;
                    webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(password), creds.Domain);
                    webClient.Authenticate();

                    webClient.QueryString.Add("address", remoteAddress);
                    webClient.Headers["Content-type"] = "application/json";

                    // The request body carries only the certificates; every other setup field is
                    // left at its default.
                    var proxy = new RemoteNodeClusterConfigurationSetup
                    {
                        Certificates = data
                    };

                    string jsonData = proxy.ToJson();


                    try
                    {
                        string responseText = webClient.UploadString("api/server/certificate/add", "POST", jsonData);
                        response = responseText.ParseJson<WebMessage>();
                    }
                    catch (Exception ex)
                    {
                        // Exceptions before the ninth attempt clear response so the loop retries.
                        // On the ninth, the exception text becomes an error reply whose message
                        // goes into the exception thrown below.
                        if (count > 7)
                        {
                            response = new WebMessage
                            {
                                WebMessageType = WebMessageType.Error,
                                Message = ex.Message + " " + ex.InnerException
                            };
                        }
                        else
                        {
                            // Loop back around and try again.
                            response = null;
                            _logger.Info(
                                $" ** CLUSTER:: Exception calling api/server/certificate/add. Attempt {count + 1} or 8");
                        }
                    }

                    // Checked after the attempt, so reaching count 8 throws
                    // CallbackFailedException with the last message or "unknown".
                    if (count > 7)
                    {
                        throw new CallbackFailedException(
                            "Caller failed to push certificates to remote node (api/server/certificate/add; applies to Flex Disk on remote): " +
                            (response?.Message ?? "unknown"));
                    }
                }

                count++;
            }
            while (response == null || response.WebMessageType != WebMessageType.Successful);
        }

        /// <summary>
        /// Same retry pattern as the certificate push, sending the license-server addresses to the
        /// caller's api/server/licensing/serveraddresses/add endpoint.
        /// </summary>
        private void CommunicateWithCaller(string callerAddress, string remoteAddress, IWindowsCredentials creds, LicenseServerContactAddress[] servers)
        {
            WebMessage response;
            int count = 0;

            string password;
            IntPtr passwordPtr = IntPtr.Zero;
            try
            {
                passwordPtr = Marshal.SecureStringToGlobalAllocUnicode(creds.Password);
                password = Marshal.PtrToStringUni(passwordPtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(passwordPtr);
            }

            do
            {
                if (count > 0)
                {
                    _logger.Info(" ** CLUSTER:: Waiting 15 seconds before re-sending license addresses");
                    System.Threading.Thread.Sleep(15000);
                }

                using (var webClient = new CookieWebClient())
                {
                    webClient.BaseAddress = callerAddress;
                    webClient.Credentials = new NetworkCredential(creds.Username, HttpUtility.UrlEncode(password), creds.Domain);
                    webClient.Authenticate();

                    webClient.QueryString.Add("address", remoteAddress);
                    webClient.Headers["Content-type"] = "application/json";

                    var proxy = new RemoteNodeClusterConfigurationSetup
                    {
                        LicenseServers = servers
                    };

                    string jsonData = proxy.ToJson();

                    // A null servers array is logged with a count of 0 and still sent.
                    _logger.Debug($" ** CLUSTER:: Re-sending license addresses to caller, count: {servers?.Length ?? 0}");

                    try
                    {
                        string responseText = webClient.UploadString("api/server/licensing/serveraddresses/add", "POST", jsonData);
                        response = responseText.ParseJson<WebMessage>();
                    }
                    catch (Exception ex)
                    {
                        if (count > 7)
                        {
                            response = new WebMessage
                            {
                                WebMessageType = WebMessageType.Error,
                                Message = ex.Message + " " + ex.InnerException
                            };
                        }
                        else
                        {
                            // Loop back around and try again.
                            response = null;
                            _logger.Info(
                                $" ** CLUSTER:: Exception calling api/server/licensing/serveraddresses/add. Attempt {count + 1} or 8");
                        }
                    }

                    if (count > 7)
                    {
                        throw new CallbackFailedException(
                            "Caller failed to push license server addresses to remote node (api/server/licensing/serveraddresses/add): " +
                            (response?.Message ?? "unknown"));
                    }
                }

                count++;
            }
            while (response == null || response.WebMessageType != WebMessageType.Successful);
        }

        /// <summary>
        /// Fills the setup's RabbitMQ cookie and machine name for the node at thisAddress: from
        /// this node when it is alone in its group, otherwise from the group's other members.
        /// </summary>
        [Obsolete("For ProU versions 6.8.5 and newer, Rabbit functionality has become opsolete.")]
        private void GetGroupRabbitMqSettings(RemoteNodeClusterConfigurationSetup proxy, string thisAddress,
            IWindowsCredentials creds)
        {
            // The group is found by exact string membership, so thisAddress must appear in the
            // same form used in GroupedNodeAddresses; no match throws ClusterModeException.
            var group = proxy.GroupedNodeAddresses.FirstOrDefault(g => g.Contains(thisAddress));

            if (group == null)
            {
                throw new ClusterModeException("Configuration invalid: Don't know which group this node belongs in.");
            }

            // A group of one means no peers exist yet, so this node's own RabbitMQ cookie and name
            // are used.
            if (group.Count == 1)
            {
                // Brand new cluster, so we can just set ourselves
                proxy.RabbitMqCookie = _rabbitMqManager.GetCookie();
                proxy.RabbitMqMachineName = _rabbitMqManager.GetMachineName();

                return;
            }

            // Ask the other nodes in the group for their settings.
            foreach (var n in @group)
            {
                try
                {
                    // This node is skipped; every other member is asked in turn.
                    if (thisAddress.EqualsIc(n))
                        continue;

                    using (var client = new CookieWebClient())
                    {
                        client.BaseAddress = n.ToUri().ToString();
                        client.Credentials = new NetworkCredential(creds.Username, creds.Password, creds.Domain);
                        client.Authenticate();

                        string responseText = client.DownloadString("api/cluster/rabbit/settings");
                        WebMessage<RabbitMqSettings> webMessage =
                            responseText.ParseJson<WebMessage<RabbitMqSettings>>();

                        var settings = webMessage.Tag;

                        if (webMessage.WebMessageType != WebMessageType.Successful ||
                            settings == null ||
                            settings.Cookie.IsEmpty() || settings.MachineName.IsEmpty())
                        {
                            throw new CallbackFailedException(
                                StringExtensions.F("Failed to retrieve Rabbit Settings: {0}", webMessage.Message));
                        }

                        // The loop does not stop on success, so the last peer that answers with
                        // complete settings decides the values.
                        proxy.RabbitMqCookie = settings.Cookie;
                        proxy.RabbitMqMachineName = settings.MachineName;
                    }
                }
                catch (Exception ex)
                {
                    // A peer that cannot be reached, or that returns incomplete settings, is only
                    // logged. If no peer answers, the setup keeps whatever values it already had.
                    _logger.Debug(ex, StringExtensions.F("Could not retrieve Rabbit Settings from : {0}", n));
                }
            }
        }

        /// <summary>
        /// Runs on the node being asked to join. It reports reachability to the requester, refuses
        /// when the requester's host is already in a multi-node configuration here, and otherwise
        /// prepares the setup and calls JoinToCluster. The lambdas built first capture proxy,
        /// remoteNodeAddress and creds, so the manager can report progress to the requester at
        /// later stages.
        /// </summary>
        private void ConvertToClusterNode(RemoteNodeClusterConfigurationSetup proxy, string remoteNodeAddress, IWindowsCredentials creds)
        {
            

            // Sends the test flag; the requester relies on this first callback to know the two
            // nodes can reach each other.
            Action communicateSuccess = () =>
            {
                _logger.Info(" ** CLUSTER:: Telling caller we can communicate back.");
                // WIthout this response, the other movemachine knows we weren't able to communicate and aborts the move.
                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, true);
            };

            // Runs when MongoRestart fires, sending the signed local settings to the requester's
            // add/confirm endpoint.
            Action communicateNodeTransformation = () =>
            {
                _logger.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' we restarted MongoDB (confirm with local settings).");
                // Send confirm with local settings so the target node can store our settings
                this.CommunicateWithCallerConfirmWithLocalSettings(proxy.RequestAddress, remoteNodeAddress, creds);
            };

            // Sends the error flag with a fixed message for the already-clustered case.
            Action communicateFailure = () =>
            {
                _logger.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' error response.");
                // WIthout this response, the other movemachine knows we weren't able to communicate and aborts the move.
                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, false, false, true, "This node already belongs to a cluster with more than 1 node.");
            };

            // Sends the restarted flag; it is stored in FinishedTransformation, and the manager
            // decides when to call it.
            Action communicateRestarted = () =>
            {
                _logger.Info(" ** CLUSTER:: Telling caller '" + proxy.RequestAddress + "' we finished transformation and restarting.");

                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, false, true, false);
            };

            // Send out the new certificates?
            List<string> addressesToSendCertsTo = proxy.GroupedNodeAddresses?.SelectMany(g => g).ToList() ?? new List<string>();
            // Pushes certificates to every address in the setup's groups. A failure at one node is
            // logged and the others are still tried, so this action does not throw for a single
            // bad node.
            Action<byte[][]> sendCerts = cert =>
            {
                foreach (string address in addressesToSendCertsTo)
                {
                    try
                    {
                        _logger.Info(" ** CLUSTER:: Sending certificates to node " + address);
                        CommunicateWithCaller(address, remoteNodeAddress, creds, cert);
                    }
                    catch (Exception ex)
                    {
                        // Log and continue with other nodes
                        _logger.Error(ex, " ** CLUSTER:: Failed to push certificates to " + address + "; continuing with other nodes.");
                    }
                }
            };

            // License servers go only to the requesting node, not to every group member; a failure
            // after all retries propagates to whoever invokes the action.
            Action<LicenseServerContactAddress[]> sendLicenseServers = servers =>
            {
                _logger.Info(" ** CLUSTER:: Sending license servers to caller " + proxy.RequestAddress);
                CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, servers);
            };

            // Declared before it is assigned so the lambda can refer to itself when it
            // unsubscribes.
            EventHandler mongoRestartHandler = null;


            // The handler removes itself before sending, so a later MongoRestart does not send the
            // confirm again. Its errors are logged and never reach the event source.
            mongoRestartHandler = (sender, args) =>
            {
                try
                {
                    // remove this handler
                    _clusterModeManager.MongoRestart -= mongoRestartHandler;

                    communicateNodeTransformation();
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Conv to cluster");
                }
            };

            try
            {
                // The reachability callback goes first; if it fails after all retries, the catch
                // below still tries to send an error callback.
                communicateSuccess();

                _logger.Info(" ** CLUSTER:: Checking if node transformation needed...");
                string remoteHost = remoteNodeAddress.ToUri().Host;

                // Do we need to transform?
                var existingHosts = _clusterProuSettings.ClusterConfiguration?.GroupedNodeAddresses.SelectMany(g => g) ?? new List<string>();
                // Refuses only when this node's configuration lists more than one address and one
                // of them has the same host as remoteNodeAddress. For example, a configuration
                // with one address never refuses, even when that address matches.
                if (existingHosts.Count() > 1 && existingHosts.Any(x => remoteHost.EqualsIc(x.ToUri().Host)))
                {
                    _logger.Info(" ** CLUSTER:: This node already belongs to a cluster with more than 1 node.");
                    communicateFailure();
                }
                else
                {

                    // Subscribe to mongo restart event so we can know when we are finished.
                    _clusterModeManager.MongoRestart += mongoRestartHandler;

                    #region Get local Rabbit settings

                    // RabbitMQ settings are gathered only when RabbitMQ is installed on this node.
                    if (_rabbitMqManager.IsRabbitInstalled())
                    {
                        GetGroupRabbitMqSettings(proxy, remoteNodeAddress, creds);
                    }
                    #endregion Do we have Rabbit??

                    // These actions let the manager report the restart and push certificates and
                    // license servers at the points it chooses during JoinToCluster.
                    proxy.FinishedTransformation = communicateRestarted;
                    proxy.SendCerts = sendCerts;
                    proxy.SendLicenseServers = sendLicenseServers;


                    // The MongoRestart handler is subscribed before this call, so a restart
                    // triggered by the join is caught.
                    _clusterModeManager.JoinToCluster(proxy);
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a failed first callback, is reported to the
                // requester as an error callback with the exception message; if that callback also
                // fails, it is only logged.
                _logger.Error(ex, "Conv to cluster 2");
                try
                {
                    _logger.Info("Letting the caller know we have failed transformation.");
                    CommunicateWithCaller(proxy.RequestAddress, remoteNodeAddress, creds, false, false, true, ex.Message);
                }
                catch (Exception innerException)
                {
                    _logger.Error("Couldn't let caller know that this node failed to convert.");
                    _logger.Error(innerException, "Conv to cluster 3");
                }
            }
        }
    }
}
