/*
 * Serves paged, sorted and filtered lists of licensed users by first asking the license servers
 * through a JSON POST and falling back to the local license manager when TryOnLicenseServers
 * reports false. GetUserRecords returns the grid page as found or, when the query string asks for
 * a download, hands the same records to GetUserReport, which streams them as a CSV file. GetUsers
 * checks authorization first and runs the records through PopulateLicenseUser before wrapping
 * them. Both build the same QueryFilter and field-search criteria from the request's paging
 * properties, and both turn any exception into an error WebMessage instead of throwing.
 */
using System;
using Nancy;
using Nancy.Extensions;
using ProfileUnity.Web.Proxies;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.ServerCommunications;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Database;
using System.Collections.Generic;
using System.Linq;
using Nancy.IO;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    /// <summary>
    /// Specialized Web Api module for serving License requests.
    /// </summary>
    public partial class LicenseModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Get user records.
        /// </summary>
        /// <returns>WebMessage wrapper</returns>
        private object GetUserRecords()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                IList<IMongoFieldSearch> searchCriteria = FieldSearches<LicenseUser>();

                var queryFilter = new QueryFilter()
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                IList<ILicenseUser> results = null;
                long count = 0;
                // The delegate writes into results, count and wm through the closure. It returns
                // true when the server gave either an error or a user list, and false when both
                // are missing, which marks that server's reply as not usable.
                bool server = Public.Utility.LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, delegate (Public.Utility.Web.WebClientWrapper webClient)
                {
                    var request = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };

                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<LicenseUser>>("api/getlicensedusers", request, "POST");
                    // A non-blank error message wins over any user list in the same response.
                    // results then stays null, and wm becomes the error.
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        // Select to the interface type copies the concrete LicenseUser list into a
                        // new IList<ILicenseUser>, since IList<T> is not covariant and cannot be
                        // cast directly.
                        results = response.LicensedUsers.Select<LicenseUser, ILicenseUser>(u => u).ToList();
                        count = response.Count;
                        return true;
                    }
                    return false;
                });

                // Local fallback: count is filled by ref with the total number of matching users,
                // which the grid wrapper needs alongside the current page.
                if (!server)
                {
                    results = _licenseManager.GetAllUsersNotDeleted(queryFilter, ref count, searchCriteria);
                }

                // download is read from the dynamic query; the null-coalescing false treats a
                // missing parameter as a normal grid request. The download path returns the
                // Response directly and skips the WebMessage wrapper.
                if (Request.Query.download ?? false)
                {
                    return GetUserReport(results);
                }

                wm.Tag = WrapGridResults(results, Page, Rows, count);
            }
            catch (Exception exc)
            {
                // Covers server calls, local queries and report creation alike, so the client
                // always gets a WebMessage from this path.
                wm = CreateErrorMessage(exc);
            }

            return wm;
        }

        /// <summary>
        /// Creates the User report.
        /// </summary>
        /// <param name="records">List of License objects to be added to the report.</param>
        /// <returns>Response containing report stream</returns>
        private Response GetUserReport(IList<ILicenseUser> records)
        {
            // Each pair holds a record field name and the heading text for the CSV report. The
            // list is handed over in this order.
            var columns = new List<KeyValuePair<string, string>> {
                new KeyValuePair<string, string>("UserName", "User Name"),
                new KeyValuePair<string, string>("Domain", "Domain"),
                new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                new KeyValuePair<string, string>("IsLapTop", "Laptop"),
                new KeyValuePair<string, string>("Mode", "License Mode"),
                new KeyValuePair<string, string>("LastLoginDate", "Last Logon"),
				new KeyValuePair<string, string>("LastLogoutDate", "Last Logout"),
                new KeyValuePair<string, string>("UserSid", "User Principle Name"),
                new KeyValuePair<string, string>("ComputerBiosUuid", "BIOS UUID"),
                new KeyValuePair<string, string>("Id", "ID")
            };

            var stream = _reportFactory
                .CreateReport<ICsvReport, ILicenseUser>(columns, records)
                .Run();

            // The download name embeds the local time of the request, formatted by ToFilename.
            string fileName = "LicenseUsers-" + DateTime.Now.ToFilename() + ".csv";
            return Response.AsStream(stream).AsDownload(fileName);
        }

        /// <summary>
        /// Get the list of user records populated out
        /// </summary>
        /// <returns>WebMessage wrapper</returns>
        private object GetUsers()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Runs inside the try, so any exception it throws comes back as an error
                // WebMessage rather than escaping the module.
                ThrowErrorIfNotAuthorized();

                IList<IMongoFieldSearch> searchCriteria = FieldSearches<LicenseUser>();
                var queryFilter = new QueryFilter()
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                IList<ILicenseUser> results = null;
                long count = 0;
                bool server = Public.Utility.LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, delegate (Public.Utility.Web.WebClientWrapper webClient)
                {
                    var request = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };

                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<LicenseUser>>("api/getlicensedusers", request, "POST");
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        results = response.LicensedUsers.Select<LicenseUser, ILicenseUser>(u => u).ToList();
                        count = response.Count;
                        return true;
                    }
                    return false;
                });

                if (!server)
                {
                    results = _licenseManager.GetAllUsersNotDeleted(queryFilter, ref count, searchCriteria);
                }

                // Unlike GetUserRecords, the records pass through PopulateLicenseUser before
                // wrapping, while count still comes from the query step.
                var populated = PopulateLicenseUser(results);
                wm.Tag = WrapGridResults(populated, Page, Rows, count);
            }
            catch (Exception exc)
            {
                wm = CreateErrorMessage(exc);
            }

            return wm;
        }
    }
}
