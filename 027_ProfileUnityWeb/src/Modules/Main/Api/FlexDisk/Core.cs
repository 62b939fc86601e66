/*
 * Serves the FlexDisk web API through Nancy modules for tasks, virtual machines, applications,
 * assignees, assignments and datastores. Each module mounts under "flexdisk" plus its own subpath.
 * Each route runs through RerouteOrRun and calls one section of FlexDiskManager.Web(): Get, Post
 * or Delete. Each handler returns a WebMessage and puts any result in Tag. Any exception is caught
 * and turned into an error message instead of reaching Nancy. The shared base holds the managers
 * and builds the paging and sorting filter that the list routes pass on.
 */
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.FlexDisk.Proxies;
using ProfileUnity.Web.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
    /// <summary>
    /// Provides the responses for the /flexdisk/* API.
    /// </summary>
    /// <seealso cref="AuthenticatedApiModule" />
    public abstract class FlexDiskCoreModule : AuthenticatedApiModule
    {
        /// <summary>
        /// The module path is formed by appending modulePath to "flexdisk", so "/task" gives
        /// "flexdisk/task". The base takes prouMongoDbHelpers after licenseManager, in a different
        /// position from this constructor's parameter order.
        /// </summary>
        protected FlexDiskCoreModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager, string modulePath) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, $"flexdisk{modulePath}")
        {
            FlexAppPackageManager = flexAppPackageManager;
            FlexDiskManager = flexDiskManager;
        }

        /// <summary>
        /// A new filter is built on every read from the base's current Page, Rows, SortBy and
        /// SortOrder, so it reflects the request being handled.
        /// </summary>
        internal ResultsFilter DefaultFilter => new ResultsFilter(Page, Rows, SortBy, SortOrder);

        protected IFlexAppPackageManager FlexAppPackageManager { get; }
        protected IFlexDiskManager FlexDiskManager { get; }
    }

    public class TaskModule : FlexDiskCoreModule
    {
        public TaskModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/task")
        {
            // Delete a task
            Delete["{id}"] = o => RerouteOrRun(() => DeleteTask(o));

            // Get tasks
            Get[""] = o => RerouteOrRun(GetTasks);

            // Cancel a task
            Post["{id}/cancel"] = o => RerouteOrRun(() => PostTask(o));
        }

        /// <summary>
        /// The task id comes from the route segment. The log line is written before the delete, so
        /// the attempt is recorded even when the delete throws and the error message replaces the
        /// success one.
        /// </summary>
        private object DeleteTask(dynamic o)
        {
            var res = CreateSuccessMessage();

            try
            {
                // Assigning the dynamic route value to a string variable converts it, so the log
                // and the manager both receive text.
                string id = o.id;
                LogManager.Info("Deleting FlexDisk Task '" + id + "'.");
                FlexDiskManager.Web().Delete.Task(id);
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }

            return res;
        }

        private object GetTasks()
        {
            var res = CreateSuccessMessage();
            try
            {
                var tasks = FlexDiskManager.Web().Get.Tasks(DefaultFilter);
                // The total handed to the grid wrapper is tasks.Count. That is the number of items
                // Tasks returned for this filter, not a separately queried total.
                res.Tag = WrapGridResults(tasks, Page, Rows, tasks.Count);

            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }

        /// <summary>
        /// Despite its name, this handler cancels the task rather than creating one; the id comes
        /// from the "{id}/cancel" route.
        /// </summary>
        private object PostTask(dynamic o)
        {
            var res = CreateSuccessMessage();

            try
            {
                string id = o.id;
                LogManager.Info("Canceling FlexDisk task '" + id + "'.");
                FlexDiskManager.Web().Post.CancelTask(id);
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }

            return res;
        }
    }

    public class VirtualMachineModule : FlexDiskCoreModule
    {

        public VirtualMachineModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/vm")
        {
            // Get Vms
            Get[""] = o => RerouteOrRun(GetVms);

            // Import Vm
            Post[""] = o => RerouteOrRun(PostVm);
        }

        private object GetVms()
        {
            var res = CreateSuccessMessage();
            try
            {
                res.Tag = FlexDiskManager.Web().Get.Vms();
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }

        /// <summary>
        /// Binds the posted VirtualMachine and runs an extra claim check only for Kind "Uia" or
        /// "Dia". These are exact, case-sensitive comparisons. Other kinds go straight to the
        /// import.
        /// </summary>
        private object PostVm()
        {
            // The message is only assigned inside try or catch because its success text needs
            // vm.Name, which exists only after binding.
            WebMessage res;
            try
            {
                var vm = this.Bind<VirtualMachine>();
                if (vm.Kind == "Uia")
                    this.RequiresAnyClaim("admin", "update-flexdisk-import-udd");
                if (vm.Kind == "Dia")
                    this.RequiresAnyClaim("admin", "update-flexdisk-import-flexapp-dia");

                LogManager.Info("Importing VM '{0}'.", vm.Name);
                // The task created for the import is returned in Tag, so the caller receives the
                // task object the manager produced.
                var task = FlexDiskManager.Web().Post.VirtualMachine(vm);
                var msg = $"Importing virtual machine '{vm.Name}' task created.";
                LogManager.Info(msg);
                res = CreateSuccessMessage(msg);
                res.Tag = task;
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }
    }

    public class AppModule : FlexDiskCoreModule
    {
        /// <summary>
        /// Holds the same package manager instance that the base exposes as FlexAppPackageManager.
        /// </summary>
        private readonly IFlexAppPackageManager _flexAppPackageManager;

        public AppModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/app")
        {
            _flexAppPackageManager = flexAppPackageManager;
            // Get Applications
            Get[""] = o => RerouteOrRun(GetApps);

            // Post Attach Request
            Post["attach"] = o => RerouteOrRun(PostAttach);
        }

        /// <summary>
        /// The count is taken from MountInfo().TotalCount, separately from the filtered page of
        /// applications. The grid's total therefore covers all mounted entries while apps holds
        /// only the current page. Each application's name is then replaced by matching its
        /// ApplicationId against the current user's FlexApp packages.
        /// </summary>
        private object GetApps()
        {
            var res = CreateSuccessMessage();
            try
            {
                var apps = new List<IApplicationInUse>();
                var count = FlexDiskManager.Web().Get.MountInfo().TotalCount;
                apps.AddRange(FlexDiskManager.Web().Get.Applications(DefaultFilter));

                // Adjust and normalize the Display Name of the applications
                var profileAppPackageList = _flexAppPackageManager.GetAll(CurrentUserId).ToList();
                foreach (var fdApp in apps)
                {
                    // A null ApplicationId skips the lookup. Otherwise the id is parsed with new
                    // Guid, which throws FormatException on malformed text and turns the whole
                    // response into an error message. A missing match leaves profileApp null.
                    FlexAppPackage profileApp = fdApp.ApplicationId == null ? null : profileAppPackageList.FirstOrDefault(x => x.Uuid.Equals(new Guid(fdApp.ApplicationId)));
                    // Both a missing ApplicationId and an unmatched one show as "Unknown".
                    var displayName = profileApp == null ? "Unknown" : profileApp.Name;
                    fdApp.ApplicationName = displayName;
                }

                res.Tag = WrapGridResults(apps, Page, Rows, count);
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }

        private object PostAttach()
        {
            // The success text is set up front and is replaced only if the attach request throws.
            var res = CreateSuccessMessage("Successfully requested attachment.");
            try
            {
                FlexDiskManager.Web().Post.RequestSessionAttach();
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }
    }

    public class AssigneeModule : FlexDiskCoreModule
    {
        public AssigneeModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/assignee")
        {
            // Get Assignees
            Get[""] = o => RerouteOrRun(GetAssignees);
        }

        private object GetAssignees()
        {
            var res = CreateSuccessMessage();
            try
            {
                // Unlike tasks and applications, assignees are returned as-is in Tag, without
                // WrapGridResults paging metadata.
                var assignees = FlexDiskManager.Web().Get.AllAssignees(DefaultFilter);
                res.Tag = assignees;
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }
    }

    public class AssignmentModule : FlexDiskCoreModule
    {
        public AssignmentModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/assignment")
        {
            // Create an assignment
            Post[""] = o => RerouteOrRun(PostAssignment);
        }

        /// <summary>
        /// Fills defaults into the bound assignee before posting: Domain "N/A", Kind
        /// "computergroup" and Sid "S-1-5-18", each only when IsEmpty reports the field empty. A
        /// request without an assignee makes the first property access throw, and the catch reports
        /// that as an error.
        /// </summary>
        private object PostAssignment()
        {
            var res = CreateSuccessMessage();
            try
            {
                var assignment = this.Bind<Assignment>();

                if (assignment.Assignee.Domain.IsEmpty())
                    assignment.Assignee.Domain = "N/A";

                if (assignment.Assignee.Kind.IsEmpty())
                    assignment.Assignee.Kind = "computergroup";

                if (assignment.Assignee.Sid.IsEmpty())
                    assignment.Assignee.Sid = "S-1-5-18";

                // Logs after the defaults are applied, so the logged assignee reflects what is
                // sent.
                LogManager.Info("Adding assignment '{0}' on disk '{1}'.", assignment.Assignee.Name, assignment.DiskId);

                FlexDiskManager.Web().Post.Assignment(assignment);
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }

            return res;
        }
    }

    public class DatastoreModule : FlexDiskCoreModule
    {
        public DatastoreModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/datastore")
        {
            // Get Datastores for VC
            Get[""] = o => RerouteOrRun(GetDatastores);
        }

        private object GetDatastores()
        {
            var res = CreateSuccessMessage();
            try
            {
                // The virtual center id is read from the "vcid" query string parameter rather than
                // from the route.
                string vc = Request.Query.vcid;
                var datastores = FlexDiskManager.Web().Get.AllDatastores(vc);
                // Sorts case-insensitively by host, then by name. For example, hosts "vcA" and
                // "VCb" come out as vcA then VCb, and on one host "DS1" precedes "ds2".
                datastores = datastores.OrderBy(d => d.VirtualCenterHost, StringComparer.InvariantCultureIgnoreCase).ThenBy(d => d.Name, StringComparer.InvariantCultureIgnoreCase).ToList();
                res.Tag = datastores;
            }
            catch (Exception ex)
            {
                res = CreateErrorMessage(ex);
            }
            return res;
        }
    }
}
