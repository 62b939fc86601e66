/*
 * Holds the inventory purge settings: whether purging runs automatically and how many days of data
 * are kept. The defaults are true and 30. Save does not store anything itself. It raises
 * SaveRequested with the key to store, then Saved.
 */
using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Setting
{
    public class InventoryProuSettings : IInventoryProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public bool AutoPurge
        {
            get => _autoPurge;
            set
            {
                if (_autoPurge.Equals(value)) return;

                _autoPurge = value;
            }
        }

        [GlobalSetting]
        public uint DaysToKeep
        {
            get => _daysToKeep;
            set
            {
                ValidateInventoryDaysToKeep(value);
                _daysToKeep = value;
            }
        }

        [GlobalSetting]
        public void ValidateInventoryDaysToKeep(object value)
        {
            if (!(value is uint)) throw new InvalidConfigurationValueException("DaysToKeep", value);
        }

        /// <summary>
        /// SaveRequested is raised before Saved, so handlers of Saved run after the owner has
        /// handled the write request.
        /// </summary>
        public void Save(Public.Enums.DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        private bool _autoPurge = true;
        private uint _daysToKeep = 30;
    }
}
