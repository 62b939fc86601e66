/*
 * Serves the grid of applications in use on FlexDisk mounts and lets the client request a session
 * attach. GetApps reads the total count from the mount info, fetches one page of applications with
 * the query's paging and sort values, then labels each with the name of the matching app package
 * visible to the current user before wrapping the page for the grid. Each action returns a success
 * message, or an error message built from the exception if any step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ISessionManager = ProfileUnity.Public.Interfaces.Web.ISessionManager;


namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk
{
    [Route("api/[controller]")]
    [ApiController]
    public class AppController : ApiControllerBase
    {
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IFlexDiskManager _flexDiskManager;

        public AppController(IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager,
            ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexAppPackageManager = flexAppPackageManager;
            _flexDiskManager = flexDiskManager;
        }


        [HttpGet("")]
        public WebMessage GetApps([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                var appList = new List<IApplicationInUse>();
                // The total comes from the mount info, not from the returned page, so the grid can
                // page across all entries.
                var totalCount = _flexDiskManager.Web().Get.MountInfo().TotalCount;
                // Missing query values become zero or empty; with no rows, page, sidx or sord the
                // filter is ResultsFilter(0, 0, "", "").
                appList.AddRange(_flexDiskManager.Web().Get.Applications(new Model.ResultsFilter(page ?? 0, rows ?? 0, sidx ?? "", sord ?? "")));
                var appPackageList = _flexAppPackageManager.GetAll(CurrentUserId()).ToList();
                foreach (var fdApp in appList)
                {
                    // An application with no id skips the lookup. A non-null id that is not a
                    // valid Guid makes new Guid throw, and the whole response becomes an error
                    // message.
                    var appPackage = fdApp.ApplicationId == null ? null : appPackageList.FirstOrDefault(x => x.Uuid.Equals(new Guid(fdApp.ApplicationId)));
                    // "Unknown" is used when the id is null or none of the current user's packages
                    // has that Uuid.
                    var appPackageName = appPackage == null ? "Unknown" : appPackage.Name;
                    fdApp.ApplicationName = appPackageName;
                }

                webMessage.Tag = WrapGridResults(appList, rows, page, totalCount);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [HttpPost("attach")]
        public WebMessage PostAttach()
        {
            // The text is set up front and replaced only if the request throws.
            var webMessage = CreateSuccessMessage("Successfully requested attachment.");

            try
            {
                _flexDiskManager.Web().Post.RequestSessionAttach();
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
