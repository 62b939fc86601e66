using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MongoDB.Driver;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Licensing
{
    /// <summary>
    /// Upkeep for a named mode location.
    /// </summary>
    internal class NamedModeManager : ModeManager
    {
        #region Class Member Declarations

        private Timer _checkExpirationTimer;
        private bool _disposed;

        #endregion

        /// <summary>
        /// Licensing manager constructor.
        /// </summary>
        /// <param name="databaseManager">The database manager.</param>
        /// <param name="logManager">The logger manager</param>
        internal NamedModeManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep) : base(databaseManager, logManager, daysToKeep)
        {
            Mode = LicenseModeType.Named;

            // Set a new timer 'auto-event' to call when checking for expirations. This may not be necessary; this enables the
            // automated cleanup of the licensing users collection who have been inactive for x days.
            var fifteenMinutes = new TimeSpan(0, 0, 15, 0);
            // The first check runs fifteen minutes after construction and then every fifteen
            // minutes on a thread-pool thread. Mode is set above, before the timer starts, because
            // CheckExpiration returns early unless Mode is Named.
            _checkExpirationTimer = new Timer(CheckExpiration, null, fifteenMinutes, fifteenMinutes);
        }

        /// <summary>
        /// Dispose this manager instance.
        /// </summary>
        /// <param name="disposing">Whether this instance is being disposed of.</param>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Stopping the timer does not end a callback that is already running. That is why
            // CheckExpiration rechecks _disposed.
            if (disposing)
            {
                // Because Dispose will call this method, we only want to terminate the timer if Dispose is also requested.     
                _checkExpirationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _checkExpirationTimer?.Dispose();
                _checkExpirationTimer = null;
            }

            // This is set even when only finalizing, so a late timer callback exits early.
            _disposed = true;

            // Call the parent Dispose method
            base.Dispose(disposing);
        }

        /// <summary>
        /// Where the logic to determine whether this user can log in is stored.
        /// Named mode logic: If the number of licensed users minus the number of 
        /// users are currently logged in is greater than zero, then the answer is YES unless the
        /// user is already logged in, in which case, current login stamp needs to be updated.
        /// </summary>
        /// <param name="user">The user attempting to login.</param>
        internal override LoginStatus AttemptLogin(ref LicenseUser user)
        {
            // Designate this login - let's see if the user exists.
            user.LastLoginDate = DateTime.UtcNow;
            // LastStatusUpdate is a string formatted with the current culture.
            user.LastStatusUpdate = DateTime.UtcNow.ToString();
            user.Mode = Mode;

            // Make a copy of the useful information and put it back into the argument object.
            LicenseUser loginUser = user;

            // Check for early exits - one is a trial mode where we are beyond the trial period,
            // the other is where we don't have a license to operate what we are trying to do.
            if (IsEphemeralExpired)
                return LoginStatus.Failure;

            // Only one thread at a time can hold the upgradeable lock. The lookup, the seat count
            // and the Add below therefore act as one step, and two concurrent logins cannot both
            // take the last seat.
            Locker.EnterUpgradeableReadLock();
            try
            {
                // No licenses no operation.
                if (LicenseList.Count == 0)
                    return LoginStatus.Failure;

                // It appears that there are licensed seats for this location. Does our user already exist? If so,
                // update the existing user and proceed on as already exists.
                if (Users.ContainsKey(user.ToUserId()))
                {
                    // The ref argument is replaced by the stored record, so the caller receives
                    // that record. loginUser still refers to the caller's original object, which
                    // supplies the new ComputerName.
                    user = Users[user.ToUserId()];
                    Log.Debug($"NamedModeManager::AttemptLogin-> User {user.ToUserId()} is already recorded, updating.");
                    user.LastLoginDate = DateTime.UtcNow;
                    user.LastStatusUpdate = DateTime.UtcNow.ToString();
                    user.ComputerName = loginUser.ComputerName;

                    // Special case - return success already exists, there's nothing to do.
                    return LoginStatus.AlreadyExists;
                }

                // If MaxUsers is zero, that means unlimited, so add slots.
                int maxUsers = LicenseList.Values.Sum(license => license.MaxUsers);
                // A total of zero means unlimited only when every license has MaxUsers zero.
                // Licenses of 10 and 0 give a limit of 10.
                if (maxUsers == 0)
                    maxUsers = int.MaxValue;

                // Check to ensure that we are allowed to license more seats here; if we're at or beyond the limit
                // for this location, then kick back a failure - can't license.
                if (maxUsers <= UserCount)
                    return LoginStatus.Failure;

                // We are allowed to fill a seat.
                Locker.EnterWriteLock();
                try
                {
                    // Fill a new user seat.
                    // Our entity doesn't have an ID yet, so let's have the mongo wrapper give us one for our convenience.
                    user.Id = DatabaseManager.GenerateNewId();

                    // Update our record field
                    user.LastStatusUpdate = DateTime.UtcNow.ToString();

                    // Add would throw on a duplicate key, but the ContainsKey check above under
                    // the same lock rules that out.
                    Users.Add(user.ToUserId(), user);
                }
                finally
                {
                    // End of lock
                    Locker.ExitWriteLock();
                }
            }
            finally
            {
                // End of lock.
                Locker.ExitUpgradeableReadLock();
            }

            // Anywhere we return up there we don't reach this point. Otherwise we
            // reached the end and are clear to say the login succeeded.
            return LoginStatus.Success;
        }

        /// <summary>
        /// Where the logic to determine whether this user can log out is stored.
        /// </summary>
        /// <param name="user">The user attempting to logout.</param>
        internal override LicenseUser AttemptLogout(LicenseUser user)
        {
            // Since we're logging out and we aren't on the admin client machine, the only 
            // time we'll do something is if the user is found and matched.
            LicenseUser findUser = null;

            // Lock access to the user list while we operate on the current instance.
            Locker.EnterReadLock();
            try
            {
                // Logout only stamps the record. The user keeps the seat until expiry cleanup
                // removes it, and the logout date feeds that check. An unknown user gets null.
                if (Users.ContainsKey(user.ToUserId()))
                {
                    findUser = Users[user.ToUserId()];
                    findUser.LastLogoutDate = DateTime.UtcNow;
                    findUser.LastStatusUpdate = DateTime.UtcNow.ToString();
                    findUser.ComputerName = user.ComputerName;
                }
                else
                {
                    // Someone is trying to logoff and the key doesn't exist.
                    return null;
                }
            }
            finally
            {
                // End of lock
                Locker.ExitReadLock();
            }

            // This is the stored record, not the argument.
            return findUser;
        }

        /// <summary>
        /// Timer event that fires every so often to check for expired licenses and attempts to delete them.
        /// </summary>
        /// <param name="stateInfo">State Information</param>
        protected virtual void CheckExpiration(Object stateInfo)
        {
            // The catch-all keeps any exception off the timer thread, where an unhandled exception
            // would end the process.
            try
            {
                // If not named mode then we're not the right manager.
                if (Mode != LicenseModeType.Named || _disposed)
                    return;

                /*
                    * Justification: We want to remove old/expired users from the licensing records because if someone
                    * goes over their license, they will not be able to log in. A license grant says "You can have X number
                    * of seats at this location." When a user logs in, a record is created for that user in the named
                    * licensing records. Named mode is exactly what it says on the tin - named: a user who holds a seat keeps it.
                    * If we keep him in there after some inactivity, that kind of defeats the whole argument and makes the server less resilient.
                    * Therefore named users are deleted after thirty days of inactivity. If they show back up then the next login
                    * will record them anew. Nothing is destroyed other than automated clean-up of user objects.
                */

                var collection = new List<LicenseUser>();

                // Here is where we collect old LicenseUser objects from the licensing collection.
                // If they're deleted then filter them out of the retrieval.
                FilterDefinition<LicenseUser> filter = Builders<LicenseUser>.Filter.Eq(c => c.IsDeleted, false);

                // Get all users with their data.
                var cachedUsers = ((IMongoDatabaseManager)DatabaseManager).GetAll<LicenseUser>(out long _, null, filter, null, true);

                // Select ones that are more than 30 days old.
                collection.AddRange(cachedUsers.Select(user => new { user, logonDiff = DateTime.UtcNow - user.LastLoginDate })
                    .Select(combined => new { combined, logoffDiff = DateTime.UtcNow - combined.user.LastLogoutDate })
                    .Where(cm => cm.combined.logonDiff.TotalDays > 30 && cm.logoffDiff.TotalDays > 30).Select(cm => cm.combined.user));

                // If there are no licensing users to remove because they've expired or we're incapacitated then just go away.
                if (_disposed || Locker == null || collection.Count == 0)
                    return;

                // Each user is dropped from the in-memory seats, freeing the seat. Marking it
                // IsDeleted lets the bulk update persist the removal, and the filter above skips
                // it on later runs. A user is chosen only when both the login and the logout are
                // over thirty days old. Login 40 days ago and logout 10 days ago keeps the seat. A
                // default, never-set logout date counts as very old.
                collection.ForEach(u =>
                {
                    DeleteUser(u.ToUserId());
                    u.IsDeleted = true;
                });

                // Now do a batch update to look like we removed them all instead of the other method of doing a single document update.
                if (collection is { Count: > 0 })
                    DatabaseManager.BulkUpdateAsync(collection);
            }
            catch (Exception e)
            {
                // The message and the exception are logged separately.
                Log.Error("NamedModeManager::CheckExpiration location encountered an exception.");
                Log.Error(e);
            }
        }
    }
}
