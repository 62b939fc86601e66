/*
 * Holds profile disk deployment settings and the list of disk group configurations, which Save
 * hands to subscribers of SaveRequested and Saved. GroupSettings is filled lazily, so a new
 * instance, or one whose list was set to null, reads back one default group. The interface view
 * exposes the same groups as interface items and maps assigned values back into
 * ProfileDiskGroupSettings.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;

using EventArgs = ProfileUnity.Public.EventArgs;
using static ProfileUnity.Public.Utility.EnvironmentUtility;

using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using ProfileUnity.Public.Interfaces;

namespace ProfileUnity.Setting
{
    public class ProfileDiskProuSettings : IProfileDiskProuSettings, IProfileDiskProuSettings<IList<Public.Interfaces.ProfileDisk.IProfileDiskGroupSettings>>
    {
        private List<ProfileDiskGroupSettings> _groupSettings;

        [GlobalSetting]
        public List<ProfileDiskGroupSettings> GroupSettings
        {
            // On a read while the field is null, this creates one group with SizeInGb 20, empty
            // paths and no assignments, then keeps it. Assigning null brings that default back on
            // the next read.
            get => _groupSettings ?? (_groupSettings = new List<ProfileDiskGroupSettings> {
                new ProfileDiskGroupSettings { SizeInGb = 20, Path = string.Empty, SecondaryPath = string.Empty, Assignments = new List<ProfileDiskGroup>() }
            });
            set => _groupSettings = value;
        }

        [GlobalSetting]
        public bool MultiSession { get; set; }

        [GlobalSetting]
        public bool OverwriteOnDeploy { get; set; }

        /// <summary>
        /// Computed once at construction as a UNC path under the domain. For a domain name DOMAIN
        /// on Windows this gives \\DOMAIN\netlogon\ProfileUnity.
        /// </summary>
        [GlobalSetting]
        public string DeploymentPath { get; set; } = Path.Combine($"\\\\{DomainName}", "netlogon", "ProfileUnity");

        [GlobalSetting]
        public ProfileDiskStorageType StorageType { get; set; }

        /// <summary>
        /// JsonIgnore means only the concrete GroupSettings is written. Reading this view triggers
        /// the same lazy default.
        /// </summary>
        [JsonIgnore]
        IList<Public.Interfaces.ProfileDisk.IProfileDiskGroupSettings> IProfileDiskProuSettings<IList<Public.Interfaces.ProfileDisk.IProfileDiskGroupSettings>>.GroupSettings
        {
            get => GroupSettings.Cast<Public.Interfaces.ProfileDisk.IProfileDiskGroupSettings>().ToList();
            set => GroupSettings = value.Select(n => n.MapTo<ProfileDiskGroupSettings>()).ToList();
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // Saved is raised with null args, only after every SaveRequested handler has returned.
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;
    }
}
