/*
 * Settable data model for one disk, generic over its virtual machine, mount, link and mirror types
 * so the same shape can be filled with concrete classes or with their interfaces. Most members are
 * plain auto-properties. The creation and modification dates and the actual size are not stored
 * here but read from the attached FlexAppPackage proxy, so those three values only mean something
 * once that proxy is set.
 */
using ProfileUnity.AspNet.Model.FlexDisk.Assignment;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FlexDisk;
using System.Collections.Generic;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    public class Disk<TVirtualMachine, TMount, TLink, TDiskMirror> : 
        IDisk<TVirtualMachine, TMount, TLink, TDiskMirror>, IDiskWithFlexAppPackage, IDiskWithAssignees
          where TVirtualMachine : IVirtualMachine
          where TMount : IMount
          where TLink : ILink
          where TDiskMirror : IDiskMirror
    {

        public string ApplicationName { get; set; }
        public int BucketSize { get; set; }
        public string DataCenterMoRef { get; set; }
        public string DataStoreMoRef { get; set; }
        public string DcFriendlyName { get; set; }
        public string DiskPath { get; set; }
        public string DsFriendlyName { get; set; }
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
        /// <summary>
        /// Held as interface references, unlike the typed collections above, so any IAssignee
        /// implementation can be stored.
        /// </summary>
        public List<IAssignee> Assignees { get; set; }
        /// <summary>
        /// Null when no FlexAppPackage is attached; the value comes only from the package and
        /// anything assigned is discarded.
        /// </summary>
        public System.DateTime? DateCreated
        {
            get => FlexAppPackage?.DateCreated;
            set { } // surpress the serializer errors without the expense of extra properties
        }
        public System.DateTime? DateLastModified
        {
            get => FlexAppPackage?.DateLastModified;
            set { } // surpress the serializer errors without the expense of extra properties
        }
        public FlexAppPackageLiteProxy FlexAppPackage { get; set; }
        /// <summary>
        /// Falls back to 0 when FlexAppPackage is null, so a disk without a package reports zero
        /// bytes rather than null.
        /// </summary>
        public long FlexAppPackageActualSizeInBytes => FlexAppPackage?.ActualSizeInBytes ?? 0;
    }
}
