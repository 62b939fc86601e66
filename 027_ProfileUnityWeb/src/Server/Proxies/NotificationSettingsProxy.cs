/*
 * Email notification settings: the enable flag, recipient lists, SMTP host, port and credentials,
 * the SSL requirement, sender identity, subject prefix and a timeout.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Server.Proxies
{
    public class NotificationSettingsProxy
    {
        public bool Enable { get; set; }
        public List<NotificationListProxy> Lists { get; set; }
        public bool RequireSsl { get; set; }
        public string SenderEmail { get; set; }
        public string SenderName { get; set; }
        public string SmtpHost { get; set; }
        public string SmtpPassword { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUsername { get; set; }
        public string SubjectPrefix { get; set; }
        /// <summary>
        /// Counted in seconds, as the name states.
        /// </summary>
        public int TimeoutInSeconds { get; set; }
    }
}
