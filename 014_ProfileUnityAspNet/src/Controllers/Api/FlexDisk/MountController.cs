/*
 * Serves a paged, searchable list of FlexDisk mounts and accepts a request to reconcile them.
 * GetMounts builds a filter from the grid paging arguments and fetches one page of mounts plus a
 * total count. It then fills in each mount's ApplicationName by looking up the mount's disk and
 * matching the disk's Tag against the Uuids of the current user's FlexApp packages, before
 * wrapping everything for the grid.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using static ProfileUnity.Public.Extensions.StringExtensions;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk {
    [Route("api/[controller]")]
    [ApiController]
    public class MountController : ApiControllerBase {
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IFlexDiskManager _flexDiskManager;

        public MountController(IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILogManager logManager,
                                 IRoleManager roleManager, ISessionManager sessionManager,
                                 IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory) {

            _flexAppPackageManager = flexAppPackageManager;
            _flexDiskManager = flexDiskManager;
        }

        [HttpGet("")]
        public WebMessage GetMounts(
                                     [FromQuery] string searchTerm,
                                     [FromQuery] int? rows,
                                     [FromQuery] int? page,
                                     [FromQuery] string sidx,
                                     [FromQuery] string sord
                                     ) {
            WebMessage message = CreateSuccessMessage();
            try {
                ResultsFilter filter = DefaultFilter(rows, page, sidx, sord);
                // Search text is applied only when it is non-empty; otherwise the FilterText that
                // DefaultFilter built is left as it is.
                if (searchTerm.IsNotEmpty()) {
                    filter.FilterText = searchTerm;
                }
                // count is the total reported by the manager through the out parameter, not the
                // length of this page, and it is the value WrapGridResults receives.
                IList<IMount> response = _flexDiskManager.Web(null).Get.Mounts(filter, out int count);
                // Packages are read once per request for the current user and reused for every
                // mount, so each lookup below is an in-memory search.
                List<Public.Entities.FlexAppPackage> packages = _flexAppPackageManager.GetAll(CurrentUserId()).ToList();
                foreach (IMount mount in response) {
                    // Mounts without a DiskId are skipped and keep whatever ApplicationName the
                    // manager returned.
                    if (mount.DiskId.IsNotEmpty()) {
                        _logger.Debug($"@@#$@$ - Iterating thru mounts, DiskId:{mount.DiskId} MountId:{mount.Id} AppName:{mount.ApplicationName}");
                        var disk = _flexDiskManager.Web(null).Get.Disk(mount.DiskId);
                        if (disk == null) {
                            mount.ApplicationName = "None";
                            _logger.Debug($"@@#$@$ - Attempt to get disk information from flexdisk failed.");
                        }
                        else {
                            Public.Entities.FlexAppPackage package = null;
                            // A disk Tag that is not a Guid, or a Guid that matches no package,
                            // leaves package null; for example, a Tag of "abc" fails TryParse and
                            // the mount is shown as "None".
                            if (Guid.TryParse(disk.Tag, out Guid appGuid)) {
                                    package = packages.FirstOrDefault(a => a.Uuid.Equals(appGuid));
                            }
                            string appName = package == null ? "None" : package.Name;
                            mount.ApplicationName = appName;
                        }
                    }
                }
                message.Tag = WrapGridResults(response, rows, page, count);
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }

        [HttpPost("reconcile")]
        public WebMessage PostReconcile() {
            // The success text is set before the call and is replaced by an error message if the
            // reconcile request throws.
            WebMessage message = CreateSuccessMessage("Successfully requested reconcile.");
            try {
                _flexDiskManager.Web(null).Post.ReconcileMounts();
            } catch (Exception x) {
                message = CreateErrorMessage(x);
            }

            return message;
        }
    }
}
