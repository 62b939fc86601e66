using System;
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Web.Prou.Proxies;

namespace ProfileUnity.Web.FlexDisk.Proxies
{

    /// <summary>
    /// The two extra interfaces let callers reach the FlexApp package and assignees without knowing
    /// the type arguments.
    /// </summary>
    internal class Disk<TVirtualMachine, TMount, TLink, TDiskMirror> :IDisk<TVirtualMachine, TMount, TLink, TDiskMirror>, IDiskWithFlexAppPackage, IDiskWithAssignees where TVirtualMachine: IVirtualMachine where TMount : IMount where TLink: ILink where TDiskMirror: IDiskMirror
    {
        public string ApplicationName { get; set; }

        public int BucketSize { get; set; }

        public string DataCenterMoRef { get; set; }

        public string DataStoreMoRef { get; set; }

        public string DcFriendlyName { get; set; }

        public string DiskPath { get; set; }

        public string DsFriendlyName { get; set; }

        /// <summary>
        /// Both dates come only from FlexAppPackage: they are null when no package is attached, and
        /// setting them has no effect.
        /// </summary>
        public DateTime? DateCreated { get => FlexAppPackage?.DateCreated; set { } }

        public DateTime? DateLastModified { get => FlexAppPackage?.DateLastModified; set { } }

        public TVirtualMachine HostVm { get; set; }

        public string HostVmId { get; set; }

        public string Id { get; set; }

        public bool InUse { get; set; }

        public int IopsLimit { get; set; }

        public string Label { get; set; }

        public string LastStatus { get; set; }

        public int LinkCount { get; set; }

        public IEnumerable<TLink> Links { get; set; }

        public bool Locked { get; set; }

        public List<ProfileUnity.Public.Interfaces.FlexDisk.IAssignee> Assignees { get; set; }

        public IEnumerable<TDiskMirror> MirroredDatastores { get; set; }

        public string MountPath { get; set; }

        public IEnumerable<TMount> Mounts { get; set; }

        public string ParentId { get; set; }

        public long SizeGB { get; set; }

        public string Tag { get; set; }

        public bool Template { get; set; }

        public bool Thin { get; set; }

        public bool Udd { get; set; }

        public string VirtualCenterHost { get; set; }

        
        public string VirtualCenterId { get; set; }

        public bool Writable { get; set; }

        public FlexAppPackageLiteProxy FlexAppPackage { get; set; }

        /// <summary>
        /// Zero when no package is attached.
        /// </summary>
        public long FlexAppPackageActualSizeInBytes => FlexAppPackage?.ActualSizeInBytes ?? 0;
    }
}
