/*
 * Reports whether a product update is available and how an update in progress is going, both read
 * from the remote update manager. GetUpdate parses the remote update information and offers it
 * only when its version is newer than the running assembly and the running version is allowed to
 * upgrade. GetStatus copies the manager's status into a proxy, turning the id and state into
 * strings. Both handlers log failures and return an error WebMessage.
 */
using System;

using Nancy.Security;

using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Web.Server.Proxies;
using ProfileUnity.Mongo.Db;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public partial class UpdateModule : AuthenticatedApiModule
    {
        private readonly IRemoteUpdateManager _remoteUpdateManager;

        public UpdateModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager,
            ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager,
            IRemoteUpdateManager remoteUpdateManager, ProfileUnity.Public.Interfaces.License.ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/update")
        {
            _remoteUpdateManager = remoteUpdateManager;

            Get[""] = o => RerouteOrRun(GetUpdate);
            Get["status"] = o => RerouteOrRun(GetStatus);
            Post["run"] = o => RerouteOrRun(PostRun);
        }

        private object GetStatus()
        {
            WebMessage webMessage = CreateSuccessMessage();

            try
            {
                var status = _remoteUpdateManager.UpdateStatus();

                // Id and ProgressState are converted with ToString, so the client receives text
                // rather than their underlying types.
                var proxy = new UpdateProgressProxy
                {
                    DownloadProgress = status.DownloadProgress,
                    Id = status.Id.ToString(),
                    Messages = status.Messages,
                    ProgressState = status.ProgressState.ToString()
                };

                webMessage.Tag = proxy;
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get stat upd");
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        private object GetUpdate()
        {
            // The reply starts as an "update available" message and is swapped for an info message
            // when no usable update is found.
            WebMessage webMessage = CreateSuccessMessage(Res.WmUpdateIsAvailable);

            try
            {
                var data = _remoteUpdateManager.CheckStatus();
                UpdateInformationProxy informationProxy = data.ParseJson<UpdateInformationProxy>(false);

                string assemblyVersion = EnvironmentUtility.AssemblyVersion;
                // For example, a remote version of 5.1.0 against a running version of 5.0.2 counts
                // as newer. With AllowedUpgrades null any older version may upgrade, while a list
                // lacking the exact string "5.0.2" rejects the offer. A malformed version string
                // throws and ends in the catch.
                if (new Version(informationProxy.Version) > new Version(assemblyVersion) &&
                    (informationProxy.AllowedUpgrades == null || informationProxy.AllowedUpgrades.Contains(assemblyVersion)))
                    webMessage.Tag = informationProxy;
                else
                    webMessage = CreateInfoMessage(Res.WmRunningLatestVersionOfProduct);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get upd");
                // Every failure is reported as a connection problem, including JSON or version
                // parsing errors.
                webMessage = CreateErrorMessage(Res.WmRemoteUpdateCouldNotConnect);
            }
            return webMessage;
        }
    }
}
