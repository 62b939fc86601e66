/*
 * Describes one server-side task, with its timing, progress, status, result and cancel flag. The
 * Disk and Mirror delete calls return this type.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class FlexDiskTask : IFlexDiskTask
    {
        public DateTime CompleteTime { get; set; }
        public bool CancelRequested { get; set; }
        public string Description { get; set; }
        public int Id { get; set; }
        public string LastStatus { get; set; }
        public int ProgressPercent { get; set; }
        public string Result { get; set; }
        public DateTime StartTime { get; set; }
    }
}
