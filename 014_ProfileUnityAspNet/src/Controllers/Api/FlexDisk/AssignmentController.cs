/*
 * Adds a FlexDisk assignment posted in the request body. Blank assignee fields get defaults, the
 * request is logged, and the assignment is handed to the manager. Any exception yields an error
 * message instead of success.
 */
using System;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.FlexDisk.Assignment;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ISessionManager = ProfileUnity.Public.Interfaces.Web.ISessionManager;


namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk
{
    [Route("api/[controller]")]
    [ApiController]
    public class AssignmentController : ApiControllerBase
    {
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly ILogManager _logManager;

        public AssignmentController(IFlexDiskManager flexDiskManager,
            ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexDiskManager = flexDiskManager;
            // The logger is kept here as well as passed to the base, for the info entry in
            // PostAssignment.
            _logManager = logManager;
        }


        [HttpPost("")]
        public WebMessage PostAssignment([FromBody] Assignment assignment)
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                // Each field is defaulted on its own, so posted values are kept and only empty
                // ones change. For example, an assignee with only a name gets domain "N/A", kind
                // "computergroup" and SID "S-1-5-18". A null Assignee throws here and ends as an
                // error message.
                if (assignment.Assignee.Domain.IsEmpty()) assignment.Assignee.Domain = "N/A";
                if (assignment.Assignee.Kind.IsEmpty()) assignment.Assignee.Kind = "computergroup";
                if (assignment.Assignee.Sid.IsEmpty()) assignment.Assignee.Sid = "S-1-5-18";

                // Logged after the defaults are applied and before the post, so the entry is
                // written even if the post then fails.
                _logManager.Info("Adding assignment '{0}' on disk '{1}'.", assignment.Assignee.Name, assignment.DiskId);
                _flexDiskManager.Web().Post.Assignment(assignment);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
