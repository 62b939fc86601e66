/*
 * Tracks the health of each node in the cluster configuration by giving each node address its own
 * one-shot Timer, which calls Pulse and then re-arms itself after Settings.IntervalInMs. Pulse
 * checks the local node by asking the flex disk, message queuing, database and license server
 * managers directly. It checks remote nodes by fetching api/heartbeat/pulse over HTTP, and marks
 * all four services Offline when that fails. Results land in a dictionary keyed by node address,
 * which GetClusterSummary and GetLocalSummary read and SummaryCollected announces. Start builds
 * the timers through Initialize, Rescan reconciles them with a changed configuration and Stop
 * disposes them; code taking both locks takes _pulseSummaries before _monitors.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System.Linq;

namespace ProfileUnity.HeartBeat
{
    public class HeartBeatMonitor : IHeartBeatMonitor
    {
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly ILicenseServerManager _licenseServerManager;
        private readonly ILogManager _logManager;
        private readonly IMessageQueuingManager _messageQueuingManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// One timer per monitored node, keyed by the address string exactly as it appears in the
        /// configuration, or by LocalNode; it also serves as the inner lock.
        /// </summary>
        private readonly IDictionary<string, Timer> _monitors = new Dictionary<string, Timer>();
        /// <summary>
        /// Latest summary per node address; it also serves as the outer lock around reconciling
        /// both dictionaries.
        /// </summary>
        private readonly IDictionary<string, IPulseSummary> _pulseSummaries = new Dictionary<string, IPulseSummary>();
        private readonly ICommandFactory _commandFactory;
        /// <summary>
        /// Held by Start and Stop so that one finishes its state transition and event subscription
        /// changes before the other begins.
        /// </summary>
        private readonly object _serviceLock = new object();
        /// <summary>
        /// Snapshot taken on each Initialize so a restart can show the last known summary for a
        /// node until its first new pulse lands. Empty until the first Initialize.
        /// </summary>
        private System.Collections.Generic.KeyValuePair<string, IPulseSummary>[] _oldPulseSummaries = new System.Collections.Generic.KeyValuePair<string, IPulseSummary>[0];
        private ManagerState _state;

        public HeartBeatMonitor(ILogManager logManager, IHeartBeatMonitorProuSettings heartBeatMonitorProuSettings,
            IClusterProuSettings clusterProuSettings,
            IProuDatabaseManager prouDatabaseManager, IFlexDiskManager flexDiskManager,
            ILicenseServerManager licenseServerManager,
            IMessageQueuingManager messageQueuingManager, IWebServiceManager webServiceManager,
            ICommandFactory commandFactory)
        {
            _logManager = logManager;
            Settings = heartBeatMonitorProuSettings;
            _clusterProuSettings = clusterProuSettings;
            _prouDatabaseManager = prouDatabaseManager;
            _flexDiskManager = flexDiskManager;
            _licenseServerManager = licenseServerManager;
            _messageQueuingManager = messageQueuingManager;
            _webServiceManager = webServiceManager;
            _commandFactory = commandFactory;
        }

        /// <summary>
        /// The lowercased web service base URI. It is the local node's key, and Pulse uses it as a
        /// substring test for whether an address is this machine.
        /// </summary>
        private string LocalNode => _webServiceManager.BaseUri.ToString().ToLower();
        /// <summary>
        /// Reconciles timers and summaries with the current configuration and leaves nodes that are
        /// still listed alone. New addresses get a timer and a placeholder summary through
        /// AddNodeTimer, which skips existing keys; addresses no longer listed lose both.
        /// </summary>
        public void Rescan()
        {
            
            lock (_pulseSummaries)
            {
                lock (_monitors)
                {
                    // With no configuration there is nothing to reconcile, so existing timers and
                    // summaries stay as they are.
                    if (_clusterProuSettings.ClusterConfiguration == null) return;

                    _logManager.Info("Rescanning cluster configuration for new nodes ...");

                    var currentClusterNodes = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g).ToList();
                    _logManager.Debug("Nodes in cluster settings " + string.Join(",", currentClusterNodes));
                    // As in Initialize, with no configured nodes the local node alone is monitored.
                    if (currentClusterNodes.Count == 0) currentClusterNodes.Add(LocalNode);

                    foreach (var node in currentClusterNodes)
                    {
                        AddNodeTimer(node);
                    }

                    // Keys are collected and removed afterwards because a Dictionary throws if it
                    // is modified while being enumerated.
                    var oldKeys = new List<string>();
                    foreach (var monitor in _monitors)
                    {
                        if (currentClusterNodes.Contains(monitor.Key)) continue;
                        _logManager.Info("Removing " + monitor.Key + " from monitor list.");
                        monitor.Value.Change(Timeout.Infinite, Timeout.Infinite);
                        monitor.Value.Dispose();
                        oldKeys.Add(monitor.Key);
                    }

                    // A summary can exist without a timer, for example after Stop cleared
                    // _monitors, so summaries are checked separately.
                    foreach (var pulseSummary in _pulseSummaries)
                    {
                        if (!currentClusterNodes.Contains(pulseSummary.Key))
                            oldKeys.Add(pulseSummary.Key);
                    }

                    // A key may appear twice in oldKeys, once from each loop; the ContainsKey
                    // guards make the second pass a no-op.
                    foreach (var key in oldKeys)
                    {
                        if (_monitors.ContainsKey(key))
                            _monitors.Remove(key);

                        if (_pulseSummaries.ContainsKey(key))
                            _pulseSummaries.Remove(key);
                    }
                }
            }
        }

        public ManagerState State
        {
            get => _state;
            // Raises StateChange only on a real change, so setting the same state twice fires
            // nothing.
            private set
            {
                if (_state == value) return;
                _state = value;
                OnStateChange();
            }
        }


        public event EventHandler<ManagerState> StateChange;


        public event EventHandler<IPulseSummary> SummaryCollected;

        /// <summary>
        /// Materializes the per-group collections into a list for the interface.
        /// </summary>
        IList<ICollection<IPulseSummary>> IHeartBeatMonitor<ISelfPulseSummary, IPulseSummary>.GetClusterSummary() => GetClusterSummary().ToList();

        ISelfPulseSummary IHeartBeatMonitor<ISelfPulseSummary, IPulseSummary>.GetLocalSummary() => GetLocalSummary();

        public IHeartBeatMonitorProuSettings Settings { get; }



     
        /// <summary>
        /// Because Stop leaves _pulseSummaries in place, Initialize snapshots them, so after a
        /// restart the monitor shows the last known summaries until new pulses arrive.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }


        public void Start()
        {
            lock (_serviceLock)
            {
                // Repeated or concurrent Start calls return early once the monitor is starting or
                // started.
                if (State == ManagerState.Started || State == ManagerState.Starting) return;

                _logManager.Info("Heart Beat Monitor Starting");
                State = ManagerState.Starting;

                // The timers fire immediately, so their first pulses may already be running before
                // State becomes Started.
                Initialize();

                _logManager.Info("Heart Beat Monitor Started");
                State = ManagerState.Started;

                // Once started, a message queuing or database manager reaching Started triggers an
                // immediate local pulse instead of waiting for the next tick. Stop removes these
                // handlers, so Start/Stop cycles don't stack subscriptions.
                _messageQueuingManager.StateChange += ManagerStateChange;
                _prouDatabaseManager.StateChange += ManagerStateChange;
            }
        }

       

        public void Stop()
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Stopped || State == ManagerState.Stopping) return;

                _logManager.Info("Heart Beat Monitor Stopping");

                // Removing the handlers undoes Start's subscriptions, so after Stop, manager state
                // changes no longer trigger local pulses.
                _messageQueuingManager.StateChange -= ManagerStateChange;
                _prouDatabaseManager.StateChange -= ManagerStateChange;


                State = ManagerState.Stopping;

                // Each timer is disarmed before disposal. Summaries are kept so the next
                // Initialize can snapshot them.
                foreach (var timer in _monitors.Values.Where(timer => timer != null))
                {
                    timer.Change(Timeout.Infinite, Timeout.Infinite);
                    timer.Dispose();
                }
                _monitors.Clear();
                _logManager.Info("Heart Beat Monitor Stopped");

                State = ManagerState.Stopped;
            }
        }

        private string ValidateUriPortIsCorrect(string uriName)
        {
            // check if it is already a URI
            if (Uri.TryCreate(uriName, UriKind.Absolute, out var uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                var currentPort = _webServiceManager.Settings.Port;
                if (uri.Port == currentPort)
                    return uriName;

                var uriBuilder = new UriBuilder(uriName) { Port = (int)currentPort };
                return uriBuilder.Uri.ToString();
            }

            return uriName;
        }

        /// <summary>
        /// Null, empty or already monitored addresses are ignored, so calling this for every
        /// configured node is idempotent. A placeholder summary is stored only when none exists,
        /// which lets AddPulseSummary substitute the snapshot taken before a restart.
        /// </summary>
        private void AddNodeTimer(string node)
        {
            if (node == null || _monitors.ContainsKey(node) || node.IsEmpty()) return;

            _logManager.Info("Adding " + node + " to monitor list.");

            var pulseSummary = NewPulseSummary(node);

            if(!_pulseSummaries.ContainsKey(node))
                AddPulseSummary(node, pulseSummary);

            // A due time of 0 with an Infinite period fires once right away on a thread-pool
            // thread. The callback re-arms a single tick after Pulse returns, so timer-driven
            // pulses for one node don't overlap and the interval runs from the end of one pulse to
            // the start of the next. Once the node leaves _monitors, the callback stops re-arming.
            var timer = new Timer(state =>
            {
                Pulse(node);
                if (_monitors.ContainsKey(node))
                    _monitors[node].Change(Settings.IntervalInMs, Timeout.Infinite);

            }, null, 0, Timeout.Infinite);
            _monitors.Add(node, timer);

        }

        /// <summary>
        /// Replacing an existing entry raises SummaryCollected. A host's first entry instead takes
        /// that host's summary from the snapshot when one exists, and raises nothing.
        /// FirstOrDefault on the pair array yields a pair with a null Key when there is no match,
        /// which the null-Key test checks. For example, after Restart a node keeps its pre-restart
        /// summary until its first new pulse replaces it.
        /// </summary>
        private void AddPulseSummary(string host, IPulseSummary pulseSummary)
        {
            lock (_pulseSummaries)
            {
                if (_pulseSummaries.ContainsKey(host))
                {
                    _pulseSummaries[host] = pulseSummary;

                    OnSummaryCollected(pulseSummary);
                }
                else
                {
                    var oldPulseSummary = _oldPulseSummaries.FirstOrDefault(x => x.Key == host);
                    _pulseSummaries.Add(host, oldPulseSummary.Key != null ? oldPulseSummary.Value : pulseSummary);
                }
            }
        }

        /// <summary>
        /// Returns one collection per configured group, each holding the summaries whose address is
        /// in that group. With no configuration, all summaries form a single group.
        /// </summary>
        private IEnumerable<ICollection<IPulseSummary>> GetClusterSummary()
        {
            var results = new List<ICollection<IPulseSummary>>();
            lock (_pulseSummaries)
            {
                if (_clusterProuSettings.ClusterConfiguration == null)
                {
                    results.Add(_pulseSummaries.Values);
                }
                else
                {
                    var pulseKeys = _pulseSummaries.Keys;
                    var currentClusterNodes = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.SelectMany(g => g).ToList();
                    if (currentClusterNodes.Count == 0) currentClusterNodes.Add(LocalNode);
                    // The symmetric difference of stored keys and configured nodes is non-empty
                    // when a node was added or dropped, and then Rescan runs first; its lock on
                    // _pulseSummaries re-enters the one held here. Example: stored {a, b} and
                    // configured {b, c} give {a, c}, so Rescan runs.
                    if (pulseKeys.Except(currentClusterNodes).Union(currentClusterNodes.Except(pulseKeys)).ToList().Count > 0)
                        Rescan();

                    foreach (var group in _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses)
                    {
                        // Summaries follow dictionary order, not the group's address order. A
                        // configured node with no summary is simply absent.
                        var items = _pulseSummaries.Where(x => group.Contains(x.Key)).Select(x => x.Value).ToList();
                        results.Add(items);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Looks up the local node's summary under LocalNode, then under the literal key
        /// "localhost", and returns null if neither exists; a hit is converted with
        /// MapTo&lt;SelfPulseSummary&gt;.
        /// </summary>
        private ISelfPulseSummary GetLocalSummary()
        {
            lock (_pulseSummaries)
            {
               
                return _pulseSummaries.ContainsKey(LocalNode) ? _pulseSummaries[LocalNode].MapTo<SelfPulseSummary>() :
                    _pulseSummaries.ContainsKey("localhost")
                        ? _pulseSummaries["localhost"].MapTo<SelfPulseSummary>()
                        : null;
            }
        }

        /// <summary>
        /// Called from Start under _serviceLock. It disposes existing timers, moves the current
        /// summaries into _oldPulseSummaries, empties the dictionary, then adds a timer per
        /// configured node.
        /// </summary>
        private void Initialize()
        {
            lock (_pulseSummaries)
            {
                lock (_monitors)
                {
                    foreach (var timer in _monitors.Values.Where(timer => timer != null))
                    {
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                        timer.Dispose();
                    }
                    _monitors.Clear();
                    _oldPulseSummaries = new System.Collections.Generic.KeyValuePair<string, IPulseSummary>[_pulseSummaries.Count];
                    _pulseSummaries.CopyTo(_oldPulseSummaries, 0);
                    _pulseSummaries.Clear();


                    var originalNodes = _clusterProuSettings.ClusterConfiguration?.GroupedNodeAddresses.SelectMany(g => g).ToList() ??
                                        new List<string>();
                    _logManager.Debug("Initialize: Nodes in cluster settings " + string.Join(",", originalNodes));
                    foreach (var node in originalNodes)
                    {
                        AddNodeTimer(node);
                    }
                 

                    // Falls back to the local node when no timer was added, either because there
                    // is no configuration or because every configured address was null or empty.
                    if (_monitors.Count == 0) AddNodeTimer(LocalNode);
                }
            }
        }

        /// <summary>
        /// Runs on the thread that raised the manager's StateChange, outside the timer schedule.
        /// </summary>
        private void ManagerStateChange(object sender, ManagerState state)
        {
            if (state == ManagerState.Started) Pulse(LocalNode);
        }

        /// <summary>
        /// IsLocal compares the node URI's host with this machine's FQDN using EqualsIc. The
        /// summary starts with no pulses and the current UTC time.
        /// </summary>
        private PulseSummary NewPulseSummary(string node)
        {
            return new PulseSummary
            {
                Server = node,
                IsLocal = node.ToUri().Host.EqualsIc(EnvironmentUtility.Fqdn),
                TimeStamp = DateTime.UtcNow,
                Pulses = new List<Pulse>()
            };
        }

        private void OnStateChange()
        {
            StateChange?.Invoke(this, State);
        }

        private void OnSummaryCollected(IPulseSummary pulseSummary)
        {
            SummaryCollected?.Invoke(this, pulseSummary);
        }

        /// <summary>
        /// Builds a fresh summary for one node and stores it through AddPulseSummary. An address
        /// that is neither local nor in the current configuration is dropped instead: its timer is
        /// disposed and its summary removed. This is how a node taken out of the configuration
        /// stops between Rescans.
        /// </summary>
        private void Pulse(string node)
        {
            if (node.IsEmpty()) return;
            var originalNodes = _clusterProuSettings.ClusterConfiguration?.GroupedNodeAddresses.SelectMany(g => g).ToList() ??
                                new List<string>();
            lock (_pulseSummaries)
            {
                //ignore any node not in list, since we recieved update order could have been changed
                if (!node.Contains(LocalNode) && !originalNodes.Contains(node))
                {
                    if (_monitors.ContainsKey(node))
                    {
                        var timer = _monitors[node];
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                        timer.Dispose();
                        _monitors.Remove(node);
                    }

                    if (_pulseSummaries.ContainsKey(node))
                    {
                        _pulseSummaries.Remove(node);
                    }

                    return;
                }
            }

            // This fresh summary serves as the local result, as the offline fallback and, if the
            // node has no entry yet, as its placeholder.
            var pulseSummary = NewPulseSummary(node);

            pulseSummary.Server = node;

            if (!_pulseSummaries.ContainsKey(node))
            {
                AddPulseSummary(node, pulseSummary);
            }

            // The local check asks each manager directly. The message queue is reported as
            // NotInstalled, rather than pulsed, when IsRabbitInstalled returns false.
            if (node.ContainsIc(LocalNode))
            {
                pulseSummary.Version = EnvironmentUtility.ProductVersion;
                pulseSummary.Pulses.Add(new Pulse { Name = _flexDiskManager.PulseId, State = _flexDiskManager.Pulse() });

                if (_messageQueuingManager.IsRabbitInstalled())
                {
                    pulseSummary.Pulses.Add(new Pulse { Name = _messageQueuingManager.PulseId, State = _messageQueuingManager.Pulse() });
                }
                else
                {
                    pulseSummary.Pulses.Add(new Pulse { Name = _messageQueuingManager.PulseId, State = PulseState.NotInstalled });
                }
                pulseSummary.Pulses.Add(new Pulse { Name = _prouDatabaseManager.PulseId, State = _prouDatabaseManager.Pulse() });
                pulseSummary.Pulses.Add(new Pulse { Name = _licenseServerManager.PulseId, State = _licenseServerManager.Pulse() });
            }
            else
            {
                _logManager.Debug("Pulsing address: {0}", node);
                try
                {
                    // pulse node on network for information about state of node
                    using (var client = new WebClient())
                    {

                        // Uses the system proxy; the relative path below is resolved against the
                        // node address set as BaseAddress.
                        client.Proxy = WebRequest.GetSystemWebProxy();
                        client.BaseAddress = node;

                        string result = "";
                        WebMessage<PulseSummary> message;
                        try
                        {
                            result = client.DownloadString("api/heartbeat/pulse");
                            message = result.ParseJson<WebMessage<PulseSummary>>(false);

                        }
                        catch (Exception)
                        {
                            // Logs the raw response, then rethrows so the outer handler records
                            // the node as offline.
                            _logManager.Debug("Pulsing parse failure - content: " + result);
                            throw;
                        }


                        // A reply without a Tag counts as a failed pulse.
                        if (message.Tag == null)
                            throw new FailedToPulseException();

                        // The remote node's own summary replaces the fresh one entirely, so its
                        // Server, Version, TimeStamp and pulses come from that node.
                        pulseSummary = message.Tag;

                    }
                }
                catch (Exception e)
                {
                    _logManager.Warn(" ** Could not pulse address: {0} **", node);
                    _logManager.Debug(e);
                   
                    // On any failure the fresh summary gets an empty version and all four services
                    // marked Offline, named with this machine's manager pulse ids.
                    pulseSummary.Version = "";

                    pulseSummary.Pulses.Add(new Pulse { Name = _flexDiskManager.PulseId, State = PulseState.Offline });
                    pulseSummary.Pulses.Add(new Pulse { Name = _messageQueuingManager.PulseId, State = PulseState.Offline });
                    pulseSummary.Pulses.Add(new Pulse { Name = _prouDatabaseManager.PulseId, State = PulseState.Offline });
                    pulseSummary.Pulses.Add(new Pulse { Name = _licenseServerManager.PulseId, State = PulseState.Offline });
                }
            }

            // By now the node has an entry, from AddNodeTimer or from the add above, so this takes
            // the replace path and raises SummaryCollected.
            AddPulseSummary(node, pulseSummary);
        }

    }
}
