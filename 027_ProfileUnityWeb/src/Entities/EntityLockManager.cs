/*
 * Tracks configuration edit locks. Each lock is stored in the database under a LockId built from
 * the user, this machine's FQDN and the configuration id. A one-shot in-memory timer per LockId
 * deletes the stored lock once LockExpirationInterval passes without an extension. Create and
 * ExtendConfigLockByLockId save the lock and start or restart its timer, while the timer handler,
 * Remove and the bulk removals delete rows and drop timers from the shared dictionary, which is
 * locked on every access because Elapsed runs on a thread-pool thread. Lock changes are reported
 * through OnAuditAction, and the lookups log database exceptions and return null.
 */
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// Derives from EntityManager&lt;EntityLock&gt;, which supplies LogManager,
    /// ProuDatabaseManager, GetUserById and GetAll used below.
    /// </summary>
    public class EntityLockManager : EntityManager<ProfileUnity.Public.Entities.EntityLock>, IEntityLockManager
    {
        private readonly IWebProuSettings _webProuSettings;
        /// <summary>
        /// Holds one timer per LockId and is shared between request threads and timer callbacks, so
        /// every access locks on this dictionary. Create and Extend add entries, and
        /// RemoveFromCache and RemoveAll remove them.
        /// </summary>
        private Dictionary<string, System.Timers.Timer> _cachedLockExpirationTimers;
        /// <summary>
        /// Holds the setting last seen by LockExpirationInterval, so the interval is recomputed
        /// only when the setting changes.
        /// </summary>
        private int _lockTimeoutInMinutes;
        private int _lockExpirationInterval;

        public EntityLockManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IWebProuSettings webProuSettings)
            : base(logManager, prouDatabaseManager)
        {
            _webProuSettings = webProuSettings;
            _cachedLockExpirationTimers = new Dictionary<string, System.Timers.Timer>();
            // Stores a millisecond figure here. For a setting of 30 this is (30+1)*60000 =
            // 1,860,000, which does not equal 30, so the first read of LockExpirationInterval
            // recomputes _lockExpirationInterval, which until then is zero.
            _lockTimeoutInMinutes = ((int) _webProuSettings.ConfigLockTimeoutInMinutes + 1)*60000;
        }

        public int LockExpirationInterval
        {
            get
            {
                // Recomputes when the setting differs from the last value seen. The interval adds
                // one minute, so a 15-minute setting yields (15+1)*60000 = 960,000 ms.
                if (_lockTimeoutInMinutes != _webProuSettings.ConfigLockTimeoutInMinutes)
                {
                    _lockTimeoutInMinutes = (int) _webProuSettings.ConfigLockTimeoutInMinutes;
                    _lockExpirationInterval = (_lockTimeoutInMinutes + 1)*60000;
                }
                return _lockExpirationInterval;
            }
        }

        public event EventHandler<EntityLockChangeEventArg> OnAuditAction;

        /// <summary>
        /// Raises OnAuditAction only when a handler is subscribed; with none, the call does
        /// nothing.
        /// </summary>
        public void AuditAction(EntityLockChangeEventArg entityLockArgs)
        {
            if (OnAuditAction != null)
                OnAuditAction(this, entityLockArgs);
        }

        /// <summary>
        /// Matches by EntityId alone, and userId is not used in the query, so a lock held by any
        /// user on any machine for this configuration can be returned. Returns null when the
        /// database call throws.
        /// </summary>
        public EntityLock GetByConfigurationId(string userId, string configId)
        {
            EntityLock entityLock = null;
            try
            {
                entityLock = ProuDatabaseManager.GetByField<EntityLock>(f => f.EntityId == configId);
            }
            catch (Exception ex)
            {
                LogManager.Warn("Could not find lock by configuration id (" + configId + ")");
            }
            return entityLock;
        }

        public EntityLock GetByLockId(string lockId)
        {
            EntityLock entityLock = null;
            try
            {
                entityLock = ProuDatabaseManager.GetByField<EntityLock>(f => f.LockId == lockId);
            }
            catch (Exception ex)
            {
                LogManager.Warn("Could not find lock by lock id (" + lockId + ")");
            }
            return entityLock;
        }

        /// <summary>
        /// Rebuilds the LockId from userId, this machine's FQDN and configId, so it finds only
        /// locks taken on this machine.
        /// </summary>
        public EntityLock GetByLockId(string userId, string configId)
        {
            string lockId = GenerateLockId(userId, configId);
            return GetByLockId(lockId);
        }

        public List<EntityLock> GetAllLocalLocks()
        {
            List<EntityLock> entityLockList = null;
            string fqdn = EnvironmentUtility.Fqdn;
            try
            {
                // Loads every lock and filters in memory to those whose MachineName is this host's
                // FQDN. Returns null rather than an empty list if the database call fails, which
                // callers check for.
                entityLockList = ProuDatabaseManager.GetAll<EntityLock>().ToList().Where(f => f.MachineName == fqdn).ToList();
            }
            catch (Exception ex)
            {
                LogManager.Warn("Could not find locks by location: " + fqdn);
            }
            return entityLockList;
        }

        public List<EntityLock> GetAllLocalLocksByUser(string userId)
        {
            List<EntityLock> entityLockList = null;
            string fqdn = EnvironmentUtility.Fqdn;
            try
            {
                entityLockList = ProuDatabaseManager.GetAll<EntityLock>().ToList().Where(f => f.UserId == userId && f.MachineName == fqdn).ToList();
            }
            catch (Exception ex)
            {
                LogManager.Warn("Could not find locks by userId (" + userId + ") on " + fqdn);
            }
            return entityLockList;
        }

        /// <summary>
        /// Reuses an existing lock only when it belongs to the same user on the same machine, and
        /// saves it again. A lock held by another user, or by the same user on another machine, is
        /// audited as LockLocked and rejected with InvalidOperationException before anything is
        /// saved.
        /// </summary>
        public void Create(string userId, string id)
        {
            User userById = GetUserById(userId);
            Public.Entities.Configuration configurationById = GetConfigurationById(id);
            EntityLock entityLock = GetByConfigurationId(userId, id);
            if (entityLock == null)
                entityLock = new EntityLock(id, userId);
            else if (!(entityLock.UserId == userId && entityLock.MachineName == EnvironmentUtility.Fqdn))
            {
                OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(userById.Name, configurationById.Name, entityLock, Enums.AuditEntryType.LockLocked));
                throw new InvalidOperationException("A configuration lock already exists for this configuration (" + id + ")");
            }
            ProuDatabaseManager.Save(entityLock, userId);
            OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(userById.Name, configurationById.Name, entityLock, Enums.AuditEntryType.LockCreated));
            // Keeps at most one timer per LockId. An existing timer is stopped, given the current
            // interval and started again, so its countdown begins from now.
            lock (_cachedLockExpirationTimers)
            if (_cachedLockExpirationTimers.ContainsKey(entityLock.LockId))
            {
                _cachedLockExpirationTimers[entityLock.LockId].Stop();
                _cachedLockExpirationTimers[entityLock.LockId].Interval = LockExpirationInterval;
                _cachedLockExpirationTimers[entityLock.LockId].Start();
            }
            else
            {
                System.Timers.Timer timer = new System.Timers.Timer(LockExpirationInterval);
                // The lambda captures the LockId so the shared handler knows which lock expired.
                // AutoReset false makes the timer fire only once.
                timer.Elapsed += (sender, e) => LockTimerExpired(sender, e, entityLock.LockId);
                timer.AutoReset = false;
                timer.Start();
                _cachedLockExpirationTimers.Add(entityLock.LockId, timer);
            }
        }

        /// <summary>
        /// Unlike Create, this looks the lock up by the generated LockId, so only a lock this user
        /// took on this machine is extended. A missing lock is only logged, and no timer is
        /// created.
        /// </summary>
        public void ExtendConfigLockByLockId(string userId, string configId)
        {
            EntityLock byLockId = GetByLockId(userId, configId);
            if (byLockId == null)
            {
                LogManager.Debug("Extend failed; a configuration lock doesn't exist for configuration: (" + configId +
                                 ")");
            }
            else
            {
                // Saving the lock again records the extension in the database before the timer is
                // restarted.
                ProuDatabaseManager.Save(byLockId, userId);
                lock (_cachedLockExpirationTimers)
                if (_cachedLockExpirationTimers.ContainsKey(byLockId.LockId))
                {
                    _cachedLockExpirationTimers[byLockId.LockId].Stop();
                    _cachedLockExpirationTimers[byLockId.LockId].Interval = LockExpirationInterval;
                    _cachedLockExpirationTimers[byLockId.LockId].Start();
                }
                else
                {
                    System.Timers.Timer timer = new System.Timers.Timer(LockExpirationInterval);
                    timer.Elapsed += (sender, e) => LockTimerExpired(sender, e, byLockId.LockId);
                    timer.AutoReset = false;
                    timer.Start();
                    _cachedLockExpirationTimers.Add(byLockId.LockId, timer);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when a timer fires. Remove deletes the row, raises
        /// LockDeleted and drops the timer, and then LockExpired is raised for the same lock. The
        /// final RemoveFromCache handles the not-found path and does nothing after a successful
        /// Remove.
        /// </summary>
        private void LockTimerExpired(object sender, ElapsedEventArgs e, string lockId)
        {
            EntityLock byLockId = GetByLockId(lockId);
            if (byLockId == null)
                LogManager.Debug("The lock could not be found for expiry.  LockId: " + lockId);
            else
            {
                LogManager.Info("The lock has expired and will be removed.  LockId: " + lockId);
                Remove(lockId);
                User userById = GetUserById(byLockId.UserId);
                Public.Entities.Configuration configurationById = GetConfigurationById(byLockId.EntityId);
                OnAuditAction?.Invoke(this,
                    new EntityLockChangeEventArg(userById.Name, configurationById.Name, byLockId,
                        Enums.AuditEntryType.LockExpired));
            }
            RemoveFromCache(lockId);
        }

        /// <summary>
        /// Stops and disposes the timer, then forgets it. An unknown LockId is ignored, so repeated
        /// calls are harmless.
        /// </summary>
        private void RemoveFromCache(string lockId)
        {
            lock (_cachedLockExpirationTimers)
            if (_cachedLockExpirationTimers.ContainsKey(lockId))
            {
                _cachedLockExpirationTimers[lockId].Stop();
                _cachedLockExpirationTimers[lockId].Dispose();
                _cachedLockExpirationTimers.Remove(lockId);
            }
        }

        /// <summary>
        /// User "u1", machine "web01" and configuration "c9" give "u1_web01_c9". The same user and
        /// configuration on another machine yield a different id.
        /// </summary>
        private string GenerateLockId(string userId, string configId)
        {
            string fqdn = EnvironmentUtility.Fqdn;
            return userId + "_" + fqdn + "_" + configId;
        }

        /// <summary>
        /// Deletes without passing a userId, unlike the public Remove. The expiry path uses this
        /// overload.
        /// </summary>
        private void Remove(string lockId)
        {
            EntityLock byLockId = GetByLockId(lockId);
            if (byLockId != null)
            {
                ProuDatabaseManager.Delete<EntityLock>(byLockId.Id);
                User userById = GetUserById(byLockId.UserId);
                Public.Entities.Configuration configurationById = GetConfigurationById(byLockId.EntityId);
                OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(userById.Name, configurationById.Name,
                    byLockId, Enums.AuditEntryType.LockDeleted));
                LogManager.Info("Lock removed using LockId: " + lockId + ".");
            }
            else
                LogManager.Debug("Lock could not be removed by LockId (" + lockId + "); Lock not found.");
            RemoveFromCache(lockId);
        }

        private Public.Entities.Configuration GetConfigurationById(string configId)
        {
            return ProuDatabaseManager.GetById<Public.Entities.Configuration>(configId);
        }

        /// <summary>
        /// A null configId is skipped with a debug log. Otherwise, the timer for the generated
        /// LockId is dropped whether or not the database row was found.
        /// </summary>
        public void Remove(string userId, string configId)
        {
            if (configId == null)
                LogManager.Debug("Skipping lock removal; entityID was null.");
            else
            {
                EntityLock byLockId = GetByLockId(userId, configId);
                if (byLockId != null)
                {
                    // The FQDN is read here only for the log message.
                    string fqdn = EnvironmentUtility.Fqdn;
                    ProuDatabaseManager.Delete<EntityLock>(byLockId.Id, userId);
                    User userById = GetUserById(byLockId.UserId);
                    Public.Entities.Configuration configurationById = GetConfigurationById(byLockId.EntityId);
                    OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(userById.Name, configurationById.Name,
                        byLockId, Enums.AuditEntryType.LockDeleted));
                    LogManager.Info("Lock removed for user " + userId + " using configuration (" + configId + ") on " +
                                    fqdn + ".");
                }
                else
                    LogManager.Debug("Lock could not be removed for configuration (" + configId + "); Lock not found.");
                RemoveFromCache(GenerateLockId(userId, configId));
            }
        }

        /// <summary>
        /// Deletes every lock recorded for this machine along with its timer, logging each. Unlike
        /// the single-lock removals, it raises no audit events, and a null result from a failed
        /// lookup is handled the same way as an empty list.
        /// </summary>
        public void RemoveAllLocal()
        {
            List<EntityLock> localLocks = GetAllLocalLocks();
            if (localLocks != null && localLocks.Count != 0)
            {
                foreach (EntityLock local in localLocks)
                {
                    ProuDatabaseManager.Delete<EntityLock>(local.Id);
                    RemoveFromCache(local.LockId);
                    LogManager.Info("Lock removed using configuration (" + local.EntityId + ") on " +
                                    local.MachineName + ".");
                }
            }
            else
                LogManager.Info("Locks could not be removed; Locks not found.");
        }

        /// <summary>
        /// Same as RemoveAllLocal but limited to this user's locks on this machine. It passes
        /// userId to Delete and also raises no audit events.
        /// </summary>
        public void RemoveAllLocalByUser(string userId)
        {
            List<EntityLock> localLocksByUser = GetAllLocalLocksByUser(userId);
            if (localLocksByUser != null && localLocksByUser.Count != 0)
            {
                foreach (EntityLock local in localLocksByUser)
                {
                    ProuDatabaseManager.Delete<EntityLock>(local.Id, userId);
                    RemoveFromCache(local.LockId);
                    LogManager.Info("Lock removed for user " + userId + " using configuration (" + local.EntityId +
                                    ") on " + local.MachineName + ".");
                }
            }
            else
                LogManager.Info("Locks could not be removed for user (" + userId + "); Locks not found.");
        }

        /// <summary>
        /// Deletes the locks returned by the base GetAll(userId). It then stops, disposes and
        /// clears every cached timer in the dictionary, including timers for locks not in that
        /// list.
        /// </summary>
        public void RemoveAll(string userId)
        {
            IList<EntityLock> list = GetAll(userId);
            if (list != null && list.Count != 0)
            {
                foreach (EntityLock entityLock in list)
                {
                    ProuDatabaseManager.Delete<EntityLock>(entityLock.Id, userId);
                    LogManager.Info("Lock removed for user " + userId + " using configuration (" + entityLock.EntityId +
                                    ") on " + entityLock.MachineName + ".");
                }
            }
            else
                LogManager.Info("Locks could not be removed for user (" + userId + "); Locks not found.");
            lock (_cachedLockExpirationTimers)
            {
                foreach (System.Timers.Timer timer in _cachedLockExpirationTimers.Values)
                {
                    timer.Stop();
                    timer.Dispose();
                }
                _cachedLockExpirationTimers.Clear();
            }
        }
    }
}
