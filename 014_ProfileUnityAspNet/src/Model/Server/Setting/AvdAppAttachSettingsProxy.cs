/*
 * Holds a client id plus the chosen subscription, resource group, host pool and location. For the
 * subscription and location it keeps a display name beside the identifier.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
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
