/*
 * Carries only a mount count, held in TotalCount.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class MountInfoProxy : IMountInfo
    {
        public int TotalCount { get; set; }
    }
}
