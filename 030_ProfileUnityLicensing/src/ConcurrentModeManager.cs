/*
 * Runs concurrent-mode licensing on top of the named-user manager, so a seat is released on logout
 * instead of the user only being stamped. A 20-second timer calls PollUserCount, which at each
 * hour change and at minutes 0 and 30 saves a count of non-deleted users and prunes snapshots
 * older than 30 days. CheckExpiration drops users whose last login is more than 12 hours old from
 * memory and queues them, marked deleted, on UpdaterQueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Licensing
{
  internal class ConcurrentModeManager : NamedModeManager
  {
    private System.Threading.Timer _licenseCheckTimer;
    private System.Threading.Timer _pollUserCountTimer;
    private bool _disposed;
    /// <summary>
    /// The last poll's hour and minute start at construction time, so the first poll waits for the
    /// next trigger.
    /// </summary>
    private int _lastHour = DateTime.Now.Hour;
    private int _lastMinute = DateTime.Now.Minute;

    internal ConcurrentModeManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep)
      : base(databaseManager, logManager, daysToKeep)
    {
      TimeSpan timeSpan = new TimeSpan(0, 0, 0, 20);
      this._pollUserCountTimer = new System.Threading.Timer(new System.Threading.TimerCallback(this.PollUserCount), (object) null, timeSpan, timeSpan);
      this.Mode = LicenseModeType.Concurrent;
    }

    protected override void Dispose(bool disposing)
    {
      if (this._disposed)
        return;
      if (disposing)
      {
        // Change(-1, -1) stops further callbacks before the timers are disposed.
        this._licenseCheckTimer?.Change(-1, -1);
        this._pollUserCountTimer?.Change(-1, -1);
        this._licenseCheckTimer?.Dispose();
        this._pollUserCountTimer?.Dispose();
        this._licenseCheckTimer = (System.Threading.Timer) null;
        this._pollUserCountTimer = (System.Threading.Timer) null;
      }
      this._disposed = true;
      base.Dispose(disposing);
    }

    /// <summary>
    /// The base logout stamps the stored user, and this override then removes it so the seat is
    /// freed at once. An unknown user gives null and nothing is removed.
    /// </summary>
    internal override LicenseUser AttemptLogout(LicenseUser user)
    {
      LicenseUser user1 = base.AttemptLogout(user);
      if (user1 == null)
        return (LicenseUser) null;
      this.DeleteUser(user1.ToUserId());
      return user1;
    }

    internal override void ProcessUserLogout(LicenseUser user)
    {
      // The user is marked deleted and passed to UpdaterQueue instead of being written here.
      user.LastLogoutDate = DateTime.UtcNow;
      user.LastStatusUpdate = DateTime.UtcNow.ToString();
      user.IsDeleted = true;
      this.UpdaterQueue.Insert(user);
    }

    protected override void CheckExpiration(object stateInfo)
    {
      try
      {
        // Skipped when Mode is no longer Concurrent or after disposal.
        if (this.Mode != LicenseModeType.Concurrent || this._disposed)
          return;
        List<LicenseUser> list = new List<LicenseUser>();
        this.Locker.EnterReadLock();
        try
        {
          // Stale users are copied to a list under the read lock, so Users is not changed while it
          // is enumerated; deletion happens after the lock is released. A last login 13 hours ago
          // is removed, while one 11 hours ago is kept.
          list.AddRange(((IEnumerable<KeyValuePair<string, LicenseUser>>) this.Users).Select(user => new
          {
            user = user,
            diff = DateTime.UtcNow - user.Value.LastLoginDate
          }).Where(c => c.diff.TotalHours > 12.0).Select(c => c.user.Value));
        }
        finally
        {
          this.Locker.ExitReadLock();
        }
        if (this._disposed || this.Locker == null || list.Count == 0)
          return;
        list.ForEach((Action<LicenseUser>) (u =>
        {
          this.DeleteUser(u.ToUserId());
          this.ProcessUserLogout(u);
        }));
      }
      catch (Exception ex)
      {
        this.Log.Error(ex, "Check Exp");
      }
    }

    public void PollUserCount(object stateInfo)
    {
      // Runs when the hour advances or wraps from 23 to 0, or when the minute is 0 or 30 and
      // differs from the last poll's minute. After a poll at 10:00, a tick at 10:20 is skipped,
      // 10:30 runs, a second 10:30 tick is skipped, and 11:00 runs.
      if (this._lastHour >= DateTime.Now.Hour && (this._lastHour != 23 || DateTime.Now.Hour != 0) && (this._lastMinute == DateTime.Now.Minute || DateTime.Now.Minute != 0 && DateTime.Now.Minute != 30))
        return;
      this._lastHour = DateTime.Now.Hour;
      this._lastMinute = DateTime.Now.Minute;
      this.Locker.EnterReadLock();
      try
      {
        long count;
        // All snapshots are fetched before the new one is saved, so the snapshot just written is
        // not in the prune list.
        IList<LicenseUserPoll> polls = this.DatabaseManager.GetAll<LicenseUserPoll>(out count, (IQueryFilter) null, (MongoDB.Driver.FilterDefinition<LicenseUserPoll>) null, (IList<IMongoFieldSearch>) null, true);
        MongoDB.Driver.FilterDefinition<LicenseUser> filter = MongoDB.Driver.Builders<LicenseUser>.Filter.Eq<bool>((System.Linq.Expressions.Expression<Func<LicenseUser, bool>>) (c => c.IsDeleted), false);
        long count1 = this.DatabaseManager.GetCount<LicenseUser>(filter);
        LicenseUserPoll entity = new LicenseUserPoll()
        {
          Timestamp = DateTime.UtcNow,
          UserCount = count1
        };
        this.DatabaseManager.Save<LicenseUserPoll>(entity);
        DateTime old30Days = DateTime.UtcNow.AddDays(-30.0);
        foreach (LicenseUserPoll licenseUserPoll in polls.Where<LicenseUserPoll>((Func<LicenseUserPoll, bool>) (r => r.Timestamp < old30Days)).ToList<LicenseUserPoll>())
          this.DatabaseManager.Delete<LicenseUserPoll>(licenseUserPoll.Id);
      }
      finally
      {
        this.Locker.ExitReadLock();
      }
    }
  }
}
