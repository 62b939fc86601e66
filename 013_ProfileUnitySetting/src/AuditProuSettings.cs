/*
 * Holds the audit settings: how many days of audit data to keep (default 120) and whether auditing
 * is enabled (default true), both marked as global settings. Save raises SaveRequested with the
 * key names and then Saved, leaving the actual storage to subscribers.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Enums;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Setting
{
    public class AuditProuSettings : IAuditProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        private bool _enable = true;

        [GlobalSetting]
        public uint DaysToKeep { get; set; } = 120;

        [GlobalSetting]
        public bool Enable
        {
            get => _enable;
            set
            {
                // Assigning the current value returns early, so the field is written only on a
                // real change.
                if (_enable.Equals(value))
                {
                    return;
                }

                _enable = value;
            }
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs
            {
                DatabaseKeyName = keyName,
                CustomKeyName = customKeyName
            });

            Saved?.Invoke(this, null);
        }
    }
}
