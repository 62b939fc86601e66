/*
 * Keeps built ApplicationReport objects in one static dictionary that all instances share, keyed
 * by report Id and guarded by a static lock. The first instance constructed starts a single timer.
 * On each tick, a background task drops reports whose Timestamp is more than a day old. AddReport
 * inserts or replaces a report, and GetReport looks one up.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class ARCache : IARCache
    {
        private readonly ILogManager _logManager;

        #region Cleanup Timer
        /// <summary>
        /// Static, so one lock covers both the shared dictionary and the one-time creation of the
        /// shared timer across all instances.
        /// </summary>
        private readonly static object Lock = new object();
        /// <summary>
        /// 4.32e+7 ms is 12 hours between cleanup sweeps.
        /// </summary>
        private readonly double TimerIntervalMs = 4.32e+7;
        /// <summary>
        /// 8.64e+7 ms is 24 hours; reports older than this at sweep time are removed.
        /// </summary>
        private readonly double StaleMs = 8.64E+7;
        #endregion

        //--- Report Cache Vars
        #region Report Cache Vars
        private readonly static Dictionary<string, ApplicationReport> ReportCache = new Dictionary<string, ApplicationReport>();
        /// <summary>
        /// Static and created lazily, so at most one cleanup timer runs per process, whatever the
        /// number of instances.
        /// </summary>
        private static Timer CleanupTimer = null;
        #endregion

        //--- Report Cache Methods
        #region Report Cache Methods
        public ARCache(ILogManager logManager)
        {
            _logManager = logManager;
            // Checking and creating under the lock stops two constructors running at once from
            // each starting a timer. The handler is bound to the creating instance, so that
            // instance's logger is used for every sweep.
            lock (Lock)
            {
                if (CleanupTimer == null)
                {
                    InitializeCleanupTimer(ref CleanupTimer, TimerIntervalMs);
                }
            }
        }

        private void InitializeCleanupTimer(ref Timer timer, double interval)
        {
            timer = new Timer();
            timer.Interval = interval;
            timer.Elapsed += ReportCacheCleanupTimer_Elapsed;
            timer.Enabled = true;
        }

        private void ReportCacheCleanupTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Removal runs on the thread pool. An exception is logged here, since nothing awaits
            // the task.
            Task.Run(() =>
            {
                try
                {
                    RemoveOld();
                }
                catch (Exception exception)
                {
                    _logManager?.Error($"ApplicationReportCache.{nameof(ReportCacheCleanupTimer_Elapsed)} {exception.GetType().Name} {exception.Message} {exception.StackTrace}");
                }
            });
        }

        private void RemoveOld()
        {
            var total = 0;
            var removed = 0;
            lock (Lock)
            {
                total = ReportCache.Count;
                // Keys are gathered first because removing from a Dictionary while enumerating it
                // throws InvalidOperationException.
                var keys = new List<string>();
                foreach (var report in ReportCache)
                {
                    // Local time is compared with local time, as Timestamp defaults to
                    // DateTime.Now. A report stamped 08:00 is removed by a sweep after 08:00 the
                    // next day.
                    if (report.Value.Timestamp < DateTime.Now.AddMilliseconds(-StaleMs))
                    {
                        // Removal goes by the report's own Id; AddReport always keys entries by
                        // that Id, so the two agree.
                        keys.Add(report.Value.Id);
                        removed++;
                    }
                }
                foreach (var key in keys)
                {
                    ReportCache.Remove(key);
                }
            }
            if (removed > 0)
            {
                _logManager.Info($"ApplicationReportCache.{nameof(RemoveOld)} removed '{removed}' of '{total}' items");
            }
        }

        public void AddReport(ApplicationReport report)
        {
            lock (Lock)
            {
                // Remove followed by Add turns this into an upsert; Add alone throws
                // ArgumentException on a duplicate Id.
                if (ReportCache.ContainsKey(report.Id))
                    ReportCache.Remove(report.Id);
                ReportCache.Add(report.Id, report);
            }
        }

        public ApplicationReport GetReport(string id)
        {
            ApplicationReport report;
            lock (Lock)
            {
                // An unknown id leaves report null, so callers get null rather than an exception.
                ReportCache.TryGetValue(id, out report);
                return report;
            }
        }
        #endregion


    }
}
