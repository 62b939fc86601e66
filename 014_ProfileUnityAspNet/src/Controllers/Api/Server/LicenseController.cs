/*
 * Serves the admin licensing API under api/server/licensing. It covers the installed license
 * summary, licensed and failed-login users, usage report series, CSV exports, activation code and
 * license-server addresses. Most user reads and deletes, and license adds, first call
 * LicenseServerHelpers.TryOnLicenseServers with a callback that talks to a license-server
 * endpoint. They fall back to _licenseManager's local store only when the helper reports no usable
 * response. Payloads and errors travel in a WebMessage whose Tag holds the data, and caught
 * exceptions become error messages. GetLicenses and PostAdd share one static lock, so a summary
 * read waits for an add in progress.
 */
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Utility;
using System.Linq;
using System.Linq.Expressions;
using MongoDB.Bson;
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.Model.Server.Certificate;
using ProfileUnity.AspNet.Model.Server.License;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Report;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility.Web;


namespace ProfileUnity.AspNet.Controllers.Api.Server
{
    // Ahead of the file's usings: KeyValuePair is the BCL one, not ProfileUnity.Public.Utility's.
    using System.Collections.Generic;

    /// <summary>
    /// Actions return a WebMessage built by the base class, or a file for export downloads. A
    /// callback that returns true marks the request as handled, even when it only stored a server
    /// error. A callback that returns false lets the action try its local fallback.
    /// </summary>
    [Route("api/server/licensing")]
    [ApiController]
    public class LicenseController : ApiControllerBase
    {
        #region Fields

        readonly IDatabaseProuSettings _databaseProuSettings;
        readonly ILicenseManager _licenseManager;
        readonly IProuDatabaseManager _prouDatabaseManager;
        readonly IRabbitMqManager _rabbitMqManager;
        readonly IReportFactory _reportFactory;
        /// <summary>
        /// Static so that it is shared by every controller instance. ASP.NET Core creates a
        /// controller per request, so an instance field would not coordinate concurrent requests.
        /// GetLicenses and PostAdd both hold it for their whole body.
        /// </summary>
        private static object _locker = new object();

        #endregion Fields

        /// <summary>
        /// All services come from dependency injection. logManager, roleManager, sessionManager and
        /// webMessageFactory go to the base class, which supplies Logger, RequiresClaims,
        /// CurrentUserId and the message factories used below.
        /// </summary>
        public LicenseController(
            IDatabaseProuSettings databaseProuSettings,
            ILicenseManager licenseManager,
            ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager,
            IRabbitMqManager rabbitMqManager,
            IReportFactory reportFactory,
            IRoleManager roleManager,
        ISessionManager sessionManager,
        IWebMessageFactory webMessageFactory)
            : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _databaseProuSettings = databaseProuSettings;
            _licenseManager = licenseManager;
            _prouDatabaseManager = prouDatabaseManager;
            _rabbitMqManager = rabbitMqManager;
            _reportFactory = reportFactory;
        }

        #region HttpDelete

        /// <summary>
        /// Deletes one failed-login record by id. The claim check sits inside the try, so a caller
        /// without the admin claim gets an error WebMessage back instead of an exception.
        /// </summary>
        [HttpDelete("faileduser/{id}")]
        public WebMessage DeleteFailedUser([FromRoute]string id)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    // The server endpoint takes a list of ids, so the single route id is wrapped
                    // in a one-element list.
                    DeleteUserRequest proxy = new DeleteUserRequest
                    {
                        MongoRecordIds = new List<string>() { id }
                    };
                    var response = webClient.TransactJsonSync<DeleteUserRequest, bool>("api/deletefaileduser", proxy, "DELETE");
                    // The callback returns true once the request completes, whatever boolean the
                    // server sent back. Any completed call therefore counts as handled and skips
                    // the local delete.
                    return true;
                });
                if (!gotResponse)
                {
                    // Local fallback used only when no license server answered. It passes the
                    // caller's user id along with the record id.
                    _licenseManager.DeleteFailedUser(CurrentUserId(), id);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Batch version of DeleteFailedUser. The ids come from the JSON body as a string array and
        /// all go to the server in one request.
        /// </summary>
        [HttpPost("delete/failedusers")]
        public WebMessage DeleteFailedUsers([FromBody]string[] ids)
        {
            // This first claim check runs outside the try. A failure here leaves the action as an
            // exception rather than becoming an error WebMessage; the second check inside the try
            // only runs once this one has passed.
            RequiresClaims("admin");
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    DeleteUserRequest proxy = new DeleteUserRequest
                    {
                        MongoRecordIds = ids.ToList()
                    };
                    var response = webClient.TransactJsonSync<DeleteUserRequest, bool>("api/deletefaileduser", proxy, "DELETE");
                    return true;
                });
                if (!gotResponse)
                {
                    // The local batch delete takes only the id list, with no current-user id,
                    // unlike the single-record version.
                    _licenseManager.DeleteFailedUsers(ids.ToList());
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Deletes a stored license by id through the local manager only; no license server is
        /// contacted.
        /// </summary>
        [HttpDelete("{id}")]
        public WebMessage DeleteLicense([FromRoute]string id)
        {
            RequiresClaims("admin");
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                _licenseManager.Delete(CurrentUserId(), id);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Deletes one licensed user record by id. It works like DeleteFailedUser, but uses the
        /// api/deleteuser endpoint and _licenseManager.DeleteUser.
        /// </summary>
        [HttpDelete("user/{id}")]
        public WebMessage DeleteUser([FromRoute]string id)
        {
            RequiresClaims("admin");
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    DeleteUserRequest proxy = new DeleteUserRequest
                    {
                        MongoRecordIds = new List<string>() { id }
                    };
                    // Same request shape as the failed-user delete, but sent to the server's
                    // user-delete endpoint.
                    var response = webClient.TransactJsonSync<DeleteUserRequest, bool>("api/deleteuser", proxy, "DELETE");
                    return true;
                });
                if (!gotResponse)
                {
                    _licenseManager.DeleteUser(CurrentUserId(), id);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Batch delete of licensed users, with ids read from the POST body and sent together in a
        /// single DeleteUserRequest.
        /// </summary>
        [HttpPost("delete/users")]
        public WebMessage DeleteUsers([FromBody]string[] ids)
        {
            RequiresClaims("admin");
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    DeleteUserRequest proxy = new DeleteUserRequest
                    {
                        MongoRecordIds = ids.ToList()
                    };
                    var response = webClient.TransactJsonSync<DeleteUserRequest, bool>("api/deleteuser", proxy, "DELETE");
                    return true;
                });
                if (!gotResponse)
                {
                    // Local fallback for the batch; like DeleteFailedUsers it passes no
                    // current-user id.
                    _licenseManager.DeleteUsers(ids.ToList());
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        #endregion HttpDelete

        #region HttpPost

        /// <summary>
        /// Stores the license-server contact addresses sent from the client. TryOnLicenseServers in
        /// the other actions is handed the same _prouDatabaseManager.
        /// </summary>
        [HttpPost("serveraddresses/add")]
        public WebMessage PostServerAddresses([FromBody]RemoteNodeClusterConfigurationSetup proxy)
        {
            Logger.Info("Begin server/licensing/serveraddresses/add: PostServerAddresses");
            RequiresClaims("admin");
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // Each address is saved on its own. If one Save throws, the addresses before it
                // stay saved, the rest are skipped and an error message is returned. A null
                // LicenseServers list also ends in the catch.
                foreach (LicenseServerContactAddress server in proxy.LicenseServers)
                {
                    Logger.Debug($"Add LicenseAddress {server.ServerAddress} {server.Port}");
                    _prouDatabaseManager.Save(server);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;            
        }

        #endregion HttpPost

        #region HttpGet

        /// <summary>
        /// Returns the local activation code in Tag. PostAdd compares an incoming license's
        /// activation code against this same value.
        /// </summary>
        [HttpGet("activationcode")]
        public WebMessage GetActivationCode()
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                string code = _licenseManager.GetActivationCode();
                wm.Tag = code;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Returns one page of failed license logins for the admin grid, from a license server when
        /// one answers and otherwise from the local copy.
        /// </summary>
        [HttpGet("users/failed")]
        public WebMessage GetFailedLogins([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // Criteria typed for FailedLicenseUser fields come from the base-class helper.
                // They are serialized to JSON for the server call and passed unchanged to the
                // local query.
                var searchCriteria = FieldSearches<FailedLicenseUser>();
                // Setup query
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                // Declared before the callback because the lambda assigns them. The values set
                // inside it are what the code after TryOnLicenseServers reads.
                IList<IFailedLicenseUser> results = null;
                long count = 0;

                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    GetLicensedUsersRequest proxy = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };
                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<FailedLicenseUser>>("api/getfailedlicensedusers", proxy, "POST");
                    // A server error text replaces wm with an error message. The callback still
                    // returns true, so the local fallback is skipped for this request.
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        // The server list deserializes as concrete FailedLicenseUser objects and
                        // is cast to the interface used by the local path. Count is the server's
                        // total match count, used for paging, not the length of this page.
                        results = response.LicensedUsers.Select(u => (IFailedLicenseUser)u).ToList();
                        count = response.Count;
                        return true;
                    }
                    // Neither an error nor a list came back, so the answer is treated as unusable
                    // and the helper result can send the action to the local store.
                    return false;
                });

                // if the server wasn't available there's still the cloned local database to pull data from
                if (!gotResponse)
                {
                    // Fills count through the out parameter, so paging works the same way as with
                    // the server's Count.
                    results = _licenseManager.GetAllFailedUsers(queryFilter, out count, searchCriteria);
                }
                // Populate properties and wrap as necessary
                var proxies = PopulateLicenseUser(results);
                // WrapGridResults is a base-class helper. It gets the raw rows and page values
                // plus the total count, even when rows or page were absent and defaulted to 0 in
                // the filter.
                wm.Tag = WrapGridResults(proxies, rows, page, count);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Shares the query path with GetFailedLogins but serves exports. It returns object so one
        /// action can hand back either a CSV FileStreamResult or a WebMessage.
        /// </summary>
        [HttpGet("users/failed/export")]
        public object GetFailedUserRecords([FromQuery] bool? download, [FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                var searchCriteria = FieldSearches<FailedLicenseUser>();
                // Setup query
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                IList<IFailedLicenseUser> results = null;
                long count = 0;

                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    GetLicensedUsersRequest proxy = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };
                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<FailedLicenseUser>>("api/getfailedlicensedusers", proxy, "POST");
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        results = response.LicensedUsers.Select(u => (IFailedLicenseUser)u).ToList();
                        count = response.Count;
                        return true;
                    }
                    return false;
                });
                // if the server wasn't available there's still the cloned local database to pull data from
                if (!gotResponse)
                {
                    // The local query and filter are the same as in GetFailedLogins, so an export
                    // matches what the grid showed for the same parameters.
                    results = _licenseManager.GetAllFailedUsers(queryFilter, out count, searchCriteria);
                }

                // A missing download flag counts as false. The grid branch then wraps the
                // interface records directly without PopulateLicenseUser, so DateTime.MinValue
                // dates are not turned into null here.
                if (download ?? false)
                {
                    return GetFailedUserReport(results);
                }
                else
                {
                    wm.Tag = WrapGridResults(results, rows, page, count);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Builds the failed-logins CSV. Each pair's key matches a record property name and its
        /// value reads as the column label; there is no logout column because a failed attempt has
        /// no logout.
        /// </summary>
        private FileStreamResult GetFailedUserReport(IList<IFailedLicenseUser> records)
        {
            var summary = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("UserName", "User Name"),
                new KeyValuePair<string, string>("Domain", "Domain"),
                new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                new KeyValuePair<string, string>("IsLapTop", "Laptop"),
                new KeyValuePair<string, string>("Mode", "License Mode"),
                new KeyValuePair<string, string>("LastLoginDate", "Last Logon Attempt"),
                new KeyValuePair<string, string>("UserSid", "User Principle Name"),
                new KeyValuePair<string, string>("ComputerBiosUuid", "BIOS UUID"),
                new KeyValuePair<string, string>("Id", "ID"),
            };

            // The report factory is typed by the CSV report interface and the record interface.
            // Run yields the stream passed to File below.
            var stream = _reportFactory.CreateReport<ProfileUnity.Public.Interfaces.Report.ICsvReport, ProfileUnity.Public.Interfaces.License.IFailedLicenseUser>(summary, records).Run();
            // The filename stamp comes from local time through the ToFilename extension.
            var filename = "FailedLicenseUsers-" + DateTime.Now.ToFilename() + ".csv";
            // Passing a download name makes ASP.NET Core send the stream as an attachment with
            // that filename.
            return File(stream, "application/octet-stream", filename);
        }

        /// <summary>
        /// Reads one license by id from the local manager only, passing the caller's id along with
        /// it.
        /// </summary>
        [HttpGet("{id}")]
        public WebMessage GetLicense([FromRoute]string id)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                ILicense license = _licenseManager.GetById(CurrentUserId(), id);
                wm.Tag = license;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Builds one summary of the installed license for display. Only the first license returned
        /// by a server or by the local store is shown.
        /// </summary>
        [HttpGet("")]
        public WebMessage GetLicenses([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            // Logged before the lock so the log shows how long a request waited behind a
            // concurrent PostAdd.
            Logger.Debug("LicenseModule.GetLicenses() aquiring license add/read lock...");
            WebMessage wm = CreateSuccessMessage();
            // Held through the sleep, the server call and the fallback. A concurrent PostAdd
            // blocks until this read finishes, and the reverse.
            lock (_locker)
            {
                Logger.Debug("LicenseModule.GetLicenses() license add/read lock aquired");
                try
                {
                    RequiresClaims("admin");
                    ILicense license = null;
                    string usedLicenses = null;

                    // license add operations are in flight so this might not be updated yet if we've just added a license
                    // add a short delay to help
                    System.Threading.Thread.Sleep(500);
                    // try to get license info from queries against license servers first
                    var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                    {
                        Logger.Debug("LicenseModule.GetLicenses() calling license server api/getlicenseinfo");
                        // Plain GET to the license server; the reply is a list of license info
                        // items.
                        List<LicenseServerHelpers.GetLicenseInfoResponseItem> response = webClient.GetObjectSync<List<LicenseServerHelpers.GetLicenseInfoResponseItem>>("api/getlicenseinfo");
                        // A null or empty list returns false, which leads to the local fallback.
                        if (response == null || response.Count == 0)
                        {
                            Logger.Warn("License Server returned empty license info response.");
                            return false;
                        }                        

                        Logger.Debug($"LicenseModule.GetLicenses() response.Count : {response.Count}");
                        // Only the first item is copied into a License; any further items are
                        // ignored.
                        license = new License()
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
                            Mode = response[0].Mode

                        };

                        // The used-licenses figure is kept as text because the local path supplies
                        // a string and the summary shows it as text.
                        usedLicenses = response[0].UsedLicenses.ToString();
                        PrintLicense(license);
                        Logger.Debug("LicenseModule.GetLicenses() usedLicenses           : " + usedLicenses + " ");
                        return true;
                    });


                    // Paging and search parameters are only used on this path; a successful server
                    // call ignores them.
                    if (!gotResponse)
                    {
                        Logger.Debug("LicenseModule.GetLicenses() gotResponse : false");

                        long count;
                        // Fallback
                        var queryFilter = new QueryFilter
                        {
                            CurrentPage = page ?? 0,
                            ItemsPerPage = rows ?? 0,
                            SortBy = sidx,
                            SortOrder = sord,
                            SearchTerm = searchTerm
                        };
                        // An empty search term lists all licenses; any other term runs a search
                        // that also takes the caller's id. Either way count is filled but not used
                        // further here.
                        var licenses = queryFilter.SearchTerm.IsEmpty() ? _licenseManager.GetAll(queryFilter, out count) : _licenseManager.Search(CurrentUserId(), queryFilter, out count);
                        if (licenses != null && licenses.Count > 0)
                        {
                            license = licenses[0];
                            var licenseInfos = _licenseManager.GetInfo();
                            // usedLicenses stays null when GetInfo returns no entries, and the
                            // summary then shows a null value for it.
                            if (licenseInfos.Count > 0)
                            {
                                usedLicenses = licenseInfos[0].UsedLicenses;
                            }
                            PrintLicense(license);
                            Logger.Debug("LicenseModule.GetLicenses() usedLicenses           : " + usedLicenses + " ");
                        }
                        else
                        {
                            Logger.Warn("No licenses found in local license store.");
                        }
                    }

                    // With no license from either source, the action still returns the success
                    // message, with a null Tag.
                    if (license == null)
                    {
                        Logger.Warn($"GetLicenses: No license information available from any source.");
                        wm.Tag = null;
                    }
                    else
                    {
                        // gather the data and return to the client
                        string mode = "Unknown";
                        // Turns the mode enum into display text. Any mode not listed here keeps
                        // "Unknown".
                        switch (license.Mode)
                        {
                            case LicenseModeType.AmazonWebService: mode = "Amazon"; break;
                            case LicenseModeType.ConcurrentUser: mode = "Concurrent User"; break;
                            case LicenseModeType.Legacy: mode = "Legacy"; break;
                            case LicenseModeType.Machine: mode = "Machine"; break;
                            case LicenseModeType.NamedUser: mode = "Named User"; break;
                            case LicenseModeType.Trial: mode = "Trial"; break;
                        }
                        Logger.Debug("LicenseModule.GetLicenses() mode                   : " + mode + " ");

                        string productType = "Not Available";
                        // Product types not listed keep the "Not Available" default.
                        switch (license.ProductType)
                        {
                            case LicenseProductType.NotAvailable: productType = "Not Available"; break;
                            case LicenseProductType.FlexApp: productType = "FlexApp Only"; break;
                            case LicenseProductType.ProfileUnity: productType = "ProfileUnity Only"; break;
                            case LicenseProductType.ProfileUnityAndFlexApp: productType = "ProfileUnity+FlexApp"; break;
                        }
                        Logger.Debug("LicenseModule.GetLicenses() productType            : " + productType + " ");

                        string validText = "License Expires";
                        // Exact, case-sensitive comparison. For a "Perpetual" license the
                        // ValidUntil date is labelled "Support Ends"; every other type says
                        // "License Expires".
                        if (license.LicenseType == "Perpetual")
                        {
                            validText = "Support Ends";
                        }
                        Logger.Debug("LicenseModule.GetLicenses() validText              : " + validText + " ");

                        // Each field pairs a display label with a string value. Mode and
                        // Organization use nameof, which yields the labels "Mode" and
                        // "Organization". Example: a perpetual license valid until a given date
                        // ends up as ValidUntil = ("Support Ends", that date).
                        var proxy = new LicenseInfoProxy2
                        {
                            Mode = new PerformanceSpec<string>(nameof(license.Mode), mode),
                            Organization = new PerformanceSpec<string>(nameof(license.Organization), license.Organization),
                            ContactName = new PerformanceSpec<string>("Contact Name", license.ContactName),
                            ContactEmail = new PerformanceSpec<string>("Contact Email", license.ContactEmail),
                            ContactNumber = new PerformanceSpec<string>("Contact Number", license.ContactNumber),
                            LicenseType = new PerformanceSpec<string>("Type", license.LicenseType),
                            ProductType = new PerformanceSpec<string>("Product Type", productType),
                            MaxUsers = new PerformanceSpec<string>("Maximum Users", license.MaxUsers.ToString()),
                            UsedLicensed = new PerformanceSpec<string>("Users Licensed", usedLicenses),
                            ValidUntil = new PerformanceSpec<string>(validText, license.ValidUntil)
                        };

                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.Mode          : " + proxy.Mode.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.Organization  : " + proxy.Organization.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.ContactName   : " + proxy.ContactName.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.ContactEmail  : " + proxy.ContactEmail.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.ContactNumber : " + proxy.ContactNumber.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.LicenseType   : " + proxy.LicenseType.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.ProductType   : " + proxy.ProductType.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.MaxUsers      : " + proxy.MaxUsers.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.UsedLicensed  : " + proxy.UsedLicensed.Value + " ");
                        Logger.Debug("LicenseModule.GetLicenses() getLicensesResponse.ValidUntil    : " + proxy.ValidUntil.Value + " ");
                        // Set only after all fields are built, so an exception while building
                        // leaves the catch to replace wm.
                        wm.Tag = proxy;
                    }
                }
                catch (Exception ex)
                {
                    wm = CreateErrorMessage(ex);
                }
            }
            // Logged after the lock block so the timing between acquire and release is visible in
            // the debug log.
            Logger.Debug("LicenseModule.GetLicenses() license add/read lock released");
            return wm;
        }

        /// <summary>
        /// Writes each license field at debug level. GetLicenses and PostAdd call it for both
        /// server-sourced and locally sourced licenses.
        /// </summary>
        private void PrintLicense(ILicense license)
        {

            Logger.Debug("LicenseModule.PrintLicense() license.Organization   : " + license.Organization + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.ContactName    : " + license.ContactName + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.ContactEmail   : " + license.ContactEmail + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.ContactNumber  : " + license.ContactNumber + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.ValidUntil     : " + license.ValidUntil + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.LicenseType    : " + license.LicenseType + " ");
            Logger.Debug($"LicenseModule.PrintLicense() license.MaxUsers       : {license.MaxUsers} ");
            Logger.Debug($"LicenseModule.PrintLicense() license.ProductType    : {license.ProductType} ");
            Logger.Debug($"LicenseModule.PrintLicense() license.IsMachine      : {license.IsMachine} ");
            Logger.Debug($"LicenseModule.PrintLicense() license.IsConcurrent   : {license.IsConcurrent} ");
            Logger.Debug("LicenseModule.PrintLicense() license.ActivationCode : " + license.ActivationCode + " ");
            // Expires is read through a cast to the concrete License. For any other ILicense
            // implementation the null-conditional gives null, which concatenates as an empty
            // string.
            Logger.Debug("LicenseModule.PrintLicense() license.Expires        : " + (license as License)?.Expires + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.Signature      : " + license.Signature + " ");
            Logger.Debug("LicenseModule.PrintLicense() license.RawLicense     : " + license.RawLicense + " ");
            Logger.Debug($"LicenseModule.PrintLicense() license.Mode           : {license.Mode} ");
        }


        /// <summary>
        /// Builds a usage series from the GetAwsBillingRecords results. The from and to values are
        /// millisecond offsets from the Unix epoch, as JavaScript dates produce.
        /// </summary>
        [HttpGet("report/amazon")]
        public WebMessage GetAmazonBilling([FromQuery]double from, [FromQuery]double to, [FromQuery]string time)
        {
            RequiresClaims("admin");
            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // Start of the range: midnight UTC on 1 January 1970 plus from milliseconds.
                var fromDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(from);
                // The base here is 23:59:59, so the end lands on the last second of the given day.
                // Example: to = 86400000 (1970-01-02 00:00 UTC) gives 1970-01-02 23:59:59 UTC.
                var toDateTime = new DateTime(1970, 1, 1, 23, 59, 59, DateTimeKind.Utc).AddMilliseconds(to);
                DateRangeFieldSearch dateRangeSearch = new DateRangeFieldSearch
                {
                    FieldName = "Timestamp",
                    BeginDate = fromDateTime,
                    EndDate = toDateTime
                };

                // Compares the UTC calendar date of both ends; the range counts as a single day
                // only when year, month and day all match.
                var isMoreThanOneDay = !(fromDateTime.Month == toDateTime.Month && fromDateTime.Day == toDateTime.Day && fromDateTime.Year == toDateTime.Year);

                // The date range is the only filter, applied to the Timestamp field of the stored
                // records.
                var searchCriteria = new List<IMongoFieldSearch> { dateRangeSearch };
                long count;
                var awsLicenses = this._licenseManager.GetAwsBillingRecords(out count, searchCriteria);
                var licenses = _licenseManager.GetInfo();

                var licenseData = new LicenseLineReportProxy
                {
                    Totals = new List<LicenseLineDataPoint>(),
                    Averages = new List<LicenseLineDataPoint>()
                };

                if (!isMoreThanOneDay)
                {
                    // Single-day ranges get one Totals point per billing record, with
                    // UsageQuantity as the value and the timestamp in the culture's "G" (general
                    // date, long time) format. Averages stays empty.
                    foreach (var a in awsLicenses)
                    {
                        var d = a.Timestamp;
                        var timestampPieces = d.ToString("G");
                        licenseData.Totals.Add(new LicenseLineDataPoint
                        {
                            LicensesAvailable = a.UsageQuantity,
                            Timestamp = timestampPieces
                        });
                    }
                }
                else
                {
                    var reportDateTime = Convert.ToDateTime(time.ToString());
                }

                wm.Tag = licenseData;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Builds a series of free concurrent-user licenses for a chart. It returns one point per
        /// record for a single day, or per day at a chosen time of day for longer ranges.
        /// </summary>
        [HttpGet("report/line")]
        public WebMessage GetLineData([FromQuery]double from, [FromQuery]double to, [FromQuery]string time)
        {
            RequiresClaims("admin");
            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // Same epoch conversion as GetAmazonBilling: the start is at midnight and the end
                // is pushed to 23:59:59 of its day.
                var fromDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(from);
                var toDateTime = new DateTime(1970, 1, 1, 23, 59, 59, DateTimeKind.Utc).AddMilliseconds(to);
                DateRangeFieldSearch dateRangeSearch = new DateRangeFieldSearch
                {
                    FieldName = "Timestamp",
                    BeginDate = fromDateTime,
                    EndDate = toDateTime
                };

                var isMoreThanOneDay = !(fromDateTime.Month == toDateTime.Month && fromDateTime.Day == toDateTime.Day && fromDateTime.Year == toDateTime.Year);

                var searchCriteria = new List<IMongoFieldSearch> { dateRangeSearch };
                long count;
                // Concurrent usage records within the date range, each with a Timestamp and a
                // UserCount.
                var systemData = _licenseManager.GetConcurrentRecords(null, out count, searchCriteria);
                var licenses = _licenseManager.GetInfo();

                //Calculate total licenses available
                long totalUsers = 0;
                if (licenses != null && licenses.Count > 0)
                {
                    // Adds up TotalLicenses over the info entries whose mode matches the
                    // concurrent-user name. Example: entries "50" and "25" give totalUsers = 75. A
                    // non-numeric value makes int.Parse throw, which ends in the error message.
                    totalUsers = licenses.Where(i => i.LicenseMode == LicenseModeType.ConcurrentUser.GetName()).Sum(i => int.Parse(i.TotalLicenses));
                }

                var licenseData = new LicenseLineReportProxy
                {
                    Totals = new List<LicenseLineDataPoint>(),
                    Averages = new List<LicenseLineDataPoint>()
                };

                if (!isMoreThanOneDay)
                {
                    // One Totals and one Averages point per record, both labelled with the record
                    // time converted to local time.
                    foreach (var g in systemData)
                    {
                        var timestampPieces = g.Timestamp.ToLocalTime().ToString("G");
                        // Example: totalUsers 75 and UserCount 20 give 55 available licenses.
                        var licensesAvailable = totalUsers - g.UserCount;
                        licenseData.Totals.Add(new LicenseLineDataPoint
                        {
                            LicensesAvailable = licensesAvailable,
                            Timestamp = timestampPieces
                        });
                        // The midpoint between the total and the free count, using integer
                        // division: (75 + 55) / 2 = 65.
                        licenseData.Averages.Add(new LicenseLineDataPoint
                        {
                            LicensesAvailable = (totalUsers + licensesAvailable) / 2,
                            Timestamp = timestampPieces
                        });
                    }
                }
                //This is for More Than a single day
                else
                {
                    // The client's time of day is parsed and converted to UTC so its hour and
                    // minute can be compared with the stored timestamps.
                    var reportTime = Convert.ToDateTime(time.ToString()).ToUniversalTime();
                    var groups = systemData.GroupBy(x => x.Timestamp.Date);
                    // Average UserCount per calendar day, truncated to int. Example: counts 10, 15
                    // and 20 on one day give 15.
                    var dates = groups.Select(g => new TimestampedValue<DateTime, int>(g.Key, (int)g.Average(s => s.UserCount))).ToList();
                    // Tracks the last day that received an Averages point. Each run of same-day
                    // records adds only one, which assumes the records arrive grouped by day; a
                    // day that reappears later would get a second point.
                    var lastDateTimestamp = DateTime.MinValue.Date;
                    foreach (var g in systemData)
                    {
                        // The label uses the record's date with the report hour and minute and
                        // zero seconds. That DateTime has Unspecified kind, so ToLocalTime treats
                        // it as UTC before converting.
                        var timestampPieces = new DateTime(g.Timestamp.Year, g.Timestamp.Month, g.Timestamp.Day, reportTime.Hour, reportTime.Minute, 0).ToLocalTime().ToString("G");
                        // Only records stamped at exactly the report hour and minute add a Totals
                        // point, giving at most one per matching sample per day.
                        if (reportTime.Hour == g.Timestamp.Hour && reportTime.Minute == g.Timestamp.Minute)
                        {
                            licenseData.Totals.Add(new LicenseLineDataPoint
                            {
                                LicensesAvailable = totalUsers - g.UserCount,
                                Timestamp = timestampPieces
                            });
                        }

                        if (lastDateTimestamp.Date != g.Timestamp.Date)
                        {
                            // Looks up the day's average from the grouped list. Since both come
                            // from the same records, a match is expected whenever the date has
                            // changed.
                            var dd = dates.FirstOrDefault(d => g.Timestamp.Date == d.Timestamp.Date);
                            if (dd != null)
                            {
                                lastDateTimestamp = g.Timestamp.Date;
                                licenseData.Averages.Add(new LicenseLineDataPoint
                                {
                                    LicensesAvailable = totalUsers - dd.Value,
                                    Timestamp = timestampPieces
                                });
                            }
                        }
                    }
                }
                wm.Tag = licenseData;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Export counterpart of GetUsers for licensed users that are not deleted. It returns
        /// either a CSV file or a WebMessage, as GetFailedUserRecords does.
        /// </summary>
        [HttpGet("users/export")]
        public object GetUserRecords([FromQuery] bool? download, [FromQuery]string searchTerm, [FromQuery]int? rows, [FromQuery]int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                var searchCriteria = FieldSearches<Public.Entities.LicenseUser>();
                // Setup query
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                IList<ILicenseUser> results = null;
                long count = 0;

                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    GetLicensedUsersRequest proxy = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };
                    // Same request shape as the failed-user query, sent to the server's
                    // licensed-users endpoint and deserialized as LicenseUser objects.
                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<Public.Entities.LicenseUser>>("api/getlicensedusers", proxy, "POST");
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        results = response.LicensedUsers.Select(u => (ILicenseUser)u).ToList();
                        count = response.Count;
                        return true;
                    }
                    return false;
                });
                // if the server wasn't available there's still the cloned local database to pull data from
                if (!gotResponse)
                {
                    // The local query excludes deleted users, matching what GetUsers lists.
                    results = _licenseManager.GetAllUsersNotDeleted(queryFilter, out count, searchCriteria);
                }

                if (download ?? false)
                {
                    return GetUserReport(results);
                }
                else
                {
                    // Raw interface records are wrapped without PopulateLicenseUser, so the
                    // minimum-date values stay as they are.
                    wm.Tag = WrapGridResults(results, rows, page, count);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// CSV layout for licensed users. It matches the failed-user report, plus a Last Logout
        /// column.
        /// </summary>
        private FileStreamResult GetUserReport(IList<ILicenseUser> records)
        {
            var summary = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("UserName", "User Name"),
                new KeyValuePair<string, string>("Domain", "Domain"),
                new KeyValuePair<string, string>("ComputerName", "Computer Name"),
                new KeyValuePair<string, string>("IsLapTop", "Laptop"),
                new KeyValuePair<string, string>("Mode", "License Mode"),
                new KeyValuePair<string, string>("LastLoginDate", "Last Logon"),
                new KeyValuePair<string, string>("LastLogoutDate", "Last Logout"),
                new KeyValuePair<string, string>("UserSid", "User Principle Name"),
                new KeyValuePair<string, string>("ComputerBiosUuid", "BIOS UUID"),
                new KeyValuePair<string, string>("Id", "ID"),
            };

            var stream = _reportFactory.CreateReport<ProfileUnity.Public.Interfaces.Report.ICsvReport, ProfileUnity.Public.Interfaces.License.ILicenseUser>(summary, records).Run();
            var filename = "LicenseUsers-" + DateTime.Now.ToFilename() + ".csv";
            return File(stream, "application/octet-stream", filename);
        }

        /// <summary>
        /// Returns one page of licensed, non-deleted users for the admin grid. The records are
        /// mapped through PopulateLicenseUser before they are wrapped.
        /// </summary>
        [HttpGet("users")]
        public WebMessage GetUsers([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery]string sidx, [FromQuery]string sord)
        {
            WebMessage wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                var searchCriteria = FieldSearches<Public.Entities.LicenseUser>();
                // Setup query
                var queryFilter = new QueryFilter
                {
                    CurrentPage = page ?? 0,
                    ItemsPerPage = rows ?? 0,
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };

                IList<ILicenseUser> results = null;
                long count = 0;

                // first try to run against license server api
                var gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                {
                    GetLicensedUsersRequest proxy = new GetLicensedUsersRequest
                    {
                        QueryFilter = queryFilter,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };
                    var response = webClient.TransactJsonSync<GetLicensedUsersRequest, GetLicensedUsersResponse<Public.Entities.LicenseUser>>("api/getlicensedusers", proxy, "POST");
                    if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                    {
                        wm = CreateErrorMessage(response.ErrorMsg);
                        return true;
                    }
                    else if (response.LicensedUsers != null)
                    {
                        results = response.LicensedUsers.Select(u => (ILicenseUser)u).ToList();
                        count = response.Count;
                        return true;
                    }
                    return false;
                });

                // if the server wasn't available there's still the cloned local database to pull data from
                if (!gotResponse)
                {
                    // Also used when the server replied without an error and without a list,
                    // because that reply makes the callback return false.
                    results = _licenseManager.GetAllUsersNotDeleted(queryFilter, out count, searchCriteria);
                }
                // Populate properties and wrap as necessary
                var proxies = PopulateLicenseUser(results);
                wm.Tag = WrapGridResults(proxies, rows, page, count);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }
            return wm;
        }

        /// <summary>
        /// Maps user records into LicenseUserProxy objects. The constraint lets both ILicenseUser
        /// and IFailedLicenseUser lists be passed, so IFailedLicenseUser must implement
        /// ILicenseUser.
        /// </summary>
        private IList<LicenseUserProxy> PopulateLicenseUser<T>(IList<T> users) where T : ILicenseUser
        {
            var list = new List<LicenseUserProxy>();
            foreach (T user in users)
            {
                // Mode becomes its ToString text, so the client receives a string rather than the
                // enum value.
                var model = new LicenseUserProxy
                {
                    ComputerName = user.ComputerName,
                    ComputerBiosUuid = user.ComputerBiosUuid,
                    Domain = user.Domain,
                    Id = user.Id,
                    UserSid = user.UserSid,
                    UserName = user.UserName,
                    LastLoginDate = user.LastLoginDate,
                    LastLogoutDate = user.LastLogoutDate,
                    Mode = user.Mode.ToString(),
                    IsLaptop = user.IsLaptop
                };

                // DateTime.MinValue stands for no recorded date and is sent as null, so the client
                // never receives a year-one timestamp.
                if (user.LastLoginDate == DateTime.MinValue)
                {
                    model.LastLoginDate = null;
                }

                if (user.LastLogoutDate == DateTime.MinValue)
                {
                    model.LastLogoutDate = null;
                }
                list.Add(model);
            }
            return list;
        }

        /// <summary>
        /// Adds a license code. It decodes the code, checks any activation code against this
        /// machine, submits it to a license server, and falls back to adding it locally if no
        /// server takes it.
        /// </summary>
        [HttpPost("")]
        public WebMessage PostAdd([FromBody]LicensingProxy licenseProxy)
        {
            Logger.Debug("LicenseModule.PostAdd() aquiring license add/read lock...");
            // Starts as the localized "license added" success message. Only the later steps can
            // replace it with an error.
            WebMessage wm = CreateSuccessMessage(Res.WmLicenseHasBeenAdded);
            lock (_locker)
            {
                Logger.Debug("LicenseModule.PostAdd() license add/read lock aquired");
                // Runs inside the lock but outside the try, so a missing admin claim leaves the
                // action as an exception, and the lock is released as the lock statement exits.
                RequiresClaims("admin");
                try
                {
                    // 1- decode the license
                    ILicense license = _licenseManager.ConvertLicenseCode(licenseProxy.License);
                    // 2- check to see if a matching activation code is provided
                    if (license.ActivationCode != null)
                    {
                        // The check only runs when the decoded license carries an activation code;
                        // a license without one skips it.
                        string computerActivationCode = _licenseManager.GetActivationCode();
                        Logger.Debug($"LicenseModule.PostAdd() Comparing activation codes, License: " + license.ActivationCode + " to Computer " + computerActivationCode);
                        // A mismatch throws before any server or local add, so the catch returns
                        // "Invalid activation code." and nothing is stored.
                        if (license.ActivationCode != computerActivationCode)
                        {
                            throw new LicenseException("Invalid activation code.");
                        }
                    }

                    // First try license server
                    bool gotResponse = LicenseServerHelpers.TryOnLicenseServers(_prouDatabaseManager, _databaseProuSettings, Logger, (webClient) =>
                    {
                        // Only the license text is forwarded; the decoded license is used just for
                        // the activation check.
                        LicensingProxy proxy = new LicensingProxy
                        {
                            License = licenseProxy.License
                        };

                        Logger.Debug("LicenseModule.PostAdd() Submitting license to license server, proxy.License : " + proxy.License);
                        var response = webClient.TransactJsonSync<LicensingProxy, AddLicenseResponse>("api/addlicense", proxy, "POST");

                        // A server rejection becomes the error message and returns true, so the
                        // local add is not attempted.
                        if (!string.IsNullOrWhiteSpace(response.ErrorMsg))
                        {
                            wm = CreateErrorMessage(response.ErrorMsg);
                            Logger.Debug("LicenseModule.PostAdd() License server failed to apply license (" + response.ErrorMsg + ")");
                            return true;
                        }
                        else if (response.License != null)
                        {
                            BackgroundQueue q = new BackgroundQueue();
                            // Broadcasts the server's raw license through _rabbitMqManager on a
                            // background queue, so the caller does not wait on the broker
                            // indefinitely.
                            var task = q.QueueTask(() =>
                            {
                                _rabbitMqManager.PublishLicenseRefresh(response.License.RawLicense, true);
                            });
                            // Wait upto 1 seconds for completion, else continue wih UI
                            var taskCompleted = task.Wait(1000);
                            wm.Tag = response.License;
                            Logger.Debug($"LicenseModule.PostAdd() License server successfully applied license (taskCompleted:{taskCompleted})");
                            PrintLicense(response.License);
                            return true;
                        }
                        Logger.Debug("LicenseModule.PostAdd() License server failed to apply license");
                        // Neither an error nor a license came back, so the add counts as not
                        // handled and the legacy path below runs.
                        return false;
                    });

                    if (!gotResponse)
                    {
                        // Either could not connect or no license servers in place or unable to get a valid response from license server
                        // Submit the license using the old methodology.
                        Logger.Debug($"LicenseModule.PostAdd() Submitting license using legacy process");
                        // The local manager decodes and stores the code itself; its returned
                        // license becomes the payload.
                        ILicense license2 = _licenseManager.Add(licenseProxy.License);
                        wm.Tag = license2;
                        PrintLicense(license2);
                    }
                }
                catch (Exception ex)
                {
                    wm = CreateErrorMessage(ex);
                }
            }
            Logger.Debug("LicenseModule.PostAdd() license add/read lock released");
            return wm;
        }

        #endregion Http Methods

        /// <summary>
        /// JSON body for the server's user and failed-user delete endpoints; every delete sends its
        /// ids as a list, even a single one.
        /// </summary>
        public class DeleteUserRequest
        {
            public List<string> MongoRecordIds { get; set; }
        }

        /// <summary>
        /// JSON body for both user-list endpoints. The search criteria travel as pre-serialized
        /// JSON text inside the object.
        /// </summary>
        private class GetLicensedUsersRequest
        {
            public QueryFilter QueryFilter { get; set; }
            public string SearchCriteriaJson { get; set; }
        }

        /// <summary>
        /// Reply from the user-list endpoints. A non-blank ErrorMsg takes precedence over
        /// LicensedUsers, and Count is the total match count used for paging.
        /// </summary>
        private class GetLicensedUsersResponse<T>
        {
            public List<T> LicensedUsers { get; set; }
            public string ErrorMsg { get; set; }
            public long Count { get; set; }
        }

        /// <summary>
        /// Reply from the add-license endpoint. A non-blank ErrorMsg means rejection; otherwise a
        /// non-null License is the applied license.
        /// </summary>
        public class AddLicenseResponse
        {
            public License License { get; set; }
            public string ErrorMsg { get; set; }
        }

    }
}
