/*
 * Exposes a FlexApp UIA setting read-only: storage and mount options, playback options and virtual
 * disk options. All of them pass through unchanged from the wrapped entity, and filter support is
 * inherited from the filtered base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FlexAppUiaProxy : FilteredConfigurationSettingProxy
    {
        private readonly FlexAppUia _flexAppUia;

        public FlexAppUiaProxy(FlexAppUia flexAppUia)
            : base(flexAppUia)
        {
            _flexAppUia = flexAppUia;
        }

        public FlexAppStorageType StorageType => _flexAppUia.StorageType;

        public DiskMountLocationType MountLocation => _flexAppUia.MountLocation;

        /// <summary>
        /// Unlike DriveMappingProxy.DriveLetter, which is a string, this is a DriveLetterType
        /// value.
        /// </summary>
        public DriveLetterType DriveLetter => _flexAppUia.DriveLetter;

        public string MountPath => _flexAppUia.MountPath;

        public string RootFolder => _flexAppUia.RootFolder;

        public FlexAppPlaybackType Playback => _flexAppUia.Playback;

        public bool ReversePlay => _flexAppUia.ReversePlay;

        public string VhdPath => _flexAppUia.VhdPath;

        public int VhdSizeInGb => _flexAppUia.VhdSizeInGb;

        public bool EnableVhdCompression => _flexAppUia.EnableVhdCompression;

        public VirtualDiskType VhdType => _flexAppUia.VhdType;

        public bool ReportAnonymousStats => _flexAppUia.ReportAnonymousStats;
    }
}
