/*
 * Declares Azure operations: listing groups and domains by client id, getting an access token, and
 * reading, adding, updating and deleting app registrations.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ProfileUnity.Cloud.Azure
{
	public interface IAzureCommon
    {
        /// <summary>
        /// Asynchronous, unlike the other listing members, so callers must await it.
        /// </summary>
        Task<IEnumerable<object>> GetGroups(string ClientId = "", string contains = null);
        IEnumerable<AzureAppRegistration> GetAppRegistrations(string clientId = null, bool mask = false);
        /// <summary>
        /// Overload that takes an optional query filter and returns a total count through the out
        /// parameter.
        /// </summary>
        IEnumerable<AzureAppRegistration> GetAppRegistrations(out long totalCount, IQueryFilter queryFilter = null, bool mask = false);
        bool HasDomain(string clientId = "");
        IEnumerable<object> GetDomains(string clientId = "");
        Task<AuthenticationResult> GetAccessToken(bool interactive = false);
        void AddAppRegistration(AzureAppRegistration appRegistration);
        void UpdateAppRegistration(AzureAppRegistration appRegistration);
        void DeleteAppRegistration(string clientId);
    }
}
