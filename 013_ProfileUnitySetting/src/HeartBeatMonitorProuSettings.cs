/*
 * Holds the heartbeat interval in milliseconds as a global setting, defaulting to 30 * 1000 =
 * 30000 ms, or 30 seconds. Save raises SaveRequested and then Saved for subscribers to persist.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Enums;
using System;

namespace ProfileUnity.Setting
{
    public class HeartBeatMonitorProuSettings : IHeartBeatMonitorProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public long IntervalInMs { get; set; } = 30 * 1000;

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
