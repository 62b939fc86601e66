/*
 * Holds the account used for role lookups and how often the user role cache reloads, every 60
 * minutes by default. The password is kept encrypted in Password: SetPassword encrypts it and
 * GetPassword decrypts it, so Password should only ever hold ciphertext. Save passes persistence
 * to subscribers of SaveRequested and then Saved.
 */
using System;
using System.Text.Json;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Extensions;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;

using EventArgs = ProfileUnity.Public.EventArgs;

using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{
    public class RoleProuSettings : IRoleProuSettings
    {

        [GlobalSetting]
        public string Password { get; set; } = "";

        [GlobalSetting]
        public string Username { get; set; } = "";

        [GlobalSetting]
        public int UserRoleCacheReloadTimeInMinutes { get; set; } = 60;

        public string GetPassword()
        {
            return Password.AesDecrypt();
        }

        public void SetPassword(string password)
        {
            // Empty input stores "" instead of encrypting an empty string.
            Password = password.IsEmpty() ? "" : password.AesEncrypt();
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
