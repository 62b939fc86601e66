/*
 * Exposes JSON endpoints under api/cloud/azure for managing stored Azure app registrations,
 * querying Graph groups and domains, browsing subscriptions, resource groups, host pools and
 * locations, and starting an app attach sync. Most actions follow one pattern: start with a
 * success WebMessage, call one of four injected Azure services, put the result in Tag, and replace
 * the message with an error message if anything in the try block throws. Registration, resource
 * and sync actions first require the admin claim; several Graph actions instead require at least
 * one stored app registration. Lists are searched, sorted and paged here in memory after the
 * services return them.
 */
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Cloud.Azure;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Entity.Managers;

namespace ProfileUnity.AspNet.Controllers.Api.Cloud
{
    /// <summary>
    /// The API Controller used to access azure related methods.
    /// </summary>
    [ApiController]
    [Route("api/cloud/[controller]")]
    public class AzureController : ApiControllerBase
    {
        /// <summary>
        /// Keeps the four Azure services for the actions below and hands logging, roles, sessions
        /// and message creation to the base controller.
        /// </summary>
        public AzureController(IAzureAppAttach azureAppAttach, IAzureCommon azureCommon, IAzureResource azureResource,
             IGraphExplorer graphExplorer, ILogManager logManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _azureAppAttach = azureAppAttach;
            _azureCommon = azureCommon;
            _azureResource = azureResource;
            _graphExplorer = graphExplorer;
        }
        /// <summary>
        /// Used for the app attach sync action.
        /// </summary>
        private readonly IAzureAppAttach _azureAppAttach;
        /// <summary>
        /// Used for stored app registrations, Graph groups and domains, and as the configuration
        /// check in several actions.
        /// </summary>
        private readonly IAzureCommon _azureCommon;
        /// <summary>
        /// Used for subscription, resource group, host pool and location lookups.
        /// </summary>
        private readonly IAzureResource _azureResource;
        /// <summary>
        /// Used for the Graph group search at graph/groups.
        /// </summary>
        private readonly IGraphExplorer _graphExplorer;


        [HttpGet("graph/ready")]
        public WebMessage GetGraphReady()
        {   
            // Starts as success so that a call that doesn't throw returns it as it is; only the
            // catch block swaps it for an error message.
            var wm = CreateSuccessMessage();

            try
            {
                // Tag is true when at least one app registration exists; a null result from the
                // service falls through the null-conditional to false, so the answer is always a
                // plain boolean. This action checks no claim.
                wm.Tag = _azureCommon.GetAppRegistrations()?.Any() ?? false;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("graph/groups")]
        public WebMessage GetGraphGroups([FromQuery] string searchTerm)
        {
            var wm = CreateSuccessMessage();

            try
            {
                // At least one app registration must exist before Graph is queried; the
                // ServiceAccountException thrown here is caught below and reported as an error
                // message.
                if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                    throw new ServiceAccountException("Azure Graph not properly configured.");

                // Waits synchronously on the task; any exception it surfaces is caught and
                // reported the same way.
                var groups = _graphExplorer.Get.Groups(searchTerm).Result;

                wm.Tag = groups;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }


        #region Azure App Regstration

        [HttpGet("appregistration")]
        public WebMessage GetAzureAppRegistrations([FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page, [FromQuery] string sidx, [FromQuery] string sord)
        {
            var wm = CreateSuccessMessage();
            // Missing page or rows query values become 0 in the filter, while the raw nullable
            // values are still what goes to WrapGridResults.
            var qf = new QueryFilter { CurrentPage = page.GetValueOrDefault(), ItemsPerPage = rows.GetValueOrDefault(), SortBy = sidx, SortOrder = sord, SearchTerm = searchTerm };

            try
            {
                RequiresAnyClaim("admin");

                // The service fills count through the out parameter, and that count is passed to
                // the grid wrapper as the total.
                var registrations = _azureCommon.GetAppRegistrations(out var count, qf, true);

                // A null or empty result becomes an empty list, so ToList below never runs on
                // null.
                if (registrations == null || !registrations.Any()) registrations = new List<AzureAppRegistration>();

                wm.Tag = WrapGridResults(registrations.ToList(), rows, page, count);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("appregistrations/{getAllPages}")]
        public WebMessage GetAzureAppRegistrations([FromRoute] bool getAllPages, [FromQuery] string searchTerm, [FromQuery] int? rows, [FromQuery] int? page)
        {
            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // Fetches every matching registration in one call; any paging for this route is
                // done below in memory.
                var registrations = _azureCommon.GetAppRegistrations(searchTerm, true);
                if (registrations == null || !registrations.Any()) registrations = new List<AzureAppRegistration>();


                if (getAllPages)
                {
                    // With getAllPages true the whole list goes back unwrapped, with no grid
                    // paging metadata.
                    wm.Tag = registrations.ToList();
                }
                else
                {
                    // The total is counted before Skip and Take, so it reflects every match rather
                    // than only the returned page.
                    var count = registrations.Count();
                    // A missing or zero page is treated as page 1, so the skip below is never
                    // negative.
                    page = Math.Max(1, page.GetValueOrDefault());
                    // Example: rows 10 and page 3 skip 20 and take 10. If rows is missing or 0 the
                    // condition is false and the full list is returned with the same wrapper.
                    if (rows > 0) registrations = registrations.Skip((rows * (page - 1)) ?? 0).Take(rows.GetValueOrDefault());
                    wm.Tag = WrapGridResults(registrations.ToList(), rows, page, count);
                }
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("appregistration/{id}")]
        public WebMessage GetAzureAppRegistration([FromRoute] string id)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                var registrations = _azureCommon.GetAppRegistrations(id, true);
                // An empty result for this id raises the same configuration error text as the
                // other guards, not a separate not-found message.
                if (registrations == null || !registrations.Any()) throw new ServiceAccountException("Azure Graph not properly configured.");

                // Returns only the first registration that matched.
                wm.Tag = registrations.FirstOrDefault();
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpPost("appregistration")]
        public WebMessage PostAzureAppRegistration([FromBody] AzureAppRegistration tenant)
        {
            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                _azureCommon.AddAppRegistration(tenant);
                

                // Sends back the same object that was posted and passed to AddAppRegistration.
                wm.Tag = tenant;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpPut("appregistration")]
        public WebMessage UpdateAzureAppRegistration([FromBody] AzureAppRegistration tenant)
        {
            var wm = CreateSuccessMessage();
            // Same configuration check as the Graph actions, but it sits before the try block.
            if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                throw new ServiceAccountException("Azure Graph not properly configured.");

            try
            {
                RequiresAnyClaim("admin");

                _azureCommon.UpdateAppRegistration(tenant);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpDelete("appregistration/{id}")]
        public WebMessage DeleteAzureAppRegistration([FromRoute] string id)
        {
            var wm = CreateSuccessMessage();
            // Requires at least one stored registration before anything is deleted.
            if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                throw new ServiceAccountException("Azure Graph not properly configured.");

            try
            {
                RequiresAnyClaim("admin");

                _azureCommon.DeleteAppRegistration(id);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion
        #region Azure Graph
        [HttpGet("groups/{clientId}")]
        public async Task<WebMessage> GetAzureGraphGroupsAsync([FromRoute] string clientId, [FromQuery]  string searchTerm)
        {

            var wm = CreateSuccessMessage();
            try
            {
                if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                    throw new ServiceAccountException("Azure Graph not properly configured.");

                // Passes clientId and searchTerm straight through to the service; only this action
                // is asynchronous.
                var groups = await _azureCommon.GetGroups(clientId, searchTerm);

                wm.Tag = groups;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("hasDomain")]
        public WebMessage HasAzureGraphDomain()
        {
            var wm = CreateSuccessMessage();

            try
            {
                // The domain check below only runs once at least one app registration exists.
                if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                    throw new ServiceAccountException("Azure Graph not properly configured.");

                var hasDomain = _azureCommon.HasDomain("");

                wm.Tag = hasDomain;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("searchableDomains")]
        public WebMessage GetAzureGraphDomains()
        {
            var wm = CreateSuccessMessage();

            try
            {
                // Same configuration guard; the domain list is returned as the service gives it.
                if (!(_azureCommon.GetAppRegistrations()?.Any() ?? false))
                    throw new ServiceAccountException("Azure Graph not properly configured.");

                var searchDomains = _azureCommon.GetDomains("");

                wm.Tag = searchDomains;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }
        [HttpPost("graph/token")]
        public WebMessage PostAzureToken([FromForm] string token, [FromForm] string redirectUri)
        {
            var wm = CreateSuccessMessage();

            // An empty or null token leaves the response without cookies but still returns
            // success; this action has no try block and checks no claim.
            if (!string.IsNullOrEmpty(token))
            {
                // HttpOnly keeps the token cookie out of reach of page scripts; Secure restricts
                // it to HTTPS.
                var options = new CookieOptions
                {
                    HttpOnly = true,
                    Secure = true,
                    SameSite = SameSiteMode.Lax
                };

                // HttpOnly is off here so client script can read the authenticated flag while the
                // token itself stays hidden.
                var optionsUi = new CookieOptions
                {
                    HttpOnly = false,
                    Secure = true,
                    SameSite = SameSiteMode.Lax
                };

                Response.Cookies.Append("_onBehalfOfToken", token, options);
                Response.Cookies.Append("_isAzureAuthenticated", "true", optionsUi);
            }

            return wm;
        }
        #endregion

        #region Azure Subscription

        [HttpGet("subscriptions/{clientId}")]
        public WebMessage GetAzureSubscriptions([FromRoute] string clientId, [FromQuery] string searchTerm)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // Filtering and sorting below run in memory over what the service returns for this
                // clientId.
                var subscriptions = _azureResource.GetSubscriptions(clientId);
                // Lowercasing both sides makes the match case-insensitive; a null term stays null
                // and a blank term becomes empty, so either skips the filter. Example: " Prod "
                // becomes "prod" and matches a display name "Production".
                searchTerm = searchTerm?.ToLower().Trim();
                // A subscription is kept when either its display name or its subscription id
                // contains the term.
                if (!string.IsNullOrEmpty(searchTerm))
                    subscriptions = subscriptions.Where(x => x.DisplayName.ToLower().Contains(searchTerm) || x.SubscriptionId.ToLower().Contains(searchTerm));
                // Sorted by display name, with ToList running the query once.
                subscriptions = subscriptions.OrderBy(x => x.DisplayName).ToList();

                wm.Tag = subscriptions.ToList();
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("subscriptions/{clientId}/{subscriptionId}")]
        public WebMessage GetAzureSubscription([FromRoute] string clientId, [FromRoute] string subscriptionId)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // Looks up one subscription by id; whatever the service returns, including null,
                // becomes Tag.
                var subscription = _azureResource.GetSubscription(clientId, subscriptionId);


                wm.Tag = subscription;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion

        #region Azure Resource Groups

        [HttpGet("resourcegroups/{clientId}/{subscriptionId}")]
        public WebMessage GetAzureResourceGroups([FromRoute] string clientId, [FromRoute] string subscriptionId, [FromQuery] string searchTerm)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                var resourceGroups = _azureResource.GetResourceGroups(clientId, subscriptionId);
                // Same normalisation as for subscriptions; here only the resource group name is
                // searched.
                searchTerm = searchTerm?.ToLower().Trim();
                if (!string.IsNullOrEmpty(searchTerm))
                    resourceGroups = resourceGroups.Where(x => x.Name.ToLower().Contains(searchTerm));
                // Sorted by name and materialised before returning.
                resourceGroups = resourceGroups.OrderBy(x => x.Name).ToList();

                wm.Tag = resourceGroups.ToList();
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("resourcegroups/{clientId}/{subscriptionId}/{resourceGroupName}")]
        public WebMessage GetAzureResourceGroup([FromRoute] string clientId, [FromRoute] string subscriptionId, [FromRoute] string resourceGroupName)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                var resourceGroup = _azureResource.GetResourceGroup(clientId, subscriptionId, resourceGroupName);


                wm.Tag = resourceGroup;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion

        #region Azure Host Pools

        [HttpGet("hostpools/{clientId}/{subscriptionId}/{resourceGroupName}")]
        public WebMessage GetAzureHostPools([FromRoute] string clientId, [FromRoute] string subscriptionId, [FromRoute] string resourceGroupName, [FromQuery] string searchTerm)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // Host pools are scoped to one subscription and resource group; the search matches
                // the pool name only.
                var hostPools = _azureResource.GetHostPools(clientId, subscriptionId, resourceGroupName);
                searchTerm = searchTerm?.ToLower().Trim();
                if (!string.IsNullOrEmpty(searchTerm))
                    hostPools = hostPools.Where(x => x.Name.ToLower().Contains(searchTerm));
                // Sorted by name, so the client gets a stable order.
                hostPools = hostPools.OrderBy(x => x.Name).ToList();

                wm.Tag = hostPools.ToList();
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion

        #region Azure Locations

        [HttpGet("locations/{clientId}/{subscriptionId}")]
        public WebMessage GetAzureLocations([FromRoute] string clientId, [FromRoute] string subscriptionId, [FromQuery] string searchTerm)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                var locations = _azureResource.GetLocations(clientId, subscriptionId);
                searchTerm = searchTerm?.ToLower().Trim();
                // A location is kept if the term appears in its display name, name or regional
                // display name.
                if (!string.IsNullOrEmpty(searchTerm))
                    locations = locations.Where(x => x.DisplayName.ToLower().Contains(searchTerm) || x.Name.ToLower().Contains(searchTerm) || x.RegionalDisplayName.ToLower().Contains(searchTerm));
                //Filter out "logical" locations, keeping only physical regions
                locations = locations.Where(x => x.Metadata.RegionType.Equals("physical", StringComparison.OrdinalIgnoreCase));
                // Sorting runs after both filters, so only physical regions that matched are
                // ordered by display name.
                locations = locations.OrderBy(x => x.DisplayName).ToList();

                wm.Tag = locations.ToList();
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        [HttpGet("locations/{clientId}/{subscriptionId}/{locationName}")]
        public WebMessage GetAzureLocation([FromRoute] string clientId, [FromRoute] string subscriptionId, [FromRoute] string locationName)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // Looks up one location by name within the subscription and returns it unfiltered,
                // without the physical region check used in the list action.
                var location = _azureResource.GetLocation(clientId, subscriptionId, locationName);

                wm.Tag = location;
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion

        #region Azure App Attach

        [HttpPost("appattachpackagessync")]
        public WebMessage PostAzureAppAttachPackagesSync([FromBody] AppAttachSyncRequest obj)
        {

            var wm = CreateSuccessMessage();

            try
            {
                RequiresAnyClaim("admin");

                // The as cast gives null when the current credentials are not Windows credentials,
                // and that null is passed on to Sync.
                var credentials = GetCurrentCredentials() as ProfileUnity.Public.Interfaces.Security.Credentials.IWindowsCredentials;

                // Sync returns nothing, so Tag stays unset and success only means no exception was
                // thrown. A missing body makes obj null, and the resulting exception is reported
                // as an error message.
                _azureAppAttach.Sync(obj.clientId, obj.subscriptionId, obj.resourceGroupName, obj.hostPoolName, obj.location, credentials);
            }
            catch (Exception ex)
            {
                wm = CreateErrorMessage(ex);
            }

            return wm;
        }

        #endregion

    }


    /// <summary>
    /// Request body for appattachpackagessync; the lowercase property names are bound from the
    /// posted JSON and passed to Sync unchanged.
    /// </summary>
    public class AppAttachSyncRequest{
        public string clientId { get; set; }
        public string subscriptionId { get; set; }
        public string resourceGroupName { get; set; }
        public string hostPoolName { get; set; }
        public string location { get; set; }
    }




}
