/*
 * Stores SMTP notification settings and named recipient lists, and Save hands them to subscribers
 * of SaveRequested and Saved. The SMTP password is kept in SmtpPassword only in encrypted form:
 * SetSmtpPassword encrypts it and GetSmtpPassword decrypts it. Recipient lists live in the
 * concrete Lists collection. SetList merges entries by Id, RemoveFromList and ClearList delete
 * them, and the interface view returns a read-only snapshot.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Setting.Properties;

using GARRETEC.Public.Extensions;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Linq;

using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Settings;

using EventArgs = ProfileUnity.Public.EventArgs;

using ProfileUnity.Public.Enums;
using ProfileUnity.Notification;
using System.Text.Json;

namespace ProfileUnity.Setting
{
    public class NotificationProuSettings : INotificationProuSettings, INotificationProuSettings<INotificationList>
    {
        private bool _enable;

        [GlobalSetting]
        public bool Enable
        {
            get => _enable;
            set
            {
                // Assigning the current value returns early, which gives the same result as a
                // plain store.
                if (_enable.Equals(value))
                    return;
                _enable = value;
            }
        }

        [GlobalSetting]
        public List<NotificationList> Lists { get; set; } = new List<NotificationList>();

        [GlobalSetting]
        public string SenderEmail { get; set; } = "";

        [GlobalSetting]
        public string SenderName { get; set; } = "";

        [GlobalSetting]
        public string SmtpHost { get; set; } = "";

        /// <summary>
        /// Holds ciphertext rather than the password. Set it through SetSmtpPassword so that
        /// GetSmtpPassword can decrypt it.
        /// </summary>
        [GlobalSetting]
        public string SmtpPassword { get; set; } = "";

        /// <summary>
        /// SmtpPort and TimeoutInSeconds default to zero, and nothing here checks their range.
        /// </summary>
        [GlobalSetting]
        public int SmtpPort { get; set; }

        [GlobalSetting]
        public string SmtpUsername { get; set; } = "";

        [GlobalSetting]
        public string SubjectPrefix { get; set; } = "";

        [GlobalSetting]
        public bool RequireSsl { get; set; }

        [GlobalSetting]
        public int TimeoutInSeconds { get; set; }

        public string GetSmtpPassword()
        {
            return SmtpPassword.AesDecrypt();
        }

        public void SetSmtpPassword(string password)
        {
            // An empty input stores "" instead of the encryption of an empty string.
            SmtpPassword = password.IsEmpty() ? "" : password.AesEncrypt();
        }

        /// <summary>
        /// Returns a read-only copy of Lists. Adding through it throws NotSupportedException, and
        /// later changes to Lists do not show in an earlier copy. JsonIgnore keeps it out of JSON.
        /// </summary>
        [JsonIgnore]
        IList<INotificationList> INotificationProuSettings<INotificationList>.Lists => Lists.Cast<INotificationList>().ToList().AsReadOnly();

        public void SetList(params INotificationList[] notificationList)
        {
            // Upserts by Id. Example: with a stored list {Id "a", Name "Ops"}, passing {Id "a",
            // Name null, Addresses X} keeps Name "Ops" and sets Addresses to X, even when X is
            // null. An unknown Id is mapped to a new NotificationList and appended. If two inputs
            // in one call share an Id, the first is added and the second updates it.
            foreach (var list in notificationList)
            {
                var n = Lists.FirstOrDefault(p => p.Id == list.Id);
                if (n == null)
                {
                    Lists.Add(list.MapTo<NotificationList>());
                }
                else
                {
                    n.Name = list.Name ?? n.Name;
                    n.Addresses = list.Addresses;
                }
            }
        }
        public void ClearList()
        {
            Lists.Clear();
        }

        public void RemoveFromList(string id)
        {
            // Removes only the first entry with that Id, and a missing Id is ignored.
            var item = Lists.FirstOrDefault(l => l.Id == id);
            if (item != null)
                Lists.Remove(item);
        }


        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // SaveRequested handlers run first. Saved follows with null args and is skipped if one
            // of them throws.
            SaveRequested?.Invoke(this, new EventArgs.DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<EventArgs.DatabaseKeyValueEventArgs> SaveRequested;

    }
}
