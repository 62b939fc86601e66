/*
 * Describes a database backup schedule entirely as strings. It holds a trigger and time, one field
 * per weekday and per month, a combined Days value, actions, a root folder and cloud credentials.
 * Because even the day and month selections are text, any conversion to flags or numbers happens
 * wherever this proxy is read.
 */
namespace ProfileUnity.AspNet.Model.Server.Database
{
    public class DatabaseBackupScheduleProxy
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Trigger { get; set; }
        public string Time { get; set; }

        /// <summary>
        /// One string per weekday, so each day's selection is stored and sent separately.
        /// </summary>
        public string Sunday { get; set; }
        public string Monday { get; set; }
        public string Tuesday { get; set; }
        public string Wednesday { get; set; }
        public string Thursday { get; set; }
        public string Friday { get; set; }
        public string Saturday { get; set; }
        /// <summary>
        /// Days sits beside the seven weekday fields, and nothing in this class keeps the two
        /// consistent.
        /// </summary>
        public string Days { get; set; }

        public string January { get; set; }
        public string February { get; set; }
        public string March { get; set; }
        public string April { get; set; }
        public string May { get; set; }
        public string June { get; set; }
        public string July { get; set; }
        public string August { get; set; }
        public string September { get; set; }
        public string October { get; set; }
        public string November { get; set; }
        public string December { get; set; }

        public string Actions { get; set; }
        public string RootFolder { get; set; }

        /// <summary>
        /// A credential id is carried alongside the username and password; this class sets no rule
        /// about which of them applies.
        /// </summary>
        public string CloudUsername { get; set; }
        public string CloudPassword { get; set; }
        public string CloudCredentialId { get; set; }
    }
}
