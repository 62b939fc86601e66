/*
 * Holds application reports in memory, keyed by their Id, so one request can store a report and a
 * later request can fetch it by Id. The dictionary, lock and cleanup timer are static, so every
 * instance shares one cache. Only the first constructor to run creates the timer. Every twelve
 * hours the timer runs a background sweep that drops reports older than a day.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    /// <summary>
    /// Simple cache of application reports
    /// </summary>
    public class ARCache : IARCache
    {
        #region IApplicationReportCache implementation

        /// <summary>
        /// Constructor.
        /// </summary>
        public ARCache(ILogManager logManager)
        {
            this._logManager = logManager;
            // Taking the lock before checking the timer means two constructors running at once
            // cannot both create a timer. The one timer is bound to the instance that made it, so
            // its sweeps log through that instance's log manager.
            lock (Lock)
            {
                if (CleanupTimer == null)
                {
                    InitializeCleanupTimer(ref CleanupTimer, TimerIntervalMs);
                }
            }
        }

        /// <summary>
        /// Add a new report to the cache
        /// </summary>
        public void AddReport(ApplicationReport report)
        {
            lock (Lock)
            {
                // Removing first and then adding makes a report with an existing Id replace the
                // stored one, instead of making Add throw on the duplicate key.
                if (ReportCache.ContainsKey(report.Id))
                {
                    ReportCache.Remove(report.Id);
                }
                ReportCache.Add(report.Id, report);
            }
        }

        /// <summary>
        /// Return the application report by id, or null
        /// </summary>
        public ApplicationReport GetReport(string id)
        {
            lock (Lock)
            {
                // A missing Id leaves report at its default value, so the method returns null.
                ReportCache.TryGetValue(id, out ApplicationReport report);
                return report;
            }
        }
        #endregion

        #region Report Cache

        private static readonly Dictionary<string, ApplicationReport> ReportCache = new Dictionary<string, ApplicationReport>();
        /// <summary>
        /// 43200000 ms is 12 hours between cleanup sweeps.
        /// </summary>
        private readonly double TimerIntervalMs = 43200000;
        private readonly double StaleMs = 86400000; // 24 Hours in milliseconds
        private static System.Timers.Timer CleanupTimer = null;
        private static readonly object Lock = new object();
        private readonly ILogManager _logManager = null;

        private void InitializeCleanupTimer(ref System.Timers.Timer timer, double interval)
        {
            timer = new System.Timers.Timer();
            timer.Interval = interval;
            timer.Elapsed += ReportCacheCleanupTimer_Elapsed;
            timer.Enabled = true;
        }

        private void ReportCacheCleanupTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The sweep runs on a separate task and any exception is caught and logged, so a
            // failed sweep does not escape from the timer callback.
            Task.Run(() => {
                try
                {
                    RemoveOld();
                }
                catch (Exception ex)
                {
                    _logManager?.Error("ApplicationReportCache.ReportCacheCleanupTimer_Elapsed " + ex.GetType().Name + " " + ex.Message + " " + ex.StackTrace);
                }
            });
        }

        private void RemoveOld()
        {
            int totalItemCount = 0;
            int removeItemCount = 0;
            lock (Lock)
            {
                totalItemCount = ReportCache.Count;
                var removeThese = new List<string>();

                // Stale keys are gathered first and removed after the loop, because removing
                // entries from a Dictionary while enumerating it throws.
                foreach (KeyValuePair<string, ApplicationReport> k in ReportCache)
                {
                    // A report is stale when its Timestamp is more than StaleMs before the current
                    // local time. For example, when the sweep runs at noon, a report stamped
                    // before noon the previous day is removed.
                    if (k.Value.Timestamp < DateTime.Now.AddMilliseconds(-StaleMs))
                    {
                        removeThese.Add(k.Value.Id);
                        removeItemCount++;
                    }
                }

                foreach (string removeKey in removeThese)
                    ReportCache.Remove(removeKey);
            }

            if (removeItemCount > 0)
                _logManager.Info($"ApplicationReportCache.RemoveOld removed '{removeItemCount}' of '{totalItemCount}' items");
        }

        #endregion
    }
}
