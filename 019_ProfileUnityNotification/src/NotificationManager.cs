/*
 * Watches heartbeat summaries while running and emails cluster outage and recovery alerts, and
 * keeps the notification address lists in the settings object. Start subscribes to the heartbeat
 * monitor and Stop unsubscribes and tears down the repeating alert timer. Each summary is checked
 * on its own thread, and a detected fault starts a timer that emails the ClusterOutage list at
 * once and then every five minutes. When a later summary finds the cluster healthy, the timer is
 * destroyed and one recovery email goes out. All mail goes through SendNotificationAsync over
 * MailKit SMTP using the host, port, TLS and credential settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ProfileUnity.Localization;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using MimeKit;
using MailKit.Net.Smtp;
using MailKit.Security;

namespace ProfileUnity.Notification
{
    public class NotificationManager : INotificationManager
    {
        #region Fields
        /// <summary>
        /// Serializes SendClusterDownNotification across the worker threads started per heartbeat
        /// summary, so the down flag and timer are read and replaced by one thread at a time.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards Start and Stop only, separate from _lock, so a lifecycle change does not wait on
        /// an alert being computed.
        /// </summary>
        private readonly object _serviceLock = new object();
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly ILogManager _logManager;
        /// <summary>
        /// Non-null exactly while repeat outage emails are scheduled; the null check in
        /// SendClusterDownNotification keeps a second timer from being created.
        /// </summary>
        private Timer _clusterDownNotificationTimer;
        /// <summary>
        /// Cluster health from the last evaluated summary; its previous value is compared with the
        /// new one to decide when a recovery email is due.
        /// </summary>
        private bool _clusterServiceDown;
        private ManagerState _state;
        #endregion Fields

        #region Constructors
        public NotificationManager(ILogManager logManager,
            INotificationProuSettings notificationProuSettings,
            IHeartBeatMonitor heartBeatMonitor)
        {
            _logManager = logManager;
            Settings = notificationProuSettings;
            _heartBeatMonitor = heartBeatMonitor;
            InitializeNotificationList();
        }
        #endregion Constructors

        #region Interface - IProuServiceManager
        /// <summary>
        /// True when the enabled setting and the running state disagree: enabled but stopped, or
        /// disabled but still running.
        /// </summary>
        public bool RestartRequired => Settings.Enable != (State == ManagerState.Running);
        #endregion Interface - IProuServiceManager

        #region Interface - INotificationManager
        /// <summary>
        /// Persists at once under the Notification key, so an added list survives without a
        /// separate save call.
        /// </summary>
        public void AddNotificationList(INotificationList notificationList)
        {
            Settings.SetList(notificationList);
            Settings.Save(DatabaseKeyName.Notification);
        }

        /// <summary>
        /// ToList returns a new list, so callers can add to or remove from it without changing the
        /// stored lists.
        /// </summary>
        public IList<INotificationList> NotificationLists => Settings.Lists.ToList();

        public void RemoveNotificationList(string id)
        {
            Settings.RemoveFromList(id);
            Settings.Save(DatabaseKeyName.Notification);
        }

        /// <summary>
        /// The test message has no fixed recipient list; the caller's address string is split and
        /// sent like any other notification.
        /// </summary>
        public async Task SendTestEmailAsync(string to)
        {
            string subject, body;
            GetEmailContent(NotificationType.TestEmail, out subject, out body);
            await SendNotificationAsync(to, subject, body);
        }

        public void SendTestEmail(string to)
        {
            try
            {
                // Blocks on the async send for synchronous callers; the failure is logged here as
                // well as inside the send and then rethrown.
                SendTestEmailAsync(to).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logManager.Error("SendTestEmail failed: " + ex.Message);
                throw;
            }
        }
        #endregion Interface - INotificationManager

        #region Interface - INotificationProuManager
        public INotificationProuSettings Settings { get; }
        #endregion Interface - INotificationProuManager

        #region Interface - IProuServiceManager
        public ManagerState State
        {
            get => _state;
            private set
            {
                // Setting the same state again raises no StateChange event, so subscribers see
                // only real transitions.
                if (_state == value)
                {
                    return;
                }
                _state = value;
                OnStateChange();
            }
        }

        public event EventHandler<ManagerState> StateChange;

        public void Restart()
        {
            // Start returns early when notifications are disabled, so a restart with Enable off
            // leaves the manager Stopped.
            Stop();
            Start();
        }

        public void Start()
        {
            lock (_serviceLock)
            {
                // Starting and Running both count as started, so repeated calls cannot subscribe
                // the handler twice.
                if (!Settings.Enable || State == ManagerState.Running || State == ManagerState.Starting)
                {
                    return;
                }
                _logManager.Info("Notification Manager Starting");
                State = ManagerState.Starting;
                // From here each heartbeat summary runs HeartBeatMonitorOnSummaryCollected until
                // Stop removes the handler.
                _heartBeatMonitor.SummaryCollected += HeartBeatMonitorOnSummaryCollected;
                _logManager.Info("Notification Manager Started");
                State = ManagerState.Running;
            }
        }

        public void Stop()
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Stopped || State == ManagerState.Stopping)
                {
                    return;
                }
                _logManager.Info("Notification Manager Stopping");
                State = ManagerState.Stopping;
                // Unsubscribing before destroying the timer stops new summaries from creating
                // another timer during shutdown.
                _heartBeatMonitor.SummaryCollected -= HeartBeatMonitorOnSummaryCollected;
                DestroyClusterDownNotificationTimer();
                _logManager.Info("Notification Manager Stopped");
                State = ManagerState.Stopped;
            }
        }
        #endregion Interface - IProuServiceManager

        #region Private
        private void DestroyClusterDownNotificationTimer()
        {
            if (_clusterDownNotificationTimer == null)
            {
                return;
            }
            // Disarms the timer before disposing it so no further periodic callback is scheduled.
            _clusterDownNotificationTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _clusterDownNotificationTimer.Dispose();
            _clusterDownNotificationTimer = null;
        }

        private void GetEmailContent(NotificationType notificationType, out string subject, out string body)
        {
            string to;
            GetEmailContent(notificationType, out to, out subject, out body);
        }

        /// <summary>
        /// Resolves the recipients by matching the alert enum name, lower-cased, against list
        /// names; down and recovery both use the ClusterOutage list, and a missing list yields an
        /// empty address string.
        /// </summary>
        private void GetEmailContent(NotificationType notificationType, out string to, out string subject,
            out string body)
        {
            NotificationAlert notificationAlert;
            switch (notificationType)
            {
                case NotificationType.TestEmail:
                    // The test email has no stored list, so the empty address is ignored by the
                    // two-argument overload.
                    to = "";
                    subject = Res.NotificationTypeTestEmailSubject;
                    body = Res.NotificationTypeTestEmailBody.F(EnvironmentUtility.MachineName);
                    return;
                case NotificationType.ClusterServiceDown:
                    notificationAlert = NotificationAlert.ClusterOutage;
                    subject = Res.NotificationTypeClusterServiceDownSubject;
                    body = Res.NotificationTypeClusterServiceDownBody;
                    break;
                case NotificationType.ClusterServiceRecovery:
                    notificationAlert = NotificationAlert.ClusterOutage;
                    subject = Res.NotificationTypeClusterServiceRecoverySubject;
                    body = Res.NotificationTypeClusterServiceRecoveryBody;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(notificationType));
            }
            var notificationAlertString = notificationAlert.ToString().ToLower();
            to = NotificationLists.FirstOrDefault(x => x.Name.ToLower() == notificationAlertString)?.Addresses ?? "";
        }

        private void HeartBeatMonitorOnSummaryCollected(object sender, IPulseSummary pulseSummary)
        {
            // Runs the evaluation off the heartbeat monitor's thread, so SMTP work in the recovery
            // path does not hold up summary delivery.
            ThreadUtility.Start(() =>
            {
                // A pulse counts as down when it is not Successful, except that FlexDisk may also
                // report NoDatastore and RabbitMQ may report RabbitMQError; for example, an
                // Assignments pulse in any non-Successful state marks this server down.
                var serviceDown = pulseSummary.Pulses.Any(x => !(new[] { nameof(PulseElements.FlexDisk), nameof(PulseElements.RabbitMQ) }.Contains(x.Name) ||
                                                                 x.State == PulseState.Successful) || 
                                                               (x.Name == nameof(PulseElements.FlexDisk) &&
                                                                x.State != PulseState.Successful &&
                                                                x.State != PulseState.NoDatastore) || 
                                                               (x.Name == nameof(PulseElements.RabbitMQ) && 
                                                                x.State != PulseState.Successful &&
                                                                x.State != PulseState.RabbitMQError));
                // With this server healthy and no outage recorded, nothing needs evaluating; a
                // recorded outage still continues so recovery can be detected.
                if (!serviceDown && !_clusterServiceDown)
                {
                    return;
                }

                lock (_lock)
                {
                    try
                    {
                        SendClusterDownNotification(serviceDown, pulseSummary);
                    }
                    catch (Exception ex)
                    {
                        // Failures in the recovery send propagate to here and are logged as
                        // warnings; the worker thread does not end on an exception.
                        _logManager.Warn(ex, "Heartbeat summary");
                    }
                }
            });
        }

        /// <summary>
        /// Seeds one empty list per NotificationAlert value, named after the enum member, only when
        /// no lists exist yet.
        /// </summary>
        private void InitializeNotificationList()
        {
            if (NotificationLists.Count != 0)
            {
                return;
            }
            var notificationLists = Enum.GetValues(typeof(NotificationAlert)).Cast<NotificationAlert>().Select(value => value.ToString()).Select(name => new NotificationList { Name = name }).Cast<INotificationList>().ToArray();
            if (Settings.Lists.Count < 1)
            {
                Settings.SetList(notificationLists);
            }
        }

        private void OnStateChange()
        {
            StateChange?.Invoke(this, State);
        }

        private string PrintClusterSummary(IPulseSummary pulseSummary, IEnumerable<IPulseSummary> clusterSummary)
        {
            var summary = new StringBuilder();
            // Fixed-width columns of 40, 15, 15 and 15 characters keep the plain-text table
            // aligned in monospaced mail clients.
            var header = "{0,-40}{1,-15}{2,-15}{3,-15}".F( "Server", PulseElements.FlexDisk.GetName(), PulseElements.Assignments.GetName(), PulseElements.RabbitMQ.GetName());
            summary.AppendLine(header);
            // The row for the server that sent this summary uses the newer pulseSummary instead of
            // the cluster snapshot; a null pulseSummary leaves every row as in the snapshot.
            foreach (var ps in clusterSummary.Select(cs => (pulseSummary != null && cs.Server == pulseSummary.Server) ? pulseSummary : cs))
            {
                string pulse;
                if (ps.Pulses.Count == 0)
                {
                    // A server with no pulses prints N/A in all three columns rather than default
                    // states.
                    pulse = "{0,-40}{1,-15}{2,-15}{3,-15}".F(ps.Server, "N/A",  "N/A", "N/A");
                }
                else
                {
                    // Pulses are read by position; missing pulses print as the default PulseState
                    // value.
                    pulse = "{0,-40}{1,-15}{2,-15}{3,-15}".F(ps.Server, ps.Pulses[0].State, ps.Pulses.Count > 1 ? ps.Pulses[1].State : default, ps.Pulses.Count > 2 ? ps.Pulses[2].State : default);
                }
                summary.AppendLine(pulse);
            }
            return summary.ToString();
        }

        private string PrintClusterSummaryAsHtml(IPulseSummary pulseSummary, IEnumerable<IPulseSummary> clusterSummary)
        {
            var summary = new StringBuilder();
            var header = $"<table>" +
                         "<tr>" +
                         "<th style='width:200px;text-align: left;font-size: 1.2em;'>Server</th>" +
                         $"<th style='width:100px;text-align: left;font-size: 1.2em;'>{PulseElements.FlexDisk.GetName()}</th>" +
                         $"<th style='width:100px;text-align: left;font-size: 1.2em;'>{PulseElements.Assignments.GetName()}</th>" +
                         $"<th style='width:100px;text-align: left;font-size: 1.2em;'>{PulseElements.RabbitMQ.GetName()}</th>" +
                         $"</tr>";
            summary.AppendLine("<br>");
            summary.AppendLine(header);
            foreach (var ps in clusterSummary.Select(cs => (pulseSummary != null && cs.Server == pulseSummary.Server) ? pulseSummary : cs))
            {
                // Any non-Successful pulse colors the row red, including the NoDatastore and
                // RabbitMQError states that do not count as down; a server with no pulses shows
                // green.
                var hasError = ps.Pulses.Any(pulse => pulse.State != PulseState.Successful);
                var rowSb = new StringBuilder();
                rowSb.AppendFormat("<tr style='color:{0}'>", hasError ? "red" : "green");
                rowSb.AppendFormat("<td>{0}</td>", ps.Server);
                rowSb.AppendFormat("<td>{0}</td>", ps.Pulses.Count > 0 ? ps.Pulses[0].State : default);
                rowSb.AppendFormat("<td>{0}</td>", ps.Pulses.Count > 1 ? ps.Pulses[1].State : default);
                rowSb.AppendFormat("<td>{0}</td>", ps.Pulses.Count > 2 ? ps.Pulses[2].State : default);
                summary.AppendLine(rowSb.ToString());
            }
            summary.AppendLine("</table>");
            return summary.ToString();
        }

        private void SendClusterDownNotification(bool serviceDown, IPulseSummary pulseSummary)
        {
            var prevState = _clusterServiceDown;
            var clusterSummary = _heartBeatMonitor.GetClusterSummary();
            // The cluster summary is a nested collection; flattening gives one entry per server,
            // and the timer's emails print these rows.
            var flattened = clusterSummary.SelectMany(cs => cs).ToList();

            // Determine if ServiceDown alert has been triggered
            var hasError = flattened.Any(summary => summary.Server != pulseSummary.Server &&
                                                    summary.Pulses.Any(x => x.State != PulseState.Successful &&
                                                        !(x.Name == nameof(PulseElements.FlexDisk) && x.State == PulseState.NoDatastore) &&
                                                        !(x.Name == nameof(PulseElements.RabbitMQ) && x.State == PulseState.RabbitMQError)));
            if (hasError || serviceDown)
            {
                _clusterServiceDown = true;
            }
            else
            {
                _clusterServiceDown = false;
            }

            // Start timer for error
            if (_clusterServiceDown && _clusterDownNotificationTimer == null)
            {
                // Due time zero sends the first outage email at once, then every five minutes
                // while the flag stays set; the callback runs on a thread-pool thread outside
                // _lock.
                _clusterDownNotificationTimer = new Timer(state =>
                {
                    if (_clusterServiceDown)
                    {
                        if (clusterSummary == null)
                        {
                            clusterSummary = _heartBeatMonitor.GetClusterSummary();
                        }
                        string to, subject, body;
                        GetEmailContent(NotificationType.ClusterServiceDown, out to, out subject, out body);
                        // Both prints use the flattened rows captured when the timer was created,
                        // so repeat emails carry that snapshot.
                        var summaryPrint = PrintClusterSummary(pulseSummary, flattened);
                        var summaryHtmlPrint = PrintClusterSummaryAsHtml(pulseSummary, flattened);
                        // After the first tick the reporting server's row comes from the snapshot,
                        // like every other row.
                        pulseSummary = null;
                        clusterSummary = null;
                        try
                        {
                            // With no addresses on the ClusterOutage list the email is skipped
                            // silently, but the timer keeps running.
                            if (!string.IsNullOrEmpty(to))
                            {
                                SendNotification(to, subject, body.F(summaryPrint), body.F(summaryHtmlPrint));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Send failures inside the timer are only debug-logged, so one SMTP
                            // failure does not stop later repeats.
                            _logManager.Debug("Email Failed: {0}", ex.Message);
                        }
                    }
                    else
                    {
                        // The callback destroys its own timer once the flag has gone false,
                        // covering the case where no recovery evaluation cleared it.
                        DestroyClusterDownNotificationTimer();
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMinutes(5));
                // Returning here means the first down evaluation never sends a recovery email,
                // even if prevState was true.
                return;
            }

            // Recovery is sent only on a down-to-healthy transition: previous state true and
            // current state false.
            if (!prevState || _clusterServiceDown)
            {
                return;
            }

            DestroyClusterDownNotificationTimer();
            string recoveryTo, recoverySubject, recoveryBody;
            GetEmailContent(NotificationType.ClusterServiceRecovery, out recoveryTo, out recoverySubject, out recoveryBody);
            var recoverySummary = PrintClusterSummary(pulseSummary, flattened);
            var recoverySummaryHtml = PrintClusterSummaryAsHtml(pulseSummary, flattened);
            // Unlike the timer path, errors here propagate to the caller, and an empty recovery
            // address list is handled inside SendNotificationAsync by logging and returning.
            SendNotification(recoveryTo, recoverySubject, recoveryBody.F(recoverySummary), recoveryBody.F(recoverySummaryHtml));
        }

        private async Task SendNotificationAsync(string to, string subject, string bodyText, string bodyHtml = null)
        {
            // An empty recipient string is a normal case, for example an unconfigured outage list,
            // and returns without contacting the SMTP server.
            if (to.IsEmpty())
            {
                _logManager.Debug("Notification 'to' address is empty.");
                return;
            }

            // Parse comma- and semicolon-separated emails and filter out empty entries
            var emails = to.Split(',')
                .SelectMany(commaEmail => commaEmail.Split(';'))
                .Where(email => !string.IsNullOrWhiteSpace(email))
                .ToList();

            if (!emails.Any())
            {
                _logManager.Debug("No valid email addresses found in: {0}", to);
                return;
            }

            // Create the sender address
            var fromAddress = Settings.SenderEmail.IsEmpty()
                ? new MailboxAddress("ProfileUnity Notification", "noreply@notifications.example")
                : new MailboxAddress(Settings.SenderName, Settings.SenderEmail);

            // Create the message
            var message = new MimeMessage();
            message.From.Add(fromAddress);
            
            // Add all email addresses
            foreach (var email in emails)
            {
                if (!string.IsNullOrWhiteSpace(email))
                {
                    message.To.Add(new MailboxAddress("", email.Trim()));
                }
            }
            
            // The configured prefix is prepended to every subject, test and alert messages alike.
            message.Subject = Settings.SubjectPrefix + subject;

            var builder = new BodyBuilder();
            builder.TextBody = bodyText;
            // Without HTML the body builder produces a plain-text message only; with both parts
            // set the mail carries both alternatives.
            if (bodyHtml != null)
            {
                builder.HtmlBody = bodyHtml;
            }
            message.Body = builder.ToMessageBody();

            using (var client = new SmtpClient())
            {
                try
                {
                    _logManager.Debug("Connecting to SMTP server: {0}:{1}, SSL: {2}", Settings.SmtpHost, Settings.SmtpPort, Settings.RequireSsl);
                    // RequireSsl selects STARTTLS on the given port; otherwise the connection
                    // stays unencrypted.
                    var secureSocketOptions = Settings.RequireSsl ? SecureSocketOptions.StartTls : SecureSocketOptions.None;
                    await client.ConnectAsync(Settings.SmtpHost, Settings.SmtpPort, secureSocketOptions);
                    
                    // Only authenticate if username is provided and server supports authentication
                    if (!Settings.SmtpUsername.IsEmpty())
                    {
                        _logManager.Debug("Authenticating with username: {0}", Settings.SmtpUsername);
                        // Credentials are sent only when the server advertises at least one
                        // authentication mechanism; otherwise sending proceeds unauthenticated.
                        if (client.AuthenticationMechanisms.Count > 0)
                        {
                            await client.AuthenticateAsync(Settings.SmtpUsername, Settings.GetSmtpPassword());
                            _logManager.Debug("Authentication successful");
                        }
                        else
                        {
                            _logManager.Debug("SMTP server does not support authentication, proceeding without auth");
                        }
                    }

                    _logManager.Debug("Sending email to {0} recipients", emails.Count);
                    await client.SendAsync(message);
                    // Disconnecting with quit set to true ends the SMTP session cleanly before the
                    // client is disposed.
                    await client.DisconnectAsync(true);

                    _logManager.Debug("Email sent successfully");
                }
                catch (Exception ex)
                {
                    _logManager.Error("Failed to send email: " + ex.Message);
                    // Rethrown after logging so the synchronous wrappers and the timer callback
                    // can decide how to handle the failure.
                    throw;
                }
            }
        }

        private void SendNotification(string to, string subject, string bodyText, string bodyHtml = null)
        {
            try
            {
                // Synchronous bridge used from the timer callback and the recovery path, which are
                // not async.
                SendNotificationAsync(to, subject, bodyText, bodyHtml).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logManager.Error("SendNotification failed: " + ex.Message);
                throw;
            }
        }
        #endregion Private
    }
}
