/*
 * Holds the tenant, client and secret of an Azure app registration, with With... setters, a
 * completeness check and a field-by-field comparison.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud.Azure;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class AzureAppRegistration : ProuEntity, ISameAs<AzureAppRegistration>, IAzureAppRegistration
{
    private string tenantName;
    public string TenantName
    {
        // A null or empty tenant name falls back to ClientId, so a registration with ClientId
        // "abc" and no tenant name reports TenantName "abc".
        get => (string.IsNullOrEmpty(tenantName) ? this.ClientId : tenantName);
        set => tenantName = value;
    }
    public AzureEntraCloudType CloudType { get; set; }
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }

    public void WithClientId(string clientId) => ClientId = clientId;
    public void WithClientSecret(string clientSecret) => ClientSecret = clientSecret;
    public void WithTenantId(string tenantId) => TenantId = tenantId;
    public void WithTenantName(string tenantName) => TenantName = tenantName;

    /// <summary>
    /// TenantName is read through the getter above, so an unset tenant name returns the ClientId
    /// string and passes whenever ClientId passes.
    /// </summary>
    public bool IsConfigured() => ClientId.IsNotEmpty() && ClientSecret.IsNotEmpty() && TenantId.IsNotEmpty() && TenantName.IsNotEmpty();

    public bool SameAs(AzureAppRegistration o)
    {
        // Because && binds tighter than ||, this matches the same instance, two registrations
        // whose TenantName is null (no tenant name and a null ClientId), or equal values in all
        // four string fields; CloudType is never compared.
        return o != null && (ReferenceEquals(this, o) || TenantName == null && o.TenantName == null || TenantName == o.TenantName && TenantId == o.TenantId && ClientId == o.ClientId && ClientSecret == o.ClientSecret);
    }
}
