/*
 * Holds the usage reporting switch, the time of the last post and the target address, and passes
 * saving to event subscribers through Save. Enable starts as true, and RemoteUrl falls back to a
 * built-in constant whenever no address has been set.
 */
using System;
using System.Text.Json.Serialization;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using EventArgs = ProfileUnity.Public.EventArgs;

using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{
    public class RemoteProuSettings : IRemoteProuSettings
    {
        private const string REMOTE_URL = "https://usage-stats.example/";

        /// <summary>
        /// Holds DateTime.MinValue until it is assigned.
        /// </summary>
        [GlobalSetting]
        public DateTime LastPost { get; set; }

        [GlobalSetting]
        public bool Enable { get; set; } = true;

        private string _remoteUrl;
        /// <summary>
        /// Not serialized, so a value set here lasts only for this instance, and an empty value
        /// reads back as REMOTE_URL.
        /// </summary>
        [JsonIgnore]
        public string RemoteUrl
        {
            get => !_remoteUrl.IsEmpty() ? _remoteUrl : REMOTE_URL;
            set => _remoteUrl = value;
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
