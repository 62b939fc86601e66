/*
 * Connects the message broker to licensing and configuration. Initialize checks the license
 * manager first, then attaches two subscription handlers and sets the login and status callbacks
 * on the RabbitMQ manager. Login and status requests are copied into LicenseUser objects, passed
 * to the license manager and answered with a response message. Async messages refresh licenses or
 * license users, or log a user out. Settings, cluster node and connection string messages are
 * handled on workers started through ThreadUtility.TryStart; each worker calls RefreshFromDatabase
 * before it compares or saves anything, and a shared lock keeps connection-string updates from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GARRETEC.Public;
using GARRETEC.Public.Extensions;
using Messages;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.MessageBroker
{
    /// <summary>
    /// Holds no mutable state of its own beyond the lock; all configuration lives in the injected
    /// settings objects, which the message handlers read, change and save.
    /// </summary>
    public class MessageQueuingSubscriptionManager : IMessageQueuingSubscriptionManager
    {
        private readonly IClusterProuSettings _clusterProuSettings;
        private readonly IDatabaseProuSettings _databaseProuSettings;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        /// <summary>
        /// Guards only the ConnectionStrings worker body, so two such messages never read the
        /// current strings and save new ones at the same time.
        /// </summary>
        private readonly object _connectionStringLock = new object();
        private readonly ILicenseManager _licenseManager;
        private readonly ILogManager _logManager;
        private readonly IMessageQueuingConnectionStringBuilder _messageQueuingConnectionStringBuilder;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IProuSettingsDatabase _prouSettingsDatabase;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IServiceRestarter _serviceRestarter;
        private readonly IProuDatabaseManager _prouDatabaseManager;

        /// <summary>
        /// Stores every dependency as given; nothing is checked or called here, so the object does
        /// no work until Initialize runs.
        /// </summary>
        public MessageQueuingSubscriptionManager(IServiceRestarter serviceRestarter, ILogManager logManager, IRabbitMqManager rabbitMqManager, ILicenseManager licenseManager, IHeartBeatMonitor heartBeatMonitor, IProuSettingsDatabase prouSettingsDatabase, IClusterProuSettings clusterProuSettings, IDatabaseProuSettings databaseProuSettings, IFlexDiskManager flexDiskManager, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IMongoConnectionStringBuilder mongoConnectionStringBuilder, IProuDatabaseManager prouDatabaseManager)
        {
            _serviceRestarter = serviceRestarter;
            _logManager = logManager;
            _rabbitMqManager = rabbitMqManager;
            _licenseManager = licenseManager;
            _heartBeatMonitor = heartBeatMonitor;
            _prouSettingsDatabase = prouSettingsDatabase;
            _clusterProuSettings = clusterProuSettings;
            _databaseProuSettings = databaseProuSettings;
            _flexDiskManager = flexDiskManager;
            _messageQueuingConnectionStringBuilder = messageQueuingConnectionStringBuilder;
            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
            _prouDatabaseManager = prouDatabaseManager;
        }

        /// <summary>
        /// Must run before any broker message reaches this class, because until it does no handler
        /// or callback is attached.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // Called only to learn whether the license manager is ready. An
                // AmazonLicenseException ends Initialize before any handler is wired, so this node
                // then ignores all broker messages. Other exceptions are not caught and reach the
                // caller.
                _licenseManager.GetInfo();
            }
            catch (AmazonLicenseException ex)
            {
                _logManager.Error(ex);
                _logManager.Error("The license manager was not initialized for Amazon mode. Most likely due to the IAM role not being setup correctly. Message queue subscriptions are not setup.");
                return;
            }

            // Removing each handler before adding it keeps exactly one subscription if Initialize
            // is called again, so a message is never handled twice.
            _rabbitMqManager.Subscribe -= MessageBrokerManagerOnSubscribe;
            _rabbitMqManager.Subscribe += MessageBrokerManagerOnSubscribe;
            _rabbitMqManager.SubscribeAsync -= MessageBrokerManagerOnAsyncSubscribe;
            _rabbitMqManager.SubscribeAsync += MessageBrokerManagerOnAsyncSubscribe;

            // Plain assignment replaces any earlier callback, so repeated calls also stay single.
            _rabbitMqManager.HandleLoginFunc = HandleProfileUnityLogin;
            _rabbitMqManager.HandleStatusFunc = HandleProfileUnityStatus;
        }

        /// <summary>
        /// Returns null when the message is not a LicenseLoginRequest. Otherwise the request fields
        /// are copied into a LicenseUser and the license manager's boolean answer becomes the
        /// LicenseLoginResponse.
        /// </summary>
        private IBrokerMessage HandleProfileUnityLogin(IBrokerMessage bm)
        {
            _logManager.Debug(" @@@ [{0}] Message Broker Login Request received.", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            var lup = bm.Message as LicenseLoginRequest;
            if (lup == null)
            {
                return null;
            }

            var loginRequest = new LicenseUser
            {
                UserSid = lup.UserSid,
                UserName = lup.UserName,
                Domain = lup.Domain,
                ComputerName = lup.ComputerName,
                ComputerBiosUuid = lup.ComputerBiosUuid,
                IsLaptop = lup.IsLaptop
            };

            var isValid = _licenseManager.HandleLoginRequest(loginRequest);
            var result = new LicenseLoginResponse
            {
                LoginValid = isValid
            };
            // Tag is set only on a refused login; a valid login leaves Tag at its default.
            if (!result.LoginValid)
            {
                result.Tag = "Login to ProfileUnity License Server failed, no users available. Please contact your system administrator.";
            }
            return new BrokerMessage { Message = result };
        }

        /// <summary>
        /// Unlike the login handler, this copies no UserName or Domain, only the SID, computer
        /// details and laptop flag, plus the request Timestamp passed separately.
        /// </summary>
        private IBrokerMessage HandleProfileUnityStatus(IBrokerMessage bm)
        {
            _logManager.Debug(" @@@ [{0}] Message Broker Status Request received.", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            var lup = bm.Message as LicenseStatusRequest;
            if (lup == null)
            {
                return null;
            }

            var loginRequest = new LicenseUser
            {
                UserSid = lup.UserSid,
                ComputerName = lup.ComputerName,
                ComputerBiosUuid = lup.ComputerBiosUuid,
                IsLaptop = lup.IsLaptop,
            };

            bool isValid;
            // Stays empty on a successful ping, so callers see an empty Tag whenever IsValid is
            // true.
            var tag = string.Empty;
            var result = new LicenseStatusResponse();
            // Only ClientStatusPingException is turned into an invalid response carrying its
            // message; any other exception escapes to the caller of this callback.
            try
            {
                isValid = _licenseManager.ClientStatusPing(loginRequest, lup.Timestamp);
            }
            catch (ClientStatusPingException ex)
            {
                isValid = false;
                tag = ex.Message;
            }
            result.IsValid = isValid;
            result.Tag = tag;
            return new BrokerMessage { Message = result };
        }

        /// <summary>
        /// Checks the message type in a fixed order and stops at the first match: LicenseRefresh,
        /// then LicenseUserRefresh, then LicenseLogoutRequest. A message of any other type is
        /// logged and then dropped without a reply.
        /// </summary>
        private void MessageBrokerManagerOnAsyncSubscribe(object sender, IBrokerMessage bm)
        {
            _logManager.Debug(" <<<< [{0}] Message Broker Async message received: {1}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"), bm.Message.GetType().FullName);
            // The fully qualified names pick the ProfileUnity.MessageBroker.Messages types, not
            // types of the same name from the imported Messages namespace.
            var lr1 = bm.Message as ProfileUnity.MessageBroker.Messages.LicenseRefresh;

            if (lr1 != null)
            {
                _licenseManager.RefreshLicenses(lr1.LicenseCode, lr1.Add);
                return;
            }

            var lr2 = bm.Message as ProfileUnity.MessageBroker.Messages.LicenseUserRefresh;
            if (lr2 != null)
            {
                _licenseManager.RefreshLicenseUser(lr2.LicenseUser, lr2.Status);
                return;
            }

            var lor = bm.Message as LicenseLogoutRequest;
            if (lor == null)
            {
                return;
            }

            // Carries the same six fields as the login request, so the license manager receives a
            // logout in the same shape as a login.
            var logoutRequest = new LicenseUser
            {
                UserSid = lor.UserSid,
                UserName = lor.UserName,
                Domain = lor.Domain,
                ComputerName = lor.ComputerName,
                ComputerBiosUuid = lor.ComputerBiosUuid,
                IsLaptop = lor.IsLaptop
            };

            _licenseManager.HandleLogoutRequest(logoutRequest);
        }

        /// <summary>
        /// Pattern-matches the message type. The Settings, ClusterNodes and ConnectionStrings
        /// branches hand their work to ThreadUtility.TryStart with the same arguments instead of
        /// doing it in this handler. Only TestMessage is handled inline, and any other type is
        /// ignored.
        /// </summary>
        private void MessageBrokerManagerOnSubscribe(object sender, IBrokerMessage brokerMessage)
        {
            if (brokerMessage.Message is ProfileUnity.MessageBroker.Messages.Settings settings)
            {
                ThreadUtility.TryStart(() =>
                {
                    // Give the settings from RMQ here - the settings will not show up yet from the database.
                    _logManager.Info($"Received Settings Message: {settings.ToJson()}");

                    // This will pull any settings from the latest database.
                    _prouSettingsDatabase.RefreshFromDatabase();

                    // Ask the Service Manager to re-read settings and restart internal services.
                    _serviceRestarter.RestartInternalServices(false, false);
                    // Runs after the internal services restart, so the rescan sees the settings
                    // they were restarted with.
                    _heartBeatMonitor.Rescan();

                }, 10, TimeSpan.FromSeconds(20), _logManager, false);
            }
            else if (brokerMessage.Message is ClusterNodes nodes && _clusterProuSettings.ClusterConfiguration != null)
            {
                ThreadUtility.TryStart(() =>
                {
                    // Reloading first means the version check below compares against the newest
                    // stored configuration, not a stale copy in memory.
                    _prouSettingsDatabase.RefreshFromDatabase();

                    // Accepts only a strictly newer version. With local version 5, a message with
                    // version 5 is only logged, while version 6 replaces the node list, is saved
                    // and triggers a rescan.
                    if (_clusterProuSettings.ClusterConfiguration.Version >= nodes.Version)
                    {
                        // The version we have on this node is either the same or newer than the version we just
                        // received from the message.
                        _logManager.Info($"Cluster config version [{nodes.Version}] " +
                            $"from message is older than or equal to current version " +
                            $"[{_clusterProuSettings.ClusterConfiguration.Version}]");
                    }
                    else
                    {
                        _logManager.Info($"Updating cluster config from MQ to version [{nodes.Version}].");
                        _clusterProuSettings.ClusterConfiguration.Version = nodes.Version;
                        _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses = nodes.Nodes;
                        // The configuration is saved under the Secondary database key before the
                        // heartbeat rescan, so the rescan runs on the new node list.
                        _clusterProuSettings.Save(DatabaseKeyName.Secondary);
                        _heartBeatMonitor.Rescan();
                    }

                    try
                    {
                        // Runs whether or not the version changed. A failure here is logged and
                        // swallowed, so the worker ends normally.
                        _rabbitMqManager.FederateClusterSync();
                    }
                    catch (Exception e)
                    {
                        _logManager.Error("Could not run synchronization of federated cluster.");
                        _logManager.Error(e);
                    }

                }, 10, TimeSpan.FromSeconds(20), _logManager, false);
            }
            else if (brokerMessage.Message is ConnectionStrings connectionStrings)
            {
                // The lock is taken inside the worker, so two ConnectionStrings messages run their
                // bodies one after the other.
                ThreadUtility.TryStart(() =>
                {
                    lock (_connectionStringLock)
                    {
                        _prouSettingsDatabase.RefreshFromDatabase();

                        _logManager.Info("Updating connection strings from MQ.");

                        // Both strings arrive encrypted; after decryption they may carry an
                        // "add;", "remove;" or "update;" prefix, which is tested on the database
                        // string only.
                        var receivedDatabaseConnString = connectionStrings.MongoDbConnectionString.AesDecrypt().EscapeUriString();
                        var receivedMqConnString = connectionStrings.RabbitMqConnectionString.AesDecrypt().EscapeUriString();

                        var currentDatabaseConnString = _databaseProuSettings.GetConnectionString();
                        var currentMqConnString = _rabbitMqManager.Settings.GetConnectionString();

                        // The current strings are parsed into parameter objects, and the add and
                        // remove branches edit their Servers lists and rebuild full strings from
                        // them.
                        var databaseParams = _mongoConnectionStringBuilder.GetConnectionStringParams(currentDatabaseConnString);
                        var mqParams = _messageQueuingConnectionStringBuilder.GetConnectionStringParams(currentMqConnString);

                        try
                        {
                            _logManager.Info("Connection strings from MQ:" + Environment.NewLine +
                                             "DB: " + receivedDatabaseConnString.MaskUri() + Environment.NewLine +
                                             "MQ: " + receivedMqConnString.MaskUri());

                            // The MQ string is assumed to carry the same prefix as the database
                            // string, since its host is cut with the same offset.
                            if (receivedDatabaseConnString.StartsWith("add;"))
                            {
                                var dbHost = receivedDatabaseConnString.Substring(4);
                                // Appends the bare host only when no existing entry contains the
                                // host plus ":" (case-insensitive). For example, servers
                                // ["db1:27017"] with "add;db2" become ["db1:27017", "db2"], and a
                                // second "add;db2" leaves the list unchanged.
                                if (databaseParams.Servers.FirstOrDefault(s => s.IndexOfIc(dbHost + ":") > -1).IsEmpty())
                                {
                                    databaseParams.Servers = databaseParams.Servers.Concat(new List<string> { dbHost }).ToArray();
                                }
                                receivedDatabaseConnString = _mongoConnectionStringBuilder.BuildConnectionString(databaseParams);

                                // Only update the MQ connection string if the DB host belongs to our site. We need to check the DB host because MQ doesn't always (in older installs of full servers) call itself 'localhost'.
                                var matchingAddressGroup = _clusterProuSettings.ClusterConfiguration.GroupedNodeAddresses.FirstOrDefault(g => g.Any(n => n.ContainsIc("//" + EnvironmentUtility.Fqdn)));
                                var mqHost = receivedMqConnString.Substring(4);
                                if (matchingAddressGroup != null && matchingAddressGroup.Any(n => n.ContainsIc("//" + mqHost)))
                                {
                                    _logManager.Info("Host '" + mqHost + "' belongs on our site, updating MQ connection string.");
                                    if (mqParams.Servers.FirstOrDefault(s => s.IndexOfIc(mqHost + ":") > -1).IsEmpty())
                                    {
                                        //Add new MQ host
                                        mqParams.Servers = mqParams.Servers.Concat(new List<string> { mqHost }).ToArray();
                                    }
                                    receivedMqConnString = _messageQueuingConnectionStringBuilder.BuildConnectionString(mqParams);
                                }
                                else
                                {
                                    _logManager.Info("Host '" + mqHost + "' does not belong on our site, ignoring update to MQ connection string.");
                                }
                            }
                            else if (receivedDatabaseConnString.StartsWith("remove;"))
                            {
                                // Strips the seven-character "remove;" prefix. Entries are dropped
                                // when they start with host plus ":", so "remove;db2" removes
                                // "db2:27017" but keeps "db20:27017".
                                var dbHost = receivedDatabaseConnString.Substring(7);
                                var mqHost = receivedMqConnString.Substring(7);

                                databaseParams.Servers = databaseParams.Servers.Where(s => !s.StartsWithIc(dbHost + ":")).ToArray();
                                mqParams.Servers = mqParams.Servers.Where(s => !s.StartsWithIc(mqHost + ":")).ToArray();

                                receivedDatabaseConnString = _mongoConnectionStringBuilder.BuildConnectionString(databaseParams);
                                receivedMqConnString = _messageQueuingConnectionStringBuilder.BuildConnectionString(mqParams);
                            }
                            else if (receivedDatabaseConnString.StartsWith("update;"))
                            {
                                // With "update;" the rest of each string is used as the complete
                                // new connection string, and the current server lists are not
                                // consulted.
                                receivedDatabaseConnString = receivedDatabaseConnString.Substring(7);
                                receivedMqConnString = receivedMqConnString.Substring(7);
                            }

                            _logManager.Info("==> Saving connection strings from MQ:" + Environment.NewLine +
                                "DB: " + receivedDatabaseConnString.MaskUri() + Environment.NewLine +
                                "MQ: " + receivedMqConnString.MaskUri());

                            // The database string is always applied and saved, even when the MQ
                            // string is skipped below.
                            _databaseProuSettings.SetConnectionString(receivedDatabaseConnString);
                            _databaseProuSettings.Save(DatabaseKeyName.Secondary);
                            _logManager.Info("Database connection string updated.");

                            // The MQ string is applied only if it mentions this machine's host
                            // name; otherwise it is treated as belonging to another cluster and
                            // left unchanged.
                            var host = EnvironmentUtility.Fqdn.ToUri().Host;
                            if (receivedMqConnString.ContainsIc(host))
                            {
                                _rabbitMqManager.Settings.SetConnectionString(receivedMqConnString);
                                _logManager.Info("MQ connection string updated.");
                            }
                            else
                            {
                                _logManager.Info("MQ connection string is from another cluster... skipping update.");
                            }

                            _clusterProuSettings.Save(DatabaseKeyName.Secondary);

                            //update the FlexDisk configs
                            _flexDiskManager.StopFlexDiskNtService();
                            _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();
                            _flexDiskManager.StartFlexDiskNtService();

                            _heartBeatMonitor.Rescan();

                            // License servers have their own copy of the database connection string.
                            try
                            {
                                // Update DB Connection String for ALL Cluster License Servers
                                LicenseServerHelpers.SetMongoConnStrForAllLicenseServers(_logManager, _databaseProuSettings, _prouDatabaseManager, receivedDatabaseConnString, "", null);
                                // A failure to update the license servers is only warned about;
                                // the saves and restarts above stay in effect.
                                _logManager.Info("MQOS ** CLUSTER:: LicenseServers updated");
                            }
                            catch (Exception e)
                            {
                                _logManager.Warn("MQOS ** CLUSTER:: LicenseServers was unable to update. Reason: " + e.Message);
                            }

                        }
                        catch (Exception e)
                        {
                            // Any error in parsing, building or saving lands here. Steps that
                            // already completed, such as a saved database string, are not rolled
                            // back.
                            _logManager.Error("Error parsing connection string.");
                            _logManager.Error(e);
                        }
                    }

                }, 10, TimeSpan.FromSeconds(20), _logManager, false);
            }
            else if (brokerMessage.Message is TestMessage testMessage)
            {
                // Logged directly on the handler's thread; no worker is started for test messages.
                _logManager.Info("Received Test Message: {0}".F(testMessage.Message));
            }
        }
    }
}
