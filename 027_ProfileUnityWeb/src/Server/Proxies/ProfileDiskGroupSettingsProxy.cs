/*
 * Settings for one profile disk group: its group assignments plus compression, multi-session,
 * path, secondary path, size and disk type. The class exposes its assignments in two ways, a
 * concrete list of ProfileDiskGroupProxy for serializers and a generic interface view that
 * converts between that list and IProfileDiskGroup items.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.ProfileDisk;

namespace ProfileUnity.Web.Server.Proxies
{
    public class ProfileDiskGroupSettingsProxy : IProfileDiskGroupSettings,
        IProfileDiskGroupSettings<IList<IProfileDiskGroup>>
    {
        /// <summary>
        /// Starts as an empty list so the interface getter works on a new instance without a null
        /// check.
        /// </summary>
        public List<ProfileDiskGroupProxy> Assignments { get; set; } = new List<ProfileDiskGroupProxy>();

        IList<IProfileDiskGroup> IProfileDiskGroupSettings<IList<IProfileDiskGroup>>.Assignments
        {
            // Builds a new list on each call, so adding to or removing from the returned list
            // leaves Assignments unchanged; to change assignments, use the setter.
            get => Assignments.Cast<IProfileDiskGroup>().ToList();
            set
            {
                // Replaces the whole list with MapTo results, one per incoming item, so later
                // changes to the caller's list do not reach this object.
                Assignments = value
                    .Select(n => n.MapTo<ProfileDiskGroupProxy>())
                    .ToList();
            }
        }

        public bool EnableCompression { get; set; }
        public bool EnableMultiSession { get; set; }
        public string Path { get; set; }
        public string SecondaryPath { get; set; }
        public int SizeInGb { get; set; }
        public VirtualDiskType Type { get; set; }
    }
}
