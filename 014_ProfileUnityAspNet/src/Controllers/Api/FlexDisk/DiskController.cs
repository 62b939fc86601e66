/*
 * ASP.NET Core API controller for FlexDisk disks under api/[controller]. It deletes disks,
 * assignments, links, mirrors and mounts. It reads single disks, assignees, links and three kinds
 * of disk lists, and it posts new disks, bucket sizes, lock states, imports and mirrors. Each
 * action starts from a success WebMessage and, when its try block throws, swaps in an error
 * message, so those failures come back in the body. The dia and udd lists fetch up to 99999 disks
 * as one page, then filter, sort and slice the requested page in memory. The dia list also merges
 * in inventory FlexApp packages, matched to disks through a GUID held in the disk Tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using Microsoft.AspNetCore.Mvc;

using MongoDB.Driver;

using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.AspNet.Model.FlexDisk.Disk;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Controllers.Api.FlexDisk
{
    [Route("api/[controller]")]
    [ApiController]
    public class DiskController : ApiControllerBase
    {
        /// <summary>
        /// Supplies the current user's inventory packages, which the list actions match to disks by
        /// Uuid, and stores the package returned by an import.
        /// </summary>
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        /// <summary>
        /// Every disk operation goes through Web() and then its Get, Post or Delete group.
        /// </summary>
        private readonly IFlexDiskManager _flexDiskManager;

        /// <summary>
        /// The two managers are kept for the actions; the other four dependencies are passed
        /// straight to the base class.
        /// </summary>
        public DiskController(
            IFlexAppPackageManager flexAppPackageManager,
            IFlexDiskManager flexDiskManager,
            ILogManager logManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _flexAppPackageManager = flexAppPackageManager;
            _flexDiskManager = flexDiskManager;
        }

        /// <summary>
        /// The type query value picks the claims needed: "dia" and "uia" each accept admin or their
        /// own delete claim, and any other non-empty value needs admin. The claim check is inside
        /// the try, so if it throws, the caller gets an error message rather than an exception.
        /// </summary>
        [HttpDelete("{id}")]
        public Public.Entities.Web.WebMessage DeleteDisk([FromRoute] string id, [FromQuery] string type)
        {
            var response = CreateSuccessMessage();
            try
            {
                // An empty type stops the request here with a message naming the accepted values,
                // before any claim is checked.
                if (type.IsEmpty())
                    throw new RolePermissionsException("Please provide disk type, dia or uia.");

                // The comparison ignores case, so "DIA" and "Dia" both take this branch.
                if (type.Equals("dia", StringComparison.InvariantCultureIgnoreCase))
                    RequiresAnyClaim("admin", "update-flexdisk-delete-flexapp-dia");
                else if (type.Equals("uia", StringComparison.InvariantCultureIgnoreCase))
                    RequiresAnyClaim("admin", "update-flexdisk-delete-udd");
                else
                    RequiresAnyClaim("admin");

                Log.Info("Deleting FlexDisk disk '{0}'.", id);
                // The delete runs only after the claim check has passed without throwing.
                _flexDiskManager.Web().Delete.Disk(id);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpDelete("{id}/assignment/{sid}")]
        public Public.Entities.Web.WebMessage DeleteDiskAssignment([FromRoute] string id, [FromRoute] string sid)
        {
            var response = CreateSuccessMessage();
            try
            {
                // The assignment id is logged first and the disk id second, matching the
                // placeholder order.
                Log.Info("Deleting FlexDisk assignment '{0}' on disk '{1}'.", sid, id);
                _flexDiskManager.Web().Delete.Assignment(id, sid);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpDelete("{id}/link/{linkId}")]
        public Public.Entities.Web.WebMessage DeleteDiskLink([FromRoute] string id, [FromRoute] string linkId)
        {
            var response = CreateSuccessMessage();
            try
            {
                Log.Info("Deleting FlexDisk link '{0}' on disk '{1}'.", linkId, id);
                _flexDiskManager.Web().Delete.Link(id, linkId);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Bulk delete with the same claim rules as DeleteDisk, chosen once for the whole batch.
        /// Each id is deleted in its own try, so one failure is logged and the loop goes on with
        /// the remaining ids.
        /// </summary>
        [HttpDelete]
        public Public.Entities.Web.WebMessage DeleteDisks([FromQuery] string type, [FromBody] List<string> ids)
        {
            var response = CreateSuccessMessage();
            try
            {
                if (type.Equals("dia", StringComparison.InvariantCultureIgnoreCase))
                    RequiresAnyClaim("admin", "update-flexdisk-delete-flexapp-dia");
                else if (type.Equals("uia", StringComparison.InvariantCultureIgnoreCase))
                    RequiresAnyClaim("admin", "update-flexdisk-delete-udd");
                else
                    RequiresAnyClaim("admin");

                // Records that at least one delete failed; the ids that did succeed are still
                // reported.
                var wasError = false;
                var disksDeleted = new List<string>();

                foreach (var d in ids)
                {
                    try
                    {
                        Log.Info("Deleting FlexDisk disk '{0}'.", d);
                        _flexDiskManager.Web().Delete.Disk(d);

                        disksDeleted.Add(d);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Del disks");
                        wasError = true;
                    }
                }

                // Replaces the success message but keeps going, so the list of deleted ids is
                // still attached below.
                if (wasError)
                    response = CreateErrorMessage("There were errors during deletion.  Please check logs.");

                // Set after the possible swap to an error message. For example, ids [a, b, c]
                // where b throws give an error message whose Tag is [a, c].
                response.Tag = disksDeleted;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpDelete("{id}/mirror/{mirrorId}")]
        public Public.Entities.Web.WebMessage DeleteMirror([FromRoute] string id, [FromRoute] string mirrorId)
        {
            var response = CreateSuccessMessage();
            try
            {
                Log.Info("Deleting FlexDisk mirror '{0}' on disk '{1}'.", mirrorId, id);
                _flexDiskManager.Web().Delete.Mirror(id, mirrorId);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }


        /// <summary>
        /// The claim check sits before the try, so a throw from it leaves the action as an
        /// exception instead of becoming an error message.
        /// </summary>
        [HttpDelete("{id}/mount/{mountId}")]
        public Public.Entities.Web.WebMessage DeleteMountLink([FromRoute] string id, [FromRoute] string mountId)
        {
            RequiresAnyClaim("admin", "update-flexdisk-manage-flexdisk-connection");
            var response = CreateSuccessMessage();
            try
            {
                Log.Info("Deleting FlexDisk mount '{0}' on disk '{1}'.", mountId, id);
                _flexDiskManager.Web().Delete.Mount(id, mountId);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Each dictionary key is a mount id and its value is the disk that mount belongs to. For
        /// example, {"m1": "d1"} deletes mount m1 on disk d1. Failures are handled per entry, as in
        /// DeleteDisks.
        /// </summary>
        [HttpDelete("mount")]
        public Public.Entities.Web.WebMessage DeleteMountLinks([FromBody] Dictionary<string, string> mounts)
        {
            var response = CreateSuccessMessage();
            try
            {
                RequiresAnyClaim("admin", "update-flexdisk-manage-flexdisk-connection");
                var wasError = false;
                var mountsDeleted = new List<string>();

                foreach (var m in mounts)
                {
                    try
                    {
                        var diskId = m.Value;
                        var mountId = m.Key;
                        Log.Info("Deleting FlexDisk mount '{0}' on disk '{1}'.", mountId, diskId);

                        _flexDiskManager.Web().Delete.Mount(diskId, mountId);
                        // Only mount ids whose delete returned normally are collected, and this
                        // list becomes the Tag even when the response is an error.
                        mountsDeleted.Add(mountId);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Del mnt lnk");
                        wasError = true;
                    }
                }

                if (wasError)
                    response = CreateErrorMessage("There were errors during deletion.  Please check logs.");

                response.Tag = mountsDeleted;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpGet("{id}")]
        public Public.Entities.Web.WebMessage GetDisk([FromRoute]string id)
        {
            var response = CreateSuccessMessage();
            try
            {
                // The disk comes back in Tag exactly as the manager returns it.
                response.Tag = _flexDiskManager.Web().Get.Disk(id);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpGet("{id}/assignee")]
        public Public.Entities.Web.WebMessage GetDiskAssignees([FromRoute] string id, [FromQuery] int? rows, [FromQuery] int? page,  [FromQuery] string sidx, [FromQuery] string sord)
        {
            var response = CreateSuccessMessage();
            try
            {
                // DefaultFilter turns the grid paging and sort query values into the filter sent
                // to the manager.
                var assignees = _flexDiskManager.Web().Get.Assignees(id, DefaultFilter(page, rows, sidx, sord));
                // The total given to the grid is the number of assignees in the returned list.
                response.Tag = WrapGridResults(assignees, rows, page, assignees.Count);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Builds the dia grid from two sources: dia disks, and inventory packages that no dia disk
        /// refers to. It then sorts and pages the combined list in memory, so the total counts both
        /// kinds of row.
        /// </summary>
        [HttpGet("dia")]
        public Public.Entities.Web.WebMessage GetDiskDia([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var response = CreateSuccessMessage();
            try
            {
                var newDisks = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                var searchFields = new List<string>();
                var searchValues = new List<string>();

                IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> disks;
                int totalCount;

                // isAdmin is set true and never changed, so both fetches below ask for page 1 with
                // 99999 rows, and the requested page is cut out in memory further down.
                var isAdmin = true;
                if (searchTerm.IsNotEmpty())
                {
                    // Splitting on single spaces leaves empty entries for repeated spaces; the
                    // check below skips them.
                    var terms = searchTerm.Trim().Split(' ');

                    foreach (var term in terms)
                    {
                        if (!term.IsEmpty())
                        {
                            // Each term adds four entries to the two parallel lists, one per
                            // field, all with the same value. For example, "office 2019" yields
                            // eight field/value pairs.
                            searchFields.Add("Assignees");
                            searchValues.Add(term);
                            searchFields.Add("DiskPath");
                            searchValues.Add(term);
                            searchFields.Add("Pools");
                            searchValues.Add(term);
                            searchFields.Add("VolumeLabel");
                            searchValues.Add(term);
                        }
                    }

                    // The totalCount produced here is overwritten after the package rows have been
                    // merged in.
                    disks = _flexDiskManager.Web().Get.DiskSearch(new ResultsFilter() { SortField = sidx, SortOrder = sord, PageNumber = isAdmin ? 1 : page.GetValueOrDefault(), NumPerPage = isAdmin ? 99999 : rows.GetValueOrDefault() }, searchFields, searchValues, "dia", out totalCount);
                }
                else
                {
                    disks = _flexDiskManager.Web().Get.Disks(new ResultsFilter() { SortField = sidx, SortOrder = sord, PageNumber = isAdmin ? 1 : page.GetValueOrDefault(), NumPerPage = isAdmin ? 99999 : rows.GetValueOrDefault() }, "Dia");
                    // This count is also replaced later by the size of the combined list.
                    totalCount = _flexDiskManager.Web().Get.DiskInfo("Dia").TotalCount;
                }

                // Keeps a disk if its host VM kind is Dia or Edit, or if it is none of Udd,
                // Writable and Template. Kept disks are mapped to the concrete Disk type so that
                // the fields set below can be filled in.
                newDisks.AddRange(disks.Where(d => (d.HostVm != null && (d.HostVm.Kind == "Dia" || d.HostVm.Kind == "Edit")) || (!d.Udd && !d.Writable && !d.Template))
                    .Select(d => d.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));

                // Only inventory packages visible to the current user are loaded, once, and then
                // matched against every disk.
                var packages = _flexAppPackageManager.GetAll(CurrentUserId(), Builders<Public.Entities.FlexAppPackage>.Filter.Eq(f => f.PackageType, Public.Enums.PackageType.Inventory)).ToList();

                var packagesToRemove = new List<Public.Entities.FlexAppPackage>();

                foreach (var disk in newDisks)
                {
                    // Assignees are fetched with one manager call per disk that has an id.
                    if (disk.Id.IsNotEmpty())
                        disk.Assignees = _flexDiskManager.Web().Get.Assignees(disk.Id).ToList();

                    // A non-Udd disk whose Tag parses as a GUID is linked to the package with that
                    // Uuid. The package gets its name and a lite proxy on the disk and is marked
                    // so that it won't also appear as a package-only row.
                    if (!disk.Udd && Guid.TryParse(disk.Tag, out Guid appGuid))
                    {
                        var package = packages.FirstOrDefault(x => x.Uuid.Equals(appGuid));
                        if (package != null)
                        {
                            disk.ApplicationName = package.Name;
                            disk.FlexAppPackage = new FlexAppPackageLiteProxy(package);
                            packagesToRemove.Add(package);
                        }
                    }
                }

                // Removal waits until all disks are matched. If two disks share a package, it is
                // listed twice; the second Remove finds nothing and does no harm.
                packagesToRemove.ForEach(x => packages.Remove(x));

                // With no usable search term the regex is null and every unmatched package stays;
                // otherwise a package name must contain all the terms.
                var regexPattern = GetRegexForSearchTerms(searchTerm);
                if (regexPattern != null)
                {
                    packages = packages.Where(app => regexPattern.IsMatch(app.Name)).ToList();
                }

                // Package-only rows carry just the package proxy, with no disk fields set.
                newDisks.AddRange(packages.Select(app => new Disk<VirtualMachine, Mount, Link, DiskMirror>
                {
                    FlexAppPackage = new FlexAppPackageLiteProxy(app)
                }));

                // Having to do the sort because we only pass a sort field and direction to the flex disk api which searches
                // for both assigned and unassigned disks, which won't sort accurately using this field combination.  We want
                // to sort unassigned as well as assigned, not just assigned only.  Furthermore sometimes a search doesn't bring
                // back exact results searching on all these fields.  So we make up for it with this secondary search.  For example:
                // if you search on a package name, it won't return disks because it's searching for disk properties only.
                newDisks = newDisks.OrderBy($"{sidx} {sord}").ToList();

                var disksByPage = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                // Takes indexes from (page-1)*rows up to but not including page*rows. For example,
                // page 2 with 10 rows takes indexes 10 to 19, and the loop stops early at the end
                // of the list. If rows is missing, both bounds are zero and the page is empty.
                for (var x = (page.GetValueOrDefault() - 1) * rows.GetValueOrDefault(); x < page.GetValueOrDefault() * rows.GetValueOrDefault(); x++)
                {
                    if (x > newDisks.Count - 1)
                        break;

                    disksByPage.Add(newDisks[x]);
                }

                // The grid total is the size of the merged, filtered list, not the count the disk
                // manager reported.
                totalCount = newDisks.Count;

                response.Tag = WrapGridResults(disksByPage, rows, page, totalCount);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Here the paging goes straight to the manager, and the total comes from a separate
        /// LinksInfo call for the same disk.
        /// </summary>
        [HttpGet("{id}/link")]
        public Public.Entities.Web.WebMessage GetDiskLinks([FromRoute] string id, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var response = CreateSuccessMessage();
            try
            {
                var links = _flexDiskManager.Web().Get.Links(id, new ResultsFilter { SortField = sidx, SortOrder = sord, PageNumber = page.GetValueOrDefault(), NumPerPage = rows.GetValueOrDefault() });
                var total = _flexDiskManager.Web().Get.LinksInfo(id).TotalCount;

                response.Tag = WrapGridResults(links, rows, page, total);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// General disk list whose paging and sorting go straight to the manager, with no in-memory
        /// filter, sort or slice. Unmatched packages are not appended here, so the rows are disks
        /// only.
        /// </summary>
        [HttpGet]
        public Public.Entities.Web.WebMessage GetDisks([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var response = CreateSuccessMessage();
            try
            {
                var newDisks = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                IList<IDisk<IVirtualMachine, IMount, ILink, IDiskMirror>> disks;

                var searchFields = new List<string>();
                var searchValues = new List<string>();
                int totalCount;

                if (searchTerm.IsNotEmpty())
                {
                    var terms = searchTerm.Trim().Split(' ');

                    foreach (var term in terms)
                    {
                        if (!term.IsEmpty())
                        {
                            // Same four fields per term as the dia list, in a different order.
                            searchFields.Add("VolumeLabel");
                            searchValues.Add(term);
                            searchFields.Add("DiskPath");
                            searchValues.Add(term);
                            searchFields.Add("Assignees");
                            searchValues.Add(term);
                            searchFields.Add("Pools");
                            searchValues.Add(term);
                        }
                    }

                    // A null kind is passed where the dia list passes "dia".
                    disks = _flexDiskManager.Web().Get.DiskSearch(new ResultsFilter() { SortField = sidx, SortOrder = sord, PageNumber = page.GetValueOrDefault(), NumPerPage = rows.GetValueOrDefault() }, searchFields, searchValues, null, out totalCount);
                }
                else
                {
                    disks = _flexDiskManager.Web().Get.Disks(new ResultsFilter() { SortField = sidx, SortOrder = sord, PageNumber = page.GetValueOrDefault(), NumPerPage = rows.GetValueOrDefault() });
                    // Without a search, the total comes from DiskInfo with no kind; with a search,
                    // it comes from DiskSearch's out value.
                    totalCount = _flexDiskManager.Web().Get.DiskInfo().TotalCount;
                }

                newDisks.AddRange(disks.Select(x => x.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));

                var packages = _flexAppPackageManager.GetAll(CurrentUserId(), Builders<Public.Entities.FlexAppPackage>.Filter.Eq(f => f.PackageType, Public.Enums.PackageType.Inventory)).ToList();

                foreach (var disk in newDisks)
                {
                    if (disk.Id.IsNotEmpty())
                        disk.Assignees = _flexDiskManager.Web().Get.Assignees(disk.Id).ToList();

                    // Besides the Udd flag, a path under "/FlexDisk-Udd/" also keeps a disk from
                    // being matched to a package.
                    if (!disk.Udd && !disk.DiskPath.StartsWith("/FlexDisk-Udd/") && Guid.TryParse(disk.Tag, out Guid appGuid))
                    {
                        var package = packages.FirstOrDefault(x => x.Uuid.Equals(appGuid));
                        if (package != null)
                        {
                            disk.ApplicationName = package.Name;
                            disk.FlexAppPackage = new FlexAppPackageLiteProxy(package);
                        }
                    }
                }

                response.Tag = WrapGridResults(newDisks, rows, page, totalCount);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Lists udd disks by fetching every Udd-kind disk as one page, keeping non-Dia, non-Edit
        /// hosted disks and Udd-flagged disks. It then filters by search term and slices the page
        /// in memory.
        /// </summary>
        [HttpGet("udd")]
        public Public.Entities.Web.WebMessage GetDiskUdd([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var response = CreateSuccessMessage();
            try
            {
                var newDisks = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();
                var filtered = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                var searchFields = new List<string>();
                var searchValues = new List<string>();

                var disks = _flexDiskManager.Web().Get.Disks(new ResultsFilter() { SortField = sidx, SortOrder = sord, PageNumber = 1, NumPerPage = 99999 }, "Udd");
                // Overwritten after filtering by the number of disks that passed the search.
                var totalCount = _flexDiskManager.Web().Get.DiskInfo("Udd").TotalCount;

                // Keeps disks whose host VM is neither Dia nor Edit, plus any disk flagged Udd
                // whatever its host.
                newDisks.AddRange(disks.Where(d => (d.HostVm != null && d.HostVm.Kind != "Dia" && d.HostVm.Kind != "Edit") || d.Udd)
                    .Select(x => x.MapTo<Disk<VirtualMachine, Mount, Link, DiskMirror>>()));

                // Assignees have to be loaded before the search, because assignee names are one of
                // the things a term is matched against.
                foreach (var disk in newDisks.Where(fdDisk => fdDisk.Id.IsNotEmpty()))
                {
                    disk.Assignees = _flexDiskManager.Web().Get.Assignees(disk.Id).ToList();
                }

                if (searchTerm.IsNotEmpty())
                {
                    foreach (var disk in newDisks)
                    {
                        // The split is redone for every disk and gives the same terms each time.
                        var terms = searchTerm.Trim().Split(' ');

                        foreach (var term in terms)
                        {
                            if (!term.IsEmpty())
                            {
                                // Culture-aware, case-insensitive substring test; for example, the
                                // term "profile" matches a path containing "Profiles". Each match
                                // adds the disk and breaks out of the term loop, so a disk is
                                // added at most once.
                                if (CultureInfo.CurrentCulture.CompareInfo.IndexOf(disk.DiskPath, term, CompareOptions.IgnoreCase) >= 0)
                                {
                                    filtered.Add(disk);
                                    break;
                                }
                                if (disk.Assignees.Any(a => CultureInfo.CurrentCulture.CompareInfo.IndexOf(a.Name, term, CompareOptions.IgnoreCase) >= 0))
                                {
                                    filtered.Add(disk);
                                    break;
                                }
                                // This compare is exact and case-sensitive, so only the literal
                                // term "All" reaches the pool checks.
                                if (term == "All")
                                {
                                    // Contains with an empty string is true for any non-null
                                    // display name, so this matches any disk where some assignee
                                    // has at least one pool.
                                    if (disk.Assignees.Any(a => (a.Pools.Any(p => p.DisplayName.Contains(string.Empty)))))
                                    {
                                        filtered.Add(disk);
                                        break;
                                    }
                                    if (disk.Assignees.Any(a => (a.Pools.Any(p => CultureInfo.CurrentCulture.CompareInfo.IndexOf(p.DisplayName, term, CompareOptions.IgnoreCase) >= 0))))
                                    {
                                        filtered.Add(disk);
                                        break;
                                    }
                                }
                                // Unlike the checks above, this Contains is ordinal and
                                // case-sensitive.
                                if (disk.HostVm != null && !string.IsNullOrEmpty(disk.HostVm.DataStoreMoRef) && disk.HostVm.DataStoreMoRef.Contains(term))
                                {
                                    filtered.Add(disk);
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    filtered.AddRange(newDisks);
                }

                var disksByPage = new List<Disk<VirtualMachine, Mount, Link, DiskMirror>>();

                // Same slice as the dia list: indexes (page-1)*rows up to page*rows, stopping at
                // the end of the filtered list.
                for (var x = (page.GetValueOrDefault() - 1) * rows.GetValueOrDefault(); x < page.GetValueOrDefault() * rows.GetValueOrDefault(); x++)
                {
                    if (x > filtered.Count - 1)
                        break;

                    disksByPage.Add(filtered[x]);
                }

                totalCount = filtered.Count;

                response.Tag = WrapGridResults(disksByPage, rows, page, totalCount);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Builds a case-insensitive pattern with one lookahead per term, so the terms can appear
        /// in any order. For example, "office 2019" gives ^(?=.*office)(?=.*2019).*$, which matches
        /// "2019 Office Suite". Returns null for an empty term or one made only of spaces.
        /// </summary>
        private Regex GetRegexForSearchTerms([FromQuery] string searchTerm)
        {
            if (searchTerm.IsEmpty())
                return null;

            var trimmedSearchTerm = searchTerm.Trim();
            var terms = trimmedSearchTerm.Split(' ');

            var sb = new StringBuilder("^");

            var hasTerms = false;

            foreach (var term in terms)
            {
                var trimmedTerm = term.Trim();
                if (trimmedTerm.IsEmpty())
                    continue;

                // Escaping makes characters such as "." or "+" in a term match literally instead
                // of acting as pattern syntax.
                sb.Append($"(?=.*{Regex.Escape(term)})");

                hasTerms = true;
            }

            sb.Append(".*$");

            // Checked after the pattern is built; without a term, the bare ^.*$ would match every
            // name, so null tells the caller to skip filtering.
            if (!hasTerms)
                return null;

            return new Regex(sb.ToString(), RegexOptions.IgnoreCase);
        }


        /// <summary>
        /// The claim check runs before the try, so its exception is not turned into an error
        /// message. The task object returned by the manager is handed back in Tag.
        /// </summary>
        [HttpPost("")]
        public Public.Entities.Web.WebMessage PostDisk([FromBody] Disk<VirtualMachine, Mount, Link, DiskMirror> disk)
        {
            RequiresAnyClaim("admin", "update-flexdisk-create-udd");
            Public.Entities.Web.WebMessage response;
            try
            {
                Log.Info("Creating FlexDisk disk '{0}'.", disk.DiskPath);
                var task = _flexDiskManager.Web().Post.Disk(disk);

                response = CreateSuccessMessage("Adding new disk task created.");
                response.Tag = task;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns straight from the try or the catch; the manager's outcome decides whether the
        /// caller sees "Value updated." or an error.
        /// </summary>
        [HttpPost("{id}/bucketsize")]
        public Public.Entities.Web.WebMessage PostDiskBucketSize([FromRoute] string id, [FromQuery] int value)
        {
            try
            {
                _flexDiskManager.Web().Post.DiskBucketSize(id, value);

                return CreateSuccessMessage("Value updated.");
            }
            catch (Exception ex)
            {
                return CreateErrorMessage(ex);
            }
        }

        /// <summary>
        /// The import runs before the package update. If Update throws, the response is an error
        /// even though DiskImport has already returned.
        /// </summary>
        [HttpPost("{id}/import")]
        public Public.Entities.Web.WebMessage PostDiskImport([FromRoute] string id)
        {
            RequiresAnyClaim("admin", "import-udd");
            var response = CreateSuccessMessage("Successfully imported disk package.");
            try
            {
                var package = _flexDiskManager.Web().Post.DiskImport(id);
                // The package returned by the import is stored through the package manager under
                // the current user's id.
                _flexAppPackageManager.Update(CurrentUserId(), package);
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }

        [HttpPost("{id}/lockstate")]
        public Public.Entities.Web.WebMessage PostDiskLockState([FromRoute] string id, [FromQuery] bool lockState)
        {
            try
            {
                // The bool from the query is passed through unchanged, so the same endpoint both
                // locks and unlocks.
                _flexDiskManager.Web().Post.DiskLockState(id, lockState);

                return CreateSuccessMessage("Lock state updated.");
            }
            catch (Exception ex)
            {
                return CreateErrorMessage(ex);
            }
        }

        [HttpPost("{id}/mirror")]
        public Public.Entities.Web.WebMessage PostDiskMirror([FromRoute] string id, [FromBody] List<DiskMirror> diskMirrors)
        {
            Public.Entities.Web.WebMessage response;
            try
            {
                // The request's concrete mirrors are cast to the interface list the manager takes,
                // and the returned task is put in Tag.
                var task = _flexDiskManager.Web().Post.DiskMirror(id, diskMirrors.Cast<IDiskMirror>().ToList());

                response = CreateSuccessMessage("Mirroring disk task created.");
                response.Tag = task;
            }
            catch (Exception ex)
            {
                response = CreateErrorMessage(ex);
            }
            return response;
        }
    }
}
