/*
 * Nancy API module under the "filter" path that lists, reads, saves, copies, enables and disables,
 * deletes, imports, exports and reports on filters for the current user. Every route runs through
 * RerouteOrRun, and the handlers that change data first demand the "admin" or "update-filter"
 * claim. Most handlers start from a success message, replace it with an error or info message when
 * something fails, and put the payload in its Tag. Download and report handlers instead return a
 * file stream, or log the exception and return null. Filters fetched by id, and imported filters,
 * lose their disabled-condition rules through RemoveDisabledFilterConditions before use. Deletes
 * and usage counts both ask the configuration manager which configurations point at a filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Config;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Prou.Messages;
using ProfileUnity.Web.Prou.Proxies;

namespace ProfileUnity.Web.Modules.Main.Api
{
    /// <summary>
    ///     FilterController Class
    /// </summary>
    public class FilterModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Configuration store, used to find configurations that reference a filter so that
        /// referenced filters are not deleted and usage can be counted.
        /// </summary>
        private readonly IConfigurationManager _configurationManager;
        /// <summary>
        /// Filter store; every read and write passes CurrentUserId along with the request.
        /// </summary>
        private readonly IFilterManager _filterManager;
        /// <summary>
        /// Builds the PDF or text report streams that GetFilterReport returns.
        /// </summary>
        private readonly IReportFactory _reportFactory;

        /// <summary>
        ///     Constuctor
        /// </summary>
        /// <param name="logManager"></param>
        /// <param name="webMessageFactory"></param>
        /// <param name="webServiceManager"></param>
        /// <param name="sessionManager"></param>
        /// <param name="prouDatabaseManager"></param>
        /// <param name="prouMongoDbHelpers"></param>
        /// <param name="roleManager"></param>
        /// <param name="reportFactory"></param>
        /// <param name="filterManager"></param>
        /// <param name="configurationManager"></param>
        public FilterModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IReportFactory reportFactory,
            IFilterManager filterManager, IConfigurationManager configurationManager, ILicenseManager licenseManager)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "filter")
        {
            _reportFactory = reportFactory;
            _filterManager = filterManager;
            _configurationManager = configurationManager;

            /*
             * DELETE Route handlers
             */
            Delete["{id}"] = o => RerouteOrRun(() => DeleteFilter(o));

            /*
             * GET Route handlers
             */
            Get[""] = o => RerouteOrRun(GetFilters);
            // Same paged listing as the empty route, with each row also carrying the number of
            // configurations that use that filter.
            Get["usedin"] = o => RerouteOrRun(GetFiltersWithUsage);
            Get["{id}"] = o => RerouteOrRun(() => GetFilter(o));
            // The enable and disable routes both fetch the filter, set its Disabled flag and save
            // it again.
            Get["{id}/disable"] = o => RerouteOrRun(() => GetFilterDisable(o));
            Get["{id}/enable"] = o => RerouteOrRun(() => GetFilterEnable(o));
            // The format segment is parsed case-insensitively as ReportFormatType; only the PDF
            // case gets its own branch, and every other value produces a text report.
            Get["{id}/report/{format}"] = o => RerouteOrRun(() => GetFilterReport(o));
            Get["{id}/download"] = o => RerouteOrRun(() => GetFilterDownload(o));
            // The ids segment is either "*" for every filter or a comma-separated id list; the
            // export works the same way as the POST "download" route.
            Get["download/{ids}"] = o => RerouteOrRun(() => GetFilterDownloadMultiple(o));

            /*
             * POST Route handlers
             */
            Post[""] = o => RerouteOrRun(PostFilter);
            // Import reads only the first uploaded file of the request.
            Post["import"] = o => RerouteOrRun(PostFilterImport);
            Post["{id}/copy"] = o => RerouteOrRun(() => PostFilterCopy(o));
            // "remove" takes a JSON list of ids in the body, while "download" takes the ids from
            // the exportIds form field.
            Post["remove"] = o => RerouteOrRun(PostRemoveFilters);
            Post["download"] = o => RerouteOrRun(PostDownloadFilters);
        }

        /// <summary>
        /// Bulk delete. Each id is deleted only when no configuration references it. A failure on
        /// one id is logged as a warning and the loop goes on to the next id. The response stays a
        /// success message unless at least one referenced filter was found, or the body could not
        /// be bound.
        /// </summary>
        private object PostRemoveFilters()
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });
            var wm = CreateSuccessMessage();
            try
            {
                // The request body must bind to a list of id strings; if it does not, the outer
                // catch turns the whole call into an error message.
                var filterIds = this.Bind<List<string>>();
                var referencedFilters = new List<string>();
                foreach (var id in filterIds)
                {
                    try
                    {
                        // The filter is loaded first so its Name is on hand for the
                        // referenced-filter list and its stored Id is what gets deleted.
                        var filter = _filterManager.GetById(CurrentUserId, id);
                        var result = _configurationManager.GetAllByFilterId(CurrentUserId, id);
                        // Zero referencing configurations means the filter is unused and can be
                        // removed.
                        if (result.Count < 1)
                        {
                            _filterManager.Delete(CurrentUserId, filter.Id);
                        }
                        else
                        {
                            referencedFilters.Add(filter.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Swallowing the exception here keeps one bad or missing id from stopping
                        // the rest of the batch, and the caller gets no error for that id.
                        LogManager.Warn("Attempting to remove filter failed: " + ex.Message);
                    }
                }
                // The info message is rendered as HTML, so each referenced name is HTML-encoded
                // and appended as a bullet. For example, names "A" and "B<1>" add
                // "<br/>&bull;&nbsp;A<br/>&bull;&nbsp;B&lt;1&gt;".
                if (referencedFilters.Any())
                {
                    wm = CreateInfoMessage(ProfileUnity.Localization.Properties.Res.WmConfigurationModulesReferenced, "Filter");
                    foreach (var filter in referencedFilters) wm.Message = wm.Message + "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(filter);
                }
            }
            catch (Exception e)
            {
                // Only failures outside the per-id loop reach here, such as a body that cannot be
                // bound.
                wm = CreateErrorMessage(e);
            }
            return wm;
        }

        /// <summary>
        /// Deletes by route id, which may be one id or a comma-separated list. Unlike
        /// PostRemoveFilters, an exception on any id ends the loop and returns an error message.
        /// Filters deleted before that point stay deleted.
        /// </summary>
        private object DeleteFilter(dynamic o)
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });

            var warningMessage = CreateSuccessMessage();
            try
            {
                string filterId = o.id;
                // For example, "a,b" is split into "a" and "b". The parts are not trimmed, so "a,
                // b" yields " b" with its leading space.
                if(filterId.Contains(","))
                {
                    var referencedFilters = new List<string>();
                    var filterIds = filterId.Split(',');
                    foreach (var id in filterIds)
                    {
                        var filter = _filterManager.GetById(CurrentUserId, id);
                        var result = _configurationManager.GetAllByFilterId(CurrentUserId, id);
                        if (result.Count < 1)
                        {
                            _filterManager.Delete(CurrentUserId, filter.Id);
                        }
                        else
                        {
                            referencedFilters.Add(filter.Name);
                        }
                    }
                    if (referencedFilters.Any())
                    {
                        warningMessage = CreateInfoMessage(ProfileUnity.Localization.Properties.Res.WmConfigurationModulesReferenced, "Filter");
                        foreach (var filter in referencedFilters) warningMessage.Message = warningMessage.Message + "<br/>&bull;&nbsp;" + HttpUtility.HtmlEncode(filter);
                    }
                }
                else
                {
                    var filter = _filterManager.GetById(CurrentUserId, filterId);
                    var result = _configurationManager.GetAllByFilterId(CurrentUserId, filterId);
                    if (result.Count < 1)
                    {
                        _filterManager.Delete(CurrentUserId, filter.Id);
                    }
                    else
                    {
                        // In the single-id case the info message carries no name list, since the
                        // only filter involved is the one the caller asked for.
                        warningMessage = CreateInfoMessage(ProfileUnity.Localization.Properties.Res.WmConfigurationModulesReferenced, "Filter");
                    }
                }
            }
            catch (Exception e)
            {
                warningMessage = CreateErrorMessage(e);
            }

            return warningMessage;
        }

        /// <summary>
        /// Returns one filter in Tag with its disabled-condition rules removed. The removal changes
        /// only the returned object and nothing is saved here.
        /// </summary>
        private object GetFilter(dynamic o)
        {
            var wm = CreateSuccessMessage();
            try
            {
                string id = o.id;
                var result = _filterManager.GetById(CurrentUserId, id);
                RemoveDisabledFilterConditions(result);
                wm.Tag = result;
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Walks the rule list backwards so that RemoveAt never shifts a rule the loop has yet to
        /// visit. With rules [ok, off, off], i=2 removes the last rule, i=1 removes the middle one
        /// and i=0 keeps the first. A forward loop would skip the second "off" rule after the first
        /// removal moved it down. The filter is changed in place.
        /// </summary>
        private void RemoveDisabledFilterConditions(Filter filter)
        {
            for (var i = filter.FilterRules.Count() - 1; i >= 0; i--)
            {
                if (filter.FilterRules[i].ConditionType.IsDisabled())
                {
                    filter.FilterRules.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Marks a filter as disabled and saves it. Because the rules were stripped just before
        /// Update, the saved filter no longer contains any disabled-condition rules.
        /// </summary>
        private object GetFilterDisable(dynamic o)
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });

            var wm = CreateSuccessMessage();
            try
            { 
                string filterId = o.id;
                var result = _filterManager.GetById(CurrentUserId, filterId);
                RemoveDisabledFilterConditions(result);
                // Logged before the save, so the line also appears when the Update call fails.
                LogManager.Info("Disabling Filter '{0}'", result.Name);
                result.Disabled = true;
                _filterManager.Update(CurrentUserId, result);
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Exports one filter as a JSON file wrapped in an ExportObject. An encoding query value of
        /// "unicode", in any case, gives UTF-16 little-endian bytes through Encoding.Unicode, which
        /// writes no byte-order mark. Any other value gives UTF-8.
        /// </summary>
        private object GetFilterDownload(dynamic o)
        {
            try
            {
                string id = o.id;
                string encoding = Request.Query.encoding;
                Filter result = _filterManager.GetById(CurrentUserId, id);
                RemoveDisabledFilterConditions(result);
                var proxy = new ExportObject(result);
                string json = proxy.ToJson();
                byte[] bytes;
                switch (encoding.ToUpper())
                {
                    case "UNICODE":
                        bytes = Encoding.Unicode.GetBytes(json);
                        break;
                    default:
                        bytes = Encoding.UTF8.GetBytes(json);
                        break;
                }
                Stream stream = new MemoryStream(bytes);
                // The download name is built from the filter name and passed through CleanFilename
                // before it is sent.
                var fileName = "Filter-{0}.json".F(result.Name).CleanFilename();
                return Response.AsStream(stream).AsDownload(fileName);
            }
            catch(Exception ex)
            {
                // On failure the client gets a null result with no message body; the details go
                // only to the log.
                LogManager.Error(ex, "Get filt down");
                return null;
            }
        }

        /// <summary>
        /// Exports several filters in one file. If exportIds is "*", every filter is selected;
        /// otherwise the value is treated as a comma-separated id set. The first result seeds the
        /// ExportObject and the rest are appended to its Filters list. If nothing matches,
        /// results[0] throws, the error is logged and null is returned.
        /// </summary>
        private object PostDownloadFilters()
        {
            try
            {
                string ids = Request.Form.exportIds;
                Expression<Func<Filter, bool>> filter = null;
                string fileName = null;
                if (ids == "*")
                {
                    fileName = "AllFilters.json";
                    filter = (f) => true;
                }
                else
                {
                    fileName = "SelectedFilters.json";
                    // The HashSet drops duplicate ids, and the lambda captures it so the query can
                    // test membership for each filter.
                    var idSet = new HashSet<string>(ids.Split(','));
                    filter = (f) => idSet.Contains(f.Id);
                }
                string encoding = Request.Query.encoding;
                IList<Filter> results = _filterManager.GetAll(CurrentUserId, filter);
                // ExportObject is built from a single filter, so the remaining results have to be
                // added to its Filters list separately.
                var proxy = new ExportObject(results[0]);
                proxy.Filters.AddRange(results.Skip(1));
                string json = proxy.ToJson();
                // Unlike the single-filter download, these exports choose their bytes through
                // EncodeString.
                byte[] bytes = EncodeString(json, encoding);
                Stream stream = new MemoryStream(bytes);
                return Response.AsStream(stream).AsDownload(fileName);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Post filt down");
                return null;
            }
        }

        /// <summary>
        /// Same multi-filter export as PostDownloadFilters, except that the id list comes from the
        /// route segment instead of a form field.
        /// </summary>
        private object GetFilterDownloadMultiple(dynamic o)
        {
            try
            {
                string ids = o.ids;
                Expression<Func<Filter, bool>> filter = null;
                string fileName = null;
                if(ids == "*")
                {
                    fileName = "AllFilters.json";
                    filter = (f) => true;
                }
                else
                {
                    fileName = "SelectedFilters.json";
                    var idSet = new HashSet<string>(ids.Split(','));
                    filter = (f) => idSet.Contains(f.Id);
                }
                string encoding = Request.Query.encoding;
                IList<Filter> results = _filterManager.GetAll(CurrentUserId, filter);
                var proxy = new ExportObject(results[0]);
                proxy.Filters.AddRange(results.Skip(1));
                string json = proxy.ToJson();
                byte[] bytes = EncodeString(json, encoding);
                Stream stream = new MemoryStream(bytes);
                return Response.AsStream(stream).AsDownload(fileName);
            }
            catch (Exception ex)
            {
                LogManager.Error(ex, "Get filt down M");
                return null;
            }
        }

        /// <summary>
        /// Maps an encoding name to bytes. "UNICODE" in any case gives Encoding.Unicode (UTF-16
        /// little-endian), and anything else gives UTF-8. The "UNICODE" default applies only when
        /// the argument is left out, and the callers here always pass the query value.
        /// </summary>
        private byte[] EncodeString(string str, string encoding = "UNICODE")
        {
            switch (encoding.ToUpper())
            {
                case "UNICODE":
                    return Encoding.Unicode.GetBytes(str);
                default:
                    return Encoding.UTF8.GetBytes(str);
            }
        }

        /// <summary>
        /// Clears the Disabled flag and saves. As in GetFilterDisable, rules with disabled
        /// conditions are stripped first, so they are dropped from the stored filter too.
        /// </summary>
        private object GetFilterEnable(dynamic o)
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });

            var wm = CreateSuccessMessage();
            try
            {
                string filterId = o.id;
                var result = _filterManager.GetById(CurrentUserId, filterId);
                RemoveDisabledFilterConditions(result);
                LogManager.Info("Enabling Filter '{0}'", result.Name);
                result.Disabled = false;
                _filterManager.Update(CurrentUserId, result);
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Streams a report on one filter as a download. Enum.TryParse ignores case, so "pdf"
        /// matches the PDF case and yields a ".pdf" file. A format that fails to parse leaves the
        /// enum's zero value, which then goes through the same switch.
        /// </summary>
        private object GetFilterReport(dynamic o)
        {
            try
            {
                string filterId = o.id;
                string format = o.format;
                var filter = _filterManager.GetById(CurrentUserId, filterId);
                RemoveDisabledFilterConditions(filter);
                Stream stream;
                string extension;
                Enum.TryParse(format, true, out ReportFormatType reportFormatType);
                switch (reportFormatType)
                {
                    case ReportFormatType.PDF:
                        extension = ".pdf";
                        // Both report types get the filter plus the GovMode setting; the three
                        // middle arguments are passed as null.
                        stream = _reportFactory.CreateReport<IPdfReport>(filter, null, null, null, WebServiceManager.Settings.GovMode).Run();
                        break;
                    default:
                        extension = ".txt";
                        stream = _reportFactory.CreateReport<ITextReport>(filter, null, null, null, WebServiceManager.Settings.GovMode).Run();
                        break;
                }

                // The file name combines the filter name with the extension picked above, then
                // goes through CleanFilename.
                var fileName = "Filter-{0}{1}".F(filter.Name, extension).CleanFilename();
                return Response.AsStream(stream).AsDownload(fileName);
            }
            catch(Exception ex)
            {
                LogManager.Error(ex, "Get filt rpt");
                return null;
            }
        }

        /// <summary>
        /// Paged grid listing. Page, row count, sort and search term come from the base module. An
        /// empty search term goes to GetAll and anything else goes to Search. Both report the total
        /// record count, which the grid wrapper needs for paging.
        /// </summary>
        private object GetFilters()
        {
            var wm = CreateSuccessMessage();
            try
            {
                // Start with a new query filter
                var queryFilter = new QueryFilter
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                // Get filter data
                var filters = queryFilter.SearchTerm.IsEmpty() ? _filterManager.GetAll(CurrentUserId, queryFilter, out var totalRecords) : _filterManager.Search(CurrentUserId, queryFilter, out totalRecords);
                // Rows are sent as lightweight proxies rather than full Filter entities.
                var filterProxies = filters.Select(x => new FilterLiteProxy(x)).ToList();

                // Return results
                wm.Tag = WrapGridResults(filterProxies, Page, Rows, totalRecords);
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Paged listing with usage counts. For each filter on the page it runs one configuration
        /// query matching any configuration that references the filter from a module list or from
        /// one of three direct filter-id fields. Only the count from that query is used. A page of
        /// N filters costs N configuration queries.
        /// </summary>
        private object GetFiltersWithUsage()
        {
            var warningMessage = CreateSuccessMessage();
            try
            {
                // Start with a new query filter
                var queryFilter = new QueryFilter
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                // Get filter data
                var filters = queryFilter.SearchTerm.IsEmpty() ? _filterManager.GetAll(CurrentUserId, queryFilter, out var totalRecords) : _filterManager.Search(CurrentUserId, queryFilter, out totalRecords);

                // Build up the usage list and create config filter to search
                var configUsageStats = new Dictionary<string, long>();
                foreach (var filterResult in filters)
                {
                    // Module-level FilterId checks compare exactly. The configuration, log and
                    // FlexApp cache-throttle filter ids are null-checked and lower-cased on both
                    // sides, so a difference in case still counts as a match there. The lambda
                    // captures this iteration's filterResult.
                    Expression<Func<Configuration, bool>> configFilter = c => c.AdministrativeTemplates.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.ApplicationLaunchers.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.ApplicationRestrictions.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.AppstreamApps.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.AppVApps.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.DriveMappings.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.EnvironmentVariables.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.FileAssociations.Any(d => d.FilterId == filterResult.Id)
                                                                               || (!string.IsNullOrEmpty(c.FilterId) && c.FilterId.ToLower() == filterResult.Id.ToLower())
                                                                               || c.FlexAppDias.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.FlexAppOnes.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.FolderRedirections.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.IniFiles.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.InternetExplorers.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.InternetProxies.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Inventories.Any(d => d.FilterId == filterResult.Id)
                                                                               || (!string.IsNullOrEmpty(c.LogFilterId) && c.LogFilterId.ToLower() == filterResult.Id.ToLower())
                                                                               || c.MessageBoxes.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.MsixApps.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.OfficeFileLocations.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.OfficeOptions.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Outlooks.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Paths.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.PortabilitySettings.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Printers.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.PrivilegeElevations.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.RdpClients.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Registries.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.RegistryRedirections.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.Shortcuts.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.ThinApps.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.TimeSyncs.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.TriggerPoints.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.UserDefinedAliases.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.UserDefinedScripts.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.VirtualDisks.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.WindowsOptions.Any(d => d.FilterId == filterResult.Id)
                                                                               || c.PrinterInstalls.Any(d => d.FilterId == filterResult.Id)
                                                                               || (!string.IsNullOrEmpty(c.FlexappCacheThrottleFilterId) && c.FlexappCacheThrottleFilterId.ToLower() == filterResult.Id.ToLower());
                    // Only the out count is used; the returned configurations are discarded.
                    _configurationManager.GetAllIgnoreHidden(CurrentUserId, null, configFilter, null, out var filterConfigCount);
                    // Dictionary.Add throws if the same filter id shows up twice on one page, and
                    // the catch below would turn that into an error message.
                    configUsageStats.Add(filterResult.Id, filterConfigCount);
                }

                // Build up filter proxies, adding on usage data
                var filterProxies = filters.Select(x => new FilterLiteProxy(x)).ToList();
                foreach (var filterProxy in filterProxies)
                {
                    // Every proxy comes from the same filter list, so a key is always found. A
                    // missing key would yield the default pair with a Value of 0.
                    filterProxy.UsedIn = configUsageStats.FirstOrDefault(x => filterProxy.Id == x.Key).Value;
                }

                // If sorted by the UsedIn column, perform secondary sort
                if (SortBy == "UsedIn")
                {
                    // Usage counts exist only for the rows already fetched for this page, so this
                    // sort reorders just those rows. Only "desc" sorts descending; any other order
                    // is ascending, and OrderBy keeps ties in their fetched order.
                    var temp = SortOrder == "desc" ? filterProxies.OrderByDescending(u => u.UsedIn).ToList() : filterProxies.OrderBy(u => u.UsedIn).ToList();
                    warningMessage.Tag = WrapGridResults(temp, Page, Rows, totalRecords);
                }
                else
                {
                    warningMessage.Tag = WrapGridResults(filterProxies, Page, Rows, totalRecords);
                }
            }
            catch (Exception e)
            {
                warningMessage = CreateErrorMessage(e);
            }

            return warningMessage;
        }

        /// <summary>
        /// Saves a filter bound from the request body through the same Update call that import
        /// uses. Validation failures become an invalid-form message with the individual exceptions
        /// in Tag, so the form can show them. Any other exception becomes a plain error message. On
        /// success the saved filter is returned as a FilterProxy.
        /// </summary>
        private object PostFilter()
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });

            var wm = CreateSuccessMessage();
            try
            {
                var filter = this.Bind<Filter>();
                filter = _filterManager.Update(CurrentUserId, filter);
                wm.Tag = new FilterProxy(filter);
            }
            catch (EntityValidationException e)
            {
                wm = CreateInvalidFormMessage(e.Message);
                wm.Tag = e.Exceptions;
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Duplicates a filter through the manager's Clone and returns the new filter entity
        /// directly in Tag, without wrapping it in a proxy.
        /// </summary>
        private object PostFilterCopy(dynamic o)
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });

            var wm = CreateSuccessMessage();
            try
            {
                string id = o.id;
                var newFilter = _filterManager.Clone(CurrentUserId, id);
                wm.Tag = newFilter;
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        /// <summary>
        /// Imports filters from the first uploaded file. The text is parsed as an ExportObject. If
        /// its ProuVersion is set, each contained filter is imported; otherwise the same text is
        /// parsed again as a single bare Filter. A missing file, bad JSON or a failed save is
        /// reported as a could-not-import message carrying the exception text.
        /// </summary>
        private object PostFilterImport()
        {
            // Security
            this.RequiresAnyClaim(new[] { "admin", "update-filter" });
            var wm = CreateSuccessMessage();
            try
            {
                var value = Request.Files.FirstOrDefault();
                if (value != null)
                {
                    using (TextReader r = new StreamReader(value.Value))
                    {
                        string data = r.ReadToEnd();
                        var exportObject = data.ParseJson<ExportObject>();
                        foreach (var filter in exportObject.Filters)
                        {
                            // Disabled-condition rules are stripped from the export's filters
                            // before any of them are saved.
                            RemoveDisabledFilterConditions(filter);
                        }
                        var webResult = new List<Filter>();
                        // Existing filters are loaded once and used only to pick non-clashing
                        // names for the imported filters.
                        var filterResults = _filterManager.GetAll(CurrentUserId);
                        if(exportObject.ProuVersion.IsNotEmpty())
                        {
                            foreach (var filter in exportObject.Filters)
                            {
                                webResult.Add(UpdateFilter(filter, filterResults));
                            }
                        }
                        else
                        {
                            var filter = data.ParseJson<Filter>();
                            webResult.Add(UpdateFilter(filter, filterResults));
                        }
                        wm.Tag = webResult;
                    }
                }
                else
                {
                    // Thrown inside the try so the caller still receives the could-not-import
                    // message instead of an unhandled error.
                    throw new InvalidWebServiceCallException("Post call is incorrect.");
                }
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(ProfileUnity.Localization.Properties.Res.WmCouldNotImportFilter, e.Message);
            }

            return wm;
        }
        
        /// <summary>
        /// Prepares one imported filter and saves it. The Id is cleared so the saved filter is not
        /// tied to the id it carried in the export. The name comes from GetImportName, applied to
        /// the existing filter names and the imported name, and the filter returned by Update is
        /// what the caller collects.
        /// </summary>
        private Filter UpdateFilter(Filter filter, IEnumerable<Filter> filters)
        {
            filter.Id = null;
            filter.Name = filters.GetImportName(x => x.Name, filter.Name);
            return _filterManager.Update(CurrentUserId, filter);
        }
    }
}
