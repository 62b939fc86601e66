/*
 * Holds two global licensing settings, and on Save hands persistence to event subscribers instead
 * of writing anything itself.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Licensing
{
    public class LicenseProuSettings : ILicenseProuSettings
    {
        [GlobalSetting]
        public string ActivationKey { get; set; }

        [GlobalSetting]
        public uint DaysToKeep { get; set; } = 120;

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // Subscribers to SaveRequested receive the key names to store under, and Saved is
            // raised only after those handlers return, with null arguments.
            SaveRequested?.Invoke(this, new Public.EventArgs.DatabaseKeyValueEventArgs
            {
                DatabaseKeyName = keyName,
                CustomKeyName = customKeyName
            });

            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<Public.EventArgs.DatabaseKeyValueEventArgs> SaveRequested;
    }
}
