/*
 * Settable record of one mount, tying a disk id, tag and path to a virtual machine, user and link.
 * MountTime is a non-nullable DateTime, so an unset mount reports DateTime.MinValue rather than
 * null.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;
using System;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    public class Mount : IMount
    {
        public string DiskTag { get; set; }
        public string VmMoRef { get; set; }
        public string VmViewUuid { get; set; }
        public string LinkId { get; set; }
        public string MountSid { get; set; }
        public DateTime MountTime { get; set; }
        public string DiskId { get; set; }
        public string DiskPath { get; set; }
        public string UserName { get; set; }
        public string VmName { get; set; }
        public string MountPool { get; set; }
        public string Id { get; set; }
        public string ApplicationName { get; set; }
    }
}
