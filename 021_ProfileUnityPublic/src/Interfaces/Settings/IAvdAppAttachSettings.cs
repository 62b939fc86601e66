/*
 * Saveable settings made up only of string properties: a client id, subscription, resource group,
 * host pool and location, with display names for the subscription and location.
 */
namespace ProfileUnity.Public.Interfaces.Settings;

public interface IAvdAppAttachSettings : IProuSettings, ISaveSettings
{
    string ClientId { get; set; }
    string SubscriptionId { get; set; }
    string SubscriptionDisplayName { get; set; }
    string ResourceGroupName { get; set; }
    string HostPoolId { get; set; }
    string HostPoolName { get; set; }
    string LocationName { get; set; }
    string LocationDisplayName { get; set; }
}
