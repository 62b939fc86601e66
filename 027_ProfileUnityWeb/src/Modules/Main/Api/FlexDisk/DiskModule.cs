/*
 * Exposes the FlexDisk disk REST endpoints under the "/disk" prefix handed to the base module,
 * which also supplies the logger, managers, paging and search values used here. The constructor
 * maps each DELETE, GET and POST route to a private handler, with each route wrapped in
 * RerouteOrRun from the base. Every handler starts from a success or error WebMessage, does its
 * work through FlexDiskManager.Web() and, for FlexApp lookups, FlexAppPackageManager, and turns
 * any exception caught in its try block into an error message. The list handlers map disks to
 * concrete Disk objects, load their assignees, link non-Udd disks to FlexApp packages by the Guid
 * in the disk tag, and return a grid wrapper built from Page, Rows and a hit count. Paging is done
 * on the server for the plain list and for links, and in memory for the Dia and Udd lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.WindowsManagement;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.FlexDisk.Proxies;
using ProfileUnity.Web.Prou.Proxies;

namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
	public class DiskModule : FlexDiskCoreModule
	{
		/// <summary>
		/// Passes every dependency through to the base module along with the "/disk" route prefix,
		/// so all the paths mapped below are relative to it.
		/// </summary>
		public DiskModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/disk")
		{
			Delete[""] = _ => RerouteOrRun(DeleteDisks);
			Delete["mount"] = _ => RerouteOrRun(DeleteMountLinks);

			// The parameterised routes hand the Nancy parameter bag to the handler, which reads
			// names such as id, sid or mountId from it, so the placeholder names here must match
			// those reads.
			Delete["{id}"] = _ => RerouteOrRun(() => DeleteDisk(_));
			Delete["{id}/assignment/{sid}"] = _ => RerouteOrRun(() => DeleteDiskAssignment(_));
			Delete["{id}/link/{linkId}"] = _ => RerouteOrRun(() => DeleteDiskLink(_));
			Delete["{id}/mount/{mountId}"] = _ => RerouteOrRun(() => DeleteMountLink(_));
			Delete["{id}/mirror/{mirrorId}"] = _ => RerouteOrRun(() => DeleteMirror(_));

			// The literal segments "udd" and "dia" are mapped before "{id}", so they reach their
			// own handlers rather than being read as a disk id.
			Get[""] = _ => RerouteOrRun(GetDisks);
			Get["udd"] = _ => RerouteOrRun(GetDiskUdd);
			Get["dia"] = _ => RerouteOrRun(GetDiskDia);
		    Get["{id}"] = _ => RerouteOrRun(() => GetDisk(_));
		    Get["{id}/assignee"] = _ => RerouteOrRun(() => GetDiskAssignees(_));
		    Get["{id}/link"] = _ => RerouteOrRun(() => GetDiskLinks(_));

		    Post[""] = _ => RerouteOrRun(PostDisk);
		    Post["{id}/bucketsize"] = _ => RerouteOrRun(() => PostDiskBucketSize(_));
		    Post["{id}/import"] = _ => RerouteOrRun(() => PostDiskImport(_));
		    Post["{id}/lockstate"] = _ => RerouteOrRun(() => PostDiskLockState(_));
		    Post["{id}/mirror"] = _ => RerouteOrRun(() => PostDiskMirror(_));
		}

		#region Route Handlers

		/// <summary>
		/// Delete a FD disk
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object DeleteDisk(dynamic o)
		{
			// The success message is created first and only replaced if something throws, so a
			// missing or wrong Type query value becomes an error response rather than an unhandled
			// exception.
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string)o.id;
                var diskType = (string)Request.Query.Type;
                // The type query value chooses which claim is needed: "dia" needs admin or the
                // FlexApp DIA delete claim, "uia" needs admin or the Udd delete claim, matched
                // without regard to case; any other value, or none, is refused.
                if (diskType.IsEmpty()) throw new RolePermissionsException("Please provide disk type, dia or uia.");
                if (diskType.Equals("dia", StringComparison.InvariantCultureIgnoreCase)) this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-delete-flexapp-dia" });
                else if (diskType.Equals("uia", StringComparison.InvariantCultureIgnoreCase)) this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-delete-udd" });
                else throw new RolePermissionsException("Please provide disk type, dia or uia.");

                LogManager.Info("Deleting FlexDisk disk '{0}'.", id);
			    FlexDiskManager.Web().Delete.Disk(id);
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}
		/// <summary>
		/// Remove a FD disk assignment
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object DeleteDiskAssignment(dynamic o)
		{
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string) o.id;
				var sid = (string) o.sid;

                LogManager.Info("Deleting FlexDisk assignment '{0}' on disk '{1}'.", sid, id);
                // The assignment is addressed by the disk id together with the assignee sid taken
                // from the route.
                FlexDiskManager.Web().Delete.Assignment(id, sid);
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

		/// <summary>
		/// Remove a FD disk link
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object DeleteDiskLink(dynamic o)
		{
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string)o.id;
				var linkId = (string)o.linkId;

                LogManager.Info("Deleting FlexDisk link '{0}' on disk '{1}'.", linkId, id);
                FlexDiskManager.Web().Delete.Link(id, linkId);
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

		/// <summary>
		/// Delete FD disks
		/// </summary>
		/// <returns></returns>
		private object DeleteDisks()
		{
			var webMessage = CreateSuccessMessage();
			try
			{
			    // The body is a JSON array of disk ids, and the Type query value uses the same
			    // dia/uia claim rules as the single delete.
			    var diskType = ((string) Request.Query.Type);
			    var body = Request.Body.ReadToString();
				var ids = body.ParseJson<List<string>>();

                // Reading and parsing the body happen before the claim check, so a malformed body
                // fails with an error message before any permission is checked.
                if (diskType.IsEmpty()) throw new RolePermissionsException("Please provide disk type, dia or uia.");
                if (diskType.Equals("dia", StringComparison.InvariantCultureIgnoreCase)) this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-delete-flexapp-dia" });
                else if (diskType.Equals("uia", StringComparison.InvariantCultureIgnoreCase)) this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-delete-udd" });
                else throw new RolePermissionsException("Please provide disk type, dia or uia.");

                var foundErrors = false;
				var successfulIds = new List<string>();
			    // Each id is deleted in its own try, so one failure is logged and flagged without
			    // stopping the rest. For ids a, b and c where b fails, the loop still deletes c,
			    // the response becomes an error, and its Tag is [a, c].
			    foreach (var id in ids)
			    {
			        try
			        {
			            LogManager.Info("Deleting FlexDisk disk '{0}'.", id);
			            FlexDiskManager.Web().Delete.Disk(id);
                        successfulIds.Add(id);
                    }
			        catch (Exception ex)
			        {
			            LogManager.Error(ex, "Del disks");
			            foundErrors = true;
                    }
			    }
			    if (foundErrors)
			    {
                    webMessage = CreateErrorMessage("There were errors during deletion.  Please check logs.");
                }

                // The Tag is set after any swap to an error message, so callers always get the ids
                // that were deleted even when the overall result is an error.
                webMessage.Tag = successfulIds;
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

		/// <summary>
		/// Delete FD disk mirror
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object DeleteMirror(dynamic o)
		{
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string) o.id;
				var mirrorId = (string) o.mirrorId;

                LogManager.Info("Deleting FlexDisk mirror '{0}' on disk '{1}'.", mirrorId, id);
                // The mirror is addressed by the disk id together with the mirror id taken from
                // the route.
                FlexDiskManager.Web().Delete.Mirror(id, mirrorId);
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

        /// <summary>
		/// Remove a FD disk mount point
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object DeleteMountLink(dynamic o)
        {
            // Unlike most handlers here, this claim check runs before the try, so anything it
            // throws is not turned into an error message by this method.
            this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-manage-flexdisk-connection" });

            var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string)o.id;
				var mountId = (string)o.mountId;

                LogManager.Info("Deleting FlexDisk mount '{0}' on disk '{1}'.", mountId, id);
                FlexDiskManager.Web().Delete.Mount(id, mountId);
            }
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

		/// <summary>
		/// Delete FD disk mount points
		/// </summary>
		/// <returns></returns>
		private object DeleteMountLinks()
		{
			var webMessage = CreateSuccessMessage();
			try
			{
			    var body = Request.Body.ReadToString();
				// The body is a JSON object whose keys are mount ids and whose values are the disk
				// ids that hold them.
				var mountPoints = body.ParseJson<Dictionary<string, string>>();

                // The claim check runs only after the body is read and parsed, and inside the try,
                // so its failure ends up in the catch below.
                this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-manage-flexdisk-connection" });

                var foundErrors = false;
				var successfulMounts = new List<string>();
			    // As in DeleteDisks, each mount is removed in its own try; the Tag collects the
			    // mount ids (keys) that succeeded, even when the overall response is an error.
			    foreach (var mountPoint in mountPoints)
			    {
			        try
			        {
			            string hostId = mountPoint.Value;
			            string mountId = mountPoint.Key;
			            LogManager.Info("Deleting FlexDisk mount '{0}' on disk '{1}'.", mountId, hostId);
			            // The dictionary value is passed as the disk id and the key as the mount
			            // id, matching the argument order of the single-mount delete.
			            FlexDiskManager.Web().Delete.Mount(hostId, mountId);
			            successfulMounts.Add(mountId);
			        }
			        catch (Exception ex)
			        {
			            LogManager.Error(ex, "Del mnt lnk");
			            foundErrors = true;
			        }
			    }
			    if (foundErrors)
			    {
			        webMessage = CreateErrorMessage("There were errors during deletion.  Please check logs.");
			    }

			    webMessage.Tag = successfulMounts;
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

		/// <summary>
		/// Get FD disk
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object GetDisk(dynamic o)
		{
			var webMessage = CreateSuccessMessage();

			try
			{
				var id = (string) o.id;
			    // The disk returned by the manager is placed in the Tag as is, without the mapping
			    // and assignee loading done by the list handlers.
			    webMessage.Tag = FlexDiskManager.Web().Get.Disk(id);
            }
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

        /// <summary>
        /// Get FD disk assignees
        /// </summary>
        /// <returns></returns>
		private object GetDiskAssignees(dynamic o)
		{
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string)o.id;
				// All assignees matching DefaultFilter are fetched in one call, and their count is
				// used as the grid total, so Page and Rows only label the grid and do not slice
				// the list here.
				var assignees = FlexDiskManager.Web().Get.Assignees(id, DefaultFilter).ToList();
				webMessage.Tag = this.WrapGridResults<IAssignee>(assignees, Page, Rows, assignees.Count);
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

        /// <summary>
		/// Get Dia FD disks filtered by search
		/// </summary>
		/// <returns></returns>
		private object GetDiskDia()
		{
			var webMessage = CreateSuccessMessage();
			try
			{
                var diskList = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                var parms = new List<string>();
                var criteria = new List<string>();
                // This flag is never changed, so both fetches below always ask for page 1 with up
                // to 99999 rows, and paging is done in memory further down after standalone apps
                // are added.
                var iFilter = true;
                IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> disks;
                int hitCount;

                if (SearchTerm.IsNotEmpty())
			    {
                    // Each non-empty space-separated term is added once per searched field, so
                    // parms and criteria stay paired by index. For "foo bar" the lists hold eight
                    // entries: four field names for foo, then four for bar.
                    var terms = SearchTerm.Trim().Split(' ');
                    foreach (var term in terms)
                    {
                        if (term.IsEmpty()) continue;

                        parms.Add("Assignees"); criteria.Add(term);
                        parms.Add("DiskPath"); criteria.Add(term);
                        parms.Add("Pools"); criteria.Add(term);
                        parms.Add("VolumeLabel"); criteria.Add(term);
                    }

                    // The search is limited to the "dia" kind; the hit count it returns is later
                    // replaced by the count of the merged list.
                    disks = FlexDiskManager.Web().Get.DiskSearch(new ResultsFilter
                    {
                        SortField = SortBy,
                        SortOrder = SortOrder,
                        PageNumber = iFilter ? 1 : Page,
                        NumPerPage = iFilter ? 99999 : Rows
                    }, parms, criteria, "dia", out hitCount);
                }
                else
                {
                    disks = FlexDiskManager.Web().Get.Disks(new ResultsFilter
                    {
                        SortField = SortBy,
                        SortOrder = SortOrder,
                        PageNumber = iFilter ? 1 : Page,
                        NumPerPage = iFilter ? 99999 : Rows
                    }, "Dia");
                    // This total is also replaced at the end, once the list has been filtered and
                    // standalone apps have been added.
                    hitCount = FlexDiskManager.Web().Get.DiskInfo("Dia").TotalCount;
                }

                // Keeps disks whose host VM is of kind Dia or Edit, plus disks that are not Udd,
                // not writable and not a template, then maps each kept disk to the concrete Disk
                // type used in the response.
                diskList.AddRange(disks.Where(d => (d.HostVm != null && (d.HostVm.Kind == "Dia" || d.HostVm.Kind == "Edit")) || (!d.Udd && !d.Writable && !d.Template)).Select(d => d.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));

            
                // Only packages of type Flexapp that the current user can see are candidates for
                // linking to a disk or for listing as standalone entries.
                var apps = FlexAppPackageManager.GetAll(CurrentUserId, f => f.PackageType == FlexAppPackageType.Flexapp).ToList();

                var usedApps = new List<FlexAppPackage>();
                foreach (var disk in diskList)
                {
                    // Assignees are loaded per disk, one manager call each, and disks without an
                    // id keep whatever assignee list the mapping gave them.
                    if (disk.Id.IsNotEmpty()) disk.Assignees = FlexDiskManager.Web().Get.Assignees(disk.Id).ToList();
                    
                    // If the disk isn't a Udd disk, then see if it's linked to a flexapp.
                    if (disk.Udd) continue;

                    Guid appGuid;
                    // A disk links to an app only when its tag parses as a Guid equal to a package
                    // Uuid; any other tag leaves the disk unlinked. Each linked app is recorded so
                    // it is not listed again as a standalone entry.
                    if (Guid.TryParse(disk.Tag, out appGuid))
                    {
                        var app = apps.FirstOrDefault(x => x.Uuid.Equals(appGuid));
                        if (app != null)
                        {
                            disk.ApplicationName = app.Name;
                            disk.FlexAppPackage = new FlexAppPackageLiteProxy(app);
                            usedApps.Add(app);
                        }
                    }
                }

                // The rest of the apps are assumed to be standalone.
                usedApps.ForEach(x => apps.Remove(x));
                // After the linked apps are removed, the remaining ones are narrowed by the search
                // terms: the regex needs every term to occur somewhere in the app name, in any
                // order. With no usable terms the regex is null and every remaining app stays.
                var regexPattern = GetRegexForSearchTerms();
                if (regexPattern != null) apps = apps.Where(app => regexPattern.IsMatch(app.Name)).ToList();

                // Each standalone app becomes a Disk that holds only its package proxy, so it can
                // be sorted and paged alongside real disks.
                diskList.AddRange(apps.Select(app => new Disk<VirtualMachine, Mount, Link, DiskMirror>() {FlexAppPackage = new FlexAppPackageLiteProxy(app)}));
                // Sorting uses a text expression made from the sort field and order, so SortBy
                // must name a property of the Disk type.
                diskList = diskList.OrderBy(SortBy + " " + SortOrder).ToList();
                var disksByPage = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                // Takes the slice for the requested page: with Page 3 and Rows 20 the indexes run
                // from 40 to 59, and the loop stops early once it passes the end of the list.
                for (var i =(Page*Rows)-Rows;i<Page*Rows;i++)
                {
                    if (i > diskList.Count-1)break;
                    disksByPage.Add(diskList[i]);
                }
                // The grid total is the size of the merged, filtered list, not the server count
                // fetched earlier, so it includes standalone apps.
                hitCount = diskList.Count;
                webMessage.Tag = this.WrapGridResults(disksByPage, Page, Rows, hitCount);
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

        /// <summary>
        /// Get FD disk links
        /// </summary>
        /// <returns></returns>
		private object GetDiskLinks(dynamic o)
		{
			var webMessage = CreateSuccessMessage();
			try
			{
				var id = (string) o.id;

                var filter = new ResultsFilter
                {
                    SortField = SortBy,
                    SortOrder = SortOrder,
                    PageNumber = Page,
                    NumPerPage = Rows
                };

                // Links are paged on the server through the filter, while the total comes from a
                // separate LinksInfo call so the grid can show the full count.
                var links = FlexDiskManager.Web().Get.Links(id, filter);
				var hitCount = FlexDiskManager.Web().Get.LinksInfo(id).TotalCount;

                webMessage.Tag = this.WrapGridResults(links, Page, Rows, hitCount);
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

        /// <summary>
		/// Get FD disks filtered by search
		/// </summary>
		/// <returns></returns>
		private object GetDisks()
		{
			var webMessage = CreateSuccessMessage();
			try
			{
                var diskList = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                var parms = new List<string>();
                var criteria = new List<string>();
                IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> disks;
                int hitCount;

                if (SearchTerm.IsNotEmpty())
                {
                    // Unlike the Dia list, search here pages on the server with Page and Rows, and
                    // passes a null kind so disks of every kind are searched.
                    var terms = SearchTerm.Trim().Split(' ');
                    foreach (var term in terms)
                    {
                        if (term.IsEmpty()) continue;

                        parms.Add("VolumeLabel"); criteria.Add(term);
                        parms.Add("DiskPath"); criteria.Add(term);
                        parms.Add("Assignees"); criteria.Add(term);
                        parms.Add("Pools"); criteria.Add(term);
                    }

                    disks = FlexDiskManager.Web().Get.DiskSearch(new ResultsFilter
                    {
                        SortField = SortBy,
                        SortOrder = SortOrder,
                        PageNumber = Page,
                        NumPerPage = Rows
                    }, parms, criteria, null, out hitCount);
			    }
			    else
                {
			        disks = FlexDiskManager.Web().Get.Disks(new ResultsFilter
			        {
			            SortField = SortBy,
			            SortOrder = SortOrder,
			            PageNumber = Page,
			            NumPerPage = Rows
			        });
			        // Without a search term the total comes from DiskInfo with no kind, matching
			        // the unfiltered Disks call above.
			        hitCount = FlexDiskManager.Web().Get.DiskInfo().TotalCount;
                }

                // All fetched disks are mapped with no kind filter, and WrapGridResults receives
                // only the current page with the server hit count.
                diskList.AddRange(disks.Select(x => x.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));
			
                var apps = FlexAppPackageManager.GetAll(CurrentUserId, f => f.PackageType == FlexAppPackageType.Flexapp).ToList();

                foreach (var disk in diskList)
                {
                    // As in the Dia list, assignees are loaded one disk at a time for every disk
                    // with an id.
                    if (disk.Id.IsNotEmpty()) disk.Assignees = FlexDiskManager.Web().Get.Assignees(disk.Id).ToList();

                    // If the disk isn't a Udd disk, then see if it's linked to a flexapp.
                    if (disk.Udd || disk.DiskPath.StartsWith("/FlexDisk-Udd/")) continue;
                    
                    Guid appGuid;
                    // The tag is matched against package Uuids in the same way as the Dia list,
                    // but linked apps are not collected, since this list adds no standalone apps.
                    if (Guid.TryParse(disk.Tag, out appGuid))
                    {
                        var app = apps.FirstOrDefault(x => x.Uuid.Equals(appGuid));
                        if (app != null)
                        {
                            disk.ApplicationName = app.Name;
                            disk.FlexAppPackage = new FlexAppPackageLiteProxy(app);
                        }
                    }
                }

                webMessage.Tag = this.WrapGridResults(diskList, Page, Rows, hitCount);
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

        /// <summary>
		/// Get FD disks filtered by search
		/// </summary>
		/// <returns></returns>
		private object GetDiskUdd()
		{
			var webMessage = CreateSuccessMessage();
			
            try
            {
                // All Udd disks are fetched at once below, filtered and searched in memory, and
                // then sliced into the requested page.
                var diskList = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                var filtered = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                var parms = new List<string>();
                var criteria = new List<string>();


                //Filter out dia disks but keep udd disks and applications
                var disks = FlexDiskManager.Web().Get.Disks(new ResultsFilter
                {
                    SortField = SortBy,
                    SortOrder = SortOrder,
                    PageNumber = 1,
                    NumPerPage = 99999
                }, "Udd");

                // This server total is replaced by the filtered count before the grid is built.
                var hitCount = FlexDiskManager.Web().Get.DiskInfo("Udd").TotalCount;

                // Keeps disks whose host VM exists and is of neither kind Dia nor Edit, plus any
                // disk flagged Udd, then maps them to the concrete Disk type.
                diskList.AddRange(disks.Where(d => (d.HostVm != null && d.HostVm.Kind != "Dia" && d.HostVm.Kind != "Edit") || d.Udd).Select(d => d.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));

                // Retrieve assigness
                foreach (var fdDisk in diskList.Where(fdDisk => fdDisk.Id.IsNotEmpty()))
                    fdDisk.Assignees = FlexDiskManager.Web().Get.Assignees(fdDisk.Id).ToList();

                // A disk is added at most once: the checks below run for each term in order, and
                // the first match adds the disk and breaks out of the term loop. Terms are OR-ed,
                // so a disk matching any one term is kept.
                if (SearchTerm.IsNotEmpty())
			    {
                    //save matching disks in filtered
                    foreach (var disk in diskList)
                    {
                        // The terms are split again for every disk; empty pieces come from
                        // repeated spaces and are skipped.
                        var terms = SearchTerm.Trim().Split(' ');
                        foreach (var term in terms)
                        {
                            if (term.IsEmpty()) continue;

                            // DiskPath
                            if (CultureInfo.CurrentCulture.CompareInfo.IndexOf(disk.DiskPath, term, CompareOptions.IgnoreCase) >= 0)
                            {
                                 // The path check uses the current culture and ignores case, so
                                 // "udd" matches a path containing "UDD".
                                 filtered.Add(disk);
                                break;
                            }

                            // Assignee name
                            if (disk.Assignees.Any(a => CultureInfo.CurrentCulture.CompareInfo.IndexOf(a.Name, term, CompareOptions.IgnoreCase) >= 0))
                            {
                                 // Assignee names use the same culture-aware, case-insensitive
                                 // check as the path.
                                 filtered.Add(disk);
                                break;
                            }

                            // Pool Names with "All" filter
                            if (term == "All")
                            {
                                if (disk.Assignees.Any(a => a.Pools.Any(p => p.DisplayName.Contains(String.Empty))))
                                {
                                     filtered.Add(disk);
                                    break;
                                }
                            }

                            // Pool Names
                            if (disk.Assignees.Any(a => a.Pools.Any(p => CultureInfo.CurrentCulture.CompareInfo.IndexOf(p.DisplayName, term, CompareOptions.IgnoreCase) >= 0)))
                            {
                                 // A disk matches when any pool of any of its assignees has a
                                 // display name containing the term, ignoring case.
                                 filtered.Add(disk);
                                 break;
                            }

                            // Datastore name
                            if (disk.HostVm != null && !String.IsNullOrEmpty(disk.HostVm.DataStoreMoRef) && disk.HostVm.DataStoreMoRef.Contains(term))
                            {
                                 // The datastore reference is checked with plain string Contains,
                                 // which is case-sensitive, unlike the path, assignee and pool
                                 // checks above it.
                                 filtered.Add(disk);
                                break;
                            }
                        }
                    }
                }
			    else
                {
                    filtered.AddRange(diskList);;
                }

                diskList = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                // Same in-memory slice as the Dia list: page N with Rows R takes indexes R*(N-1)
                // up to R*N-1 from the filtered list.
                for (var i =(Page*Rows)-Rows;i<Page*Rows;i++)
                {
                    if (i > filtered.Count-1)break;
                    diskList.Add(filtered[i]);
                }
                hitCount = filtered.Count;

                webMessage.Tag = this.WrapGridResults(diskList, Page, Rows, hitCount);
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

        /// <summary>
        /// Builds a regular expression to use to search flexapp names with more than a single search term.
        /// </summary>
        /// <returns></returns>
        private Regex GetRegexForSearchTerms()
        {
            // With no search term there is nothing to match, and the caller then keeps every
            // standalone app.
            if (SearchTerm.IsEmpty()) return null;
            var searchTerm = SearchTerm.Trim();
            
            // Splitting on single spaces can give empty pieces from repeated spaces; those are
            // skipped and add no lookahead.
            var terms = searchTerm.Split(' ');
            var regex = new StringBuilder(@"^");
            bool addedTerm = false;
            foreach (var term in terms)
            {
                var trimmedTerm = term.Trim();
                if (trimmedTerm.IsEmpty()) continue;
                // Each term becomes an escaped lookahead, so "foo bar" builds
                // ^(?=.*foo)(?=.*bar).*$, which needs both words in the name in any order, and the
                // pattern ignores case.
                regex.Append($@"(?=.*{Regex.Escape(term)})");
                addedTerm = true;
            }
            regex.Append(".*$");

            // If every piece was empty, null is returned instead of a pattern that would match
            // every name.
            return addedTerm ? new Regex(regex.ToString(), RegexOptions.IgnoreCase) : null;
        }

        /// <summary>
        /// POST FD disk
        /// </summary>
        /// <returns></returns>
        private object PostDisk()
		{
            // This claim check sits before the try, so anything it throws is not turned into an
            // error message here.
            this.RequiresAnyClaim(new[] { "admin", "update-flexdisk-create-udd" });

            WebMessage webMessage;
			try
			{
                // The body is bound to a Disk, and creation runs as a task that is returned in the
                // Tag so the caller can follow it.
                var disk = this.Bind<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                LogManager.Info("Creating FlexDisk disk '{0}'.", disk.DiskPath);
                var task = FlexDiskManager.Web().Post.Disk(disk);
				
                webMessage = CreateSuccessMessage("Adding new disk task created.");
				webMessage.Tag = task;
			}
			catch (Exception ex)
			{
				webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

        /// <summary>
		/// POST FD disk bucket size
		/// </summary>
		/// <returns></returns>
		private object PostDiskBucketSize(dynamic o)
		{
			WebMessage webMessage;
			try
			{
                var id = (string)o.id;
				// The new size is read from the "value" query parameter and cast to int; any
				// exception from reading or casting it, or from the update, is returned as an
				// error message.
				var value = (int) Request.Query.value;
                FlexDiskManager.Web().Post.DiskBucketSize(id, value);
				webMessage = CreateSuccessMessage("Value updated.");
            }
			catch (Exception ex)
			{
                webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

		/// <summary>
		/// POST FD disk package
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object PostDiskImport(dynamic o)
		{
		    this.RequiresAnyClaim(new[] { "admin", "import-udd" });

            // The success message is prepared up front and replaced if the import or the package
            // update throws.
            var webMessage = CreateSuccessMessage("Successfully imported disk package.");
			try
			{
				var id = (string)o.id;
				// The import returns a FlexApp package, which is then saved for the current user,
				// so a failure in either step gives an error response.
				var flexAppPackage = FlexDiskManager.Web().Post.DiskImport(id);
                FlexAppPackageManager.Update(CurrentUserId, flexAppPackage);
            }
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

		/// <summary>
		/// POST FD disk lock state
		/// </summary>
		/// <param name="o"></param>
		/// <returns></returns>
		private object PostDiskLockState(dynamic o)
		{
			WebMessage webMessage;
			try
			{
                var id = (string)o.id;
				// The lock state comes from the "lockState" query parameter cast to bool; a failed
				// read or cast is returned as an error message like any other exception here.
				var value = (bool) Request.Query.lockState;
                FlexDiskManager.Web().Post.DiskLockState(id, value);
				webMessage = CreateSuccessMessage("Lock state updated.");
            }
			catch (Exception ex)
			{
                webMessage = CreateErrorMessage(ex);
			}

			return webMessage;
		}

        /// <summary>
        /// Start FD disk replication
        /// </summary>
        /// <returns></returns>
        private object PostDiskMirror(dynamic o)
		{
			WebMessage webMessage;
			try
			{
                var id = (string)o.id;
                // The body is bound to a list of mirrors, cast to the interface type the manager
                // expects, and the mirroring task is returned in the Tag.
                var mirrors = this.Bind<List<DiskMirror>>();
                var task = FlexDiskManager.Web().Post.DiskMirror(id, mirrors.Cast<IDiskMirror>().ToList());
                webMessage = CreateSuccessMessage("Mirroring disk task created.");
				webMessage.Tag = task;
			}
			catch (Exception ex)
			{
			    webMessage = CreateErrorMessage(ex);
			}
			return webMessage;
		}

        /// <summary>
        /// Gives the number of pages needed, rounding up, and counts an empty set as one page. For
        /// 25 records at 10 per page it returns (24 / 10) + 1 = 3; for 20 records it returns (19 /
        /// 10) + 1 = 2.
        /// </summary>
        public int CountPages(int totalRecords, int recordsPerPage)
	    {
	        if (totalRecords == 0) return 1;

	        return ((totalRecords - 1) / recordsPerPage) + 1;
        }

        #endregion
    }
}
