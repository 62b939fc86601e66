using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.Server.Update;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;

namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    /// <summary>
    /// Checks for a product update, runs it and reports its progress.
    /// </summary>
    [ApiController]
    [Route("api/server/[controller]")]
    public class UpdateController : ApiControllerBase
    {
        private readonly IRemoteUpdateManager _remoteUpdateManager;

        public UpdateController(ILogManager logManager, IRemoteUpdateManager remoteUpdateManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _remoteUpdateManager = remoteUpdateManager;
        }

        [HttpGet("status")]
        public WebMessage GetStatus()
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                var status = _remoteUpdateManager.UpdateStatus();

                // Id and ProgressState are turned into strings so the proxy carries only plain
                // values to the client.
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
                _logger.Error(ex, "Get stat upd");
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpGet("")]
        public WebMessage GetUpdate()
        {
            // Starts as "update available"; the branch below swaps it for an info message when the
            // running version is current or not allowed to upgrade.
            var webMessage = CreateSuccessMessage(Res.WmUpdateIsAvailable);

            try
            {
                var data = _remoteUpdateManager.CheckStatus();
                var informationProxy = data.ParseJson<UpdateInformationProxy>(false);

                string assemblyVersion = EnvironmentUtility.AssemblyVersion;
                // An update is offered only when the remote version is strictly higher and either
                // no upgrade list is given or it contains the running version exactly as a string.
                if (new Version(informationProxy.Version) > new Version(assemblyVersion) &&
                    (informationProxy.AllowedUpgrades == null || informationProxy.AllowedUpgrades.Contains(assemblyVersion)))
                    webMessage.Tag = informationProxy;
                else
                    webMessage = CreateInfoMessage(Res.WmRunningLatestVersionOfProduct);
            }
            catch (Exception ex)
            {
                // A parse error, a malformed version string or a connection error all report the
                // same could-not-connect message.
                _logger.Error(ex, "Get upd");
                webMessage = CreateErrorMessage(Res.WmRemoteUpdateCouldNotConnect);
            }
            return webMessage;
        }

        [HttpPost("run")]
        public WebMessage PostRun()
        {
            RequiresAdmin();
            var webMessage = CreateSuccessMessage();

            try
            {
                // RunUpdate works until the installer has started; it runs on its own thread and
                // the browser follows it through the status route.
                ThreadUtility.Start(() =>
                {
                    try
                    {
                        _remoteUpdateManager.RunUpdate();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Post run upd");
                    }
                });
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
