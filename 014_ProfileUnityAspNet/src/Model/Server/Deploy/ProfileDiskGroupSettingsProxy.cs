/*
 * Holds one profile-disk group's settings, implementing both the plain and the generic settings
 * interface. The concrete Assignments list holds ProfileDiskGroupProxy items. The generic
 * interface sees the same data through a converting property.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.ProfileDisk;

namespace ProfileUnity.AspNet.Model.Server.Deploy
{
    public class ProfileDiskGroupSettingsProxy : IProfileDiskGroupSettings, IProfileDiskGroupSettings<IList<IProfileDiskGroup>>
    {
        /// <summary>
        /// The getter builds a new list on every call, so adding to what it returns leaves
        /// Assignments unchanged. The setter replaces the whole list with MapTo results.
        /// </summary>
        IList<IProfileDiskGroup> IProfileDiskGroupSettings<IList<IProfileDiskGroup>>.Assignments
        {
            get => Assignments.Cast<IProfileDiskGroup>().ToList();
            set => Assignments = value.Select(n => n.MapTo<ProfileDiskGroupProxy>()).ToList();
        }

        /// <summary>
        /// Starting empty lets the interface getter's Cast work on a fresh instance; a null
        /// assigned here would make that getter throw.
        /// </summary>
        public List<ProfileDiskGroupProxy> Assignments { get; set; } = new List<ProfileDiskGroupProxy>();
        public bool EnableCompression { get; set; }
        public bool EnableMultiSession { get; set; }
        public string Path { get; set; }
        public string SecondaryPath { get; set; }
        public int SizeInGb { get; set; }
        public VirtualDiskType Type { get; set; }
    }
}
