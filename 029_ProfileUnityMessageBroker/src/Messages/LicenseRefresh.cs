using Messages;

namespace ProfileUnity.MessageBroker.Messages
{
    /// <summary>
    /// A licence code added to or removed from the cluster.
    /// </summary>
    public class LicenseRefresh : ProfileUnityMessage
    {
        public string LicenseCode { get; set; }

        public bool Add { get; set; }

        public bool Remove { get; set; }
    }
}
