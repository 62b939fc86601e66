/*
 * Serves the FlexDisk event list for GET requests on the module's "/event" route by passing them
 * through RerouteOrRun to GetEvents. GetEvents reads a start time and a search term from the
 * request and fetches events through the FlexDisk manager's web accessor. With a search term, each
 * space-separated word is matched against eight event fields; without one, a plain fetch is made
 * and widened when the requested page lies past the rows fetched. One page of the events is
 * wrapped as grid results on a success message, and any exception becomes an error message
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Web.FlexDisk.Proxies;
using ProfileUnity.Public.Extensions;


namespace ProfileUnity.Web.Modules.Main.Api.FlexDisk
{
    public class EventModule: FlexDiskCoreModule
    {
        public EventModule(Public.Interfaces.Logger.ILogManager logManager,
            Public.Interfaces.Web.IWebMessageFactory webMessageFactory,
            Public.Interfaces.Web.IWebServiceManager webServiceManager,
            Public.Interfaces.Web.ISessionManager sessionManager,
            Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager,
            Mongo.Db.IProuMongoDbHelpers prouMongoDbHelpers,
            Public.Interfaces.Entity.Managers.IRoleManager roleManager,
            Public.Interfaces.Entity.Managers.IFlexAppPackageManager flexAppPackageManager,
            Public.Interfaces.FlexDisk.IFlexDiskManager flexDiskManager,
            Public.Interfaces.License.ILicenseManager licenseManager) : 
            base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, 
                 prouMongoDbHelpers, roleManager, flexAppPackageManager, flexDiskManager, licenseManager, "/event")
        {
            Get[""] = o => RerouteOrRun(GetEvents);
        }


        private object GetEvents()
        {
            var result = CreateSuccessMessage();
            try
            {
                // StartTime is read as milliseconds since the epoch and later multiplied by 10000
                // to get ticks, because one millisecond is 10,000 ticks; for example, 1500 becomes
                // 15,000,000 ticks, which is 1.5 seconds past the epoch. A missing or unparsable
                // value leaves 0, which is the epoch itself.
                long.TryParse(Request.Query.StartTime ?? "0", out long startTime);
                var searchParameters = new List<string>();
                var searchValues = new List<string>();
                if (SearchTerm.IsNotEmpty())
                {
                    // Split(' ') yields empty entries for repeated spaces, so "a  b" gives "a",
                    // "", "b", and the empty one is skipped below.
                    var searchTerms = SearchTerm.Trim().Split(' ');
                    foreach (var term in searchTerms)
                    {
                        if (term.IsEmpty()) continue;
                        // The two lists are parallel: entry i of searchParameters pairs with entry
                        // i of searchValues, so each term adds eight pairs in step, and two terms
                        // give 16 entries in each list.
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.Name));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.Machine));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.User));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.Result));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.VcServerName));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.Node));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.Time));
                        searchValues.Add(term);
                        searchParameters.Add(nameof(Public.Interfaces.FlexDisk.IEvent.ProcessTime));
                        searchValues.Add(term);
                    }
                }

                IList<Public.Interfaces.FlexDisk.IEvent> events;
                int totalRecords;
                if (searchParameters.Count > 0)
                {
                    events = FlexDiskManager.Web().Get.EventSearch(new ResultsFilter(1, 1000, SortBy ?? nameof(Public.Interfaces.FlexDisk.IEvent.Time), SortOrder ?? "desc"),
                                                                                   Public.Utility.EnvironmentUtility.EpochDateTime.AddTicks(startTime * 10000), searchParameters, searchValues);
                    // Here totalRecords is just the number of events this call returned, not a
                    // separate count from the store.
                    totalRecords = events.Count;
                }
                else
                {
                    events = FlexDiskManager.Web().Get.Events(new ResultsFilter(1, 1000, SortBy ?? nameof(Public.Interfaces.FlexDisk.IEvent.Time), SortOrder ?? "desc"),
                                                                              Public.Utility.EnvironmentUtility.EpochDateTime.AddTicks(startTime * 10000), out totalRecords);
                    // When the requested page lies beyond the events fetched, fetch up to the end of that page.
                    var needed = Rows == 0 ? totalRecords : (int)Math.Min((long)(Page == 0 ? 1 : Page) * Rows, totalRecords);
                    // Example: with Page 3, Rows 500 and 1800 total, needed is min(1500, 1800) =
                    // 1500, and if only 1000 came back the fetch repeats asking for 1500. The long
                    // cast keeps Page times Rows from overflowing before the Min.
                    if (needed > events.Count)
                        events = FlexDiskManager.Web().Get.Events(new ResultsFilter(1, needed, SortBy ?? nameof(Public.Interfaces.FlexDisk.IEvent.Time), SortOrder ?? "desc"),
                                                                                  Public.Utility.EnvironmentUtility.EpochDateTime.AddTicks(startTime * 10000), out totalRecords);
                }

                // A Rows of 0 puts every record on one page, and a Page of 0 is treated as page 1.
                // For page 2 with 50 rows, Skip(50).Take(50) returns events 51 to 100, and a page
                // past the end gives an empty list.
                var rows = Rows == 0 ? totalRecords : Rows;
                var page = Page == 0 ? 1 : Page;
                result.Tag = WrapGridResults(events.Skip((page - 1) * rows).Take(rows).ToList(),
                                                page, rows, totalRecords);

            }
            catch (Exception ex)
            {
                // The success message is replaced, so its Tag is never set on failure.
                result = CreateErrorMessage(ex);
            }

            return result;
        }
    }
}
