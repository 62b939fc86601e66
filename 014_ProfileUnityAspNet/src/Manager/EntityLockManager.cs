/*
 * Tracks which user is editing a configuration by storing lock records in the database. Each lock
 * created or extended on this host is paired with a one-shot timer, held in an in-memory
 * dictionary keyed by lock id. Create and ExtendConfigLockByLockId save the lock and start or
 * restart its timer. When a timer fires, LockTimerExpired deletes the record, raises audit events
 * and drops the timer. The Remove methods also stop and dispose any cached timer, so a lock
 * removed by them does not expire later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ProfileUnity.AspNet.Manager
{
  /// <summary>
  /// Audit events are raised synchronously through OnAuditAction, so subscribers run on the
  /// caller's thread, which for expiry is a timer thread.
  /// </summary>
  [Serializable]
  public class EntityLockManager : EntityManager<EntityLock>, IEntityLockManager
  {
    public event EventHandler<EntityLockChangeEventArg> OnAuditAction;

    private readonly IWebProuSettings _webProuSettings;
    /// <summary>
    /// Timers keyed by LockId; read and written from request threads and from timer callbacks, so
    /// each access takes a lock on the dictionary itself.
    /// </summary>
    private Dictionary<string, Timer> _cachedLockExpirationTimers;
    private int _lockTimeoutInMinutes;
    private int _lockExpirationInterval;

    public EntityLockManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager, IWebProuSettings webProuSettings) : base(logManager, prouDatabaseManager)
    {
      _webProuSettings = webProuSettings;
      _cachedLockExpirationTimers = new Dictionary<string, Timer>();

      // dynamically set time out from configuration 
      _lockTimeoutInMinutes = ((int)_webProuSettings.ConfigLockTimeoutInMinutes + 1) * 60 * 1000;
    }

    /// <summary>
    /// Timer interval in milliseconds, one minute longer than the configured lock timeout,
    /// recomputed when the stored minute count differs from the setting; a 15 minute setting gives
    /// (15 + 1) * 60 * 1000 = 960000 ms.
    /// </summary>
    public int LockExpirationInterval
    {
      get
      {
        if (_lockTimeoutInMinutes != _webProuSettings.ConfigLockTimeoutInMinutes)
        {
          _lockTimeoutInMinutes = (int)_webProuSettings.ConfigLockTimeoutInMinutes;
          _lockExpirationInterval = (_lockTimeoutInMinutes + 1) * 60 * 1000;
        }
        return _lockExpirationInterval;
      }
    }

    /// <summary>
    /// Publish the event when something happens on this entity
    /// </summary>
    public void AuditAction(EntityLockChangeEventArg entityLockArgs)
    {
      OnAuditAction?.Invoke(this, entityLockArgs);
    }


    /// <summary>
    /// Matches on EntityId only, so it finds a lock held by any user on any host; userId is not
    /// used. Returns null both when nothing matches and when the query throws.
    /// </summary>
    public EntityLock GetByConfigurationId(string userId, string configId)
    {
      EntityLock entityLock = null;
      try
      {
        FilterDefinition<EntityLock> filter = Builders<EntityLock>.Filter.Eq(f => f.EntityId, configId);
        entityLock = this.ProuDatabaseManager.GetByField<EntityLock>(filter);
      }
      catch (Exception)
      {
        LogManager.Warn($"Could not find lock by configuration id ({configId})");
      }

      return entityLock;
    }

    public EntityLock GetByLockId(string lockId)
    {
      EntityLock entityLock = null;
      try
      {
        FilterDefinition<EntityLock> filter = Builders<EntityLock>.Filter.Eq(f => f.LockId, lockId);
        entityLock = this.ProuDatabaseManager.GetByField<EntityLock>(filter);
      }
      catch (Exception)
      {
        LogManager.Warn($"Could not find lock by lock id ({lockId})");
      }

      return entityLock;
    }

    /// <summary>
    /// Builds the host-specific lock id, so a lock the same user holds on another machine is not
    /// found.
    /// </summary>
    public EntityLock GetByLockId(string userId, string configId)
    {
      var lockId = GenerateLockId(userId, configId);
      return GetByLockId(lockId);
    }

    /// <summary>
    /// Loads every lock and filters by machine name in memory; returns null rather than an empty
    /// list if the database call throws, which is why callers check for null.
    /// </summary>
    public List<EntityLock> GetAllLocalLocks()
    {
      List<EntityLock> entityLocks = null;
      string hostname = EnvironmentUtility.Fqdn;

      try
      {
        entityLocks = ProuDatabaseManager.GetAll<EntityLock>().ToList().Where(f => f.MachineName == hostname).ToList();
      }
      catch (Exception)
      {
        LogManager.Warn($"Could not find locks by location: {hostname}");
      }

      return entityLocks;
    }

    public List<EntityLock> GetAllLocalLocksByUser(string userId)
    {
      List<EntityLock> entityLocks = null;
      string hostname = EnvironmentUtility.Fqdn;

      try
      {
        entityLocks = ProuDatabaseManager.GetAll<EntityLock>().ToList().Where(f => f.UserId == userId && f.MachineName == hostname).ToList();
      }
      catch (Exception)
      {
        LogManager.Warn($"Could not find locks by userId ({userId}) on {hostname}");
      }

      return entityLocks;
    }

    /// <summary>
    /// Only a lock held by another user, or by the same user on another host, is a conflict: it is
    /// audited as LockAlreadyExists and throws before anything is saved. A lock already held by
    /// this user on this host is saved again and its timer restarted, so a repeated call acts as a
    /// refresh.
    /// </summary>
    public void Create(string userId, string id)
    {
      var user = GetUserById(userId);
      var config = GetConfigurationById(id);
      var foundLock = GetByConfigurationId(userId, id);

      if (foundLock == null)
      {
        foundLock = new EntityLock(id, userId);
      }
      else if (foundLock.UserId != userId || foundLock.MachineName != EnvironmentUtility.Fqdn)
      {
        OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(user.Name, config.Name, foundLock, AuditEntryType.LockAlreadyExists));
        throw new InvalidOperationException($"A configuration lock already exists for this configuration ({id})");
      }

      ProuDatabaseManager.Save(foundLock, userId);
      OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(user.Name, config.Name, foundLock, AuditEntryType.LockCreated));

      // Stopping, setting Interval and starting again resets the countdown to the full interval;
      // new timers use AutoReset false so they fire once.
      lock (_cachedLockExpirationTimers)
      {
        if (_cachedLockExpirationTimers.ContainsKey(foundLock.LockId))
        {
          _cachedLockExpirationTimers[foundLock.LockId].Stop();
          _cachedLockExpirationTimers[foundLock.LockId].Interval = LockExpirationInterval;
          _cachedLockExpirationTimers[foundLock.LockId].Start();
        }
        else
        {
          Timer lockTimer = new Timer(LockExpirationInterval);
          lockTimer.Elapsed += (sender, e) => LockTimerExpired(sender, e, foundLock.LockId);
          lockTimer.AutoReset = false;
          lockTimer.Start();
          _cachedLockExpirationTimers.Add(foundLock.LockId, lockTimer);
        }
      }
    }

    /// <summary>
    /// Only the caller's own lock on this machine can be extended; a missing lock is logged and
    /// ignored. If no timer is cached for it, a fresh one-shot timer is created.
    /// </summary>
    public void ExtendConfigLockByLockId(string userId, string configId)
    {
      EntityLock foundLock = GetByLockId(userId, configId);

      if (foundLock == null)
      {
        LogManager.Debug($"Extend failed; a configuration lock doesn't exist for configuration: ({configId})");
        return;
      }

      ProuDatabaseManager.Save(foundLock, userId);

      lock (_cachedLockExpirationTimers)
      {
        if (_cachedLockExpirationTimers.ContainsKey(foundLock.LockId))
        {
          _cachedLockExpirationTimers[foundLock.LockId].Stop();
          _cachedLockExpirationTimers[foundLock.LockId].Interval = LockExpirationInterval;
          _cachedLockExpirationTimers[foundLock.LockId].Start();
        }
        else
        {
          Timer lockTimer = new Timer(LockExpirationInterval);
          lockTimer.Elapsed += (sender, e) => LockTimerExpired(sender, e, foundLock.LockId);
          lockTimer.AutoReset = false;
          lockTimer.Start();
          _cachedLockExpirationTimers.Add(foundLock.LockId, lockTimer);
        }
      }
    }

    /// <summary>
    /// Remove deletes the record, raises LockRemoved and drops the timer, then LockExpired is
    /// raised, so one expiry yields both events. The final RemoveFromCache still clears the timer
    /// when the record was already gone.
    /// </summary>
    private void LockTimerExpired(object sender, ElapsedEventArgs e, string lockId)
    {
      EntityLock foundLock = GetByLockId(lockId);

      if (foundLock == null)
      {
        LogManager.Debug($"The lock could not be found for expiry.  LockId: {lockId}");
      }
      else
      {
        LogManager.Info($"The lock has expired and will be removed.  LockId: {lockId}");

        Remove(lockId);
        var user = GetUserById(foundLock.UserId);
        var config = GetConfigurationById(foundLock.EntityId);
        OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(user.Name, config.Name, foundLock, AuditEntryType.LockExpired));
      }

      RemoveFromCache(lockId);
    }

    /// <summary>
    /// A missing key is a no-op, so calling this twice for one id is harmless.
    /// </summary>
    private void RemoveFromCache(string lockId)
    {
      lock (_cachedLockExpirationTimers)
      {
        if (_cachedLockExpirationTimers.ContainsKey(lockId))
        {
          _cachedLockExpirationTimers[lockId].Stop();
          _cachedLockExpirationTimers[lockId].Dispose();
          _cachedLockExpirationTimers.Remove(lockId);
        }
      }
    }

    /// <summary>
    /// For user "u1", host "web01.example" and configuration "c9" this yields
    /// "u1_web01.example_c9".
    /// </summary>
    private string GenerateLockId(string userId, string configId)
    {
      var fqdn = EnvironmentUtility.Fqdn;
      return $"{userId}_{fqdn}_{configId}";
    }

    /// <summary>
    /// The cached timer is cleared whether or not the record existed.
    /// </summary>
    private void Remove(string lockId)
    {
      var foundLock = GetByLockId(lockId);
      if (foundLock != null)
      {
        ProuDatabaseManager.Delete<EntityLock>(foundLock.Id);
        var user = GetUserById(foundLock.UserId);
        var config = GetConfigurationById(foundLock.EntityId);
        OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(user.Name, config.Name, foundLock, AuditEntryType.LockRemoved));
        LogManager.Info($"Lock removed using LockId: {lockId}.");
      }
      else
      {
        LogManager.Debug($"Lock could not be removed by LockId ({lockId}); Lock not found.");
      }

      RemoveFromCache(lockId);
    }

    private Configuration GetConfigurationById(string configId)
    {
      return ProuDatabaseManager.GetById<Configuration>(configId);
    }

    /// <summary>
    /// A null configId returns before any lookup. Timer cleanup uses the regenerated lock id, so a
    /// pending timer is stopped even when no record was found.
    /// </summary>
    public void Remove(string userId, string configId)
    {
      if (configId == null)
      {
        LogManager.Debug("Skipping lock removal; entityID was null.");
        return;
      }

      var foundLock = GetByLockId(userId, configId);

      if (foundLock != null)
      {
        var hostname = EnvironmentUtility.Fqdn;
        ProuDatabaseManager.Delete<EntityLock>(foundLock.Id, userId);
        var user = GetUserById(foundLock.UserId);
        var config = GetConfigurationById(foundLock.EntityId);
        OnAuditAction?.Invoke(this, new EntityLockChangeEventArg(user.Name, config.Name, foundLock, AuditEntryType.LockRemoved));
        LogManager.Info($"Lock removed for user {userId} using configuration ({configId}) on {hostname}.");
      }
      else
      {
        LogManager.Debug($"Lock could not be removed for configuration ({configId}); Lock not found.");
      }

      RemoveFromCache(GenerateLockId(userId, configId));
    }

    /// <summary>
    /// Deletes each lock whose MachineName matches this host, logging each one; no audit events are
    /// raised.
    /// </summary>
    public void RemoveAllLocal()
    {
      var locks = GetAllLocalLocks();
      if (locks != null && locks.Any())
      {
        foreach (var currentLock in locks)
        {
          ProuDatabaseManager.Delete<EntityLock>(currentLock.Id);
          RemoveFromCache(currentLock.Id);
          LogManager.Info($"Lock removed using configuration ({currentLock.EntityId}) on {currentLock.MachineName}.");
        }
      }
      else
      {
        LogManager.Info($"Locks could not be removed; Locks not found.");
      }
    }

    public void RemoveAllLocalByUser(string userId)
    {
      var locks = GetAllLocalLocksByUser(userId);
      if (locks != null && locks.Any())
      {
        foreach (var currentLock in locks)
        {
          ProuDatabaseManager.Delete<EntityLock>(currentLock.Id, userId);
          RemoveFromCache(currentLock.Id);
          LogManager.Info($"Lock removed for user {userId} using configuration ({currentLock.EntityId}) on {currentLock.MachineName}.");
        }
      }
      else
      {
        LogManager.Info($"Locks could not be removed for user ({userId}); Locks not found.");
      }
    }

    /// <summary>
    /// Unlike RemoveAllLocalByUser, no host filter is applied here; cached timers are cleared by
    /// LockId.
    /// </summary>
    public void RemoveAll(string userId)
    {
      var locks = GetAll(userId);
      if (locks != null && locks.Any())
      {
        foreach (var currentLock in locks)
        {
          ProuDatabaseManager.Delete<EntityLock>(currentLock.Id, userId);
          RemoveFromCache(currentLock.LockId);
          LogManager.Info($"Lock removed for user {userId} using configuration ({currentLock.EntityId}) on {currentLock.MachineName}.");
        }
      }
      else
      {
        LogManager.Info($"Locks could not be removed for user ({userId}); Locks not found.");
      }
    }
  }
}
