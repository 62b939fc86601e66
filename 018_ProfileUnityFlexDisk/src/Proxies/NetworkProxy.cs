/*
 * Names one network together with its managed-object reference.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class NetworkProxy : INetwork
    {
        public string Name { get; set; }
        public string MoRef { get; set; }
    }
}
