/*
 * Carries only a disk count, held in TotalCount.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class DiskInfoProxy : IDiskInfo
    {
        public int TotalCount { get; set; }
    }
}
