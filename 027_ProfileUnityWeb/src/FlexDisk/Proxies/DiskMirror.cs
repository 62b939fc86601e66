/*
 * Describes one entry of a disk's MirroredDatastores: its ids, disk path, vCenter id and name,
 * datastore type and references, bucket size, and the locked, out-of-sync and in-use flags.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class DiskMirror : IDiskMirror
    {
        public string Id { get; set; }

        public string MirrorId { get; set; }

        public string DiskPath { get; set; }

        public string VirtualCenterId { get; set; }

        public string VirtualCenter { get; set; }

        public string DsType { get; set; }

        public string DsMoRef { get; set; }

        public string DcMoRef { get; set; }

        public int BucketSize { get; set; }

        public bool Locked { get; set; }
        public bool OutOfSync { get; set; }
        public bool InUse { get; set; }
    }
}
