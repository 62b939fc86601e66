/*
 * Describes one mirrored copy of a disk: where it lives (path, datastore and datacenter
 * references, virtual center), its bucket size and its locked, out-of-sync and in-use flags.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class DiskMirrorProxy : IDiskMirror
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
