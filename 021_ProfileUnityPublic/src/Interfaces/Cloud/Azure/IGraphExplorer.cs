/*
 * IGraphExplorer exposes Get and Post accessors, an IsConfigured flag, and WithSettings for the
 * tenant and client values. IGraphExplorerAuthenticated holds the same four values, readable and
 * writable, plus an MSAL AuthenticationResult.
 */
using Microsoft.Identity.Client;

namespace ProfileUnity.Public.Interfaces.Cloud.Azure
{
    public interface IGraphExplorer
    {
        IGraphGet Get { get; }

        bool IsConfigured { get; }

        IGraphPost Post { get; }

        void WithSettings(string tenantName, string tenantId, string clientId, string clientSecret);

     }

    public interface IGraphExplorerAuthenticated
    {
        string ClientId { get; set; }

        string TenantName { get; set; }

        string TenantId { get; set; }

        string ClientSecret { get; set; }

        AuthenticationResult AuthResult { get; set; }
    }
}
