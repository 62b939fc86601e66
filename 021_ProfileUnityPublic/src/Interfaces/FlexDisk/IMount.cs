/*
 * Describes one active mount of a disk on a virtual machine, tying the disk, its path and link to
 * the VM, the user, the pool and the mount time.
 */
using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IMount
    /// </summary>
    public interface IMount
    {
        string VmMoRef { get; set; }

        string VmViewUuid { get; set; }

        string LinkId { get; set; }

        string MountSid { get; set; }
        
        DateTime MountTime { get; set; }

        string DiskId { get; set; }

        string DiskPath { get; set; }

        string UserName { get; set; }
        
        string VmName { get; set; }
        
        string MountPool { get; set; }
        
        string Id { get; set; }
        
        string ApplicationName { get; set; }
    }
}
