/*
 * Posts anonymised usage statistics to a remote service and forwards suggestion requests to it.
 * When the settings allow it, Start runs one check at once on a background thread and then one
 * every hour from a timer. A check posts only when a day has passed since the stored LastPost, and
 * a successful post saves the new time in the global settings. Start and Stop share a lock and a
 * state field, so repeated calls do nothing. Every request is sent as JSON over a new HTTP client
 * and throws on a failure status.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using Timer = System.Timers.Timer;

namespace ProfileUnity.Remote
{
    /// <summary>
    /// Sends anonymous usage statistics of this install to the service at the remote settings'
    /// RemoteUrl, at most once a day while enabled, and relays suggestions to and from it.
    /// </summary>
    public class RemoteManager : IRemoteManager
    {
        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        /// <summary>
        /// Checks every hour whether a day has passed since the last post.
        /// </summary>
        private readonly Timer _postTimer = new(3600000);
        /// <summary>
        /// Guards State in Start and Stop; PostIfDue and the Send methods run without it.
        /// </summary>
        private readonly object _serviceLock = new();

        public RemoteManager(ILogManager logManager, IRemoteProuSettings remoteProuSettings, IProuDatabaseManager prouDatabaseManager)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            Settings = remoteProuSettings;
            // The handler is attached once here, and Start and Stop only switch the timer on and
            // off; Elapsed is raised on a pool thread.
            _postTimer.Elapsed += (sender, e) => PostIfDue();
        }

        public IRemoteProuSettings Settings { get; }

        public ManagerState State { get; private set; }

        /// <summary>
        /// Stop always runs, but Start gives up when Enable is off, so Restart with statistics
        /// disabled leaves the manager stopped.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Start()
        {
            lock (_serviceLock)
            {
                // Turning Enable off later does not stop the timer; each check reads Enable again
                // and skips the post.
                if (!Settings.Enable || State == ManagerState.Running || State == ManagerState.Starting) return;

                State = ManagerState.Starting;
                _logManager.Info("Remote Manager Starting");
                _postTimer.Start();
                // The first check runs on another thread so that Start does not wait for the HTTP
                // call; it posts only if a day has passed.
                ThreadUtility.Start(PostIfDue);
                State = ManagerState.Running;
                _logManager.Info("Remote Manager Started");
            }
        }

        public void Stop()
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Stopped || State == ManagerState.Stopping) return;

                _logManager.Info("Remote Manager Stopping");
                State = ManagerState.Stopping;
                _postTimer.Stop();
                State = ManagerState.Stopped;
                _logManager.Info("Remote Manager Stopped");
            }
        }

        public void SendLocalStatistics()
        {
            // Each entity passes through its anonymous wrapper before it is sent, and every
            // collection is read in full.
            var statistics = new
            {
                Version = EnvironmentUtility.ProductVersion,
                Configurations = _prouDatabaseManager.GetAllNoAudit<Configuration>().Select(c => new ConfigurationAnonymous(c)).ToList(),
                Filters = _prouDatabaseManager.GetAllNoAudit<Filter>().Select(f => new FilterAnonymous(f)).ToList(),
                PortabilityRulesets = _prouDatabaseManager.GetAllNoAudit<PortabilityRuleset>().Select(p => new PortabilityRulesetAnonymous(p)).ToList(),
                FlexAppPackages = _prouDatabaseManager.GetAllNoAudit<FlexAppPackage>().Select(p => new FlexAppPackageAnonymous(p)).ToList(),
                FlexAppStats = _prouDatabaseManager.GetAllNoAudit<FlexAppStat>().Select(s => new FlexAppStatAnonymous(s)).ToList()
            };

            // A failure throws here before LastPost changes, so the next hourly check tries again.
            Send(HttpMethod.Post, "api/statistics", statistics);
            _logManager.Info("Usage statistics sent to {0}", Settings.RemoteUrl);

            // LastPost is saved only after a successful send; a send made by hand also restarts
            // the daily window.
            Settings.LastPost = DateTime.UtcNow;
            Settings.Save(DatabaseKeyName.GlobalSettings);
        }

        public void SendSuggestion(string email, string title, string description)
        {
            Send(HttpMethod.Post, "api/suggestions", new { Email = email, Title = title, Description = description });
        }

        public string TopSuggestions(int rows, int page, string sortIndex, string sortOrder, string email)
        {
            // Unlike the other calls, the reply text is returned unchanged for the caller to
            // parse.
            return Send(HttpMethod.Post, "api/suggestions/top", new { Email = email, Filter = NewQueryFilter(rows, page, sortIndex, sortOrder) });
        }

        public string MySuggestions(int rows, int page, string sortIndex, string sortOrder, string email)
        {
            return Send(HttpMethod.Post, "api/suggestions/mine", new { Email = email, Filter = NewQueryFilter(rows, page, sortIndex, sortOrder) });
        }

        public void SubscribeToSuggestion(string suggestionId, string email)
        {
            // The id is escaped so a slash or question mark stays inside one path segment; for
            // example the id a/b becomes a%2Fb.
            Send(HttpMethod.Post, "api/suggestions/{0}/subscribe".F(Uri.EscapeDataString(suggestionId)), new { Email = email });
        }

        public void UnsubscribeToSuggestion(string suggestionId, string email)
        {
            Send(HttpMethod.Post, "api/suggestions/{0}/unsubscribe".F(Uri.EscapeDataString(suggestionId)), new { Email = email });
        }

        private static QueryFilter NewQueryFilter(int rows, int page, string sortIndex, string sortOrder)
        {
            return new QueryFilter { ItemsPerPage = rows, CurrentPage = page, SortBy = sortIndex, SortOrder = sortOrder };
        }

        private void PostIfDue()
        {
            // Example: with LastPost at 10:00 yesterday and the time now 09:30, 23.5 hours have
            // passed, so nothing is sent; the first hourly check after 10:00 posts.
            if (!Settings.Enable || DateTime.UtcNow - Settings.LastPost < TimeSpan.FromDays(1)) return;

            try
            {
                SendLocalStatistics();
            }
            catch (Exception ex)
            {
                // A failed post is logged and dropped, so neither the timer nor the start thread
                // sees an exception; the next hourly check retries.
                _logManager.Warn(ex, "Usage statistics could not be sent");
            }
        }

        /// <summary>
        /// Sends the body as JSON to the path under RemoteUrl and returns the reply text; a reply
        /// that is not a success throws.
        /// </summary>
        private string Send(HttpMethod method, string path, object body)
        {
            // The path is resolved against RemoteUrl, and the base's last segment is dropped
            // unless it ends in a slash; a RemoteUrl that is not an absolute URI throws here.
            using var client = new HttpClient { BaseAddress = new Uri(Settings.RemoteUrl), Timeout = TimeSpan.FromSeconds(60) };
            using var request = new HttpRequestMessage(method, path) { Content = new StringContent(body.ToJson(false), Encoding.UTF8, "application/json") };
            using var response = client.Send(request);
            // A failure status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}
