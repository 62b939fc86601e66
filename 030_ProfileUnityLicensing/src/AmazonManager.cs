/*
 * Runs named-user licensing in AWS Marketplace mode and bills usage through Marketplace Metering.
 * A 45-second timer calls SendMeterUsage, which acts at most once per new clock hour and only on
 * the primary database. It sends the current user count, less a signed pool of free user-hours
 * kept in the registry, under the UsersPerHour dimension and saves the result. Each outcome sets a
 * flag guarded by its own reader-writer lock, and while that flag is false, client status pings
 * throw. The constructor builds the metering client for the EC2 instance region and checks the
 * free-hour pool once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Amazon;
using Amazon.AWSMarketplaceMetering;
using Amazon.AWSMarketplaceMetering.Model;
using Amazon.Util;
using Microsoft.Win32;
using ProfileUnity.Licensing.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.NetFramework.CustomActions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Localization.Properties;

namespace ProfileUnity.Licensing
{
  internal class AmazonManager : NamedModeManager
  {
    private System.Timers.Timer _sendMeterUsageTimer;
    private bool _disposed;
    /// <summary>
    /// Starts true so pings succeed before the first hourly report; set false when a report throws
    /// and back to true after the next success.
    /// </summary>
    private bool _sendMeterUsageWorking = true;
    protected readonly ReaderWriterLockSlim SendMeterUsageWorkLocker = new ReaderWriterLockSlim();
    /// <summary>
    /// Latched true once the pool balance reaches zero or below; after that FreeHoursRemaining
    /// returns 0 without touching the registry and InitializeFreeHours does nothing.
    /// </summary>
    private bool _first2kCountFilled;
    /// <summary>
    /// Hour of the last report attempt; it starts at the construction hour, so the first report
    /// waits for the next hour change.
    /// </summary>
    private int _lastHour = DateTime.Now.Hour;
    /// <summary>
    /// Pool size written when the registry counter is seeded for the first time.
    /// </summary>
    private int FREE_HOURS = 2000;

    protected IAmazonAWSMarketplaceMetering AWSMeteringClient { get; set; }

    protected RegionEndpoint RetrieveRegion
    {
      get
      {
        // Read from EC2 instance metadata each time the property is used.
        RegionEndpoint region = EC2InstanceMetadata.Region;
        Log.Debug(string.Format("AmazonManager::RetrieveRegion: {0}", (object) region));
        return region;
      }
    }

    protected string RetrieveProductCode
    {
      get
      {
        // Every product code is logged; the first one is used, or null when there are none.
        IEnumerable<string> productCodes = EC2InstanceMetadata.ProductCodes;
        productCodes.ForEach((Action<string>) (p => this.Log.Debug("AmazonManager::RetrieveProductCode: " + p)));
        return productCodes.FirstOrDefault<string>();
      }
    }

    protected bool IsMeteringWorking
    {
      get
      {
        // The read lock makes sure the flag written on the timer thread is the one read here.
        this.SendMeterUsageWorkLocker.EnterReadLock();
        try
        {
          return this._sendMeterUsageWorking;
        }
        finally
        {
          this.SendMeterUsageWorkLocker.ExitReadLock();
        }
      }
    }

    public AmazonManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep)
      : base(databaseManager, logManager, daysToKeep)
    {
      this.Mode = LicenseModeType.Amazon;
      // A 45 s interval is shorter than an hour, so an hour change is noticed within 45 s.
      this._sendMeterUsageTimer = new System.Timers.Timer(45000.0);
      this._sendMeterUsageTimer.Elapsed += new ElapsedEventHandler(this.SendMeterUsage);
      this._sendMeterUsageTimer.Enabled = true;
      this.AWSMeteringClient = (IAmazonAWSMarketplaceMetering) new AmazonAWSMarketplaceMeteringClient(this.RetrieveRegion);
      this.Log.Debug("AmazonManager::Constructor-> AWSMeteringClient created");
      // Latches _first2kCountFilled at start-up if the stored pool is already used up, or seeds
      // the pool on a first run.
      this.CheckFreeHoursRemaining();
    }

    protected override void Dispose(bool disposing)
    {
      // Repeat calls are a no-op; the timer is stopped and disposed before the lock its handler
      // uses.
      if (this._disposed)
        return;
      if (disposing)
      {
        this._sendMeterUsageTimer?.Stop();
        this._sendMeterUsageTimer?.Dispose();
        this.SendMeterUsageWorkLocker?.Dispose();
      }
      this._disposed = true;
      base.Dispose(disposing);
    }

    internal override ILicenseInfo GetInfo()
    {
      // Every field is fixed for the marketplace except UsedLicenses, which reads UserCount under
      // the shared Locker.
      LicenseInfo licenseInfo1 = new LicenseInfo();
      LicenseInfo licenseInfo2 = licenseInfo1;
      licenseInfo2.Evaluation = "No";
      licenseInfo2.RegisteredTo = "Amazon Marketplace Customer";
      licenseInfo2.LicenseMode = "Amazon";
      licenseInfo2.LicenseProduct = LicenseProductType.Amazon.GetName();
      licenseInfo2.SupportEnds = "Never";
      licenseInfo2.TotalLicenses = "Flexible";
      this.Locker.EnterReadLock();
      try
      {
        licenseInfo1.UsedLicenses = this.UserCount.ToString();
      }
      finally
      {
        this.Locker.ExitReadLock();
      }
      return (ILicenseInfo) licenseInfo1;
    }

    /// <summary>
    /// The base class updates the user first; the ping is then refused with the AWS
    /// connection-failure message while the last hourly report is marked as failed.
    /// </summary>
    internal override LicenseUser ClientStatusPing(LicenseUser userIn, DateTime timeStamp)
    {
      LicenseUser licenseUser = base.ClientStatusPing(userIn, timeStamp);
      if (this.IsMeteringWorking)
        return licenseUser;
      throw new ClientStatusPingException((ILicenseUser) licenseUser, Res.LicenseServerAWSConnectionFailure);
    }

    /// <summary>
    /// The upgradeable read lock lets the lookup run alongside readers and takes the write lock
    /// only when a new user must be added. A known user's stored entry gets a fresh login time and
    /// computer name, and the ref parameter is pointed at that entry. A new user gets a
    /// database-generated Id and is keyed by ToUserId.
    /// </summary>
    internal override LoginStatus AttemptLogin(ref LicenseUser user)
    {
      user.LastLoginDate = DateTime.UtcNow;
      user.LastStatusUpdate = DateTime.UtcNow.ToString();
      user.Mode = this.Mode;
      // Keeps the caller's object so its ComputerName can still be copied after user is replaced
      // by the stored entry.
      LicenseUser userIn = user;
      this.Locker.EnterUpgradeableReadLock();
      try
      {
        if (this.Users.ContainsKey(user.ToUserId()))
        {
          user = this.Users[user.ToUserId()];
          this.Log.Debug("NamedModeManager::AttemptLogin-> User " + user.ToUserId() + " is already recorded, updating.");
          user.LastLoginDate = DateTime.UtcNow;
          user.LastStatusUpdate = DateTime.UtcNow.ToString();
          user.ComputerName = userIn.ComputerName;
          return LoginStatus.AlreadyExists;
        }
        this.Locker.EnterWriteLock();
        try
        {
          user.Id = this.DatabaseManager.GenerateNewId();
          user.LastStatusUpdate = DateTime.UtcNow.ToString();
          this.Users.Add(user.ToUserId(), user);
        }
        finally
        {
          this.Locker.ExitWriteLock();
        }
      }
      finally
      {
        this.Locker.ExitUpgradeableReadLock();
      }
      return LoginStatus.Success;
    }

    /// <summary>
    /// Only stamps the logout time on the stored user, under a read lock, and returns it; the user
    /// stays in Users. An unknown user gives null.
    /// </summary>
    internal override LicenseUser AttemptLogout(LicenseUser user)
    {
      LicenseUser licenseUser = (LicenseUser) null;
      this.Locker.EnterReadLock();
      try
      {
        if (!this.Users.ContainsKey(user.ToUserId()))
          return (LicenseUser) null;
        licenseUser = this.Users[user.ToUserId()];
        licenseUser.LastLogoutDate = DateTime.UtcNow;
        licenseUser.LastStatusUpdate = DateTime.UtcNow.ToString();
      }
      finally
      {
        this.Locker.ExitReadLock();
      }
      return licenseUser;
    }

    private void SendMeterUsage(object sender, ElapsedEventArgs e)
    {
      // Continues only when the hour moved forward or wrapped from 23 to 0. With _lastHour 14, a
      // tick at 14:40 returns and one at 15:00 continues; with _lastHour 23, a tick at 00:10
      // continues.
      if (this._lastHour >= DateTime.Now.Hour && (this._lastHour != 23 || DateTime.Now.Hour != 0))
        return;
      // The hour is recorded before the report is tried, so a failed report is not retried until
      // the next hour.
      this._lastHour = DateTime.Now.Hour;
      this.Log.Debug(string.Format("AmazonManager::SendMeterUsage-> {0}", (object) DateTime.Now));
      try
      {
        string connectionString;
        bool isPrimary = this.DatabaseManager.IsPrimaryDatabase(out connectionString);
        this.Log.Info(string.Format("AmazonManager::SendMeterUsage-> IsPrimary: {0}", (object) isPrimary));
        // Non-primary servers stop here and leave the working flag as it was.
        if (!isPrimary)
          return;
        Task<string> task = this.SendMeterUsage();
        // Blocks the timer thread until the request and the database save finish; a fault comes
        // back as an exception caught below.
        task.Wait();
        string result = task.Result;
        // The flag is checked under an upgradeable lock, and the write lock is taken only when it
        // has to change from false to true.
        this.SendMeterUsageWorkLocker.EnterUpgradeableReadLock();
        try
        {
          if (!this._sendMeterUsageWorking)
          {
            this.SendMeterUsageWorkLocker.EnterWriteLock();
            try
            {
              this._sendMeterUsageWorking = true;
            }
            finally
            {
              this.SendMeterUsageWorkLocker.ExitWriteLock();
            }
          }
        }
        finally
        {
          this.SendMeterUsageWorkLocker.ExitUpgradeableReadLock();
        }
        this.Log.Info("AmazonManager::SendMeterUsage completed successfully. MeterRecordId: " + result);
      }
      catch (Exception ex)
      {
        // Any failure here, including the primary check or the database save, marks metering as
        // down until a later hour succeeds.
        this.SendMeterUsageWorkLocker.EnterWriteLock();
        try
        {
          this._sendMeterUsageWorking = false;
        }
        finally
        {
          this.SendMeterUsageWorkLocker.ExitWriteLock();
        }
        this.Log.Error("AmazonManager::SendMeterUsage failed.");
        this.Log.Error(ex);
      }
    }

    /// <summary>
    /// Sends one MeterUsageRequest and saves a LicenseAwsRecord copying the request fields together
    /// with the returned metering record id, which is also the result.
    /// </summary>
    private async Task<string> SendMeterUsage()
    {
      string isDryRun = ConfigurationManager.AppSettings["IsDryRun"];
      // IsDryRun is optional: a missing or empty value means false, and text that is not a boolean
      // makes bool.Parse throw, so the report fails.
      bool dryRun = !string.IsNullOrEmpty(isDryRun) && bool.Parse(isDryRun);
      // Reading UsageQuantity calls the overridden GetUserCountByStatus, which decrements the
      // registry pool, so each report charges the pool once.
      MeterUsageRequest meterUsageRequest = new MeterUsageRequest()
      {
        DryRun = new bool?(dryRun),
        ProductCode = this.RetrieveProductCode,
        Timestamp = new DateTime?(DateTime.UtcNow),
        UsageQuantity = new int?(this.GetUserCountByStatus()),
        UsageDimension = "UsersPerHour"
      };
      this.Log.Info(string.Format("AmazonManager::SendMeterUsage::MeterUsageRequest-> DryRun {0}, ProductCode: {1}, Timestamp: {2}, UsageQuantity: {3}, UsageDimension: {4}", (object) meterUsageRequest.DryRun, (object) meterUsageRequest.ProductCode, (object) meterUsageRequest.Timestamp, (object) meterUsageRequest.UsageQuantity, (object) meterUsageRequest.UsageDimension));
      MeterUsageResponse usageAsync = await this.AWSMeteringClient.MeterUsageAsync(meterUsageRequest);
      MeterUsageResponse meterUsageResponse = usageAsync;
      usageAsync = (MeterUsageResponse) null;
      string meteringRecordId = meterUsageResponse.MeteringRecordId;
      LicenseAwsRecord entity = new LicenseAwsRecord()
      {
        MeteringRecordId = meteringRecordId,
        DryRun = meterUsageRequest.DryRun.GetValueOrDefault(),
        ProductCode = meterUsageRequest.ProductCode,
        Timestamp = meterUsageRequest.Timestamp ?? DateTime.Now,
        UsageDimension = meterUsageRequest.UsageDimension,
        UsageQuantity = meterUsageRequest.UsageQuantity.GetValueOrDefault()
      };
      this.DatabaseManager.Save<LicenseAwsRecord>(entity);
      return meteringRecordId;
    }

    /// <summary>
    /// Subtracts this hour's user count from the registry counter and returns the new balance,
    /// which goes negative once the pool is overdrawn: a stored 30 with a count of 50 gives -20.
    /// KValue plus KStamp must match KSignature; otherwise 0 is returned and nothing is written.
    /// After a valid check, the new value, a fresh tick stamp and the signature of both are written
    /// back.
    /// </summary>
    private int FreeHoursRemaining(int userCountByStatusForLastHour)
    {
      if (this._first2kCountFilled)
      {
        this.Log.Debug("AmazonManager::FreeHoursRemaining-> _first2kCountFilled true");
        return 0;
      }
      using (RegistryKey registryKey1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
      {
        using (RegistryKey registryKey2 = registryKey1.CreateSubKey("Software\\Renvetor Labs Inc.\\ProfileUnity\\K"))
        {
          try
          {
            int result = 0;
            try
            {
              // A missing value makes GetValue return null and ToString throw
              // NullReferenceException, which is handled as the uninitialized case below.
              string str1 = registryKey2.GetValue("KValue").ToString();
              string str2 = registryKey2.GetValue("KSignature").ToString();
              string str3 = registryKey2.GetValue("KStamp").ToString();
              int.TryParse(str1, out result);
              this.Log.Debug(string.Format("Free hours left {0}, going to decrement by {1}", (object) result, (object) userCountByStatusForLastHour));
              result -= userCountByStatusForLastHour;
              string str4 = str1 + str3;
              if (!this.VerifySelfSignedData(str4, str2))
              {
                this.Log.Error("License information tampering detected. 2K expire initiated.");
                return 0;
              }
              string str5 = DateTime.Now.Ticks.ToString((IFormatProvider) CultureInfo.InvariantCulture);
              registryKey2.SetValue("KValue", (object) result.ToString());
              registryKey2.SetValue("KStamp", (object) str5);
              this.Log.Debug(string.Format("Free hours remaining: {0}", (object) result));
              string str6 = result.ToString() + str5;
              string str7 = this.Sign(str6);
              registryKey2.SetValue("KSignature", (object) str7);
              // Any balance at or below zero latches the flag, so later calls skip the registry
              // entirely.
              if (result <= 0)
                this._first2kCountFilled = true;
              return result;
            }
            catch (NullReferenceException ex)
            {
              // Kinit records that the pool was seeded earlier; missing values after that count as
              // tampering and give 0 instead of a new pool.
              if (Settings.Default.Kinit)
              {
                this.Log.Error("License information tampering detected. 2K expire initiated.");
                return 0;
              }
              this.Log.Debug("FreeHoursRemaining Initializing");
              // On a first run the full pool is seeded and returned without subtracting the
              // current count.
              this.InitializeFreeHours(registryKey2, this.FREE_HOURS.ToString());
              return this.FREE_HOURS;
            }
          }
          catch (UnauthorizedAccessException ex)
          {
            this.Log.Error("Unauthorized access exception when getting licensing details2. Error: " + ex.Message);
          }
          catch (System.Security.SecurityException ex)
          {
            this.Log.Error("Security exception when getting licensing details2. Error: " + ex.Message);
          }
          catch (IOException ex)
          {
            this.Log.Error("I/O exception when getting licensing details2. Error: " + ex.Message);
          }
          catch (Exception ex)
          {
            this.Log.Error(ex, "Free hrs");
          }
        }
      }
      // Registry access errors are logged and end here with 0, which GetUserCountByStatus treats
      // as no free hours left.
      return 0;
    }

    /// <summary>
    /// Writes the value, a tick stamp and the signature of value plus stamp, then saves Kinit so
    /// that an empty key later is not seeded again. Does nothing once the pool is latched as used
    /// up.
    /// </summary>
    private void InitializeFreeHours(RegistryKey kKey, string value)
    {
      if (this._first2kCountFilled)
        return;
      string str1 = DateTime.Now.Ticks.ToString((IFormatProvider) CultureInfo.InvariantCulture);
      kKey.SetValue("KValue", (object) value);
      kKey.SetValue("KStamp", (object) str1);
      string str2 = value + str1;
      string str3 = this.Sign(str2);
      kKey.SetValue("KSignature", (object) str3);
      Settings.Default.Kinit = true;
      Settings.Default.Save();
    }

    /// <summary>
    /// Start-up check that writes nothing when values are present. A stored value of 0 or below, or
    /// text TryParse rejects (giving 0), latches _first2kCountFilled. Missing values seed the pool
    /// on a first run, or are only logged when Kinit is already set.
    /// </summary>
    private void CheckFreeHoursRemaining()
    {
      using (RegistryKey registryKey1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
      {
        using (RegistryKey registryKey2 = registryKey1.CreateSubKey("Software\\Renvetor Labs Inc.\\ProfileUnity\\K"))
        {
          try
          {
            int result;
            int.TryParse(registryKey2.GetValue("KValue").ToString(), out result);
            this.Log.Debug(string.Format("AmazonManager::CheckFreeHoursRemaining: {0}", (object) result));
            if (result > 0)
              return;
            this._first2kCountFilled = true;
          }
          catch (NullReferenceException ex)
          {
            if (Settings.Default.Kinit)
            {
              this.Log.Error("License information tampering detected. 2K expire initiated.");
            }
            else
            {
              this.Log.Debug("CheckFreeHoursRemaining Initializing");
              this.InitializeFreeHours(registryKey2, this.FREE_HOURS.ToString());
            }
          }
        }
      }
    }

    /// <summary>
    /// Turns the pool balance into the billed quantity. A balance above 0 bills 0, exactly 0 bills
    /// the full count, and below 0 bills the overdraft. With pool 30 and 50 users, the balance is
    /// -20 and 20 are billed; the flag is now latched, so the next hour returns 0 and all users are
    /// billed.
    /// </summary>
    protected override int GetUserCountByStatus()
    {
      int countByStatus = base.GetUserCountByStatus();
      int num = this.FreeHoursRemaining(countByStatus);
      if (num > 0)
      {
        this.Log.Debug("AmazonManager::GetUserCountByStatus-> FreeHoursRemaining = true");
        return 0;
      }
      if (num >= 0)
        return countByStatus;
      int val = Math.Abs(num);
      this.Log.Debug(string.Format("AmazonManager::GetUserCountByStatus-> Hours = {0}", (object) val));
      return val;
    }
  }
}
