using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ProfileUnity.NetFramework.CustomActions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Licensing
{
    /// <summary>
    /// Base of the licence modes: holds the licences of one mode and the seats (users) counted against them, keyed by
    /// user id; MachineModeManager keys them by machine id instead.
    /// </summary>
    internal abstract class ModeManager : IDisposable
    {
        #region Class Member Declarations

        private const string SigningKeyContainer = "ProfileUnity.Licensing";

        protected readonly uint _daysToKeep;
        private Timer _checkPurgeTimer;
        private bool _disposed;

        #endregion

        protected ModeManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep)
        {
            DatabaseManager = databaseManager;
            Log = logManager;
            _daysToKeep = daysToKeep;
            UpdaterQueue = new BulkLicenseUserUpdaterQueue(databaseManager, logManager);

            // Seats older than the days to keep are purged once an hour.
            var oneHour = new TimeSpan(0, 1, 0, 0);
            _checkPurgeTimer = new Timer(CheckPurge, null, oneHour, oneHour);
        }

        internal LicenseModeType Mode { get; set; }

        protected ILogManager Log { get; }

        protected IProuDatabaseManager DatabaseManager { get; }

        /// <summary>
        /// Guards Users and LicenseList.
        /// </summary>
        protected ReaderWriterLockSlim Locker { get; } = new ReaderWriterLockSlim();

        protected Dictionary<string, LicenseUser> Users { get; } = new Dictionary<string, LicenseUser>();

        /// <summary>
        /// Read under Locker.
        /// </summary>
        protected int UserCount => Users.Count;

        /// <summary>
        /// The licences of this mode, by licence id.
        /// </summary>
        protected Dictionary<string, License> LicenseList { get; } = new Dictionary<string, License>();

        internal IList<License> Licenses
        {
            get
            {
                Locker.EnterReadLock();
                try
                {
                    return LicenseList.Values.ToList();
                }
                finally
                {
                    Locker.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Login updates of users already holding a seat, written in batches.
        /// </summary>
        protected BulkLicenseUserUpdaterQueue UpdaterQueue { get; }

        /// <summary>
        /// True when every licence held is a term licence (any type but Perpetual) past its ValidUntil, read as en-US
        /// as LicenseManager.Add reads it.
        /// </summary>
        internal bool IsEphemeralExpired
        {
            get
            {
                Locker.EnterReadLock();
                try
                {
                    var culture = CultureInfo.GetCultureInfo("en-US");
                    return LicenseList.Count > 0 && LicenseList.Values.All(license => license.LicenseType != "Perpetual" &&
                        DateTime.Now.CompareTo(Convert.ToDateTime(license.ValidUntil, culture)) > 0);
                }
                finally
                {
                    Locker.ExitReadLock();
                }
            }
        }

        internal abstract LoginStatus AttemptLogin(ref LicenseUser user);

        internal abstract LicenseUser AttemptLogout(LicenseUser user);

        internal void AddLicense(License license)
        {
            Locker.EnterWriteLock();
            try
            {
                LicenseList[license.Id] = license;
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }

        internal bool RemoveLicense(string id)
        {
            Locker.EnterWriteLock();
            try
            {
                return id != null && LicenseList.Remove(id);
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }

        internal virtual ILicenseInfo GetInfo()
        {
            var licenseInfo = new LicenseInfo
            {
                Evaluation = "No",
                LicenseMode = Mode.GetName()
            };

            Locker.EnterReadLock();
            try
            {
                var license = LicenseList.Values.FirstOrDefault();
                licenseInfo.RegisteredTo = license?.Organization;
                licenseInfo.LicenseProduct = (license?.ProductType ?? LicenseProductType.NotAvailable).GetName();
                licenseInfo.SupportEnds = license?.ValidUntil;
                licenseInfo.TotalLicenses = LicenseList.Values.Sum(l => l.MaxUsers).ToString();
                licenseInfo.UsedLicenses = UserCount.ToString();
            }
            finally
            {
                Locker.ExitReadLock();
            }

            return licenseInfo;
        }

        /// <summary>
        /// A client's periodic status: a client without a seat asks for one as a login does. A new seat is saved, a
        /// known one queued for update; a refusal is kept as a failed user and returns null.
        /// </summary>
        internal virtual LicenseUser ClientStatusPing(LicenseUser userIn, DateTime timeStamp)
        {
            var user = userIn;
            var status = AttemptLogin(ref user);
            if (status == LoginStatus.Failure)
            {
                DatabaseManager.Save(new FailedLicenseUser(userIn));
                return null;
            }

            Log.Debug("ModeManager::ClientStatusPing-> {0} {1}, client time {2}.", user.ToUserId(), status, timeStamp);
            if (status == LoginStatus.Success)
                DatabaseManager.Save(user);
            else
                UpdaterQueue.Insert(user);

            return user;
        }

        /// <summary>
        /// Saves the logout of a user; ConcurrentModeManager queues it instead.
        /// </summary>
        internal virtual void ProcessUserLogout(LicenseUser user)
        {
            user.LastLogoutDate = DateTime.UtcNow;
            user.LastStatusUpdate = DateTime.UtcNow.ToString();
            DatabaseManager.Save(user);
        }

        /// <summary>
        /// Frees the seat held under the given key; the database record is left to the caller.
        /// </summary>
        internal void DeleteUser(string userId)
        {
            Locker.EnterWriteLock();
            try
            {
                Users.Remove(userId);
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }

        internal virtual bool ContainsUser(LicenseUser user)
        {
            Locker.EnterReadLock();
            try
            {
                return Users.ContainsKey(user.ToUserId());
            }
            finally
            {
                Locker.ExitReadLock();
            }
        }

        internal virtual bool AddUser(LicenseUser user)
        {
            Locker.EnterWriteLock();
            try
            {
                if (Users.ContainsKey(user.ToUserId()))
                    return false;

                Users.Add(user.ToUserId(), user);
                Log.Debug("@@@ Cache Count: {0} Added user {1} to cache for {2} manager mode.", UserCount, user.ToUserId(), Mode);
            }
            finally
            {
                Locker.ExitWriteLock();
            }

            return true;
        }

        internal virtual void AddUsers(List<LicenseUser> users)
        {
            if (users == null)
                return;

            Locker.EnterWriteLock();
            try
            {
                // Duplicates are skipped rather than overwriting the cached entry.
                foreach (var user in users.Where(user => !Users.ContainsKey(user.ToUserId())))
                    Users.Add(user.ToUserId(), user);

                Log.Debug("@@@ Cache Count: {0} users loaded to cache for {1} manager mode.", UserCount, Mode);
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Copies LastStatusUpdate onto the cached entry; an unknown user returns false and is not added.
        /// </summary>
        internal virtual bool UpdateUser(LicenseUser user)
        {
            if (user == null)
                return false;

            Locker.EnterWriteLock();
            try
            {
                if (!Users.TryGetValue(user.ToUserId(), out var cached))
                    return false;

                cached.LastStatusUpdate = user.LastStatusUpdate;
                return true;
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Frees the seats of the given record ids and deletes those records.
        /// </summary>
        internal virtual void ForceRemoveUsers(List<string> ids)
        {
            var toDelete = new List<LicenseUser>();
            Locker.EnterWriteLock();
            try
            {
                foreach (var user in Users.Values.Where(u => ids.Contains(u.Id)).ToList())
                {
                    toDelete.Add(user);
                    Users.Remove(user.ToUserId());
                }
            }
            finally
            {
                Locker.ExitWriteLock();
            }

            if (toDelete.Any())
                DatabaseManager.BulkDeleteAsync(toDelete);
        }

        /// <summary>
        /// Users in users per hour: those whose last status is within the last hour. LastStatusUpdate holds
        /// DateTime.UtcNow.ToString() in the current culture.
        /// </summary>
        protected virtual int GetUserCountByStatus()
        {
            var oneHourAgo = DateTime.UtcNow.AddHours(-1);
            Locker.EnterReadLock();
            try
            {
                return Users.Values.Count(u => DateTime.TryParse(u.LastStatusUpdate, out var lastStatus) && lastStatus >= oneHourAgo);
            }
            finally
            {
                Locker.ExitReadLock();
            }
        }

        /// <summary>
        /// Purges the seats whose record was created more than the days to keep ago, from the cache and the database.
        /// </summary>
        protected virtual void CheckPurge(object stateInfo)
        {
            try
            {
                var all = DatabaseManager.GetAll<LicenseUser>(out _);
                var purged = all.Where(user => (DateTime.UtcNow - user.DateCreated).TotalDays > _daysToKeep).ToList();
                if (!purged.Any())
                    return;

                Locker.EnterWriteLock();
                try
                {
                    purged.ForEach(u => Users.Remove(u.ToUserId()));
                }
                finally
                {
                    Locker.ExitWriteLock();
                }

                DatabaseManager.BulkDeleteAsync(purged);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Check Purge");
            }
        }

        /// <summary>
        /// Signs data with this machine's own key pair, made on first use in the machine key store, so that values the
        /// program stamps into the registry can later be checked for tampering.
        /// </summary>
        protected string Sign(string data)
        {
            using (var rsa = OpenSigningKey())
            {
                return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>
        /// True when signature is Sign's signature of data on this machine.
        /// </summary>
        protected bool VerifySelfSignedData(string data, string signature)
        {
            try
            {
                using (var rsa = OpenSigningKey())
                {
                    return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static RSACryptoServiceProvider OpenSigningKey()
        {
            return new RSACryptoServiceProvider(2048, new CspParameters
            {
                KeyContainerName = SigningKeyContainer,
                Flags = CspProviderFlags.UseMachineKeyStore
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _checkPurgeTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                _checkPurgeTimer?.Dispose();
                _checkPurgeTimer = null;

                // Writes the login updates still queued.
                UpdaterQueue.Flush();
            }

            _disposed = true;
        }
    }
}
