/*
 * Saveable profile disk settings: a deployment path with an overwrite flag, the per-group settings
 * and the storage type. As with the group settings, the generic form leaves the list type to the
 * implementation, and the non-generic form fixes it to IList<IProfileDiskGroupSettings>.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IProfileDiskProuSettings<TProfileDiskGroup> : IProuSettings
    , ISaveSettings
        where TProfileDiskGroup : IList<IProfileDiskGroupSettings>
    {
        string DeploymentPath { get; set; }

        /// <summary>
        /// Each entry is an IProfileDiskGroupSettings that carries its own assignments, paths, size
        /// and disk type.
        /// </summary>
        TProfileDiskGroup GroupSettings { get; set; }

        bool OverwriteOnDeploy { get; set; }

#pragma warning disable CS0108, CS0114 // Member hides inherited member; missing new keyword
        ProfileDiskStorageType StorageType { get; set; }
#pragma warning restore CS0108, CS0114 // Member hides inherited member; missing new keyword

    }

    public interface IProfileDiskProuSettings : IProfileDiskProuSettings<IList<IProfileDiskGroupSettings>>
    {
    }
}
