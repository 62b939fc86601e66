/*
 * Holds two settings: a virtual-center mode flag and a mirror throttle rate in bytes per second.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class FlexDiskConfigProxy : IFlexDiskConfig
    {
        public bool VcMode { get; set; }
        public ulong MirrorThrottleBytesPerSecond { get; set; }
    }
}
