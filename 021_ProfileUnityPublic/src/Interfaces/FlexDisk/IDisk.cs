/*
 * Describes a FlexDisk disk record: its identity, where it sits by datacenter and datastore, its
 * size and state flags, and the hosting VM, links, mounts and mirrors attached to it. The four
 * type parameters are covariant. A disk built with concrete member types can therefore be passed
 * wherever IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> is expected, as the get and post web
 * calls and ILink.Disk require.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IDisk interface
    /// </summary>
    public interface IDisk<out TVirtualMachine, out TMount, out TLink, out TDiskMirror>
        where TVirtualMachine : IVirtualMachine
        where TMount : IMount
        where TLink : ILink
        where TDiskMirror : IDiskMirror
    {
        string ApplicationName { get; set; }

        int BucketSize { get; set; }
        
        string DataCenterMoRef { get; set; }

        string DataStoreMoRef { get; set; }

        string DcFriendlyName { get; set; }

        string DiskPath { get; set; }

        string DsFriendlyName { get; set; }

        /// <summary>
        /// This is get-only, like every member typed by a type parameter, because an out type
        /// parameter may appear only in output positions.
        /// </summary>
        TVirtualMachine HostVm { get; }

        string HostVmId { get; set; }

        string Id { get; set; }

        bool InUse { get; set; }

        int IopsLimit { get; set; }

        string Label { get; set; }

        string LastStatus { get; set; }

        int LinkCount { get; set; }

        IEnumerable<TLink> Links { get; }
        
        bool Locked { get; set; }

        IEnumerable<TDiskMirror> MirroredDatastores { get; }

        string MountPath { get; set; }

        IEnumerable<TMount> Mounts { get; }

        string ParentId { get; set; }

        long SizeGB { get; set; }

        string Tag { get; set; }

        bool Template { get; set; }

        bool Thin { get; set; }

        bool Udd { get; set; }

        string VirtualCenterHost { get; set; }

        string VirtualCenterId { get; set; }

        bool Writable { get; set; }
    }
}
