using ProfileUnity.Public.Enums;
using System;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Virtual Disk settings.
    /// </summary>
    public class VirtualDisk : FilteredConfigurationSetting, ISameAs<VirtualDisk>
    {
        /// <summary>
        ///     Gets or sets the drive letter.
        /// </summary>
        /// <value>The drive letter.</value>
        public DriveLetterType DriveLetter { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to enable NTFS compression on the local cache.
        /// </summary>
        /// <value><c>true</c> if to enable NTFS compression on the local cache; otherwise, <c>false</c>.</value>
        public bool EnableCompression { get; set; }

        /// <summary>
        ///     Gets or sets the label.
        /// </summary>
        /// <value>The label.</value>
        public string Label { get; set; }

        /// <summary>
        ///     Gets or sets the location to mount the virtual disk.
        /// </summary>
        /// <value>The mount location.</value>
        public DiskMountLocationType MountLocation { get; set; }

        /// <summary>
        ///     Gets or sets the existing path to mount.
        /// </summary>
        /// <value>The mount path.</value>
        public string MountPath { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether multiple sessions can use the virtual disk at the same time.
        /// </summary>
        /// <value><c>true</c> for multiple sessions; otherwise, <c>false</c> for single sessions.</value>
        public bool Multisession { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath to the virtual disk storage location (either file's location or network location).
        /// </summary>
        /// <value>The path.</value>
        public string Path { get; set; }

        /// <summary>
        ///     Gets or sets the size of the virtual disk in gigabytes.
        /// </summary>
        /// <value>The size in gigabytes.</value>
        public int SizeInGb { get; set; }

        /// <summary>
        ///     Gets or sets the type of the virtual disk storage.
        /// </summary>
        /// <value>The type of the storage.</value>
        public VirtualDiskStorageType StorageType { get; set; }

        /// <summary>
        ///     Gets or sets the type of virtual disk.
        /// </summary>
        /// <value>The type.</value>
        public VirtualDiskType Type { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(VirtualDisk o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // MountPath and DriveLetter are both compared whichever MountLocation is chosen, so an
            // unused one still counts as a difference.
            return DriveLetter == o.DriveLetter &&
                   EnableCompression == o.EnableCompression &&
                   Label == o.Label &&
                   MountLocation == o.MountLocation &&
                   MountPath == o.MountPath &&
                   Multisession == o.Multisession &&
                   Path == o.Path &&
                   SizeInGb == o.SizeInGb &&
                   StorageType == o.StorageType &&
                   Type == o.Type &&
                   base.SameAs(o);
        }
    }
}
