/*
 * Lists FlexDisk virtual machines and imports one from a posted VirtualMachine body. The import
 * checks extra claims according to the VM's Kind, logs the request and hands the body to the
 * FlexDisk manager. It then returns the manager's response as the Tag of a success message that
 * names the VM.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model.FlexDisk.Disk;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk {
    [Route("api/[controller]")]
    [ApiController]
    public class VirtualMachineController : ApiControllerBase {
        private readonly Public.Interfaces.FlexDisk.IFlexDiskManager _flexDiskManager;

        public VirtualMachineController(Public.Interfaces.FlexDisk.IFlexDiskManager flexDiskManager, ILogManager logManager,
                                       IRoleManager roleManager, ISessionManager sessionManager,
                                       IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory) {

            _flexDiskManager = flexDiskManager;
        }

        [HttpGet("")]
        public WebMessage GetVms() {
            WebMessage message = CreateSuccessMessage();
            try {
                var response = _flexDiskManager.Web(null).Get.Vms();
                message.Tag = response;
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }

        [HttpPost("")]
        public WebMessage PostVm(
                                  [FromBody] VirtualMachine virtualMachine
                                  ) {
            // No message is created up front here, because both the success path and the catch
            // path assign one.
            WebMessage message;
            try {
                // Kind is compared with ordinal, case-sensitive equality, so only "Uia" and "Dia"
                // trigger a claim check; any other Kind, including null, goes on to the import
                // with no claim check in this method. A null body throws here and ends in the
                // error message.
                if (virtualMachine.Kind == "Uia") {
                    RequiresAnyClaim("admin", "update-flexdisk-import-udd");
                }

                if (virtualMachine.Kind == "Dia") {
                    RequiresAnyClaim("admin", "update-flexdisk-import-flexapp-dia");
                }
                _logger.Info("Importing VM '{0}'.", virtualMachine.Name);
                // The manager's return value is passed through untouched as the Tag.
                var response = _flexDiskManager.Web(null).Post.VirtualMachine(virtualMachine);
                string logMessage = $"Importing virtual machine '{virtualMachine.Name}' task created.";
                _logger.Info(logMessage);
                message = CreateSuccessMessage(logMessage);
                message.Tag = response;
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }
    }
}
