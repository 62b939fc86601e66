/*
 * Carries only a link count, held in TotalCount.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class LinkInfoProxy : ILinkInfo
    {
        public int TotalCount { get; set; }
    }
}
