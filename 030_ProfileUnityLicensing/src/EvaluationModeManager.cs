/*
 * Applies trial-license rules in evaluation mode, taking its limits from the first stored license.
 * Expiry compares that license's ValidUntil, parsed with en-US culture, against the current UTC
 * time, and any parse or lookup failure counts as not expired. The user cap falls back to 5 when
 * no license is loaded.
 */
using System;
using System.Linq;
using ProfileUnity.NetFramework.CustomActions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Licensing
{
  internal class EvaluationModeManager : LicenseTrialManager
  {
    public EvaluationModeManager(IProuDatabaseManager databaseManager, ILogManager logManager, uint daysToKeep)
      : base(databaseManager, logManager, daysToKeep)
    {
      this.Mode = LicenseModeType.Evaluation;
    }

    internal override bool IsExpired
    {
      get
      {
        try
        {
          // ValidUntil is read in en-US month-first order and converted from local time to UTC; an
          // empty Licenses makes FirstOrDefault return null, and the exception path then returns
          // false.
          DateTime universalTime = DateTime.Parse(this.Licenses.FirstOrDefault().ValidUntil, System.Globalization.CultureInfo.GetCultureInfo("en-US")).ToUniversalTime();
          DateTime utcNow = DateTime.Now.ToUniversalTime();
          // A license counts as expired only when now is strictly later than the expiry instant.
          bool flag = utcNow.CompareTo(universalTime) > 0;
          this.Log.Debug("IsExpired - expiredate: " + universalTime.ToString() + " - now: " + utcNow.ToString() + " - expired: " + flag.ToString());
          return flag;
        }
        catch (Exception ex)
        {
          this.Log.Error(ex, "IsExp");
        }
        return false;
      }
    }

    internal override ILicenseInfo GetInfo()
    {
      LicenseInfo licenseInfo1 = new LicenseInfo();
      // Every license field comes from the first LicenseList entry; UsedLicenses is read under the
      // read lock.
      License license = this.LicenseList.FirstOrDefault<System.Collections.Generic.KeyValuePair<string, License>>().Value;
      licenseInfo1.Evaluation = "Yes";
      licenseInfo1.RegisteredTo = license.Organization;
      licenseInfo1.LicenseMode = license.Mode.ToString();
      licenseInfo1.LicenseProduct = license.ProductType.GetName();
      licenseInfo1.SupportEnds = license.ValidUntil;
      licenseInfo1.TotalLicenses = license.MaxUsers.ToString();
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

    protected override int UsersAllowed
    {
      get
      {
        // Five users is the cap when no license is loaded or the first entry is null.
        if (this.LicenseList.Count == 0)
          return 5;
        License license = this.LicenseList.FirstOrDefault<System.Collections.Generic.KeyValuePair<string, License>>().Value;
        return license == null ? 5 : license.MaxUsers;
      }
    }
  }
}
