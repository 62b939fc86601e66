/*
 * Records one mount of a disk on a virtual machine: disk id, tag and path, VM reference, view UUID
 * and name, user and SID, link, pool, application and mount time.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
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
