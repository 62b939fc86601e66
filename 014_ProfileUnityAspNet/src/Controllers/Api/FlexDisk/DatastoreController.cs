/*
 * Lists the datastores for the virtual center id given in the query, sorted for display. The
 * manager's list is ordered by virtual center host and then by name, both ignoring case under the
 * invariant culture, and placed in the message Tag. An exception yields an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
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
    public class DatastoreController : ApiControllerBase
    {
        private readonly IFlexDiskManager _flexDiskManager;

        public DatastoreController(IFlexDiskManager flexDiskManager,
            ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexDiskManager = flexDiskManager;
        }


        [HttpGet("")]
        public WebMessage GetDatastores([FromQuery] string vcid)
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                // vcid is passed through unchanged, and is null when the query leaves it out.
                IList<IDatastore> datastores = _flexDiskManager.Web().Get.AllDatastores(vcid);
                // Sorting here fixes the order whatever order the manager returns. For example,
                // hosts "b" and "A" come out as "A", "b", and names order the entries within one
                // host.
                datastores = datastores.OrderBy(d => d.VirtualCenterHost, StringComparer.InvariantCultureIgnoreCase).ThenBy(d => d.Name, StringComparer.InvariantCultureIgnoreCase).ToList();	// Sort list
                webMessage.Tag = datastores;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
