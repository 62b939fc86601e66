/*
 * Holds how many configuration revisions to keep, five by default, and leaves saving to
 * subscribers of SaveRequested and Saved.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using EventArgs = ProfileUnity.Public.EventArgs;


using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{

    public class RetentionProuSettings : IRetentionProuSettings
    {
        /// <summary>
        /// Has no range check, so zero or negative values are stored as given.
        /// </summary>
        [GlobalSetting]
        public int ConfigurationRevisionsToKeep { get; set; } = 5;

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;
    }
}
