/*
 * Describes a FlexDisk task, such as one returned by a disk create or delete, with its progress,
 * status, timing and cancel request.
 */
using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IFlexDiskTask
    {
        System.DateTime CompleteTime { get; set; }

        bool CancelRequested { get; set; }

        string Description { get; set; }

        int Id { get; set; }

        string LastStatus { get; set; }

        int ProgressPercent { get; set; }

        string Result { get; set; }

        System.DateTime StartTime { get; set; }
    }
}
