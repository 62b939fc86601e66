/*
 * Returns one page of FlexDisk assignees for a grid. The query's paging and sort values go through
 * DefaultFilter to the manager, and the resulting list is placed in the message Tag. Any exception
 * replaces the success message with an error message built from it.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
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
    public class AssigneeController : ApiControllerBase
    {
        private readonly IFlexDiskManager _flexDiskManager;

        public AssigneeController(IFlexDiskManager flexDiskManager,
            ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexDiskManager = flexDiskManager;
        }


        [HttpGet("")]
        public WebMessage GetAssignees([FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            // Created before the call so that it is what gets returned when nothing throws.
            var webMessage = CreateSuccessMessage();

            try
            {
                // Unlike the app grid, the list is returned as is, without a wrapper or total
                // count.
                IList<IAssignee> assigneeList = _flexDiskManager.Web().Get.AllAssignees(DefaultFilter(page, rows, sidx, sord));
                webMessage.Tag = assigneeList;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
