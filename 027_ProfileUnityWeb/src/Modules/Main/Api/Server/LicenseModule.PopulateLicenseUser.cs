/*
 * Turns license-user records into LicenseUserProxy objects through two PopulateLicenseUser
 * overloads. One reads each item's dynamic doc by field name and maps the stored numeric Mode to
 * its LicenseModeType name with EnumExtensions.GetName. The other copies from any ILicenseUser
 * type and uses Mode.ToString(). Both build a new list in input order and replace login or logout
 * dates equal to DateTime.MinValue with null.
 */
using Nancy;
using Nancy.Responses;
using Nancy.Security;
using ProfileUnity.Interfaces;
using ProfileUnity.Mongo.Models;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Model;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Interfaces;
using ProfileUnity.Web.Localization;
using ProfileUnity.Web.Proxies;
using ProfileUnity.WindowsManagement.Events;
using System;


namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    #region License API

    public partial class LicenseModule : AuthenticatedApiModule
    {

        #region Private Methods
        private System.Collections.Generic.IList<ProfileUnity.Web.Proxies.LicenseUserProxy> PopulateLicenseUser(System.Collections.Generic.IList<ProfileUnity.Web.Proxies.LicenseUserProxy2> users)
        {
            System.Collections.Generic.List<ProfileUnity.Web.Proxies.LicenseUserProxy> list = new System.Collections.Generic.List<ProfileUnity.Web.Proxies.LicenseUserProxy>();
            foreach (ProfileUnity.Web.Proxies.LicenseUserProxy2 current in users)
            {
                dynamic doc = current.doc;
                // Mode is cast to int and then to LicenseModeType, so a stored number such as 2
                // becomes the enum value 2 before GetName turns it into text for the proxy.
                int mode = (int)doc.Mode;
                ProfileUnity.Web.Proxies.LicenseUserProxy licenseUserProxy = new ProfileUnity.Web.Proxies.LicenseUserProxy();
                licenseUserProxy.ComputerName = doc.ComputerName;
                licenseUserProxy.ComputerBiosUuid = doc.ComputerBiosUuid;
                licenseUserProxy.Domain = doc.Domain;
                // The raw _id is passed through ProuDatabaseManager.GetIdAsString so the proxy
                // carries a string Id.
                licenseUserProxy.Id = ProuDatabaseManager.GetIdAsString(doc._id);
                licenseUserProxy.UserSid = doc.UserSid;
                licenseUserProxy.UserName = doc.UserName;
                licenseUserProxy.LastLoginDate = doc.LastLoginDate;
                licenseUserProxy.LastLogoutDate = doc.LastLogoutDate;
                licenseUserProxy.Mode = ProfileUnity.Public.Extensions.EnumExtensions.GetName<ProfileUnity.Public.Enums.LicenseModeType>((ProfileUnity.Public.Enums.LicenseModeType)mode);
                licenseUserProxy.IsLaptop = doc.IsLaptop;
                // The date checks run after the copies above and overwrite them, so a stored
                // LastLoginDate of DateTime.MinValue ends up as null on the proxy.
                if (doc.LastLoginDate == DateTime.MinValue)
                {
                    licenseUserProxy.LastLoginDate = null;
                }
                if (doc.LastLogoutDate == DateTime.MinValue)
                {
                    licenseUserProxy.LastLogoutDate = null;
                }
                list.Add(licenseUserProxy);
            }
            return list;
        }
        /// <summary>
        /// This overload takes typed records: the ILicenseUser constraint lets the fields be read
        /// directly instead of through a dynamic doc.
        /// </summary>
        private System.Collections.Generic.IList<ProfileUnity.Web.Proxies.LicenseUserProxy> PopulateLicenseUser<T>(System.Collections.Generic.IList<T> users) where T : ProfileUnity.Public.Interfaces.License.ILicenseUser
        {
            System.Collections.Generic.List<ProfileUnity.Web.Proxies.LicenseUserProxy> list = new System.Collections.Generic.List<ProfileUnity.Web.Proxies.LicenseUserProxy>();
            foreach (T t in users)
            {
                ProfileUnity.Web.Proxies.LicenseUserProxy licenseUserProxy = new ProfileUnity.Web.Proxies.LicenseUserProxy
                {
                    ComputerName = t.ComputerName,
                    ComputerBiosUuid = t.ComputerBiosUuid,
                    Domain = t.Domain,
                    Id = t.Id,
                    UserSid = t.UserSid,
                    UserName = t.UserName,
                    LastLoginDate = new DateTime?(t.LastLoginDate),
                    LastLogoutDate = new DateTime?(t.LastLogoutDate),
                    Mode = t.Mode.ToString(),
                    IsLaptop = t.IsLaptop
                };
                // The dates were wrapped as nullable in the initializer so that these MinValue
                // checks can clear them to null.
                if (t.LastLoginDate == DateTime.MinValue)
                {
                    licenseUserProxy.LastLoginDate = null;
                }
                if (t.LastLogoutDate == DateTime.MinValue)
                {
                    licenseUserProxy.LastLogoutDate = null;
                }
                list.Add(licenseUserProxy);
            }
            // An empty input list yields an empty result list.
            return list;
        }
        #endregion
    }

    #endregion

}
