/*
 * Serves the "/mount" routes: a paged, searchable list of FlexDisk mounts with each mount's
 * application name filled in, and a POST that requests reconciliation of mounts. GetMounts fetches
 * one filtered page plus a total count, then loads the current user's FlexApp packages once. For
 * each mount with a disk id, it looks up the disk and matches the disk's Tag, read as a GUID,
 * against package Uuids. Unlike the host routes, both handlers always return an error message when
 * an exception occurs.
 */
using System;
using System.Linq;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Messages;
using ProfileUnity.Web.Models;
using ResultsFilter = ProfileUnity.Web.FlexDisk.Proxies.ResultsFilter;


namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
    public class MountModule : FlexDiskCoreModule
    {
        public MountModule(ILogManager logManager, IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager, ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager,
            IFlexDiskManager flexDiskManager, ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager,
                sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/mount")
        {
            Get[""] = o => RerouteOrRun(GetMounts);
            Post["reconcile"] = o => RerouteOrRun(PostReconcile);
        }

        private object GetMounts()
        {
            var message = CreateSuccessMessage();

            try
            {
                int totalCount;
                var filter = DefaultFilter;
                // The search term is applied only when it is non-empty; otherwise the default
                // filter is used as it stands.
                if (SearchTerm.IsNotEmpty()) filter.FilterText = SearchTerm;
                // The out total count is later handed to WrapGridResults together with Page and
                // Rows for the grid's paging.
                var items = FlexDiskManager.Web().Get.Mounts(filter, out totalCount);

                // The packages are loaded once, before the loop, and only for CurrentUserId, so
                // every mount is matched in memory against the same list.
                var flexPkgList = FlexAppPackageManager.GetAll(CurrentUserId).ToList();

                foreach (var mount in items)
                {
                    // Mounts without a disk id are skipped and keep whatever ApplicationName they
                    // came with.
                    if (mount.DiskId.IsEmpty()) continue;

                    LogManager.Debug($"@@#$@$ - Iterating thru mounts, DiskId:{mount.DiskId} MountId:{mount.Id} AppName:{mount.ApplicationName}");
                    var disk = FlexDiskManager.Web().Get.Disk(mount.DiskId);
                    // A disk that cannot be found still gets a definite name, "None", rather than
                    // being left as fetched.
                    if (disk == null)
                    {
                        mount.ApplicationName = "None";
                        LogManager.Debug($"@@#$@$ - Attempt to get disk information from flexdisk failed.");
                        continue;
                    }

                    Guid appGuid;
                    FlexAppPackage fap = null;
                    // If Tag is not a GUID, TryParse fails and fap stays null. For example, a Tag
                    // of "abc" gives "None", as does a valid GUID that matches no package.
                    if (Guid.TryParse(disk.Tag, out appGuid))
                        fap = flexPkgList.FirstOrDefault(a => a.Uuid.Equals(appGuid));

                    var appName = fap == null ? "None" : fap.Name;
                    mount.ApplicationName = appName;
                }
                
                message.Tag = WrapGridResults(items, Page, Rows, totalCount);
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }

        private object PostReconcile()
        {
            // The preset success text is returned unless the reconcile call throws.
            var message = CreateSuccessMessage("Successfully requested reconcile.");

            try
            {
                // Only the request is made; no result is read back, which is why the message says
                // "requested".
                FlexDiskManager.Web().Post.ReconcileMounts();
            }
            catch (Exception ex)
            {
                message = CreateErrorMessage(ex);
            }

            return message;
        }
    }
}
