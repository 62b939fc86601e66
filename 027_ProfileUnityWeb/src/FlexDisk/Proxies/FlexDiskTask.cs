/*
 * Reports one FlexDisk task: description, start and completion times, progress percentage, last
 * status, result text, and whether cancellation was requested.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class FlexDiskTask : IFlexDiskTask
    {
        /// <summary>
        /// Not nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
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
