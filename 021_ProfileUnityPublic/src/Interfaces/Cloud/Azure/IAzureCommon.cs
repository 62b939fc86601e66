/*
 * Contract for Azure directory work: listing groups and domains, storing app registrations, and
 * getting an MSAL access token.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using Microsoft.Identity.Client;
using System.Threading.Tasks;

namespace ProfileUnity.Public.Interfaces.Cloud.Azure
{
    public interface IAzureCommon
    {
        /// <summary>
        /// ClientId defaults to an empty string here and in HasDomain and GetDomains, but to null
        /// in GetAppRegistrations. An omitted argument therefore reaches implementations as
        /// different values.
        /// </summary>
        Task<IEnumerable<object>> GetGroups(string ClientId = "", string contains = null);

        IEnumerable<AzureAppRegistration> GetAppRegistrations(string clientId = null, bool mask = false);

        IEnumerable<AzureAppRegistration> GetAppRegistrations(out long totalCount, IQueryFilter queryFilter = null, bool mask = false);

        bool HasDomain(string clientId = "");

        IEnumerable<object> GetDomains(string clientId = "");

        Task<AuthenticationResult> GetAccessToken(bool interactive = false);

        void AddAppRegistration(AzureAppRegistration appRegistration);

        void UpdateAppRegistration(AzureAppRegistration appRegistration);

        void DeleteAppRegistration(string clientId);
    }
}
