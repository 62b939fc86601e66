/*
 * Exposes two read-only FlexDisk routes under the "/host" base path: the host list and the
 * datastores of one host. Each route passes its handler to the base class's RerouteOrRun. Each
 * handler builds a success message first, fetches data through FlexDiskManager.Web().Get, and
 * places the result in the message's Tag. On an exception, the error message replaces it only
 * while the HideFlexDiskManagement setting is off. Otherwise the success message is returned with
 * no Tag set.
 */
using System;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Messages;
using ResultsFilter = ProfileUnity.Web.FlexDisk.Proxies.ResultsFilter;


namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
    public class HostModule : FlexDiskCoreModule
    {
        public HostModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager,
            IFlexDiskManager flexDiskManager, ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager,
                sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/host")
        {
            Get[""] = o => RerouteOrRun(GetHosts);
            // The "{id}" segment of the URL reaches the handler through the dynamic route object,
            // so the lambda forwards it.
            Get["{id}/datastore"] = o => RerouteOrRun(() => GetHostDatastores(o));
        }

        private object GetHostDatastores(dynamic o)
        {
            var message = CreateSuccessMessage();
            try
            {
                // The dynamic value is cast to string before being passed to the datastore lookup.
                string id = (string)o.id;
                var items = FlexDiskManager.Web().Get.Datastores(id);
                message.Tag = items;
            }
            catch (Exception ex)
            {
                // When FlexDisk management is hidden, the failure is swallowed, and the caller
                // receives a success message with an unset Tag instead of an error.
                if (!WebServiceManager.Settings.HideFlexDiskManagement)
                    message = CreateErrorMessage($"HostModule.GetHostDatastores Error: {ex}");
            }

            return message;
        }

        private object GetHosts()
        {
            var message = CreateSuccessMessage();
            
            try
            {
                var items = FlexDiskManager.Web().Get.Hosts();
                message.Tag = items;
            }
            catch (Exception ex)
            {
                // Same rule as the datastore route: errors surface only when FlexDisk management
                // is not hidden.
                if (!WebServiceManager.Settings.HideFlexDiskManagement)
                    message = CreateErrorMessage($"HostModule.GetHosts Error: {ex}");
            }

            return message;
        }
    }
}
