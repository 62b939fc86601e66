using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    // ReSharper disable once InconsistentNaming
    public interface IDisk<out TMount, out TLink, out TDiskMirror> where TMount : IMount where TLink : ILink where TDiskMirror : IDiskMirror
    {
        string ApplicationName { get; set; }
        int BucketSize { get; set; }
        string DataCenterMoRef { get; set; }
        string DataStoreMoRef { get; set; }
        string DcFriendlyName { get; set; }
        string DiskPath { get; set; }
        string DsFriendlyName { get; set; }
        string HostVmId { get; set; }
        string Id { get; set; }
        bool InUse { get; set; }
        int IopsLimit { get; set; }
        string Label { get; set; }
        string LastStatus { get; set; }
        int LinkCount { get; set; }
        /// <summary>
        /// Links, mirrors and mounts have getters only; LinkCount is stored on its own, so it need
        /// not equal the number of Links.
        /// </summary>
        IEnumerable<TLink> Links { get; }
        bool Locked { get; set; }
        IEnumerable<TDiskMirror> MirroredDatastores { get; }
        string MountPath { get; set; }
        IEnumerable<TMount> Mounts { get; }
        string ParentId { get; set; }
        /// <summary>
        /// Whole gigabytes, stored as a long.
        /// </summary>
        long SizeGB { get; set; }
        string Tag { get; set; }
        bool Thin { get; set; }
        bool Udd { get; set; }
        string VirtualCenterHost { get; set; }
        string VirtualCenterId { get; set; }
    }
}
