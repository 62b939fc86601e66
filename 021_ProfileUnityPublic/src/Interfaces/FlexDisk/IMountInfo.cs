/*
 * Carries the total count of active mounts from the mount info query.
 */
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public interface IMountInfo
    {
        int TotalCount { get; set; }
    }
}
