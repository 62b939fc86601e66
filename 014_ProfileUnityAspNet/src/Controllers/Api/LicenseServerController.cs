/*
 * Manages stored license server contact addresses. Admins can delete an address by id, the list
 * route returns addresses in grid form, and admins can fetch connection URLs either masked or,
 * through the copy route, joined and AES-encrypted. Each URL combines the database connection
 * string's username and password with the server's address and port. Failures inside each route's
 * try block come back as error messages.
 */
using Microsoft.AspNetCore.Mvc;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using System;
using System.Linq;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System.Net;
using GARRETEC.Public.Extensions;
using MongoDB.Driver;

namespace ProfileUnity.AspNet.Controllers.Api
{
	[ApiController, Route("api/[controller]")]
    public class LicenseServerController : ApiControllerBase
    {

		public LicenseServerController(IDatabaseProuSettings databaseProuSetting, 
			ILogManager logManager, IProuDatabaseManager prouDatabaseManager,
			IRoleManager roleManager, ISessionManager sessionManager,
			IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
		{
			_databaseProuSetting = databaseProuSetting;
			_prouDatabaseManager = prouDatabaseManager;
		}

        #region Properties

        private readonly IDatabaseProuSettings _databaseProuSetting;
        private readonly IProuDatabaseManager _prouDatabaseManager;

        #endregion

        #region Routes

        [HttpDelete("{id}")]
        public WebMessage DeleteLicenseServer([FromRoute] string id)
        {
            // The admin claim is required before anything is read or deleted.
            RequiresAnyClaim("admin");
            var wm = CreateSuccessMessage();
            try
            {
                var entity = _prouDatabaseManager.GetById<LicenseServerContactAddress>(id);
                if (entity != null)
				{
                    _prouDatabaseManager.Delete<LicenseServerContactAddress>(entity.Id);
                    // The entity is read again after the delete, and if it still exists the delete
                    // is reported as failed through the thrown exception.
                    entity = _prouDatabaseManager.GetById<LicenseServerContactAddress>(id);
                    if (entity != null)
					{
                        _logger.Warn("Unable to delete license server; server not found by id " + id);
                        throw new Exception("unable to delete license server");
					}
                }
                else
				{
                    // An unknown id is only logged, and the response stays a success.
                    _logger.Warn("Unable to remove license server; server not found by id " + id);
				}
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }
            return wm;
        }

        [HttpGet("")]
        public WebMessage GetLicenseServers([FromQuery]string searchTerm,
            [FromQuery] int? rows, [FromQuery] int? page, 
            [FromQuery] string sidx, [FromQuery] string sord)
        {
            var wm = CreateSuccessMessage();
            try
            {
                var filter = new QueryFilter
                {
                    CurrentPage = page.GetValueOrDefault(),
                    ItemsPerPage = rows.GetValueOrDefault(),
                    SortBy = sidx,
                    SortOrder = sord,
                    SearchTerm = searchTerm
                };
                // The count is taken over the whole set returned by the helper and passed to
                // WrapGridResults together with rows and page.
                var licenseServers = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logger, true);
                long count = licenseServers.Count();
                wm.Tag = WrapGridResults(licenseServers.ToList(), rows, page, count);
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }
            return wm;
        }

        [HttpGet("licenseserverconnectionstring")]
        public WebMessage GetLicenseServerConnectionStrings()
        {
            // Only admins get the URLs, which this route returns in masked form.
            RequiresClaims("admin");
            var wm = CreateSuccessMessage();
            try
            {
                var strings = GetLicenseServerUrls();
                wm.Tag = strings;
            }
            catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }
            return wm;
        }
        
        private System.Collections.Generic.IEnumerable<string> GetLicenseServerUrls(bool shouldMask = true)
        {
	        var servers = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logger, true);
	        var connectionString = _prouDatabaseManager.Settings.GetConnectionString();
            var url = new MongoUrlBuilder(connectionString);
            return shouldMask ? servers.Select(s => $"https://{WebUtility.UrlEncode(url.Username)}:{WebUtility.UrlEncode(url.Password)}@{WebUtility.UrlEncode(s.ServerAddress)}:{s.Port}".MaskUri())
	            : servers.Select(s => $"https://{WebUtility.UrlEncode(url.Username)}:{WebUtility.UrlEncode(url.Password)}@{WebUtility.UrlEncode(s.ServerAddress)}:{s.Port}");
        }

		[HttpGet("copy")]
        public WebMessage GetCopy()
        {
            var wm = CreateSuccessMessage();
            try
            {
                RequiresClaims("admin");
                // The unmasked URLs are joined with commas into one string and AES-encrypted, so
                // the tag holds a single encrypted value rather than a list.
                var licenseServers = GetLicenseServerUrls(false);
                var value = licenseServers.JoinToString(",").AesEncrypt();
                wm.Tag = value;
			}
			catch (Exception e)
            {
                wm = CreateErrorMessage(e);
            }
            return wm;
		}
        #endregion
    }
}
