/*
 * Getter-only view over a virtual disk entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps its own reference. Each property forwards the
 * same-named member when read. That covers drive letter, mount settings, path, size, storage and
 * disk type, with no conversion or cross-checking.
 */
using System;
using ProfileUnity.Public.Enums;
using vd = ProfileUnity.Public.Entities.Modules.VirtualDisk;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class VirtualDiskProxy : FilteredConfigurationSettingProxy
    {
        public VirtualDiskProxy(vd virtualDisk)
            : base(virtualDisk)
        {
            _virtualDisk = virtualDisk;
        }

        /// <summary>
        /// Assigned once in the constructor and read by every property.
        /// </summary>
        private readonly vd _virtualDisk;

        public DriveLetterType DriveLetter
        {
            get
            {
                return _virtualDisk.DriveLetter;
            }
        }

        public Boolean EnableCompression
        {
            get
            {
                return _virtualDisk.EnableCompression;
            }
        }

        public String Label
        {
            get
            {
                return _virtualDisk.Label;
            }
        }

        /// <summary>
        /// MountLocation, MountPath and DriveLetter are read separately. Nothing here checks
        /// MountPath against MountLocation or DriveLetter.
        /// </summary>
        public DiskMountLocationType MountLocation
        {
            get
            {
                return _virtualDisk.MountLocation;
            }
        }

        public String MountPath
        {
            get
            {
                return _virtualDisk.MountPath;
            }
        }

        public Boolean Multisession
        {
            get
            {
                return _virtualDisk.Multisession;
            }
        }

        public String Path
        {
            get
            {
                return _virtualDisk.Path;
            }
        }

        /// <summary>
        /// An Int32 gigabyte count passed through as stored, with no conversion to bytes.
        /// </summary>
        public Int32 SizeInGb
        {
            get
            {
                return _virtualDisk.SizeInGb;
            }
        }

        public VirtualDiskStorageType StorageType
        {
            get
            {
                return _virtualDisk.StorageType;
            }
        }

        public VirtualDiskType Type
        {
            get
            {
                return _virtualDisk.Type;
            }
        }
    }
}
