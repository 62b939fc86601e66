/*
 * Saveable email settings: an enable flag, SMTP host, port, credentials, SSL and timeout values,
 * sender details, a subject prefix and the notification lists. Lists is get-only, so callers
 * change it through SetList, ClearList and RemoveFromList. The SMTP password has a Get/Set method
 * pair beside its property, and the non-generic form fixes the list entry type to
 * INotificationList.
 */
#region

using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Notification;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface INotificationProuSettings<TNotificationList> : IProuSettings, ISaveSettings
    {
        bool Enable { get; set; }
        IList<TNotificationList> Lists { get; }
        bool RequireSsl { get; set; }
        string SenderEmail { get; set; }
        string SenderName { get; set; }
        string SmtpHost { get; set; }
        string SmtpPassword { get; set; }
        int SmtpPort { get; set; }
        string SmtpUsername { get; set; }
        string SubjectPrefix { get; set; }
        int TimeoutInSeconds { get; set; }
        string GetSmtpPassword();
        void SetSmtpPassword(string password);
        /// <summary>
        /// Because of params, a caller can pass any number of lists, including none, which arrives
        /// as an empty array.
        /// </summary>
        void SetList(params TNotificationList[] notificationList);
        void ClearList();
        void RemoveFromList(string id);
    }

    public interface INotificationProuSettings : INotificationProuSettings<INotificationList>
    {
    }
}
