/*
 * Tracks licensed sessions in an in-memory cache keyed by machine id, so each machine holds at
 * most one seat no matter who logs in. Logins are checked against the summed seat limit of all
 * loaded licenses, get a fresh database id and are cached. Logouts stamp the cached entry but
 * leave it in place. Bulk loads, status updates and forced removals work on the same dictionary,
 * guarded by the shared Locker. CheckPurge ages out records by creation date from both cache and
 * database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Licensing;

internal class MachineModeManager : NamedModeManager
{
  public MachineModeManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep) :
    base(databaseManager, logManager, daysToKeep)
  {
    // This mode is written onto every user passed to AttemptLogin.
    Mode = LicenseModeType.ByMachine;
  }

  internal override LoginStatus AttemptLogin(ref LicenseUser user)
  {
    // The timestamps and mode are set before any check, so even a failed attempt leaves them on
    // the caller's object.
    user.LastLoginDate = DateTime.UtcNow;
    user.LastStatusUpdate = DateTime.UtcNow.ToString();
    user.Mode = Mode;

    Locker.EnterUpgradeableReadLock();
    try
    {
      // With no licenses loaded, no seat can be granted.
      if (LicenseList.Count == 0)
        return LoginStatus.Failure;

      #region Already Exist Check

      if (Users.ContainsKey(user.ToMachineId()))
      {
        // The caller's reference is replaced by the cached entry, so later changes go to the
        // shared record. The new login's data is discarded.
        user = Users[user.ToMachineId()];
        Log.Debug("MachineModeManager::AttemptLogin-> MachineId " + user.ToMachineId() +
                  " is already recorded, updating.");
        user.LastLoginDate = DateTime.UtcNow;
        user.LastStatusUpdate = DateTime.UtcNow.ToString();
        return LoginStatus.AlreadyExists;
      }

      #endregion

      #region Index Range Check

      // Seats from all licenses are added together. For example, licenses of 10 and 5 give 15, and
      // a sixteenth machine fails once UserCount reaches 15.
      var maxUsers = LicenseList.Values.Sum(license => license.MaxUsers);
      // A total of zero means no limit.
      if (maxUsers == 0)
        maxUsers = int.MaxValue;

      if (maxUsers <= UserCount)
        return LoginStatus.Failure;

      #endregion

      // The existing upgradeable read lock lets this write lock be taken without releasing the
      // checks above.
      Locker.EnterWriteLock();
      try
      {
        // Only new logins get an id, and ForceRemoveUsers later matches on it.
        user.Id = DatabaseManager.GenerateNewId();
        user.LastStatusUpdate = DateTime.UtcNow.ToString();
        Users.Add(user.ToMachineId(), user);
      }
      finally
      {
        Locker.ExitWriteLock();
      }
    }
    finally
    {
      Locker.ExitUpgradeableReadLock();
    }

    return LoginStatus.Success;
  }

  internal override LicenseUser AttemptLogout(LicenseUser user)
  {
    LicenseUser retVal = null;
    Locker.EnterReadLock();
    try
    {
      // An unknown machine gives null rather than a failure status.
      if (!Users.ContainsKey(user.ToMachineId()))
        return null;

      retVal = Users[user.ToMachineId()];
      // The entry stays cached after logout, so the seat stays counted until it is removed or
      // purged.
      retVal.LastLogoutDate = DateTime.UtcNow;
      retVal.LastStatusUpdate = DateTime.UtcNow.ToString();
    }
    finally
    {
      Locker.ExitReadLock();
    }
    return retVal;
  }

  internal override bool ContainsUser(LicenseUser user)
  {
    Locker.EnterReadLock();
    try
    {
      if (Users.ContainsKey(user.ToMachineId()))
        return true;
    }
    finally
    {
      Locker.ExitReadLock();
    }

    return false;
  }

  internal override bool AddUser(LicenseUser user)
  {
    Locker.EnterReadLock();

    try
    {
      if (Users.ContainsKey(user.ToMachineId()))
      {
        Log.Debug(
          "@@@ Cache Count: {0} Attempt to Add user {1} to cache for " +
          "MachineModeManager failed, user already exists.", UserCount, user.ToMachineId());

        return false;
      }
    }
    finally
    {
      Locker.ExitReadLock();
    }

    // The read lock is released before this point, so the duplicate check and the insert are
    // separate lock sections.
    Locker.EnterWriteLock();
    try
    {
      Users.Add(user.ToMachineId(), user);

      Log.Debug(
        "@@@ Cache Count: {0} Added user {1} to cache for " +
        "MachineModeManager.", UserCount, user.ToMachineId());
    }
    finally
    {
      Locker.ExitWriteLock();
    }

    return true;
  }

  internal override void AddUsers(List<LicenseUser> users)
  {
    var stopwatch = Stopwatch.StartNew();
    var added = 0;
    // A null list adds nothing and writes no timing log.
    if (users == null)
      return;

    Locker.EnterWriteLock();
    try
    {
      Log.Debug(
        "@@@ From Initialize-> Starting -> {0} users to be added from Initialize " +
        "for Mode/Machine manager mode.",
        users.Count);

      foreach (var user in users)
      {
        // Machines already cached are skipped, so `added` counts only new entries.
        if (Users.ContainsKey(user.ToMachineId()))
          continue;

        Users.Add(user.ToMachineId(), user);
        added++;
      }
    }
    finally
    {
      Locker.ExitWriteLock();
    }

    stopwatch.Stop();
    Log.Debug(
      $"@@@ All users {added} loaded to cache from db in " +
      $"{stopwatch.Elapsed.ToString("c")}");
  }

  internal override bool UpdateUser(LicenseUser user)
  {
    if (user == null)
      return false;

    Locker.EnterUpgradeableReadLock();
    try
    {
      if (Users.ContainsKey(user.ToMachineId()))
      {
        Locker.EnterWriteLock();
        try
        {
          // Only the status timestamp is copied onto the cached entry. Other fields of the
          // argument are ignored.
          Users[user.ToMachineId()].LastStatusUpdate = user.LastStatusUpdate;
          Log.Debug(
            "@@@ Cache Count: {0} Updated user {1} to cache for Machine manager mode.",
            UserCount, user.ToUserId());

          return true;
        }
        finally
        {
          Locker.ExitWriteLock();
        }
      }
    }
    finally
    {
      Locker.ExitUpgradeableReadLock();
    }

    return false;
  }

  internal override void ForceRemoveUsers(List<string> ids)
  {
    var toDelete = new List<LicenseUser>();
    Locker.EnterWriteLock();
    try
    {
      foreach (var id in ids)
      {
        // Ids are matched by a linear scan of the cached values. Ids with no match are skipped.
        var user = Users.Values.FirstOrDefault(u => u.Id == id);
        if (user != null)
        {
          toDelete.Add(user);
          Users.Remove(user.ToMachineId());
        }
      }

      // Debug.
      Log.Debug(
        "@@@ Cache Count: {0} ForceRemoveUsers {1} " +
        "from cache for Mode/Named manager mode.", UserCount, ids.Count);
    }
    finally
    {
      Locker.ExitWriteLock();
    }

    if (toDelete.Any())
    {
      // The database delete runs after the write lock is released and only covers users found in
      // the cache.
      DatabaseManager.BulkDeleteAsync(toDelete);
    }
  }

  protected override void CheckPurge(object stateInfo)
  {
    try
    {
      var purged = new List<LicenseUser>();
      Log.Debug("@@@ Mach MM_CheckPurge");

      // Building a list of users to be purged is more resource 
      //  efficient than checking each user out of db in query
      var all = DatabaseManager.GetAll<LicenseUser>(out _);
      // Records older than _daysToKeep days since creation are selected. With 30, a record created
      // 31 days ago is purged.
      purged.AddRange(
        from user in all
        select new
        {
          user,
          diff = DateTime.UtcNow - user.DateCreated
        }
        into c
        where c.diff.TotalDays > _daysToKeep
        select c.user);

      Locker.EnterWriteLock();
      try
      {
        if (purged.Any())
        {
          Log.Debug(
            "@@@ Cache Count: {0} Purging {1} users from cache for " +
            "Mode/Machine manager mode.", UserCount, purged.Count);

          // Purged records not present in the cache are still deleted from the database.
          purged.ForEach(u => Users.Remove(u.ToMachineId()));
          DatabaseManager.BulkDeleteAsync(purged);
        }
      }
      finally
      {
        Locker.ExitWriteLock();
      }
    }
    catch (Exception ex)
    {
      // Any failure is logged and swallowed, so the purge never throws to its caller.
      Log.Error(ex, "Check Purge");
    }
  }
}
