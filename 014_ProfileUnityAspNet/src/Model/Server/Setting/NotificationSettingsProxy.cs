using System.Collections.Generic;
using ProfileUnity.AspNet.Model.Notification;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    /// <summary>
    /// SMTP notification settings plus the recipient lists.
    /// </summary>
    public class NotificationSettingsProxy
    {
        public bool Enable { get; set; }
        public List<NotificationListProxy> Lists { get; set; }
        public bool RequireSsl { get; set; }
        public string SenderEmail { get; set; }
        public string SenderName { get; set; }
        public string SmtpHost { get; set; }
        /// <summary>
        /// Sent to the browser as a mask when a password is stored; a new password comes back in
        /// plain text and the mask keeps the stored one.
        /// </summary>
        public string SmtpPassword { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SubjectPrefix { get; set; }
        /// <summary>
        /// Timeout measured in seconds.
        /// </summary>
        public int TimeoutInSeconds { get; set; }
    }
}
