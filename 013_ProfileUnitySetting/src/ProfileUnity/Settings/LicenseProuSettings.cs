/*
 * Holds license settings: an activation key and a days-to-keep count defaulting to 120, both
 * global settings. Save raises SaveRequested with the key names, then Saved with null event data.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Enums;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Settings
{
    public class LicenseProuSettings : ILicenseProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public uint DaysToKeep { get; set; } = 120;

        [GlobalSetting]
        public string ActivationKey { get; set; }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }
    }
}
