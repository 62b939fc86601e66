/*
 * Holds one switch for application report caching. Save raises SaveRequested with the requested
 * key and then Saved with null arguments, and subscribers do the actual storing.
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

    public class ReportSettings : IReportSettings
    {

        [GlobalSetting]
        public bool EnableApplicationReportCaching { get; set; }
        /// <summary>
        /// If a SaveRequested handler throws, Saved is not raised.
        /// </summary>
        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }
        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;
    }
}
