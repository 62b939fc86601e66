/*
 * Exposes a VirtualDisk module entity's drive, mount, storage and size settings as read-only
 * properties that read the entity on each access. The entity is also passed to
 * FilteredConfigurationSettingProxy's constructor.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class VirtualDiskProxy : FilteredConfigurationSettingProxy
    {
        /// <summary>
        /// Assigned only in the constructor; getters dereference it without a null check.
        /// </summary>
        private readonly VirtualDisk _virtualDisk;

        public DriveLetterType DriveLetter { get { return _virtualDisk.DriveLetter; } }

        public bool EnableCompression { get { return _virtualDisk.EnableCompression; } }

        public string Label { get { return _virtualDisk.Label; } }

        public DiskMountLocationType MountLocation { get { return _virtualDisk.MountLocation; } }

        public string MountPath { get { return _virtualDisk.MountPath; } }

        public bool Multisession { get { return _virtualDisk.Multisession; } }

        public string Path { get { return _virtualDisk.Path; } }

        /// <summary>
        /// Passed through unchanged; no bounds are applied to the size.
        /// </summary>
        public int SizeInGb { get { return _virtualDisk.SizeInGb; } }

        public VirtualDiskStorageType StorageType { get { return _virtualDisk.StorageType; } }

        public VirtualDiskType Type { get { return _virtualDisk.Type; } }

        public VirtualDiskProxy(VirtualDisk virtualDisk) : base(virtualDisk)
        {
            _virtualDisk = virtualDisk;
        }

    }
}
