/*
 * Serves a search API that runs one free-text query against several entity managers and merges
 * their hits into one list of SearchResultProxy objects sent back in a success message.
 * Configurations, filters, portability items and FlexApp packages are always searched. Users are
 * searched only for administrators, and FlexDisks only when FlexDisk management is not hidden in
 * the settings. A FlexDisk failure is logged and skipped, but any other exception turns the whole
 * reply into an error message.
 */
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
using ProfileUnity.Web.FlexDisk.Proxies;
using ProfileUnity.Web.Proxies;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api
{
    /// <summary>
    /// Authenticated module whose base constructor receives "search"; it registers a single GET
    /// handler.
    /// </summary>
    public class SearchModule : AuthenticatedApiModule
    {
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IPortabilityManager _portabilityManager;
        private readonly IUserManager _userManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        private readonly IFlexDiskManager _flexDiskManager;

        public SearchModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, IConfigurationManager configurationManager, IFilterManager filterManager, 
                            IPortabilityManager portabilityManager, IUserManager userManager, IFlexAppPackageManager flexAppPackageManager, IFlexDiskManager flexDiskManager, ILicenseManager licenseManager) : 
                            base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "search")
        {
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
            _userManager = userManager;
            _flexAppPackageManager = flexAppPackageManager;
            _flexDiskManager = flexDiskManager;
            // The empty-path GET runs GetResults through the base module's RerouteOrRun; the term
            // comes from the query string, not the route.
            Get[""] = o => RerouteOrRun(GetResults);
        }

        private object GetResults()
        {
            var webMessage = CreateSuccessMessage();

            try
            {
                // Each manager gets its own QueryFilter holding only this term, and each search is
                // scoped by CurrentUserId.
                var searchTerm = (string)Request.Query.q;

                var searchResults = new List<SearchResultProxy>();

                searchResults.AddRange(_configurationManager.Search(CurrentUserId, new QueryFilter { SearchTerm = searchTerm }).Select(x => new SearchResultProxy(x)));
                searchResults.AddRange(_filterManager.Search(CurrentUserId, new QueryFilter { SearchTerm = searchTerm }).Select(x => new SearchResultProxy(x)));
                searchResults.AddRange(_portabilityManager.Search(CurrentUserId, new QueryFilter { SearchTerm = searchTerm }).Select(x => new SearchResultProxy(x)));

                if (IsAdmin) // Hide this if the current user is not an adminsitrator - prevents giving away user names
                {
                    searchResults.AddRange(_userManager.Search(CurrentUserId, new QueryFilter { SearchTerm = searchTerm }).Select(x => new SearchResultProxy(x)));
                }

                // Package hits are kept in a variable instead of being added inline, because the
                // FlexDisk step needs their FlexDiskId values.
                var fapSearchResults = _flexAppPackageManager.Search(CurrentUserId, new QueryFilter { SearchTerm= searchTerm });
                searchResults.AddRange(fapSearchResults.Select(x => new SearchResultProxy(x)));

                if (!WebServiceManager.Settings.HideFlexDiskManagement) // Don't search FlexDisks if they are not enabled
                {
                    var valueList = new List<string>();      // the second list contains what each field in field list needs to contain
                    var fieldList = new List<string>();      // fields to search in ex:"DiskPath" or "Assignee"

                    // Example: " alice  home " trims to "alice  home" and splits into "alice", "",
                    // "home"; the empty piece from the double space is skipped below.
                    var queryTerms = searchTerm.Trim().Split(' ');
                    foreach (var value in queryTerms)
                    {
                        if (value.IsEmpty())
                        {
                            continue;
                        }

                        // Each word adds two entries to each list, so the lists stay the same
                        // length: "alice home" gives fields DiskPath, Assignees, DiskPath,
                        // Assignees and values alice, alice, home, home.
                        fieldList.Add("DiskPath");
                        valueList.Add(value);

                        fieldList.Add("Assignees");
                        valueList.Add(value);
                    }
                    try // so the site does not crash when the FlexDisk service goes down
                    {

                        // Sorting uses the module's SortBy and SortOrder, and the out value is
                        // discarded. A disk is dropped when any package hit has the same
                        // FlexDiskId, which compares every disk with every package hit.
                        var fdSearchResults = _flexDiskManager.Web().Get.DiskSearch(new ResultsFilter { SortField = SortBy, SortOrder = SortOrder }, fieldList, valueList, null, out _)
                                                                .Where(x => fapSearchResults.All(y => y.FlexDiskId != x.Id));  // A disk can be in the database both as a package and as an external disk; this prevents the duplication of disks
                        var proxies = fdSearchResults.Select(x => new SearchResultProxy(x));
                        searchResults.AddRange(proxies);
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged; the results gathered from the other managers
                        // are still returned.
                        LogManager.Warn($"Failed to receive search results from FlexDisk: {ex.Message}");
                    }
                }


                webMessage.Tag = searchResults;
            }
            catch (Exception ex)
            {
                // Replaces the success message, so any results gathered before the exception are
                // not returned.
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }
    }
}
