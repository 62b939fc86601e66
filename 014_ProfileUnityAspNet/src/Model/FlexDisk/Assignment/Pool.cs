/*
 * Plain pool record with a display name and an id, implementing IPool.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Assignment
{
    public class Pool : IPool
    {
        public string DisplayName { get; set; }
        public string Id { get; set; }
    }
}
