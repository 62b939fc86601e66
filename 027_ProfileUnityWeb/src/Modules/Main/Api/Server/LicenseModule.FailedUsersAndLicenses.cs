/*
 * Serves license data to the web API: a page of users whose license check failed, optionally
 * downloaded as CSV, one license by id, and a display summary of the installed license. The list
 * and summary handlers first call LicenseServerHelpers.TryOnLicenseServers with a callback that
 * queries a license server through a web client. They fall back to the local license manager only
 * when that call returns false. Each handler wraps its result, or any exception it catches, in a
 * message object from CreateSuccessMessage or CreateErrorMessage; the CSV download returns a Nancy
 * stream response instead. The summary handler does all its work while holding a lock on _locker.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Threading;
using Nancy;
using ProfileUnity.Mongo.Db.Managers;
using ProfileUnity.WindowsManagement;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Web.Proxies;
using ProfileUnity.Web.Server.Proxies;
using ProfileUnity.Web.Proxies.Api;
using Newtonsoft.Json;
using ProfileUnity.Mongo.Db.Managers.Database;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using ProfileUnity.Web.Modules.Main.Api.Request;

namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    public partial class LicenseModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Returns one grid page of failed-license users, or the whole result as a CSV download
        /// when the request asks for one, taking the rows from a license server when one answers
        /// and from the local license manager otherwise.
        /// </summary>
        private object GetFailedUserRecords()
        {
            var wm = CreateSuccessMessage();
            try
            {
                // SearchCriteria from DataTables.js
                var searchCriteria = this.FieldSearches<FailedLicenseUser>();

                // The same paging, sorting and search filter is used for both sources, so a page
                // means the same thing whichever one answers.
                var queryFilter = new QueryFilter
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                // Filled inside the callback through the closure; both keep null and 0 if the
                // server reports an error.
                IList<IFailedLicenseUser> results = null;
                long count = 0;

                // on success return true, on failure return false, error posted in wm
                var licenseServerSuccess = LicenseServerHelpers.TryOnLicenseServers(
                    ProuDatabaseManager, _databaseProuSettings, LogManager, webClient =>
                 {
                     var request = new GetLicensedUsersRequest()
                     {
                         QueryFilter = queryFilter,
                         SearchCriteriaJson = JsonConvert.SerializeObject(searchCriteria)
                     };
                     // Synchronous POST of the filter and criteria to the license server's
                     // failed-users endpoint.
                     var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<FailedLicenseUser>>("api/getfailedlicensedusers", request, "POST");

                     // A server error replaces wm with an error message and still returns true, so
                     // the local fallback is skipped and the server's error goes back to the
                     // client.
                     if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                     {
                         wm = CreateErrorMessage(response.ErrorMsg);
                         return true;
                     }
                     // Any non-null list, even an empty one, counts as success and yields no rows
                     // rather than a fallback; only a null list returns false.
                     if (response.LicensedUsers != null)
                     {
                         // Cast element by element to the interface so the list has the same type
                         // the local manager returns.
                         results = response.LicensedUsers.Select(u => (IFailedLicenseUser)u).ToList();
                         count = response.Count;
                         return true;
                     }
                     return false;
                 });

                // if we didn't get here via a license server:
                if (!licenseServerSuccess)
                {
                    // get mongo results
                    results = _licenseManager.GetAllFailedUsers(queryFilter, ref count, null, searchCriteria);
                }

                // DataTables.js will request 100k rows when they want the csv report!
                if (Request.Query.download ?? false)
                {
                    // An absent download value is null, and ?? turns it into false. Because
                    // DataTables requests a very large page for its export, results then holds the
                    // full set and is sent as CSV instead of grid data.
                    return GetFailedUserReport(results);
                }

                // Packages the rows with the requested page, page size and total count in the
                // shape the DataTables grid reads.
                wm.Tag = this.WrapGridResults(results, Page, Rows, count);
            }
            catch (Exception ex)
            {
                // Any exception, including one from the server call or the report, becomes the
                // returned error message.
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Builds a CSV of the given records and returns it as a file download.
        /// </summary>
        private global::Nancy.Response GetFailedUserReport(IList<IFailedLicenseUser> records)
        {
            // Each pair is a property name of IFailedLicenseUser and the header text used for it;
            // Run produces the stream returned below.
            var stream = _reportFactory.CreateReport<ICsvReport, IFailedLicenseUser>(new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("UserName", "User Name"),
                new KeyValuePair<string, string>("Domain", "Domain"),
                new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                new KeyValuePair<string, string>("IsLapTop", "Laptop"),
                new KeyValuePair<string, string>("Mode", "License Mode"),
                new KeyValuePair<string, string>("LastLoginDate", "Last Logon Attempt"),
                new KeyValuePair<string, string>("UserSid", "User Principle Name"),
                new KeyValuePair<string, string>("ComputerBiosUuid", "BIOS UUID"),
                new KeyValuePair<string, string>("Id", "ID")
            }, records).Run();

            // The current time is put into the name so that repeated downloads get different file
            // names.
            var fileName = $"FailedLicenseUsers-{DateTime.Now.ToFilename()}.csv";

            // Use stream, if I use string nancy ads crap to the beginning of the file
            // for like NancyModule.Response... just calling Nancy.Response doesnt work.
            return Response.AsStream(stream, null, "application/octet-stream").AsDownload(fileName);
        }

        /// <summary>
        /// Returns one license by the id route parameter, after the caller's authorization is
        /// checked.
        /// </summary>
        private object GetLicense(object o)
        {
            var wm = CreateSuccessMessage();
            try
            {
                // this must run first w/ error checking.
                ThrowErrorIfNotAuthorized();

                // o is the dynamic bag of route parameters; its id entry is cast to string.
                var licenseId = (string)((dynamic)o).id;
                // The lookup is made in the context of the current user's id.
                var license = _licenseManager.GetById(CurrentUserId, licenseId);

                wm.Tag = license;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }
        /// <summary>
        /// Builds the license summary: reads the license and its used-license count from a license
        /// server or the local manager, maps the mode, product type and validity label to display
        /// text, and returns them as labelled values.
        /// </summary>
        private object GetLicenses()
        {
            LogManager.Debug($"LicenseModule.GetLicenses() aquiring license add/read lock...");

            var wm = CreateSuccessMessage();

            // Lock property's get and set methods when running a concurrent license server.
            lock (_locker)
            {
                // Everything after this point, the sleep included, runs inside the lock, so it is
                // serialized with any other code that locks _locker.
                LogManager.Debug($"LicenseModule.GetLicenses() license add/read lock aquired");

                try
                {
                    ThrowErrorIfNotAuthorized();

                    ILicense license = null;
                    string usedLicenses = null;

                    // The wait happens while the lock is held, so concurrent callers queue behind
                    // it: three requests arriving together finish after at least 0.5, 1.0 and 1.5
                    // seconds.
                    Thread.Sleep(500);    // this will give the proxy a chance to report - it's a pretty crappy fix, but what can ya do?

                    var licenseServerSuccess = LicenseServerHelpers.TryOnLicenseServers(
                        ProuDatabaseManager, _databaseProuSettings, LogManager, webClient =>
                    {
                        LogManager.Debug($"LicenseModule.GetLicenses() calling license server api/getlicenseinfo");

                        // Only the first item of the returned list is used; an empty list makes
                        // response[0] throw.
                        var response = webClient.GetObjectSync<List<LoginModule.GetLicenseInfoResponseItem>>("api/getlicenseinfo");

                        LogManager.Debug($"LicenseModule.GetLicenses() response.Count : {response.Count}");

                        // Copies the first item's fields into a License so both paths go on with
                        // the same ILicense value.
                        license = new License
                        {
                            Organization = response[0].Organization,
                            ContactName = response[0].ContactName,
                            ContactEmail = response[0].ContactEmail,
                            ContactNumber = response[0].ContactNumber,
                            ValidUntil = response[0].ValidUntil,
                            LicenseType = response[0].LicenseType,
                            MaxUsers = response[0].MaxUsers,
                            ProductType = response[0].ProductType,
                            IsMachine = response[0].IsMachine,
                            IsConcurrent = response[0].IsConcurrent,
                            ActivationCode = response[0].ActivationCode,
                            Expires = response[0].Expires,
                            Signature = response[0].Signature,
                            RawLicense = response[0].RawLicense,
                            Mode = response[0].Mode,
                        };
                        // Converted to text to match the string the local path reads from GetInfo.
                        usedLicenses = response[0].UsedLicenses.ToString();

                        PrintLicense(license);
                        LogManager.Debug($"LicenseModule.GetLicenses() usedLicenses           : {usedLicenses} ");

                        // The callback returns true whenever it runs to the end, so the local path
                        // below runs only when TryOnLicenseServers itself returns false.
                        return true;
                    });

                    if (!licenseServerSuccess)
                    {
                        LogManager.Debug($"LicenseModule.GetLicenses() gotResponse : false");

                        // The local path builds the filter from the request's paging and search
                        // values.
                        var queryFilter = new QueryFilter
                        {
                            CurrentPage = Page,
                            ItemsPerPage = Rows,
                            SortBy = SortBy,
                            SortOrder = SortOrder,
                            SearchTerm = SearchTerm
                        };

                        long count = 0;
                        // An empty search term lists all licenses; otherwise the search is scoped
                        // to the current user. The count is filled in but not used afterwards.
                        var licenses = queryFilter.SearchTerm.IsEmpty() ?
                            _licenseManager.GetAll(queryFilter, out count) :
                            _licenseManager.Search(CurrentUserId, queryFilter, ref count);

                        // assume only 1 license allowed in db. Api must return this user's license.
                        license = licenses[0];

                        // The used count is taken only from the first info entry; when there are
                        // none, usedLicenses stays null and is passed on as null.
                        var licensesInfo = _licenseManager.GetInfo();
                        if (licensesInfo.Count > 0) usedLicenses = licensesInfo[0].UsedLicenses;

                        PrintLicense(license);
                        LogManager.Debug($"LicenseModule.GetLicenses() usedLicenses           : {usedLicenses} ");
                    }

                    // Values not listed below keep the text "Unknown".
                    var licenseMode = "Unknown";
                    switch (license.Mode)
                    {
                        case LicenseModeType.Amazon:
                            licenseMode = "Amazon";
                            break;
                        case LicenseModeType.Concurrent:
                            licenseMode = "Concurrent User";
                            break;
                        case LicenseModeType.Legacy:
                            licenseMode = "Legacy";
                            break;
                        case LicenseModeType.Machine:
                            licenseMode = "Machine";
                            break;
                        case LicenseModeType.NamedUser:
                            licenseMode = "Named User";
                            break;
                        case LicenseModeType.Trial:
                            licenseMode = "Trial";
                            break;
                    }
                    LogManager.Debug($"LicenseModule.GetLicenses() mode                   : {licenseMode} ");

                    // The default already matches the NotAvailable case, so any unlisted product
                    // type also reads "Not Available".
                    var productType = "Not Available";
                    switch (license.ProductType)
                    {
                        case LicenseProductType.NotAvailable:
                            productType = "Not Available";
                            break;
                        case LicenseProductType.FlexAppOnly:
                            productType = "FlexApp Only";
                            break;
                        case LicenseProductType.ProfileUnityOnly:
                            productType = "ProfileUnity Only";
                            break;
                        case LicenseProductType.ProfileUnityPlusFlexApp:
                            productType = "ProfileUnity+FlexApp";
                            break;
                    }
                    LogManager.Debug($"LicenseModule.GetLicenses() productType            : {productType} ");

                    string validText = "License Expires";

                    // Exact, case-sensitive match: "Perpetual" relabels ValidUntil as "Support
                    // Ends", while "perpetual" or any other type keeps "License Expires".
                    if (license.LicenseType == "Perpetual")
                    {
                        validText = "Support Ends";
                    }

                    LogManager.Debug($"LicenseModule.GetLicenses() validText              : {validText} ");

                    // Each field pairs a display label with its text value; only the ValidUntil
                    // label varies, taking validText.
                    var getLicensesResponse = new LicenseInfoProxy2
                    {
                        Mode = new PerformanceSpec<string>("Mode", licenseMode),
                        Organization = new PerformanceSpec<string>("Organization", license.Organization),
                        ContactName = new PerformanceSpec<string>("Contact Name", license.ContactName),
                        ContactEmail = new PerformanceSpec<string>("Contact Email", license.ContactEmail),
                        ContactNumber = new PerformanceSpec<string>("Contact Number", license.ContactNumber),
                        LicenseType = new PerformanceSpec<string>("Type", license.LicenseType),
                        ProductType = new PerformanceSpec<string>("Product Type", productType),
                        MaxUsers = new PerformanceSpec<string>("Maximum Users", license.MaxUsers.ToString()),
                        UsedLicensed = new PerformanceSpec<string>(("Users Licensed"), usedLicenses),
                        ValidUntil = new PerformanceSpec<string>(validText, license.ValidUntil),
                    };

                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.Mode          : {getLicensesResponse.Mode.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.Organization  : {getLicensesResponse.Organization.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.ContactName   : {getLicensesResponse.ContactName.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.ContactEmail  : {getLicensesResponse.ContactEmail.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.ContactNumber : {getLicensesResponse.ContactNumber.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.LicenseType   : {getLicensesResponse.LicenseType.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.ProductType   : {getLicensesResponse.ProductType.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.MaxUsers      : {getLicensesResponse.MaxUsers.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.UsedLicensed  : {getLicensesResponse.UsedLicensed.Value} ");
                    LogManager.Debug($"LicenseModule.GetLicenses() getLicensesResponse.ValidUntil    : {getLicensesResponse.ValidUntil.Value} ");

                    // The summary object is the payload the client receives inside the success
                    // message.
                    wm.Tag = getLicensesResponse;
                }
                catch (Exception ex)
                {
                    // Any exception inside the lock, whether from authorization, the server call
                    // or an empty license list, becomes the returned error message.
                    wm = CreateErrorMessage(ex);
                }
            }

            // Logged after the lock block exits, on both the success and the error path.
            LogManager.Debug($"LicenseModule.GetLicenses() license add/read lock released");

            return wm;
        }
        /// <summary>
        /// Writes each license field to the debug log, one line per field.
        /// </summary>
        private void PrintLicense(ILicense license)
        {
            LogManager.Debug($"LicenseModule.PrintLicense() license.Organization   : {license.Organization} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.ContactName    : {license.ContactName} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.ContactEmail   : {license.ContactEmail} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.ContactNumber  : {license.ContactNumber} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.ValidUntil     : {license.ValidUntil} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.LicenseType    : {license.LicenseType} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.MaxUsers       : {license.MaxUsers} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.ProductType    : {license.ProductType} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.IsMachine      : {license.IsMachine} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.IsConcurrent   : {license.IsConcurrent} ");
            // The activation code and the raw license are logged only as an empty or redacted
            // marker, never as their values.
            LogManager.Debug($"LicenseModule.PrintLicense() license.ActivationCode : {(string.IsNullOrEmpty(license.ActivationCode) ? "<empty>" : "<redacted>")} ");
            // Expires is read through a cast to the concrete License; any other ILicense
            // implementation logs an empty value.
            LogManager.Debug($"LicenseModule.PrintLicense() license.Expires        : {(license as License)?.Expires} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.Signature      : {license.Signature} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.RawLicense     : {(string.IsNullOrEmpty(license.RawLicense) ? "<empty>" : "<redacted>")} ");
            LogManager.Debug($"LicenseModule.PrintLicense() license.Mode           : {license.Mode} ");
        }
    }
}
