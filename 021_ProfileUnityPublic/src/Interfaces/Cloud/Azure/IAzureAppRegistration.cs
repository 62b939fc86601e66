/*
 * App registration settings, set through the With methods. The client secret can be set but,
 * unlike the IDs and tenant name, cannot be read back.
 */
namespace ProfileUnity.Public.Interfaces.Cloud.Azure
{
    public interface IAzureAppRegistration
    {
        string ClientId { get; }
        string TenantId { get; }
        string TenantName { get; }

        void WithClientId(string clientId);
        void WithClientSecret(string clientSecret);
        void WithTenantId(string tenantId);
        void WithTenantName(string tenantName);

        bool IsConfigured();
    }
}
