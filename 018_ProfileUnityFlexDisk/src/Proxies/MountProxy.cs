/*
 * Describes one mount of a disk on a VM: the VM's references, the link, the mount identity and
 * time, and the disk, user, pool and application involved.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class MountProxy : IMount
    {
        public string VmMoRef { get; set; }
        public string VmViewUuid { get; set; }
        public string LinkId { get; set; }
        public string MountSid { get; set; }
        /// <summary>
        /// A DateTime left unset reads as DateTime.MinValue.
        /// </summary>
        public DateTime MountTime { get; set; }
        public string DiskId { get; set; }
        public string DiskPath { get; set; }
        public string DiskTag { get; set; }
        public string UserName { get; set; }
        public string VmName { get; set; }
        public string MountPool { get; set; }
        public string Id { get; set; }
        public string ApplicationName { get; set; }
    }
}
