/*
 * Describes a FlexApp layer setting backed by a virtual disk. It records where the disk lives and
 * how it is sized, typed, compressed and mounted, plus the storage type and playback options.
 * SameAs compares these field by field.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class FlexAppUia : FilteredConfigurationSetting, ISameAs<FlexAppUia>
    {
        public DriveLetterType DriveLetter { get; set; } 
        public bool EnableVhdCompression { get; set; }
        public DiskMountLocationType MountLocation { get; set; }
        public string MountPath { get; set; }
        public FlexAppPlaybackType Playback { get; set; }
        public bool ReportAnonymousStats { get; set; }
        public bool ReversePlay { get; set; }
        public string RootFolder { get; set; }
        public FlexAppStorageType StorageType { get; set; }
        public string VhdPath { get; set; }
        /// <summary>
        /// The size is a whole number of gigabytes and is compared exactly, so 10 and 11 are
        /// different settings.
        /// </summary>
        public int VhdSizeInGb { get; set; }
        public VirtualDiskType VhdType { get; set; }

        /// <summary>
        /// All twelve own fields must match before the base chain checks filter, FilterId,
        /// description, sequence and disabled. MountPath and VhdPath compare as case-sensitive
        /// strings.
        /// </summary>
        public bool SameAs(FlexAppUia o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return DriveLetter == o.DriveLetter &&
                   EnableVhdCompression == o.EnableVhdCompression &&
                   MountLocation == o.MountLocation &&
                   MountPath == o.MountPath &&
                   Playback == o.Playback &&
                   ReportAnonymousStats == o.ReportAnonymousStats &&
                   ReversePlay == o.ReversePlay &&
                   RootFolder == o.RootFolder &&
                   StorageType == o.StorageType &&
                   VhdPath == o.VhdPath &&
                   VhdSizeInGb == o.VhdSizeInGb &&
                   VhdType == o.VhdType &&
                   base.SameAs(o);
        }
    }
}
