/*
 * Exposes read-only HTTP GET endpoints that list FlexDisk hosts and the datastores of one host.
 * Each result is fetched through the injected FlexDisk manager's Web(null).Get accessor and placed
 * in the Tag of a WebMessage. Both actions start from a success message and replace it only on
 * failure. A hide-management setting decides whether those failures reach the caller as errors.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using System;
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk {
    [Route("api/[controller]")]
    [ApiController]
    public class HostController : ApiControllerBase {
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IWebServiceManager _webServiceManager;
        private readonly IHostProuSettings _hostProuSettings;
        public HostController(IFlexDiskManager flexDiskManager, ILogManager logManager, IRoleManager roleManager,
                                ISessionManager sessionManager, IHostProuSettings hostProuSettings,
                                IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager)
            : base(logManager, roleManager, sessionManager, webMessageFactory) {

            _flexDiskManager = flexDiskManager;
            _webServiceManager = webServiceManager;
            _hostProuSettings = hostProuSettings;
        }

        /// <summary>
        /// The route id goes to the manager unchanged. When HideFlexDiskManagement is on, any
        /// failure leaves the first success message in place with no Tag set by this method, so
        /// callers get a success reply instead of the error.
        /// </summary>
        [HttpGet("{id}/datastore")]
        public WebMessage GetHostDatastores(
                                             [FromRoute] string id
                                             ) {
            WebMessage message = CreateSuccessMessage();
            try {
                IList<IDatastore> response = _flexDiskManager.Web(null).Get.Datastores(id);
                message.Tag = response;
            } catch (Exception x) {
                if (!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                    message = CreateErrorMessage($"HostModule.GetHostDatastores Error: {x}");
            }

            return message;
        }

        /// <summary>
        /// This follows the same pattern as GetHostDatastores but takes no id: the full host list
        /// becomes the Tag, and errors are reported only while FlexDisk management is not hidden.
        /// </summary>
        [HttpGet("")]
        public WebMessage GetHosts() {
            WebMessage message = CreateSuccessMessage();
            try {
                IList<IHost> response = _flexDiskManager.Web(null).Get.Hosts();
                message.Tag = response;
            } catch (Exception x) {
                if (!_hostProuSettings.Miscellaneous.HideFlexDiskManagement)
                    message = CreateErrorMessage($"HostModule.GetHosts Error: {x}");
            }

            return message;
        }
    }
}
