/*
 * Carries the total disk count returned by the disk info query.
 */
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IDiskInfo
    {
        int TotalCount { get; set; }
    }
}
