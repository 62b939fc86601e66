/*
 * Settings for one profile disk group: its group assignments, primary and secondary paths, size in
 * gigabytes, disk type, and compression and multi-session flags. The generic form lets an
 * implementation choose the list type for Assignments; the non-generic form fixes it to
 * IList<IProfileDiskGroup>.
 */
using ProfileUnity.Public.Enums;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.ProfileDisk
{
    public interface IProfileDiskGroupSettings<TProfileDiskGroup> where TProfileDiskGroup : IList<IProfileDiskGroup>
    {
        TProfileDiskGroup Assignments { get; set; }
        bool EnableCompression { get; set; }
        bool EnableMultiSession { get; set; }
        string Path { get; set; }
        string SecondaryPath { get; set; }
        int SizeInGb { get; set; }
        VirtualDiskType Type { get; set; }
    }

    public interface IProfileDiskGroupSettings : IProfileDiskGroupSettings<IList<IProfileDiskGroup>>
    {
    }
}
