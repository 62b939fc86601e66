/*
 * Holds a client id and the identifiers and display names for a subscription, resource group, host
 * pool and location, each a plain global-setting string with no default or validation, so any of
 * them may be null until assigned.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Enums;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Setting
{
    public class AvdAppAttachSettings : IAvdAppAttachSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        [GlobalSetting]
        public string ClientId { get; set; }

        [GlobalSetting]
        public string SubscriptionId { get; set; }

        [GlobalSetting]
        public string SubscriptionDisplayName { get; set; }

        [GlobalSetting]
        public string ResourceGroupName { get; set; }

        [GlobalSetting]
        public string HostPoolId { get; set; }

        [GlobalSetting]
        public string HostPoolName { get; set; }

        [GlobalSetting]
        public string LocationName { get; set; }

        [GlobalSetting]
        public string LocationDisplayName { get; set; }

        /// <summary>
        /// Raises SaveRequested carrying the key name and custom key name, then Saved with null
        /// event data; handlers run synchronously in that order, and nothing is stored if no one
        /// subscribes.
        /// </summary>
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
