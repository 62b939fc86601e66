using ProfileUnity.Public.Entities;

namespace ProfileUnity.Cloud.Azure
{
  /// <summary>
  /// Declares Azure lookups, each keyed by a client ID. They nest: resource groups need a
  /// subscription, and host pools need a subscription and resource group. Single-item getters add
  /// that item's name or ID to the same keys.
  /// </summary>
  public interface IAzureResource
  {
    IEnumerable<AzureSubscription> GetSubscriptions(string clientId);
    AzureSubscription GetSubscription(string clientId, string subscriptionId);
    IEnumerable<AzureResourceGroup> GetResourceGroups(string clientId, string subscriptionId);
    AzureResourceGroup GetResourceGroup(string clientId, string subscriptionId, string resourceGroupName);
    IEnumerable<AzureHostPool> GetHostPools(string clientId, string subscriptionId, string resourceGroupName);
    IEnumerable<AzureLocation> GetLocations(string clientId, string subscriptionId);
    AzureLocation GetLocation(string clientId, string subscriptionId, string locationName);
  }
}
