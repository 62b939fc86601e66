/*
 * Describes one datastore: its name, capacity and free space, managed-object references, URL, type
 * and owning virtual center.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class DatastoreProxy : IDatastore
    {
        public string Name { get; set; }
        public ulong Capacity { get; set; }
        public ulong FreeSpace { get; set; }
        public string MoRef { get; set; }
        public string DcMoRef { get; set; }
        public string Url { get; set; }
        public string Type { get; set; }
        public string VirtualCenterHost { get; set; }
        public string VirtualCenterId { get; set; }
    }
}
