/*
 * Lists FlexDisk pools through the FlexDisk manager's Web(null).Get accessor and returns them in
 * the Tag of a WebMessage. Failures become an error message only while HideFlexDiskManagement is
 * off.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using System;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk {
    [Route("api/[controller]")]
    [ApiController]
    public class PoolController : ApiControllerBase {
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// Read only in the catch block, to decide whether errors are shown.
        /// </summary>
        private readonly IHostProuSettings _hostProuSettings;

        public PoolController(IFlexDiskManager flexDiskManager, ILogManager logManager, IRoleManager roleManager,
                              ISessionManager sessionManager, IHostProuSettings hostProuSettings,
                              IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory) {

            _flexDiskManager = flexDiskManager;
            _webServiceManager = webServiceManager;
            _hostProuSettings = hostProuSettings;
        }

        /// <summary>
        /// With HideFlexDiskManagement on, an exception is swallowed and the caller receives the
        /// success message created first, with no pools attached by this method. With it off, the
        /// error text includes the whole exception, because x is interpolated into the string.
        /// </summary>
        [HttpGet("")]
        public WebMessage GetPools() {
            WebMessage message = CreateSuccessMessage();
            try {
                var response = _flexDiskManager.Web(null).Get.Pools();
                message.Tag = response;
            } catch (Exception x) {
                if (!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                    message = CreateErrorMessage($"PoolModule.GetPools Error: {x}");
            }

            return message;
        }
    }
}
