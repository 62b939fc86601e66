/*
 * Names a pool by its id and display name.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class Pool : IPool
    {
        public string DisplayName { get; set; }

        public string Id { get; set; }
    }
}
