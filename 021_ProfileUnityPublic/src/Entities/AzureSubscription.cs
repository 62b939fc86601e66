/*
 * Data shapes for an Azure subscription: its identifiers, state and tags, the tenants listed in
 * ManagedByTenants, and a SubscriptionPolicies block with placement and quota ids.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProfileUnity.Public.Entities;

public class AzureSubscription
{
    public string AuthorizationSource { get; set; }
    public string DisplayName { get; set; }
    /// <summary>
    /// Id and SubscriptionId are separate fields, and neither is derived from the other here.
    /// </summary>
    public string Id { get; set; }
    public List<ManagedByTenant> ManagedByTenants { get; set; }
    public string State { get; set; }
    public string SubscriptionId { get; set; }
    public SubscriptionPolicies SubscriptionPolicies { get; set; }
    public Dictionary<string, string> Tags { get; set; }
    public string TenantId { get; set; }
}

public class ManagedByTenant
{
    public string TenantId { get; set; }
}

public class SubscriptionPolicies
{
    public string LocationPlacementId { get; set; }
    public string QuotaId { get; set; }
}
