/*
 * Keeps one host's RabbitMQ connection through EasyNetQ and uses it to send and receive cluster,
 * connection-string, settings, license and test messages. Start holds _serviceLock while it
 * retries connecting, and the bus's connected event then moves State to Started, creates
 * subscriptions and replays messages saved in a binary mq.queue file. Stop wakes that retry loop
 * through the _abortStart wait handle, which is guarded by _abortLock, then disposes the
 * subscriptions and the service provider that owns the bus. Received messages are raised through
 * the Subscribe and SubscribeAsync events, and login and status RPC requests are answered by
 * HandleLoginFunc and HandleStatusFunc. Subclasses supply the federation sync that runs on the
 * first connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EasyNetQ;
using EasyNetQ.Persistent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GARRETEC.Public;
using GARRETEC.Public.Extensions;
using Messages;
using Messages.Broker;
using ProfileUnity.MessageBroker.Messages;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using IRabbitConnectionStringParams = ProfileUnity.Public.Interfaces.MessageBroker.IRabbitConnectionStringParams;

namespace ProfileUnity.MessageBroker
{
    /// <summary>
    /// Base for the message broker manager; a subclass provides FederateClusterSync, run on the
    /// first successful connect, and IsRabbitInstalled.
    /// </summary>
    public abstract class MessageQueuingManager : IMessageQueuingManager
    {
        private const int DEFAULT_MQ_TIMEOUT_IN_S = 10;
        private readonly object _abortLock = new object();
        private readonly IDatabaseProuSettings _databaseProuSettings;
        /// <summary>
        /// Path is joined with a backslash, so the queue file sits next to the executable on
        /// Windows; every read and write of it happens under _queueLock.
        /// </summary>
        private readonly string _queueFile = $"{EnvironmentUtility.ExecutableDirectory}\\mq.queue";
        private readonly object _queueLock = new object();
        private readonly object _serviceLock = new object();
        /// <summary>
        /// Keyed by message type so CreateSubscriptions only adds types that are still missing
        /// after a partial failure; ClearSubscriptions disposes the values and empties it.
        /// </summary>
        private readonly IDictionary<Type, IAsyncDisposable> _subscriptions = new Dictionary<Type, IAsyncDisposable>();
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IWindowsServiceManager _windowsServiceManager;
        /// <summary>
        /// Set by Stop and after repeated type-load failures in Start; CheckForAbort reads it at
        /// the top of each connection attempt, and Stop clears it again once it holds _serviceLock.
        /// </summary>
        private bool _abortForStop;
        /// <summary>
        /// Waited on between connection and subscription retries; Stop sets it under _abortLock to
        /// end those waits early. It is replaced by Start and by CreateSubscriptions, and disposed
        /// and nulled by Stop.
        /// </summary>
        private EventWaitHandle _abortStart;
        private IBus _bus;
        private ServiceProvider _busServices;
        /// <summary>
        /// The connection string Start last used, kept as a SecureString; RestartRequired compares
        /// the current setting against it.
        /// </summary>
        private SecureString _cachedConnectionString;
        private ManagerState _state;

        public MessageQueuingManager(ILogManager logManager, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IMessageQueuingProuSettings messageQueuingProuSettings, IClusterProuSettings clusterProuSettings,
                                     IDatabaseProuSettings databaseProuSettings, IWindowsServiceManager windowsServiceManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder)
        {
            Log = logManager;
            MessageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            ClusterProuSettings = clusterProuSettings;
            Settings = messageQueuingProuSettings;
            _databaseProuSettings = databaseProuSettings;
            _windowsServiceManager = windowsServiceManager;
            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
        }

        protected IClusterProuSettings ClusterProuSettings { get; }

        /// <summary>
        /// Once Stop(true) sets this it is never cleared here, so every later Start attempt aborts
        /// at its first CheckForAbort.
        /// </summary>
        protected bool AbortForShutdown;

        /// <summary>
        /// True after FederateClusterSync succeeds; cleared on disconnect or on sync failure so the
        /// next connected event runs the sync again.
        /// </summary>
        protected bool FederatedSyncPerformed;

        protected ILogManager Log { get; }

        protected IMessageQueuingConnectionStringBuilder MessageQueuingConnectionStringBuilder { get; }

        #region IHeartBeat

        /// <summary>
        /// Reports Level2 when the consumer connection is up or State is Started; any other case,
        /// including an exception while querying the bus, reports Level1 (the exception is only
        /// logged at debug).
        /// </summary>
        public virtual PulseState Pulse()
        {
            try
            {
                if (_bus != null && _bus.Advanced.GetConnectionStatus(PersistentConnectionType.Consumer).State == PersistentConnectionState.Connected)
                {
                    return PulseState.Level2;
                }
                if (State == ManagerState.Started)
                {
                    return PulseState.Level2;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex);
            }

            return PulseState.Level1;
        }

        public virtual string PulseId => "RabbitMQ";

        #endregion IHeartBeat

        #region IManagerRestartRequired

        /// <summary>
        /// True only while the manager is active (Started, Starting or Retrying) and the saved
        /// connection string no longer equals the one Start connected with, e.g. after new
        /// credentials are saved through the settings.
        /// </summary>
        public bool RestartRequired => !Settings.GetConnectionString().Equals(_cachedConnectionString?.ToNormalString()) &&
            (State == ManagerState.Started || State == ManagerState.Starting || State == ManagerState.Retrying);

        #endregion IManagerRestartRequired

        #region IMessageQueuingManager

        /// <summary>
        /// A node with no cluster configuration is standalone, and the license publishers then send
        /// nothing.
        /// </summary>
        private bool IsStandalone => ClusterProuSettings.ClusterConfiguration == null;

        /// <summary>
        /// Answers LicenseLoginRequest RPCs; the responder spins for up to 30 seconds waiting for
        /// it to be assigned.
        /// </summary>
        public Func<IBrokerMessage, IBrokerMessage> HandleLoginFunc { get; set; }

        public Func<IBrokerMessage, IBrokerMessage> HandleStatusFunc { get; set; }

        public virtual void PublishClusterNodes(bool queue = false)
        {
            Publish(new ClusterNodes {Nodes = ClusterProuSettings.ClusterConfiguration.GroupedNodeAddresses, Version = ClusterProuSettings.ClusterConfiguration.Version}, queue);
        }

        public virtual void PublishConnectionString(bool queue = false)
        {
            PublishConnectionString(MqConnectionStringUpdateType.UpdateAll, null, queue);
        }

        /// <summary>
        /// AddHost and RemoveHost do not send full connection strings: both fields carry the
        /// encrypted text "add;&lt;host&gt;" or "remove;&lt;host&gt;". UpdateAll sends the current
        /// Mongo and RabbitMQ strings built by GetConnectionStrings.
        /// </summary>
        public virtual void PublishConnectionString(MqConnectionStringUpdateType updateType, string host, bool queue = false)
        {
            switch (updateType)
            {
                case MqConnectionStringUpdateType.AddHost:
                    Publish(new ConnectionStrings
                    {
                        MongoDbConnectionString = $"add;{host}".AesEncrypt(),
                        RabbitMqConnectionString = $"add;{host}".AesEncrypt()
                    }, queue);
                    break;

                case MqConnectionStringUpdateType.RemoveHost:
                    Publish(new ConnectionStrings
                    {
                        MongoDbConnectionString = $"remove;{host}".AesEncrypt(),
                        RabbitMqConnectionString = $"remove;{host}".AesEncrypt()
                    }, queue);
                    break;

                case MqConnectionStringUpdateType.UpdateAll:
                    Publish(GetConnectionStrings(), queue);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(updateType), updateType, null);
            }
        }

        /// <summary>
        /// Cluster-only; Remove is always the inverse of add, so a receiver sees exactly one of the
        /// two flags set.
        /// </summary>
        public virtual void PublishLicenseRefresh(string licenseCode, bool add, bool queue = false)
        {
            if (IsStandalone)
            {
                return;
            }

            Publish(new LicenseRefresh
            {
                LicenseCode = licenseCode,
                Add = add,
                Remove = !add
            }, queue);
        }

        /// <summary>
        /// Cluster-only, like PublishLicenseRefresh.
        /// </summary>
        public virtual void PublishLicenseUserRefresh(ILicenseUser user, RefreshStatus status, bool queue = false)
        {
            if (IsStandalone)
            {
                return;
            }

            Publish(new LicenseUserRefresh
            {
                LicenseUser = user,
                Status = status
            });
        }

        public void PublishSettings(bool queue = false)
        {
            Publish(new Settings(), queue);
        }

        public virtual void PublishTest(bool queue = false)
        {
            Publish(new TestMessage {Message = $"[{DateTime.Now}] HELLO WORLD FROM {EnvironmentUtility.Fqdn}"}, queue);
        }

        /// <summary>
        /// The setter raises StateChange only when the value actually changes, so assigning the
        /// same state twice fires one event.
        /// </summary>
        public ManagerState State
        {
            get => _state;

            private set
            {
                if (_state == value)
                {
                    return;
                }

                _state = value;
                StateChange?.Invoke(this, State);
            }
        }

        public virtual event EventHandler<ManagerState> StateChange;

        /// <summary>
        /// Stop signals the retry wait, then waits for _serviceLock, which a running Start holds
        /// for its whole loop; Start then wakes, aborts in CheckForAbort and releases the lock
        /// before teardown proceeds here.
        /// </summary>
        public virtual void Stop(bool shuttingDown)
        {
            // OR keeps an earlier shutdown request in force even when this call passes false.
            AbortForShutdown = shuttingDown || AbortForShutdown;

            // A second Stop while one is in progress returns at once instead of waiting for
            // teardown.
            if (State == ManagerState.Stopped || State == ManagerState.Stopping)
            {
                return;
            }

            Log.Info("Message Queuing Manager Stopping");
            State = ManagerState.Stopping;
            // Set before signalling so that Start, once woken, sees the request in CheckForAbort,
            // and so that the retry loop will not Reset the event again.
            _abortForStop = true;

            // Taking _abortLock pairs with the Reset in Start's retry loop, so the signal cannot
            // be wiped between the check and the wait.
            lock (_abortLock)
            {
                if (_abortStart != null && !_abortStart.WaitOne(0))
                {
                    _abortStart.Set();
                }
            }

            lock (_serviceLock)
            {
                // Cleared so a later Start is not aborted by this stop request.
                _abortForStop = false;
                _abortStart?.Dispose();
                _abortStart = null;
                try
                {
                    if (_bus != null)
                    {
                        // Subscriptions are disposed before the provider, because disposing the
                        // provider also disposes the bus they were created on.
                        ClearSubscriptions();
                        _busServices.DisposeAsync().AsTask().Wait();
                    }
                }
                catch (RabbitMQ.Client.Exceptions.OperationInterruptedException ex)
                {
                    Log.Warn(ex);
                }

                Log.Info("Message Queuing Manager Stopped");
                State = ManagerState.Stopped;
            }
        }

        public virtual event EventHandler<IBrokerMessage> Subscribe;

        public virtual event EventHandler<IBrokerMessage> SubscribeAsync;

        public IMessageQueuingProuSettings Settings { get; }

        /// <summary>
        /// Start blocks the caller until the bus connects or the start is aborted.
        /// </summary>
        public virtual void Restart()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Runs on the caller's thread and holds _serviceLock until it connects or aborts, so Stop,
        /// CreateSubscriptions and synchronous message handling wait on it meanwhile.
        /// </summary>
        public virtual void Start()
        {
            lock (_serviceLock)
            {
                _abortStart = new AutoResetEvent(false);

                // Are we already runnning?
                if (State == ManagerState.Started || State == ManagerState.Starting)
                {
                    return;
                }

                State = ManagerState.Starting;

                Log.Info("Message Queuing Manager Starting");
                try
                {
                    // Limits the RabbitMQ Windows service restart to once per Start call.
                    bool checkRemoteService = false;
                    // Counts general failures: retry is 0, 1 and 2 on the first three, then on the
                    // fourth failure it is 3, which is more than 2, so State becomes Retrying and
                    // later errors log at debug level.
                    int retry = 0;
                    // Counts type-load failures; the 21st makes the count 21, which is over 20, so
                    // the next CheckForAbort aborts the start.
                    int exceptionCount = 0;
                    // The loop is normally left by the break after EnsureConnectedAsync; the
                    // disconnected handler may also set Retrying while it runs.
                    while (State == ManagerState.Starting || State == ManagerState.Retrying)
                    {
                        // Throws AbortRequestedException to the outer catch when Stop or shutdown
                        // asked for an abort.
                        CheckForAbort();
                        try
                        {
                            // Get the connection string.
                            _cachedConnectionString = Settings.GetConnectionString().ToSecureString();
                            var connectionString = _cachedConnectionString.ToNormalString();
                            var cc = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(connectionString).GetConnectionConfiguration();

                            // Empty credentials or guest/guest are replaced by the Mongo database
                            // user and password; the rebuilt string is saved, so later starts read
                            // the copied credentials directly.
                            if (string.IsNullOrEmpty(cc.UserName) || string.IsNullOrEmpty(cc.Password) || (cc.UserName == "guest" && cc.Password == "guest"))
                            {
                                Log.Warn("Message Queuing Manager - Username or Password is empty - copying Mongo settings.");

                                var secureConnectionStringMongo = _databaseProuSettings.GetConnectionString().ToSecureString();

                                var mongoConnectionParams = _mongoConnectionStringBuilder.GetConnectionStringParams(secureConnectionStringMongo.ToNormalString());
                                var rabbitMqConnectionParams = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(connectionString);

                                rabbitMqConnectionParams.Username = mongoConnectionParams.Username;
                                rabbitMqConnectionParams.Password = mongoConnectionParams.Password;

                                var newConnectionString = MessageQueuingConnectionStringBuilder.BuildConnectionString(rabbitMqConnectionParams);
                                Settings.SetConnectionString(newConnectionString);
                                Settings.Save(DatabaseKeyName.Server);

                                // Re-cached so RestartRequired compares against the saved string
                                // rather than the one with the missing credentials.
                                _cachedConnectionString = Settings.GetConnectionString().ToSecureString();
                                cc = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(newConnectionString).GetConnectionConfiguration();
                            }

                            // Each connection attempt waits 20 seconds between host tries.
                            cc.ConnectIntervalAttempt = new TimeSpan(0, 0, 20);

                            Log.Info("Connecting to message queue  with: {0}".F(connectionString.MaskUri()));


                            // EasyNetQ's handler order is connected, disconnected, blocked,
                            // unblocked and message returned; only the first two change state.
                            AdvancedBusEventHandlers handlers = new AdvancedBusEventHandlers(
                                (sender, args) =>
                                {
                                    // Sync, subscribing and replay run off the connection event's
                                    // thread; CreateSubscriptions waits for _serviceLock until
                                    // Start has left its loop.
                                    ThreadUtility.Start(() =>
                                    {
                                            // Federate this group with cluster server groups.
                                            if (!FederatedSyncPerformed)
                                            {
                                                try
                                                {
                                                    FederateClusterSync();
                                                    FederatedSyncPerformed = true;
                                                }
                                                catch (Exception ex)
                                                {
                                                    Log.Error("Could not run synchronization of federated cluster.");
                                                    Log.Error(ex);
                                                    FederatedSyncPerformed = false;
                                                }
                                            }

                                            // CreateSubscriptions only tries while State is
                                            // Started, and PlayQueueMessages publishes only when
                                            // Started, so both rely on the State assignment that
                                            // follows.
                                            CreateSubscriptions();
                                            PlayQueueMessages();
                                    }
                                    );

                                    Log.Info("Message Queuing Manager Started");
                                    State = ManagerState.Started;
                                },
                                (sender, args) =>
                                {
                                    // Moves back to Retrying and clears the federation flag so the
                                    // next connected event repeats the sync; EasyNetQ itself
                                    // handles reconnecting.
                                    Log.Info("Message Queuing Manager Disconnected.");
                                    FederatedSyncPerformed = false;
                                    State = ManagerState.Retrying;
                                },
                                (sender, args) =>
                                {
                                    Log.Info("Message Queuing Manager Blocked.");
                                },
                                (sender, args) =>
                                {
                                    Log.Info("Message Queuing Manager UnBlocked.");
                                },
                                (sender, args) =>
                                {
                                    Log.Info("Message Queuing Manager Message Returned.");
                                }
                            );

                            
                            // Routes EasyNetQ's own logging into this manager's log manager.
                            var services = new ServiceCollection().AddLogging(logging => logging.AddProvider(new EasyNetQLogger(Log)));

                            // Sets the product name the client reports to the broker.
                            cc.Product = "ProfileUnity Host";

                            foreach (var hc in cc.Hosts)
                            {
                                Log.Info($"AMPQ Host: {hc.Host}:{hc.Port}, SslEnabled:{hc.Ssl.Enabled}, SslServerName:{hc.Ssl.ServerName}, {hc.Ssl.Version}");
                            }

                            // Start bus. The provider of an attempt that failed to connect is
                            // disposed first (disposing one that Stop already disposed does nothing).
                            _busServices?.DisposeAsync().AsTask().Wait();
                            // The event handlers are registered as a singleton in the provider,
                            // which is how the bus built from it raises them.
                            _busServices = services.AddEasyNetQ(_ => cc).UseLegacyConventions().Services.AddSingleton(handlers).BuildServiceProvider();
                            _bus = _busServices.GetRequiredService<IBus>();
                            // Blocks until the consumer connection is up or fails; on success the
                            // loop ends, while State becomes Started through the connected
                            // handler.
                            _bus.Advanced.EnsureConnectedAsync(PersistentConnectionType.Consumer, CancellationToken.None).GetAwaiter().GetResult();
                            break;
                        }
                        catch (ReflectionTypeLoadException ex)
                        {
                            foreach (var inner in ex.LoaderExceptions)
                            {
                                Log.Info("Type: " + inner.GetType().FullName + " || " + inner.Message);
                            }
                            exceptionCount++;
                            if (exceptionCount > 20)
                            {
                                _abortForStop = true;
                            }
                        }
                        catch (AggregateException ex)
                        {
                            Log.Warn(ex);
                            // An interrupted operation inside an AggregateException triggers one
                            // restart of the local RabbitMQ service per Start, then the loop
                            // retries without waiting.
                            if (!checkRemoteService && ex.InnerExceptions.Any(inner => inner is RabbitMQ.Client.Exceptions.OperationInterruptedException))
                            {
                                checkRemoteService = true;
                                Log.Info("Restarting RabbitMQ NT Service to see if that alleviates issue.");
                                RestartRabbitMqNtService();
                            }
                        }
                        catch (Exception ex)
                        {
                            if (State != ManagerState.Retrying)
                            {
                                Log.Error(ex);
                            }
                            else
                            {
                                Log.Debug(ex);
                            }

                            if (retry > 2)
                            {
                                State = ManagerState.Retrying;
                            }

                            retry++;

                            // Fixed 10 second pause between general connection failures.
                            var waitInMilliseconds = 10000;
                            if (waitInMilliseconds <= 0)
                            {
                                continue;
                            }

                            // Reset under _abortLock, and not once a stop is asked for, so a Set
                            // from Stop is not lost. Stop ends the 10 second wait early.
                            lock (_abortLock)
                            {
                                // No Reset once a stop or shutdown is requested, so the wait below
                                // returns at once and the next CheckForAbort aborts.
                                if (!_abortForStop && !AbortForShutdown) _abortStart.Reset();
                            }
                            // Returns early when Stop sets the event; otherwise after 10 seconds.
                            _abortStart.WaitOne(TimeSpan.FromMilliseconds(waitInMilliseconds));
                        }
                    }
                }
                catch (AbortRequestedException)
                {
                    // Abort ends in Stopped; Stop, still waiting on _serviceLock, then disposes
                    // the bus and sets Stopped again, which fires no second event.
                    State = ManagerState.Stopped;
                    Log.Info(" ** Message Queuing Manager start aborted ** ");
                }
            }
        }

        public virtual void Stop()
        {
            Stop(false);
        }

        #endregion IMessageQueuingManager

        #region Private

        /// <summary>
        /// Called on the first connected event and again after each disconnect; a thrown exception
        /// is logged and the sync is retried on the next connect.
        /// </summary>
        public abstract void FederateClusterSync();

        public abstract bool IsRabbitInstalled();

        /// <summary>
        /// Adds a message to the queue and persists to disk.
        /// </summary>
        /// <param name="message"></param>
        private void AddMessageToQueue(ProfileUnityMessage message)
        {
            // The whole file is read, appended to and rewritten under _queueLock, so this cannot
            // interleave with PlayQueueMessages.
            lock (_queueLock)
            {
                var queue = ReadQueueFromDisk();
                if (queue.Contains(message))
                {
                    Log.Debug("Message already queued: {0}".F(message));
                }
                queue.Add(message);

                WriteQueueToDisk(queue);
            }
        }

        private void CheckForAbort()
        {
            // Sets Aborting before throwing; Start's catch then moves State to Stopped.
            if (_abortForStop || AbortForShutdown)
            {
                State = ManagerState.Aborting;
                throw new AbortRequestedException();
            }
        }

        private void ClearSubscriptions()
        {
            // The lock is re-entrant, so calling this from Stop, which already holds _serviceLock,
            // does not block.
            lock (_serviceLock)
            {
                foreach (var subscription in _subscriptions.Values.Where(subscription => subscription != null))
                {
                    subscription.DisposeAsync().AsTask().Wait();
                }

                _subscriptions.Clear();
            }
        }

        /// <summary>
        /// Subscribes each message type with the machine name as subscription id, retrying every 15
        /// seconds while State stays Started; already-added types are skipped on a retry.
        /// </summary>
        private void CreateSubscriptions()
        {
            lock (_serviceLock)
            {
                // A fresh event so Stop, which signals whatever _abortStart holds, can cut the 15
                // second wait short; the loop then exits because State is no longer Started.
                _abortStart = new AutoResetEvent(false);
                while (State == ManagerState.Started)
                {
                    try
                    {
                        if (!_subscriptions.ContainsKey(typeof(ClusterNodes)))
                        {
                            // Plain subscriptions go through HandleProfileUnityMessage, which
                            // takes _serviceLock, so they are handled one at a time.
                            _subscriptions.Add(typeof(ClusterNodes), _bus.PubSub.SubscribeAsync<ClusterNodes>(EnvironmentUtility.MachineName, HandleProfileUnityMessage).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(ConnectionStrings)))
                        {
                            _subscriptions.Add(typeof(ConnectionStrings), _bus.PubSub.SubscribeAsync<ConnectionStrings>(EnvironmentUtility.MachineName, HandleProfileUnityMessage).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(Settings)))
                        {
                            _subscriptions.Add(typeof(Settings), _bus.PubSub.SubscribeAsync<Settings>(EnvironmentUtility.MachineName, HandleProfileUnityMessage).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(TestMessage)))
                        {
                            _subscriptions.Add(typeof(TestMessage), _bus.PubSub.SubscribeAsync<TestMessage>(EnvironmentUtility.MachineName, HandleProfileUnityMessage).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(LicenseRefresh)))
                        {
                            // License messages run on a separate task; the continuation throws
                            // when that task faults, so the handler's returned task faults and
                            // EasyNetQ treats the message as failed.
                            _subscriptions.Add(typeof(LicenseRefresh), _bus.PubSub.SubscribeAsync<LicenseRefresh>(EnvironmentUtility.MachineName, m => Task.Factory.StartNew(() => HandleProfileUnityAsyncMessage(m)).ContinueWith(task =>
                                                                                            {
                                                                                                if (!task.IsCompleted || task.IsFaulted)
                                                                                                {
                                                                                                    throw new EasyNetQException("Message processing exception on LicenseRefresh - look in the default error queue (broker)");
                                                                                                }
                                                                                            })).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(LicenseUserRefresh)))
                        {
                            _subscriptions.Add(typeof(LicenseUserRefresh), _bus.PubSub.SubscribeAsync<LicenseUserRefresh>(EnvironmentUtility.MachineName, m => Task.Factory.StartNew(() => HandleProfileUnityAsyncMessage(m)).ContinueWith(task =>
                                                                                            {
                                                                                                if (!task.IsCompleted || task.IsFaulted)
                                                                                                {
                                                                                                    throw new EasyNetQException("Message processing exception on LicenseUserRefresh - look in the default error queue (broker)");
                                                                                                }
                                                                                            })).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(LicenseLogoutRequest)))
                        {
                            _subscriptions.Add(typeof(LicenseLogoutRequest), _bus.PubSub.SubscribeAsync<LicenseLogoutRequest>(EnvironmentUtility.MachineName, m => Task.Factory.StartNew(() => HandleProfileUnityAsyncMessage(m)).ContinueWith(task =>
                                                                                            {
                                                                                                if (!task.IsCompleted || task.IsFaulted)
                                                                                                {
                                                                                                    throw new EasyNetQException("Message processing exception on LicenseLogoutRequest - look in the default error queue (broker)");
                                                                                                }
                                                                                            })).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(LicenseLoginRequest)))
                        {
                            // RPC responder for login requests; the response comes from
                            // HandleLoginFunc wrapped in a BrokerMessage.
                            _subscriptions.Add(typeof(LicenseLoginRequest), _bus.Rpc.RespondAsync<LicenseLoginRequest, LicenseLoginResponse>(request => Task.Factory.StartNew(() =>
                            {
                                var request2 = new BrokerMessage
                                {
                                    Message = request
                                };

                                // Waits up to 30 seconds for HandleLoginFunc to be assigned; if it
                                // is still null, the reply is null.
                                SpinWait.SpinUntil(() => HandleLoginFunc != null, 30000);
                                if (HandleLoginFunc == null)
                                {
                                    return null;
                                }

                                // The func's Message is cast with as, so a result of another type
                                // also yields a null response.
                                return HandleLoginFunc.Invoke(request2).Message as LicenseLoginResponse;
                            })).Result);
                        }

                        if (!_subscriptions.ContainsKey(typeof(LicenseStatusRequest)))
                        {
                            // Same pattern as the login responder, using HandleStatusFunc and
                            // LicenseStatusResponse.
                            _subscriptions.Add(typeof(LicenseStatusRequest), _bus.Rpc.RespondAsync<LicenseStatusRequest, LicenseStatusResponse>(request => Task.Factory.StartNew(() =>
                            {
                                var request2 = new BrokerMessage
                                {
                                    Message = request
                                };

                                SpinWait.SpinUntil(() => HandleStatusFunc != null, 30000);
                                if (HandleStatusFunc == null)
                                {
                                    return null;
                                }

                                return HandleStatusFunc.Invoke(request2).Message as LicenseStatusResponse;
                            })).Result);
                        }

                        // All types are subscribed, so the retry loop ends.
                        return;
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Failed to subscribe to message queues.");
                        Log.Warn(ex);

                        lock (_abortLock)
                        {
                            // Reset before the wait so an earlier signal does not skip the 15
                            // second pause; Stop can still set it during the wait.
                            _abortStart.Reset();
                        }

                        _abortStart.WaitOne(TimeSpan.FromSeconds(15));
                    }
                }
            }
        }

        /// <summary>
        /// Both strings are URI-unescaped before AES encryption, so receivers get the plain form.
        /// </summary>
        private ConnectionStrings GetConnectionStrings()
        {
            return new ConnectionStrings
            {
                MongoDbConnectionString = _databaseProuSettings.GetConnectionString().UnescapeUriString().AesEncrypt(),
                RabbitMqConnectionString = Settings.GetConnectionString().UnescapeUriString().AesEncrypt()
            };
        }

        /// <summary>
        /// Raised without _serviceLock, so SubscribeAsync handlers can run alongside other message
        /// handling.
        /// </summary>
        private void HandleProfileUnityAsyncMessage(ProfileUnityMessage profileUnityMessage)
        {
            Log.Debug(" [x] Received Async {0}", profileUnityMessage.GetType().FullName);
            OnMessageReceivedAsync(profileUnityMessage);
        }

        private void OnMessageReceivedAsync(object message)
        {
            SubscribeAsync?.Invoke(this, new BrokerMessage {Message = message});
        }

        private void HandleProfileUnityMessage(ProfileUnityMessage profileUnityMessage)
        {
            // Holding _serviceLock keeps Subscribe handlers from running during Start, Stop or
            // another synchronous message.
            lock (_serviceLock)
            {
                Log.Info($" [x] Received {profileUnityMessage.GetType().FullName} " +
                         $"ID {profileUnityMessage.Id} " +
                         $"From {profileUnityMessage.FromHost} [{profileUnityMessage.FromIp}] " +
                         $"@ {profileUnityMessage.FromDate}");
                OnMessageReceived(profileUnityMessage);
            }
        }

        private void OnMessageReceived(object message)
        {
            Subscribe?.Invoke(this, new BrokerMessage {Message = message});
        }

        /// <summary>
        /// Replays saved messages after a connect; each message is cast back to its concrete type
        /// so the generic Publish sends it as that type.
        /// </summary>
        private void PlayQueueMessages()
        {
            lock (_queueLock)
            {
                var queue = ReadQueueFromDisk();
                foreach (var message in queue)
                {
                    try
                    {
                        if (message is ConnectionStrings)
                        {
                            // Replayed with queue false, so a message that still cannot be sent is
                            // not saved again.
                            Publish(message as ConnectionStrings);
                            continue;
                        }
                        if (message is ClusterModification)
                        {
                            Publish(message as ClusterModification);
                            continue;
                        }
                        if (message is ClusterNodes)
                        {
                            Publish(message as ClusterNodes);
                            continue;
                        }
                        if (message is TestMessage)
                        {
                            Publish(message as TestMessage);
                            continue;
                        }

                        if (message is Settings)
                        {
                            Publish(message as Settings);
                            continue;
                        }
                        if (message is LicenseRefresh)
                        {
                            Publish(message as LicenseRefresh);
                            continue;
                        }
                        if (message is LicenseUserRefresh)
                        {
                            Publish(message as LicenseUserRefresh);
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed message is logged and the rest still run.
                        Log.Error("Error publishing queue message: {0}".F(message));
                        Log.Error(ex);
                    }
                }

                // The file is emptied after the pass whatever each publish did; messages of types
                // not listed above are dropped with the rest.
                queue.Clear();
                WriteQueueToDisk(queue);
            }
        }

        /// <summary>
        /// Stamps sender host, IP and date only when they are unset, so a replayed message keeps
        /// the values from its first Publish call.
        /// </summary>
        private void Publish<TType>(TType message, bool queue = false) where TType : ProfileUnityMessage, new()
        {
            if (message.FromHost.IsEmpty())
            {
                message.FromHost = EnvironmentUtility.Fqdn;
            }
            if (message.FromIp.IsEmpty())
            {
                message.FromIp = EnvironmentUtility.IpAddresses.FirstOrDefault();
            }
            if (message.FromDate == DateTime.MinValue)
            {
                message.FromDate = DateTime.Now;
            }

            // Not Started: the message is dropped, or saved to the queue file when queue is true,
            // to be replayed on the next connect.
            if (State != ManagerState.Started)
            {
                Log.Info("Message Queuing bus not started.  Message could not be sent.");
                if (queue)
                {
                    Log.Info("Message queued for when MQM starts.");
                    AddMessageToQueue(message);
                }

                return;
            }

            // Covers a connection lost while State is still Started, before the disconnected
            // handler moves it to Retrying.
            if (_bus.Advanced.GetConnectionStatus(PersistentConnectionType.Consumer).State != PersistentConnectionState.Connected)
            {
                Log.Info("Message Queuing bus is not connected.  Message could not be sent.");
                if (queue)
                {
                    Log.Info("Message queued for when MQM starts.");
                    AddMessageToQueue(message);
                }

                return;
            }

            lock (_serviceLock)
            {
                // Publish returns without waiting for the send; the lock covers only starting it,
                // and the outcome is logged in the continuation.
                _bus.PubSub.PublishAsync(message).ContinueWith(task =>
                {
                    Log.Debug(" >>>> [{0}] Message Queuing message sent: {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), message);
                    if (task.IsFaulted)
                    {
                        Log.Error(" >>> Message Queuing message Faulted!");
                        Log.Error(task.Exception);
                    }
                });
            }
        }

        /// <summary>
        /// Opens the MQ Queue file and returns the messages in list form.
        /// If the file does not exist then an empty list is returned.
        /// If the file can not be parsed it will be deleted and an empty 
        /// list returned.
        /// </summary>
        /// <returns>
        /// A list of ProfileUnity messages in the MQ queue.
        /// </returns>
        private List<ProfileUnityMessage> ReadQueueFromDisk()
        {
            var rv = new List<ProfileUnityMessage>();
            if (!File.Exists(_queueFile))
            {
                return rv;
            }

            try
            {
                rv = _queueFile.ParseBinary<List<ProfileUnityMessage>>();
            }
            catch (Exception ex)
            {
                Log.Error("Could not read MQ queue file.  Deleting invalid file.");
                try
                {
                    // The unreadable file is removed so the next write starts from an empty queue;
                    // the method then returns an empty list.
                    File.Delete(_queueFile);
                }
                catch (Exception ex2)
                {
                    Log.Error(ex2);
                }
                Log.Error(ex);
            }

            return rv;
        }
        
        /// <summary>
        /// Locates the service whose executable path matches erlsrv.exe, case-insensitively, and
        /// stops and then starts it by name.
        /// </summary>
        private void RestartRabbitMqNtService()
        {
            var srv = _windowsServiceManager.FindServiceByExecutablePath(new Regex("erlsrv.exe", RegexOptions.IgnoreCase));
            _windowsServiceManager.Stop(srv.ServiceName);
            _windowsServiceManager.Start(srv.ServiceName);
        }

        /// <summary>
        /// Saves the given queue to a file named "mq.queue".
        /// If the queue is empty and the file exists the file will be deleted.
        /// </summary>
        /// <param name="queue"></param>
        private void WriteQueueToDisk(List<ProfileUnityMessage> queue)
        {
            try
            {
                // An empty queue deletes the file, so ReadQueueFromDisk later takes its
                // file-missing path and returns an empty list.
                if (queue == null || queue.Count == 0)
                {
                    if (File.Exists(_queueFile))
                    {
                        File.Delete(_queueFile);
                    }
                    return; // No need to write an empty list.
                }

                queue.ToBinaryFile(_queueFile);
            }
            catch (Exception ex)
            {
                // Write and delete errors are only logged, so a message queued here may not reach
                // the file.
                Log.Error("Could not get to MQ queue file.");
                Log.Error(ex);
            }
        }

        #endregion Private
    }
}
