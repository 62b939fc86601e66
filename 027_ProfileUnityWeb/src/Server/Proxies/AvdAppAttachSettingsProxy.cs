/*
 * Holds the Azure Virtual Desktop app attach target: client and subscription ids, resource group,
 * host pool and location, each stored both as an id or name and as a display name.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class AvdAppAttachSettingsProxy
    {
        public string ClientId { get; set; }
        public string SubscriptionId { get; set; }
        public string SubscriptionDisplayName { get; set; }
        public string ResourceGroupName { get; set; }
        public string HostPoolId { get; set; }
        public string HostPoolName { get; set; }
        public string LocationName { get; set; }
        public string LocationDisplayName { get; set; }
    }
}
