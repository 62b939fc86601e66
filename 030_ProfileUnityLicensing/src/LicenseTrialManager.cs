/*
 * Implements trial licensing on top of the named-user manager: a capped number of users may log in
 * until a trial end date kept in the registry has passed. The date is stored under a 64-bit HKLM
 * subkey as Expires and LStamp tick strings, plus LSignature, a signature over the two joined
 * together. InitializeStamp writes all three on first use and sets the Tinit application setting,
 * so values that go missing later are treated as tampering. GetTrialExpirationDate checks the
 * signature and checks that the clock is not behind LStamp before returning the date, and
 * IsExpired, GetInfo and AttemptLogin all rely on it. User records live in the base class's Users
 * dictionary, guarded by Locker.
 */
using Microsoft.Win32;
using ProfileUnity.Licensing.Properties;
using ProfileUnity.NetFramework.CustomActions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ProfileUnity.Licensing
{
    internal class LicenseTrialManager : NamedModeManager
    {
        /// <summary>
        /// Trial length in days, returned by TrialPeriod; derived classes change the length by
        /// overriding TrialPeriod.
        /// </summary>
        private const int _trialPeriod = 15;

        /// <summary>
        /// Cap on distinct users; a value of 0 or less turns the cap off in AttemptLogin.
        /// </summary>
        protected virtual int UsersAllowed { get; set; } = 5;

        public LicenseTrialManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep) : base(databaseManager, logManager, daysToKeep)
        {
            Mode = LicenseModeType.Trial;
        }

        internal virtual DateTime GetTrialExpirationDate()
        {
            try
            {
                // CreateSubKey opens the key or creates it if absent, so a first run gets an empty
                // key and takes the missing-values path below; the 64-bit view is used whatever
                // the bitness of the process.
                var rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .CreateSubKey(@"Software\Renvetor Labs Inc.\ProfileUnity\T");

                if (rk == null)
                    return DateTime.Now;

                string sExpires;
                string sLStamp;
                string sLSignature;

                try
                {
                    // GetValue returns null for a missing value, so ToString throws
                    // NullReferenceException, and that exception is how an absent stamp is
                    // detected.
                    sExpires = rk.GetValue("Expires").ToString();
                    sLStamp = rk.GetValue("LStamp").ToString();
                    sLSignature = rk.GetValue("LSignature").ToString();
                }
                catch (NullReferenceException)
                {
                    // If Tinit is already set, a stamp was written before and its values have been
                    // removed, so the trial ends now instead of restarting. If Tinit is not set,
                    // this is the first run and a new trial of TrialPeriod days is stamped.
                    if (Settings.Default.Tinit)
                    {
                        Log.Error("License information tampering detected. Auto trial expiration initiated.");
                        return DateTime.Now;
                    }
                    InitializeStamp(rk);
                    return DateTime.Now.AddDays(TrialPeriod());
                }

                // The signature covers the raw Expires string followed by the raw LStamp string,
                // the same order InitializeStamp signs them in, so the two must stay in step.
                var dataToVerify = sExpires + sLStamp;

                if (!VerifySelfSignedData(dataToVerify, sLSignature))
                {
                    Log.Error("License information tampering detected. Auto trial expiration initiated.");
                    // Returns yesterday so IsExpired is true at once.
                    return DateTime.Now.AddDays(-1);
                }

                // A value that parses as date text is converted to ticks; otherwise it is used as
                // a tick count unchanged.
                if (DateTime.TryParse(sLStamp, out DateTime parsedTime))
                {
                    sLStamp = parsedTime.Ticks.ToString();
                }

                if (DateTime.TryParse(sExpires, out DateTime parsedExpireTime))
                {
                    sExpires = parsedExpireTime.Ticks.ToString();
                }

                // A value that is neither date text nor a valid Int64 makes Convert.ToInt64 throw
                // FormatException or OverflowException, which none of the catch blocks below
                // handle.
                var lStamp = Convert.ToInt64(sLStamp);

                // A current time earlier than the stamp time means the clock went back after
                // stamping; for example, if the stamp is at tick T and the clock now reads T minus
                // one day, the trial is ended.
                if (DateTime.Now.Ticks < lStamp)
                {
                    Log.Error("Computer time manipulation detected. Auto trial expiration initiated.");
                    return DateTime.Now.AddDays(-1);
                }

                // The stored ticks become a DateTime of unspecified kind in the same local frame
                // as the DateTime.Now values used to write them.
                return new DateTime(Convert.ToInt64(sExpires));
            }
            catch (UnauthorizedAccessException ex)
            {
                // Registry permission, security and I/O failures are logged, and control falls
                // through to return the current time, which leaves no trial time remaining.
                Log.Error("Unauthorized access exception when getting licensing details. Error: " + ex.Message);
            }
            catch (SecurityException ex)
            {
                Log.Error("Security exception when getting licensing details. Error: " + ex.Message);
            }
            catch (IOException ex)
            {
                Log.Error("I/O exception when getting licensing details. Error: " + ex.Message);
            }
            return DateTime.Now;
        }

        /// <summary>
        /// The expiration date is read from the registry on every call, so a first call can stamp
        /// the trial. Only UsedLicenses reads shared user state, so only that read is done under
        /// the read lock.
        /// </summary>
        internal override ILicenseInfo GetInfo()
        {
            var licenseInfo = new LicenseInfo
            {
                Evaluation = "Yes",
                RegisteredTo = "Unregistered",
                LicenseMode = "Trial",
                LicenseProduct = LicenseProductType.ProfileUnity.GetName(),
                SupportEnds = GetTrialExpirationDate().ToString("G"),
                TotalLicenses = UsersAllowed.ToString()
            };

            Locker.EnterReadLock();
            try
            {
                licenseInfo.UsedLicenses = UserCount.ToString();
            }
            finally
            {
                Locker.ExitReadLock();
            }

            return licenseInfo;
        }

        internal virtual bool IsExpired
        {
            get
            {
                var trialExpiration = GetTrialExpirationDate();

                // Expired only when the current time is strictly after the end date.
                return DateTime.Now.CompareTo(trialExpiration) > 0;
            }
        }

        /// <summary>
        /// Timestamps and mode are set on the passed user before any check, so the caller sees them
        /// even on failure. The steps run in order: expiry check, lookup of the existing user id,
        /// user cap, then insertion. The upgradeable read lock allows the lookups and keeps the
        /// right to upgrade to the write lock for the Add, so no other writer can get in between
        /// the check and the insert.
        /// </summary>
        internal override LoginStatus AttemptLogin(ref LicenseUser user)
        {
            user.LastLoginDate = DateTime.UtcNow;
            user.LastStatusUpdate = DateTime.UtcNow.ToString();
            user.Mode = Mode;

            if (IsExpired) return LoginStatus.Failure;

            Locker.EnterUpgradeableReadLock();
            try
            {
                if (Users.ContainsKey(user.ToUserId()))
                {
                    // The ref argument is replaced with the stored instance, so the timestamp
                    // updates below go to the stored record and the caller receives it.
                    user = Users[user.ToUserId()];

                    Log.Warn("LicenseTrialManager::AttemptLogin-> User " + user.ToUserId() + " is already recorded, updating.");

                    user.LastLoginDate = DateTime.UtcNow;
                    user.LastStatusUpdate = DateTime.UtcNow.ToString();
                    return LoginStatus.AlreadyExists;
                }

                var userSid = user.UserSid;

                // The cap applies only to a SID not already stored under another user id. For
                // example, with UsersAllowed 5 and UserCount at 5, a new SID fails, while a SID
                // already present is still added.
                if (!Users.Values.Any(u => u.UserSid == userSid))
                {
                    if ((UsersAllowed > 0) && (UsersAllowed <= UserCount))
                    {
                        return LoginStatus.Failure;
                    }
                }

                Locker.EnterWriteLock();
                try
                {
                    // A new id is assigned only when the user is inserted.
                    user.Id = DatabaseManager.GenerateNewId();
                    user.LastStatusUpdate = DateTime.UtcNow.ToString();
                    Users.Add(user.ToUserId(), user);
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

        /// <summary>
        /// Used both for the expiry written by InitializeStamp and for the end date returned on
        /// first run; override it to change the trial length.
        /// </summary>
        protected virtual int TrialPeriod()
        {
            return _trialPeriod;
        }

        /// <summary>
        /// Writes Expires and LStamp as invariant-culture tick strings, signs their concatenation
        /// and stores the result as LSignature. It then saves Tinit, so missing values are treated
        /// as tampering on later reads.
        /// </summary>
        protected void InitializeStamp(RegistryKey stampKey)
        {
            Log.Info($">> Stamping {GetType().Name} License with {TrialPeriod()} days");
            var expires = DateTime.Now.AddDays(TrialPeriod()).Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var lStamp = DateTime.Now.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);

            stampKey.SetValue("Expires", expires);
            stampKey.SetValue("LStamp", lStamp);

            var sign = expires + lStamp;
            var signed = Sign(sign);

            stampKey.SetValue("LSignature", signed);

            Settings.Default.Tinit = true;
            Settings.Default.Save();
        }
    }
}
