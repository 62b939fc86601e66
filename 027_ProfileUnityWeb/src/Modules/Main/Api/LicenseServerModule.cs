/*
 * Serves the Nancy API routes under "licenseserver" for listing and deleting the license server
 * contact addresses stored in the ProfileUnity database, and for exporting them as connection
 * URLs. Every route goes through RerouteOrRun from the base module. Each handler starts with a
 * success message and swaps it for an error message if its try block throws. The two URL routes
 * share GetLicenseServerUrls, which puts the ProfileUnity Mongo credentials together with each
 * server's address and port. The admin listing masks the password, while the copy route returns
 * the unmasked list encrypted.
 */
using Nancy;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using GARRETEC.Public.Extensions;

namespace ProfileUnity.Web.Modules.Main.Api
{
    public class LicenseServerModule : AuthenticatedApiModule
    {
        private readonly IDatabaseProuSettings _databaseProuSetting;

        public LicenseServerModule(ILogManager logManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, ISessionManager sessionManager, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRoleManager roleManager, ILicenseManager licenseManager, IDatabaseProuSettings databaseProuSetting)
            : base(logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "licenseserver")
        {
            _databaseProuSetting = databaseProuSetting;
            Delete["{id}"] = o => RerouteOrRun(() => DeleteLicenseServer(o));

            // License Server gui modules
            Get[""] = o => RerouteOrRun(GetLicenseServers);
            Get["licenseserverconnectionstring"] = o => RerouteOrRun(GetLicenseServerConnectionStrings);
            Get["copy"] = o => RerouteOrRun(GetCopy);
        }

        /// <summary>
        /// The admin claim check comes before the try, so a failed check is not turned into an
        /// error message. An id that matches nothing is only logged, and the response is still a
        /// success.
        /// </summary>
        private dynamic DeleteLicenseServer(dynamic o)
        {
            this.RequiresAnyClaim(new[] { "admin" });
            var wm = CreateSuccessMessage();

            try
            {
                string id = o.id;

                var s = ProuDatabaseManager.GetById<LicenseServerContactAddress>(id);
                if (s != null)
                {
                    ProuDatabaseManager.Delete<LicenseServerContactAddress>(s.Id);
                    // Reading the record again after the delete confirms it is gone. If it is
                    // still found, the throw sends control to the catch, which returns an error
                    // message instead of a success.
                    s = ProuDatabaseManager.GetById<LicenseServerContactAddress>(id);
                    if (s != null)
                    {
                        // We still got a hit?  Should not have - something went wrong
                        LogManager.Warn($"Unable to delete license server; server not found by id {id}");
                        throw new Exception("unable to delete license server");
                    }
                }
                else
                {
                    // we didn't find the license server with the given id
                    LogManager.Warn($"Unable to remove license server; server not found by id {id}");
                }
            }
            catch(Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        private dynamic GetLicenseServers()
        {
            var wm = CreateSuccessMessage();

            try
            {
                var qf = new QueryFilter()
                {
                    CurrentPage = Page,
                    ItemsPerPage = Rows,
                    SortBy = SortBy,
                    SortOrder = SortOrder,
                    SearchTerm = SearchTerm
                };

                // The count is taken over the whole list returned here, and WrapGridResults
                // receives that list together with Page and Rows.
                var licenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true);
                long count = licenseServers.Count();

                wm.Tag = WrapGridResults(licenseServers.ToList(), Page, Rows, count);
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        private dynamic GetLicenseServerConnectionStrings()
        {
            // Like the delete route, this claim check sits outside the try block.
            this.RequiresClaims(new[] { "admin" });
            var wm = CreateSuccessMessage();

            try
            {
                var licenseServerUrls = GetLicenseServerUrls();
                wm.Tag = licenseServerUrls;

            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }

        private IEnumerable<string> GetLicenseServerUrls(bool shouldMask = true)
        {
            var licenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true);
            var profileUnityConnectionString = ProuDatabaseManager.Settings.GetConnectionString();
            var mup = new MongoDB.Driver.MongoUrlBuilder(profileUnityConnectionString);
            IEnumerable<string> licenseServerUrls = null;
            if (shouldMask)
            {
                // Select is deferred, so the strings are only built when the result is enumerated,
                // after this method has returned.
                licenseServerUrls = licenseServers.Select(x => $"https://{WebUtility.UrlEncode(mup.Username)}:{WebUtility.UrlEncode(mup.Password)}@{WebUtility.UrlEncode(x.ServerAddress)}:{x.Port}".MaskUri("<masked_pwd>"));
            }
            else
            {
                licenseServerUrls = licenseServers.Select(x => $"https://{WebUtility.UrlEncode(mup.Username)}:{WebUtility.UrlEncode(mup.Password)}@{WebUtility.UrlEncode(x.ServerAddress)}:{x.Port}");
            }
            
            return licenseServerUrls;
        }

        private dynamic GetCopy()
        {
            var wm = CreateSuccessMessage();

            try
            {
                // Unlike the claim checks in the other handlers, this authorization check runs
                // inside the try, so a failure comes back as an error message.
                ThrowErrorIfNotAuthorized();

                var licenseServerUrls = GetLicenseServerUrls(false);
                // The unmasked URLs are joined with commas and encrypted as a single string, so
                // the real password never appears in the response as plain text.
                wm.Tag = licenseServerUrls.JoinToString(",").AesEncrypt();
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }

            return wm;
        }
    }
}
