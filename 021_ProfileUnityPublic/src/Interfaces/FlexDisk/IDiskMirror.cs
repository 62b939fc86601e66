/*
 * Describes one mirror copy of a disk on another datastore: its datastore and datacenter
 * references, its virtual center, bucket size, and lock, sync and in-use flags.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Disk Mirror object
    /// </summary>
    public interface IDiskMirror
    {
        string Id { get; set; }

        string MirrorId { get; set; }

        string DiskPath { get; set; }

        string VirtualCenterId { get; set; }

        string VirtualCenter { get; set; }

        string DsType { get; set; }

        string DsMoRef { get; set; }

        string DcMoRef { get; set; }

        int BucketSize { get; set; }

        bool Locked { get; set; }

        bool OutOfSync { get; set; }

        bool InUse { get; set; }
    }
}
