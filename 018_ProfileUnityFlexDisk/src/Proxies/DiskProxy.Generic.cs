/*
 * Defines the disk record generically over its VM, mount, link and mirror element types. The
 * concrete DiskProxy fixes these to proxy classes, while the interface contract is still met. All
 * properties are plain settable fields with no logic.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    /// <summary>
    /// The constraints let a closed type expose concrete element types, such as DiskProxy's
    /// VirtualMachineProxy, while still satisfying IDisk.
    /// </summary>
    public class DiskProxy<TVirtualMachine, TMount, TLink, TDiskMirror> :
        IDisk<TVirtualMachine, TMount, TLink, TDiskMirror>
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
        /// <summary>
        /// HostVm and HostVmId are set independently, and nothing here keeps the id equal to the
        /// object's Id.
        /// </summary>
        public TVirtualMachine HostVm { get; set; }
        public string HostVmId { get; set; }
        public string Id { get; set; }
        public bool InUse { get; set; }
        public int IopsLimit { get; set; }
        public string Label { get; set; }
        public string LastStatus { get; set; }
        /// <summary>
        /// LinkCount is a separate field and is not derived from Links, so the two can disagree.
        /// </summary>
        public int LinkCount { get; set; }
        public IEnumerable<TLink> Links { get; set; }
        public bool Locked { get; set; }
        public IEnumerable<TDiskMirror> MirroredDatastores { get; set; }
        public string MountPath { get; set; }
        public IEnumerable<TMount> Mounts { get; set; }
        public string ParentId { get; set; }
        /// <summary>
        /// A whole-number size stored in a long, so fractional gigabytes cannot be represented.
        /// </summary>
        public long SizeGB { get; set; }
        public string Tag { get; set; }
        public bool Template { get; set; }
        public bool Thin { get; set; }
        public bool Udd { get; set; }
        public string VirtualCenterHost { get; set; }
        public string VirtualCenterId { get; set; }
        public bool Writable { get; set; }
    }
}
