/*
 * Keeps an audit trail in the database. Start subscribes to session, database, FlexDisk,
 * configuration and entity-lock events, and each handler turns its event into an AuditRecord saved
 * through InternalRecord under the shared _serviceLock. Initialize must come first: it ties Start
 * and Stop to the database manager's state, attaches the hourly purge to the timer, and sets the
 * Comparer rules that make update diffs show referenced ids with names and leave out bookkeeping
 * fields. Stop detaches everything Start attached.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using MongoDB.Driver;
using IConfigurationManager = ProfileUnity.Public.Interfaces.Entity.Managers.IConfigurationManager;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Interfaces.Entity.Managers;

namespace ProfileUnity.Audit
{
    /// <summary>
    /// Acts as the audit service and as a restartable manager whose enabled flag and days-to-keep
    /// limit come from the injected IAuditProuSettings.
    /// </summary>
    public class AuditManager : IAuditManager, IProuServiceManager<IAuditProuSettings>, IProuManager<IAuditProuSettings>, IManagerRestartRequired
    {
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly ISessionManager _sessionManager;
        private readonly IEntityLockManager _entityLockManager;
        /// <summary>
        /// Written only through the State setter, so every real transition raises StateChange.
        /// </summary>
        private ManagerState _state;
        /// <summary>
        /// Bookkeeping fields that change on nearly every save; Initialize excludes them from the
        /// diffs of several entity types, so an update that touches only these yields no
        /// difference.
        /// </summary>
        private readonly string[] _commonIgnoredProperties = new []{"DateCreated", "DateLastModified", "LastModifiedBy", "CreatedBy"};
        public AuditManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, ISessionManager sessionManager, IFlexDiskManager flexDiskManager, IAuditProuSettings auditProuSettings, IConfigurationManager configurationManager, IEntityLockManager entityLockManager)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            _sessionManager = sessionManager;
            _flexDiskManager = flexDiskManager;
            _configurationManager = configurationManager;
            _entityLockManager = entityLockManager;
            Settings = auditProuSettings;
        }

        /// <summary>
        /// 3600000 ms is one hour. Start starts the timer and Stop stops it, but its Elapsed
        /// handler is attached only in Initialize.
        /// </summary>
        readonly System.Timers.Timer _purgeTimer = new System.Timers.Timer(3600000);
        /// <summary>
        /// Serializes reads, saves, purges, Start and Stop. A C# lock is re-entrant on the same
        /// thread, so a handler that saves while Start or Stop holds the lock on that thread does
        /// not block.
        /// </summary>
        readonly object _serviceLock = new object();

        #region IAuditManager

        /// <summary>
        /// Passes no extra filter definition, leaving queryFilter and fieldSearch to shape the
        /// query. totalCount is whatever the database manager reports.
        /// </summary>
        public IList<AuditRecord> GetAll(out long totalCount, IQueryFilter queryFilter, IList<IMongoFieldSearch> fieldSearch = null)
        {
            lock (_serviceLock)
            {
                return _prouDatabaseManager.GetAll<AuditRecord>(out totalCount, queryFilter, (FilterDefinition<AuditRecord>)null, fieldSearch, true);
            }
        }

        /// <summary>
        /// Returns the database manager's result for the id unchanged, under the service lock.
        /// </summary>
        public AuditRecord GetById(string id)
        {
            lock (_serviceLock)
            {
                return _prouDatabaseManager.GetById<AuditRecord>(id);
            }
        }

        /// <summary>
        /// Attaches the database state handler, so audit start/stop follows the database, then
        /// registers the comparer rules that ProuDatabaseManagerOnUpdate relies on when diffing.
        /// </summary>
        public void Initialize()
        {
            _prouDatabaseManager.StateChange += ProuDatabaseManagerOnStateChange;
            _purgeTimer.Elapsed += TimerElapsed;

            // For each type ClassUtility yields for FilteredConfigurationSetting, a diff of
            // FilterId is rendered by the handler below and the "Filter" object itself is ignored,
            // so a filter change appears once as an id instead of a nested object.
            foreach (var type in ClassUtility.GetEnumerableOfType<FilteredConfigurationSetting>())
            {
                Comparer.Settings.AddPropertyHandler(type, o => ((FilteredConfigurationSetting)o).FilterId, o =>
                {
                    var config = (FilteredConfigurationSetting)o;

                    // Null or empty ids render as null. A missing filter falls back to the raw id,
                    // so a deleted filter still shows something. Otherwise the result is e.g.
                    // "abc123 [Sales]".
                    if (config == null || config.FilterId.IsEmpty())
                        return null;

                    var filter = _prouDatabaseManager.GetById<Filter>(config.FilterId);

                    return filter != null ? filter.Id + " [" + filter.Name + "]" : config.FilterId;
                }).AddIgnoredProperties(type, new[] { "Filter" });
            }

            // Same id-plus-name rendering for a user's GroupId. User logs, settings, the Group
            // object and Password are dropped from user diffs, so a password change alone produces
            // no modification record.
            Comparer.Settings.AddPropertyHandler<User>(u => u.GroupId, o =>
            {
                if (o == null || o.GroupId.IsEmpty()) return null;

                var group = _prouDatabaseManager.GetById<Group>(o.GroupId);

                return group != null ? group.Id + " [" + group.Name + "]" : o.GroupId;
            }).AddIgnoredProperties<User>(
                u => u.UserLogs,
                u => u.UserSettings,
                u => u.Group,
                u => u.Password)
            .AddIgnoredProperties<User>(_commonIgnoredProperties)
            .AddIgnoredProperties<Group>(_commonIgnoredProperties)
            .AddPropertyHandler<PortabilitySetting>(f => f.PortabilityRulesetId, o =>
            {
                // Renders the ruleset reference as "id [name]", falling back to the raw id if the
                // ruleset is not found.
                if (o == null || o.PortabilityRulesetId.IsEmpty()) return null;

                var ruleSet = _prouDatabaseManager.GetById<PortabilityRuleset>(o.PortabilityRulesetId);

                return ruleSet != null ? ruleSet.Id + " [" + ruleSet.Name + "]" : o.PortabilityRulesetId;
            }).AddIgnoredProperties<PortabilitySetting>(f => f.PortabilityRuleset)
            .AddIgnoredProperties<FlexAppPackage>(f => f.Image)
            .AddIgnoredProperties<FlexAppPackage>(_commonIgnoredProperties)
            .AddPropertyHandler<FlexAppDiasToFlexAppPackages>(u => u.FlexAppPackageId, o =>
            {
                // This handler alone catches lookup failures: any exception logs a warning and
                // renders the value as null, so the rest of the diff can still be built.
                try
                {
                    if (o == null || o.FlexAppPackageId.IsEmpty()) return null;

                    var package = _prouDatabaseManager.GetById<FlexAppPackage>(o.FlexAppPackageId);

                    return package != null ? package.Id + " [" + package.Name + "]" : o.FlexAppPackageId;
                }
                catch (Exception)
                {
                    _logManager.Warn("Invalid Package Id value; skipping audit handler.");
                    return null;
                }
            }).AddIgnoredProperties<FlexAppDiasToFlexAppPackages>(f => f.FlexAppPackage)
            .AddIgnoredProperties<FlexAppDiasToFlexAppPackages>(_commonIgnoredProperties)
            .AddPropertyHandler<ConfigurationWithRevisions>(u => u.FilterId, o =>
            {
                // ConfigurationWithRevisions gets handlers for both FilterId and LogFilterId. Its
                // revision list and both filter objects are ignored, so only the id changes are
                // reported.
                if (o == null || o.FilterId.IsEmpty()) return null;

                var filter = _prouDatabaseManager.GetById<Filter>(o.FilterId);

                return filter != null ? filter.Id + " [" + filter.Name + "]" : o.FilterId;
            }).AddPropertyHandler<ConfigurationWithRevisions>(u => u.LogFilterId, o =>
            {
                if (o == null || o.LogFilterId.IsEmpty()) return null;

                var filter = _prouDatabaseManager.GetById<Filter>(o.LogFilterId);

                return filter != null ? filter.Id + " [" + filter.Name + "]" : o.LogFilterId;
            }).AddIgnoredProperties<ConfigurationWithRevisions>(c => c.Revisions, c => c.Filter, c => c.LogFilter)
            .AddIgnoredProperties<ConfigurationWithRevisions>(_commonIgnoredProperties)
            .AddPropertyHandler<Configuration>(u => u.FilterId, o =>
            {
                // Plain Configuration gets the same two filter handlers and ignored filter
                // objects, without the Revisions exclusion.
                if (o == null || o.FilterId.IsEmpty()) return null;

                var filter = _prouDatabaseManager.GetById<Filter>(o.FilterId);

                return filter != null ? filter.Id + " [" + filter.Name + "]" : o.FilterId;
            }).AddPropertyHandler<Configuration>(u => u.LogFilterId, o =>
            {
                if (o == null || o.LogFilterId.IsEmpty()) return null;

                var filter = _prouDatabaseManager.GetById<Filter>(o.LogFilterId);

                return filter != null ? filter.Id + " [" + filter.Name + "]" : o.LogFilterId;
            }).AddIgnoredProperties<Configuration>(c => c.Filter, c => c.LogFilter)
            .AddIgnoredProperties<Configuration>(_commonIgnoredProperties)
            .AddIgnoredProperties<PortabilityRuleset>(_commonIgnoredProperties)
            .AddIgnoredProperties<Template>(_commonIgnoredProperties)
            .AddIgnoredProperties<RolePermission>(_commonIgnoredProperties)
            .AddIgnoredProperties<Filter>(_commonIgnoredProperties)
            .AddIgnoredProperties<CloudCredential>(_commonIgnoredProperties);
        }

        /// <summary>
        /// Public entry point for callers that build their own record. It takes the same locked
        /// save path as the event handlers.
        /// </summary>
        public void Record(AuditRecord auditRecord)
        {
            InternalRecord(auditRecord);
        }
        #endregion

        #region IManager
        public ManagerState State
        {
            get => _state;
            // Assigning the current value is a no-op, so StateChange fires only on a real change
            // and carries the new state.
            private set
            {
                if (_state == value) return;

                _state = value;
                StateChange?.Invoke(this, State);
            }
        }

        public event EventHandler<ManagerState> StateChange;

        public IAuditProuSettings Settings { get; }

        public void Start()
        {
            lock (_serviceLock)
            {
                // Disabled, running or already starting means nothing to do. The check happens
                // inside the lock, so concurrent calls cannot both get past it.
                if (Settings.Enable == false || State == ManagerState.Running || State == ManagerState.Starting)
                    return;

                State = ManagerState.Starting;
                _logManager.Info("Audit Manager Starting");

                try
                {
                    // The body ends by setting Running, so it makes one pass unless State has been
                    // set back to Starting or Restarting by then.
                    while (State == ManagerState.Starting || State == ManagerState.Restarting)
                    {
                        _sessionManager.OnCreate += SessionManagerOnCreate;
                        _sessionManager.OnExpire += SessionManagerOnExpire;
                        _prouDatabaseManager.OnUpdate += ProuDatabaseManagerOnUpdate;
                        _prouDatabaseManager.OnAdd += ProuDatabaseManagerOnAdd;
                        _prouDatabaseManager.OnDelete += ProuDatabaseManagerOnDelete;
                        _flexDiskManager.OnSuccess += FlexDiskOnSuccessMethod;
                        _configurationManager.OnAuditAction += ConfigurationManagerOnAuditAction;
                        _entityLockManager.OnAuditAction += EntityLockManagerOnAuditAction;
                        // The timer is started only if stopped, so a repeated start does not
                        // restart the hourly interval.
                        if (_purgeTimer.Enabled == false)
                            _purgeTimer.Start();
                        // Hands an immediate purge to ThreadUtility.Start, so old records are
                        // removed at startup rather than an hour later.
                        ThreadUtility.Start(() => TimerElapsed(null, null));
                        State = ManagerState.Running;
                        _logManager.Info("Audit Manager Started");
                    }
                }
                catch (AbortRequestedException)
                {
                    State = ManagerState.Stopped;
                    _logManager.Info(" ** Audit Manager start aborted ** ");
                }
            }
        }

        /// <summary>
        /// Configuration actions store the acting user's id in EntityId and the configuration's
        /// name in EntityName. EntryType comes straight from the event.
        /// </summary>
        private void ConfigurationManagerOnAuditAction(object sender, ConfigManagementArgs e)
        {
            var auditRecord = new AuditRecord
            {
                Timestamp = DateTime.UtcNow,
                EntityId = e.UserId,
                EntityLastModifiedBy = e.UserName,
                EntityName = e.ConfigName,
                EntityType = "Configuration",
                EntryType = e.ActionType
            };
            InternalRecord(auditRecord);
        }

        private void EntityLockManagerOnAuditAction(object sender, EntityLockChangeEventArg e)
        {
            // Details is the lock data serialized through EntityLockDetailProxy. EntityId is the
            // id of the user the lock data names.
            var record = new AuditRecord
            {
                Timestamp = DateTime.UtcNow,
                Details = new EntityLockDetailProxy(e.LockData, e.EntityName).ToJson(),
                EntityId = e.LockData.UserId,
                EntityLastModifiedBy = e.UserName,
                EntityName = e.EntityName,
                EntityType = "Entity Lock",
                EntryType = e.ActionType
            };
            InternalRecord(record);
        }

        public void Stop()
        {
            // Checked before the lock, so stopping an already stopped manager returns at once.
            // Inside, StateChange fires twice: Stopping, then Stopped.
            if (State == ManagerState.Stopped || State == ManagerState.Stopping)
                return;

            lock (_serviceLock)
            {
                _logManager.Info("Audit Manager Stopping");
                State = ManagerState.Stopping;
                // Removes exactly the handlers Start added, so once stopped no further events are
                // recorded.
                _sessionManager.OnCreate -= SessionManagerOnCreate;
                _sessionManager.OnExpire -= SessionManagerOnExpire;
                _prouDatabaseManager.OnUpdate -= ProuDatabaseManagerOnUpdate;
                _prouDatabaseManager.OnAdd -= ProuDatabaseManagerOnAdd;
                _prouDatabaseManager.OnDelete -= ProuDatabaseManagerOnDelete;
                _flexDiskManager.OnSuccess -= FlexDiskOnSuccessMethod;
                _configurationManager.OnAuditAction -= ConfigurationManagerOnAuditAction;
                _entityLockManager.OnAuditAction -= EntityLockManagerOnAuditAction;
                if (_purgeTimer.Enabled)
                    _purgeTimer.Stop();
                State = ManagerState.Stopped;
                _logManager.Info("Audit Manager Stopped");
            }

        }

        /// <summary>
        /// True when the enabled setting and the running state disagree. Example: Enable true while
        /// Stopped gives true; Enable false while Running gives true; Enable false while Stopped
        /// gives false.
        /// </summary>
        public bool RestartRequired => Settings.Enable != (State == ManagerState.Running);

        /// <summary>
        /// Stop then Start. If Settings.Enable is false, Start returns early and the manager stays
        /// stopped.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        /// <summary>
        /// Deletes each record whose age is at least recordsToKeepInDays. With the default 30, a
        /// 30-day-old record is deleted (&gt;=) and a 29-day-old one is kept.
        /// </summary>
        public void PurgeRecords(int recordsToKeepInDays = 30)
        {
            lock (_serviceLock)
            {
                var removeDate = TimeSpan.FromDays(recordsToKeepInDays);

                try
                {
                    // No purge while the database is not Running. The call returns quietly and the
                    // next timer tick tries again.
                    if (_prouDatabaseManager.State != ManagerState.Running)
                        return;

                    // Loads every audit record and deletes matches one at a time by id.
                    var records = _prouDatabaseManager.GetAll<AuditRecord>();

                    foreach (var record in records)
                    {
                        var diff = DateTime.Now - record.Timestamp;

                        if (diff >= removeDate)
                            _prouDatabaseManager.Delete<AuditRecord>(record.Id);
                    }
                }
                catch (Exception ex)
                {
                    _logManager.Error(ex, "Purge");
                }
            }
        }

        #endregion

        /// <summary>
        /// Read-only GET calls are not audited. Every other successful FlexDisk call is stored as
        /// an API entry whose EntityType holds the call's Type and whose EntityId is left null.
        /// </summary>
        private void FlexDiskOnSuccessMethod(object sender, FlexDiskMethodWebApiArg flexDiskMethodWebApiArg)
        {
            if (flexDiskMethodWebApiArg.Type == "GET")
                return;

            var record = new AuditRecord
            {
                Timestamp = DateTime.UtcNow,
                Details = "Call Successful",
                EntityId = null,
                EntityLastModifiedBy = flexDiskMethodWebApiArg.Username,
                EntityName = flexDiskMethodWebApiArg.Name,
                EntityType = flexDiskMethodWebApiArg.Type,
                EntryType = AuditEntryType.API
            };

            InternalRecord(record);
        }

        /// <summary>
        /// Picks the Name of the recognised entity types. Any other type, such as EntityLock, gets
        /// a null EntityName.
        /// </summary>
        private string GetFriendlyName(ProuEntity entity)
        {
            if (entity is Configuration config)
                return config.Name;
            if (entity is Filter filter)
                return filter.Name;
            if (entity is PortabilityRuleset rule)
                return rule.Name;
            if (entity is FlexAppPackage package)
                return package.Name;
            if (entity is FlexDiskServer server)
                return server.Name;
            if (entity is Group group)
                return group.Name;
            if (entity is Template template)
                return template.Name;
            if (entity is User user)
                return user.Name;
            if (entity is RolePermission permission)
                return permission.Name;
            if (entity is CloudCredential cloudCredential)
                return cloudCredential.Name;
            return null;
        }

        /// <summary>
        /// Every save in this class goes through here, under the same lock as reads and purges.
        /// </summary>
        private void InternalRecord(AuditRecord auditRecord)
        {
            lock (_serviceLock)
            {
                _prouDatabaseManager.Save(auditRecord);
            }
        }

        private void ProuDatabaseManagerOnAdd(object sender, DatabaseAddArgs<ProuEntity> databaseAddArgs)
        {
            // Audit records and entity locks are never themselves audited as additions.
            if (databaseAddArgs.EntityType == typeof(AuditRecord))
                return;

            if (databaseAddArgs.EntityType == typeof(EntityLock))
                return;

            // The record is built from the entity by the AuditRecord constructor. This handler
            // sets only the name, the Addition type and the acting user id.
            var record = new AuditRecord(databaseAddArgs.Entity)
            {
                EntityName = GetFriendlyName(databaseAddArgs.Entity),
                EntryType = AuditEntryType.Addition,
                EntityLastModifiedBy = databaseAddArgs.UserId
            };

            InternalRecord(record);
        }

        private void ProuDatabaseManagerOnDelete(object sender, DatabaseDeleteArgs<ProuEntity> databaseDeleteArgs)
        {
            if (databaseDeleteArgs.EntityType == typeof(AuditRecord))
                return;

            if (databaseDeleteArgs.EntityType == typeof(EntityLock))
                return;

            // Unlike the add and update handlers, this one sets Timestamp explicitly to UTC now.
            var record = new AuditRecord(databaseDeleteArgs.Entity)
            {
                EntityName = GetFriendlyName(databaseDeleteArgs.Entity),
                EntryType = AuditEntryType.Deletion,
                Timestamp = DateTime.UtcNow,
                EntityLastModifiedBy = databaseDeleteArgs.UserId
            };

            InternalRecord(record);
        }

        /// <summary>
        /// The database Running while auditing is enabled starts the manager. Any other database
        /// state, or auditing disabled, stops it.
        /// </summary>
        private void ProuDatabaseManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (managerState == ManagerState.Running && Settings.Enable)
                Start();
            else
                Stop();

        }

        private void ProuDatabaseManagerOnUpdate(object sender, DatabaseUpdateArgs<ProuEntity> databaseUpdateArgs)
        {
            if (databaseUpdateArgs.EntityType == typeof(AuditRecord))
                return;

            if (databaseUpdateArgs.EntityType == typeof(EntityLock))
                return;

            // Saves stamped "ProfileUnity-Internal" are skipped before any diff is computed.
            if (databaseUpdateArgs.Entity.LastModifiedBy == "ProfileUnity-Internal")
                return;

            // The diff uses the comparer rules from Initialize, so ignored fields never appear and
            // references show as "id [name]".
            var differences = databaseUpdateArgs.Entity.GetDifference(databaseUpdateArgs.OldEntity);

            // An update whose only differences are in ignored properties produces no audit record.
            if (differences.IsEmpty())
                return;

            var record = new AuditRecord(databaseUpdateArgs.Entity)
            {
                EntityName = GetFriendlyName(databaseUpdateArgs.Entity),
                EntryType = AuditEntryType.Modification,
                EntityLastModifiedBy = databaseUpdateArgs.UserId,
                Details = differences
            };
            InternalRecord(record);
        }

        /// <summary>
        /// Login sessions: EntityLastModifiedBy comes from session.Username and EntityName from the
        /// credentials' username. Details holds the session serialized through SessionDetailProxy.
        /// </summary>
        private void SessionManagerOnCreate(object sender, SessionArgs sessionArgs)
        {
            var session = sessionArgs.Session;
            var auditRecord = new AuditRecord
            {
                Timestamp = DateTime.UtcNow,
                Details = new SessionDetailProxy(session).ToJson(),
                EntityId = session.UserId,
                EntityLastModifiedBy = session.Username,
                EntityName = session.Credentials.Username,
                EntityType = "Session",
                EntryType = AuditEntryType.Create
            };
            InternalRecord(auditRecord);
        }

        /// <summary>
        /// Same shape as session creation, recorded with the Expire entry type.
        /// </summary>
        private void SessionManagerOnExpire(object sender, SessionArgs sessionArgs)
        {
            var session = sessionArgs.Session;
            var auditRecord = new AuditRecord
            {
                Timestamp = DateTime.UtcNow,
                Details = new SessionDetailProxy(session).ToJson(),
                EntityId = session.UserId,
                EntityLastModifiedBy = session.Username,
                EntityName = session.Credentials.Username,
                EntityType = "Session",
                EntryType = AuditEntryType.Expire
            };
            InternalRecord(auditRecord);
        }

        /// <summary>
        /// Shared by the hourly timer and the startup purge in Start. DaysToKeep is cast to int
        /// before use.
        /// </summary>
        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            PurgeRecords((int)Settings.DaysToKeep);
        }
    }
}
