/*
 * Describes one profile disk configuration: primary and secondary paths, size, disk type,
 * compression and multi-session flags, and the groups it is assigned to. It has no Save or events
 * and is held as an item of ProfileDiskProuSettings.GroupSettings.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using EventArgs = ProfileUnity.Public.EventArgs;


using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.ProfileDisk;
using System.Linq;

namespace ProfileUnity.Setting
{

    public class ProfileDiskGroupSettings : IProfileDiskGroupSettings, IProfileDiskGroupSettings<IList<IProfileDiskGroup>>
    {

        IList<IProfileDiskGroup> IProfileDiskGroupSettings<IList<IProfileDiskGroup>>.Assignments
        {
            // Get returns a new list of the same group objects, so adding to it does not change
            // Assignments. Set replaces the list with the values mapped to ProfileDiskGroup.
            get => Assignments.Cast<IProfileDiskGroup>().ToList();
            set => Assignments = value.Select(n => n.MapTo<ProfileDiskGroup>()).ToList();
        }

        [GlobalSetting]
        public bool EnableCompression { get; set; }

        [GlobalSetting]
        public bool EnableMultiSession { get; set; }

        [GlobalSetting]
        public string Path { get; set; }

        [GlobalSetting]
        public string SecondaryPath { get; set; }

        [GlobalSetting]
        public int SizeInGb { get; set; }

        [GlobalSetting]
        public VirtualDiskType Type { get; set; }
        /// <summary>
        /// Starts empty rather than null. SizeInGb starts at zero in this class, while
        /// ProfileDiskProuSettings seeds its default group with 20.
        /// </summary>
        [GlobalSetting]
        public List<ProfileDiskGroup> Assignments { get; set; } = new List<ProfileDiskGroup>();

    }
}
