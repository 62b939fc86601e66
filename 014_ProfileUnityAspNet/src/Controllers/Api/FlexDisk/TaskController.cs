/*
 * Manages FlexDisk tasks over HTTP: a paged list, deletion by id and cancellation by id, each
 * delegated to the FlexDisk manager's Web(null) accessor. Every action starts with a success
 * message and swaps it for an error message when the manager call throws. The delete and cancel
 * actions log the task id at info level before calling the manager.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk {
    [Route("api/[controller]")]
    [ApiController]
    public class TaskController : ApiControllerBase {
        private readonly IFlexDiskManager _flexDiskManager;

        public TaskController(IFlexDiskManager flexDiskManager, ILogManager logManager, IRoleManager roleManager,
                               ISessionManager sessionManager,
                               IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory) {

            _flexDiskManager = flexDiskManager;
        }

        [HttpDelete("{id}")]
        public WebMessage DeleteTask(
                                      [FromRoute] string id
                                      ) {
            WebMessage message = CreateSuccessMessage();
            try {
                // The log line comes before the delete, so it is written even when the delete then
                // fails.
                _logger.Info($"Deleting FlexDisk Task '{id}'.");
                _flexDiskManager.Web(null).Delete.Task(id);
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }

        [HttpGet("")]
        public WebMessage GetTasks(
                                    [FromQuery] int? rows,
                                    [FromQuery] int? page,
                                    [FromQuery] string sidx,
                                    [FromQuery] string sord
                                    ) {
            WebMessage message = CreateSuccessMessage();
            try {
                // The paging arguments go straight into DefaultFilter. The count handed to
                // WrapGridResults is response.Count, the size of the list the manager returned for
                // this filter.
                var response = _flexDiskManager.Web(null).Get.Tasks(DefaultFilter(rows, page, sidx, sord));
                message.Tag = WrapGridResults(response, rows, page, response.Count);
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }

        /// <summary>
        /// A POST to {id}/cancel asks the manager to cancel that task; as with delete, the id is
        /// logged first.
        /// </summary>
        [HttpPost("{id}/cancel")]
        public WebMessage PostTask(
                                    [FromRoute] string id
                                    ) {
            WebMessage message = CreateSuccessMessage();
            try {
                _logger.Info($"Canceling FlexDisk task '{id}'.");
                _flexDiskManager.Web(null).Post.CancelTask(id);
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }
    }
}
