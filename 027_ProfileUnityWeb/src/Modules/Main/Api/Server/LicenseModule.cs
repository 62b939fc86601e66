/*
 * Handles admin license requests: deleting licenses, licensed users and failed-login records,
 * saving license server addresses, returning the activation code, and listing failed logins as a
 * paged grid. The constructor maps each route to a handler wrapped in RerouteOrRun. User deletions
 * and the failed-login query are first offered to license servers through
 * LicenseServerHelpers.TryOnLicenseServers. When that call returns false, the local
 * ILicenseManager does the work instead. Each handler starts with a success WebMessage and
 * replaces it with an error message when an exception is caught inside its try block.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ProfileUnity.Web.Proxies;
    using Nancy;
    using Nancy.Extensions;
    using Nancy.Json;
    using Nancy.ModelBinding;
    using Nancy.Security;
    using Public.Interfaces.License;
    using Public.Interfaces.Entity.Managers;
    using Public.Utility;
    using Public.Entities;
    using Public.Interfaces.Database;
    using Public.Interfaces.Logger;
    using Public.Interfaces.Web;
    using Newtonsoft.Json;
    using Public.Interfaces.Settings;
    using Cluster.Proxies;

    using Public.Interfaces.MessageBroker;
    using Mongo.Db;
    using Public.Interfaces.Report;

    /// <summary>
    /// License API requests mapping routes
    /// </summary>
    public partial class LicenseModule : AuthenticatedApiModule
    {
        /// <summary>
        /// Used for the local fallback whenever no license server handled a request, and also for
        /// license deletion and the activation code.
        /// </summary>
        private readonly ILicenseManager _licenseManager;

        private readonly IRabbitMqManager _rabbitMqManager;

        /// <summary>
        /// Passed with ProuDatabaseManager and LogManager to TryOnLicenseServers, which uses them
        /// to reach the license servers.
        /// </summary>
        private readonly IDatabaseProuSettings _databaseProuSettings;

        private readonly IReportFactory _reportFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseModule"/> class.
        /// </summary>
        /// <param name="logManager">Log Manager</param>
        /// <param name="webMessageFactory">Web Message Factory</param>
        /// <param name="webServiceManager">Web Service Manager</param>
        /// <param name="sessionManager">Session Manager</param>
        /// <param name="prouDatabaseManager">Database Manager</param>
        /// <param name="roleManager">Role Manager</param>
        /// <param name="licenseManager">License Manager</param>
        public LicenseModule(
            ILogManager logManager,
            IWebMessageFactory webMessageFactory,
            IWebServiceManager webServiceManager,
            ISessionManager sessionManager,
            IProuDatabaseManager prouDatabaseManager,
            IProuMongoDbHelpers prouMongoDbHelpers,
            IRoleManager roleManager,
            ILicenseManager licenseManager,
            IRabbitMqManager rabbitMqManager,
            IDatabaseProuSettings databaseProuSettings,
            IReportFactory reportFactory)
       : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "server/licensing")
        {
            _licenseManager = licenseManager;
            _rabbitMqManager = rabbitMqManager;
            _databaseProuSettings = databaseProuSettings;
            _reportFactory = reportFactory;


            // Nancy puts the {id} route segment into the dynamic parameter as o.id. Handlers that
            // take no route data are passed as method groups.
            Delete[@"{id}"] = o => RerouteOrRun(() => DeleteLicense(o));
            Get[""] = o => RerouteOrRun(GetLicenses);
            Get[@"{id}"] = o => RerouteOrRun(() => GetLicense(o));
            Get[@"activationcode"] = o => RerouteOrRun(GetActivationCode);
            Get["report/line"] = o => RerouteOrRun(GetLineData);
            Get["report/amazon"] = o => RerouteOrRun(GetAmazonBilling);
            Get["users/export"] = o => RerouteOrRun(GetUserRecords);
            Get["users/failed/export"] = o => RerouteOrRun(GetFailedUserRecords);
            Post[""] = o => RerouteOrRun(PostAdd);
            Get["users/failed"] = o => RerouteOrRun(GetFailedLogins);
            Get["users"] = o => RerouteOrRun(GetUsers);
            Delete[@"user/{id}"] = o => RerouteOrRun(() => DeleteUser(o));
            // The bulk deletes are POST routes that read an id array from the request body. The
            // single deletes take one id from the route instead.
            Post[@"delete/users"] = o => RerouteOrRun(() => DeleteUsers(o));
            Post[@"delete/failedusers"] = o => RerouteOrRun(() => DeleteFailedUsers(o));
            Delete[@"faileduser/{id}"] = o => RerouteOrRun(() => DeleteFailedUser(o));

            Post[@"serveraddresses/add"] = o => RerouteOrRun(() => PostServerAddresses(o));
        }

        /// <summary>
        /// DeleteFailedUser
        /// </summary>
        /// <param name="o">object</param>
        /// <returns>Delete Failed User</returns>
        private dynamic DeleteFailedUser(dynamic o)
        {
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                // The dynamic o.id capture is converted to a string here. It is then used both in
                // the remote request and in the local fallback.
                string mongoRecordId = o.id;

                // The callback returns true as soon as the DELETE call returns without throwing,
                // whatever bool the server sent back. The local delete below therefore runs only
                // when TryOnLicenseServers itself returns false.
                var deleted = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, (webClient) =>
                {
                    DeleteUserRequest req = new DeleteUserRequest()
                    {
                        MongoRecordIds = new List<string>()
                        {
                            mongoRecordId
                        }
                    };
                    // The one-element id list travels in the body of an HTTP DELETE to
                    // api/deletefaileduser.
                    var result = webClient.TransactJsonSync<DeleteUserRequest, bool>(@"api/deletefaileduser", req, "DELETE");
                    return true;
                });

                if (!deleted)
                {
                    // Local fallback that removes the failed-login record through the license
                    // manager, passing the caller's user id.
                    _licenseManager.DeleteFailedUser(CurrentUserId, mongoRecordId);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// DeleteFailedUsers
        /// </summary>
        /// <param name="o">object</param>
        /// <returns>Delete Failed Users</returns>
        private dynamic DeleteFailedUsers(dynamic o)
        {
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                // The raw body must be a JSON array of strings. For example, ["a1","b2"] yields
                // two ids. Malformed JSON makes Deserialize throw, and the catch turns that into
                // an error message.
                var json = Request.Body.AsString();
                JavaScriptSerializer deserializer = new JavaScriptSerializer();
                string[] mongoRecordIds = deserializer.Deserialize<string[]>(json);

                var deleted = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, (webClient) =>
                {
                    DeleteUserRequest req = new DeleteUserRequest()
                    {
                        MongoRecordIds = mongoRecordIds.ToList()
                    };
                    // All ids go to the license server in a single request, not one call per id.
                    var result = webClient.TransactJsonSync<DeleteUserRequest, bool>(@"api/deletefaileduser", req, "DELETE");
                    return true;
                });

                if (!deleted)
                {
                    // Unlike the single-id path, the local bulk delete receives only the id list
                    // and no current user id.
                    _licenseManager.DeleteFailedUsers(mongoRecordIds.ToList());
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Delete a license
        /// </summary>
        /// <param name="o">object</param>
        /// <returns>Web Message</returns>
        private dynamic DeleteLicense(dynamic o)
        {
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                string mongoRecordId = o.id;
                // No license server is tried here. The license is deleted straight through the
                // local license manager, with the caller's id.
                this._licenseManager.Delete(this.CurrentUserId, mongoRecordId);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// DeleteUser
        /// </summary>
        /// <param name="o">object</param>
        /// <returns>Delete user</returns>
        private dynamic DeleteUser(dynamic o)
        {
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();
                string mongoRecordId = o.id;

                // Same flow as DeleteFailedUser, but for licensed users. A call that returns
                // without throwing counts as handled, so the local delete is skipped.
                var deleted = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, (webClient)=>
                {
                    DeleteUserRequest req = new DeleteUserRequest()
                    {
                        MongoRecordIds = new List<string>()
                        {
                            mongoRecordId
                        }
                    };
                    // The target endpoint is api/deleteuser rather than api/deletefaileduser. The
                    // id still goes in the body of an HTTP DELETE.
                    var result = webClient.TransactJsonSync<DeleteUserRequest, bool>(@"api/deleteuser", req, "DELETE");
                    return true;
                });

                if (!deleted)
                {
                    // Reached only when TryOnLicenseServers returns false. The local manager then
                    // removes the user record, tagged with the caller's id.
                    _licenseManager.DeleteUser(CurrentUserId, mongoRecordId);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }


        /// <summary>
        /// Delete users
        /// </summary>
        /// <param name="o">object</param>
        /// <returns>Delete users</returns>
        private dynamic DeleteUsers(dynamic o)
        {
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();

                // The body is parsed as a JSON string array, as in DeleteFailedUsers. The same
                // parsed ids serve both the remote call and the local fallback.
                var json = Request.Body.AsString();
                JavaScriptSerializer deserializer = new JavaScriptSerializer();
                string[] mongoRecordIds = deserializer.Deserialize<string[]>(json);

                var deleted = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, (webClient) =>
                {
                    DeleteUserRequest req = new DeleteUserRequest()
                    {
                        MongoRecordIds = mongoRecordIds.ToList()
                    };
                    // The whole id list goes in one DELETE request to api/deleteuser.
                    var result = webClient.TransactJsonSync<DeleteUserRequest, bool>(@"api/deleteuser", req, "DELETE");
                    return true;
                });

                if (!deleted)
                {
                    // Local bulk removal of licensed users, without a current user id.
                    _licenseManager.DeleteUsers(mongoRecordIds.ToList());
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Post license server addresses
        /// </summary>
        /// <param name="o">use object on get(post data) or from route</param>
        /// <returns>success tag indicates the addresses were saved or fail</returns>
        private dynamic PostServerAddresses(dynamic o)
        {
            LogManager.Info("Begin server/licensing/serveraddresses/add: PostServerAddresses");
            this.RequiresClaims(new[] { "admin" });
            WebMessage wm = CreateSuccessMessage();

            // Binding happens before the try block. A binding failure here is therefore not turned
            // into an error WebMessage by the catch below.
            var license = this.Bind<RemoteNodeClusterConfigurationSetup>();

            try
            {
                ThrowErrorIfNotAuthorized();
                var json = Request.Body.AsString();

                // If LicenseServers is null, the foreach throws a NullReferenceException, which
                // the catch reports as an error message. Each address is saved on its own, so
                // addresses saved before a failing one are not undone by this method.
                LicenseServerContactAddress[] licenseServerContactAddresses = license.LicenseServers;
                foreach(LicenseServerContactAddress licenseServerContactAddress in licenseServerContactAddresses)
                {
                    // Each address is logged at debug level and then saved through the database
                    // manager, cast to IDatabaseManager to reach the generic Save.
                    LogManager.Debug($"Add LicenseAddress {licenseServerContactAddress.ServerAddress} {licenseServerContactAddress.Port}");
                    ((IDatabaseManager)ProuDatabaseManager).Save<LicenseServerContactAddress>(licenseServerContactAddress);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Get the activation code
        /// </summary>
        /// <returns>activation code</returns>
        private dynamic GetActivationCode()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                // Whatever the license manager returns becomes the message Tag. An exception there
                // yields an error message instead.
                var code = this._licenseManager.GetActivationCode();
                wm.Tag = code;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        /// <summary>
        /// Get Failed Logins
        /// </summary>
        /// <returns>Failed Logins</returns>
        private dynamic GetFailedLogins()
        {
            WebMessage wm = CreateSuccessMessage();

            try
            {
                ThrowErrorIfNotAuthorized();

                // The field searches and the paging, sort and search-term filter are built once
                // from the request. Both the remote query and the local fallback then use the same
                // criteria.
                IList<IMongoFieldSearch> searchCriteria = this.FieldSearches<FailedLicenseUser>();
                IQueryFilter qf = new QueryFilter() { CurrentPage = this.Page, ItemsPerPage = this.Rows, SortBy = this.SortBy, SortOrder = this.SortOrder, SearchTerm = this.SearchTerm };

                IList<IFailedLicenseUser> results = null;
                long count = 0;

                var responded = LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, _databaseProuSettings, LogManager, (webClient) =>
                {
                    // The search criteria are serialized into a JSON string inside the request,
                    // and the query filter is sent as an object.
                    GetLicensedUsersRequest req = new GetLicensedUsersRequest()
                    {
                        QueryFilter = qf,
                        SearchCriteriaJson = Newtonsoft.Json.JsonConvert.SerializeObject(searchCriteria)
                    };
                    var licenseResults = webClient.TransactJsonSync
                        <GetLicensedUsersRequest, GetLicensedUsersResponse<FailedLicenseUser>>(@"api/getfailedlicensedusers", req, "POST");

                    // The callback replaces the outer wm with an error message built from the
                    // server's ErrorMsg. It still returns true, which prevents the local fallback.
                    if (!string.IsNullOrWhiteSpace(licenseResults.ErrorMsg))
                    {
                        // There is definite error or registered error on the license server, reroute it back as such.
                        wm = CreateErrorMessage(licenseResults.ErrorMsg);
                        return true;
                    }
                    else if (licenseResults.LicensedUsers != null)
                    {
                        // The server returns concrete FailedLicenseUser items. They are cast to
                        // the interface so the remote and local paths produce the same list type.
                        results = licenseResults.LicensedUsers.Select(u => (IFailedLicenseUser)u).ToList();
                        count = licenseResults.Count;
                        return true;
                    }
                    // Returning false means this reply had neither an error message nor a user
                    // list.
                    return false;
                });

                if (!responded)
                {
                    // Local query. The total number of matches comes back through the out
                    // parameter count and is used for paging below.
                    results = _licenseManager.GetAllFailedUsers(qf, out count, null, searchCriteria);
                }

                // create LicenseUserProxy to send to the client from application server
                IEnumerable<LicenseUserProxy> users = PopulateLicenseUser(results);

                // The grid wrapper combines the current page of users with Page, Rows and the
                // total count. For example, count 45 with 20 rows per page spans three pages.
                wm.Tag = WrapGridResults(users, this.Page, this.Rows, count);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }
    }
}
