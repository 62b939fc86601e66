/*
 * Holds the list of path override entries and passes saving to event subscribers through Save.
 * Callers that use the interface get a fresh list of the same objects. Assigning through the
 * interface maps each entry to a PathOverrideSetting and replaces the whole list.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;
using System.Linq;
using EventArgs = ProfileUnity.Public.EventArgs;

using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{

    public class PathOverrideProuSettings : IPathOverrideProuSettings, IPathOverrideSettingsList<IList<IPathOverrideSetting>>
    {

        [GlobalSetting]
        public List<PathOverrideSetting> OverrideSettings { get; set; } = new List<PathOverrideSetting>();

        IList<IPathOverrideSetting> IPathOverrideSettingsList<IList<IPathOverrideSetting>>.OverrideSettings
        {
            // Builds a new list on each get, so adding or removing through it leaves
            // OverrideSettings unchanged, while the item objects are shared.
            get => OverrideSettings.Cast<IPathOverrideSetting>().ToList();
            // Replaces the list rather than merging into it. A null value makes Select throw
            // ArgumentNullException.
            set => OverrideSettings = value.Select(n => n.MapTo<PathOverrideSetting>()).ToList();
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;
    }
}
