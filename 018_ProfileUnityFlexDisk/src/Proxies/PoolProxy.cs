/*
 * Names one pool by its display name and id.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class PoolProxy : IPool
    {
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }
}
