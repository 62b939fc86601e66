using System;
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Http;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Util
{
    /// <summary>
    /// Tracks caller verification failures for POST /api/cluster/addconfirm per remote IP
    /// and rate-limits addresses that keep failing within a time window.
    /// </summary>
    public static class ClusterAddConfirmCallerVerification
    {
        /// <summary>
        /// Maximum number of failures an IP may accumulate within the window before it is rate-limited.
        /// </summary>
        private const int MaxFailuresPerWindow = 10;

        /// <summary>
        /// Length of the window in seconds, measured from the first failure recorded in it.
        /// The counter starts over once the window has passed.
        /// </summary>
        private const int WindowSeconds = 300;

        /// <summary>
        /// Keyed by remote IP; each value holds the failure count and when its window began.
        /// Entries are never removed here, so the dictionary grows with every distinct failing
        /// address.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (int Count, DateTime WindowStart)> FailureCountByIp =
            new ConcurrentDictionary<string, (int Count, DateTime WindowStart)>();

        private static bool IsRateLimited(string remoteIpKey)
        {
            var now = DateTime.UtcNow;
            var window = TimeSpan.FromSeconds(WindowSeconds);
            // GetOrAdd puts a zero-count entry in place for an IP that has never failed, so merely
            // checking an address records it.
            var entry = FailureCountByIp.GetOrAdd(remoteIpKey, _ => (0, now));
            var (count, windowStart) = entry;

            // Window has aged out - treat this IP as fresh. We do not actively remove the entry here
            // (a concurrent RecordFailure may be about to touch it).
            if (now - windowStart > window)
            {
                // TryUpdate only succeeds if the entry still matches what was read; if a
                // concurrent RecordFailure already changed it, that newer value is kept.
                FailureCountByIp.TryUpdate(remoteIpKey, (0, now), (count, windowStart));
                return false;
            }

            // With a limit of 10, the tenth failure inside 300 seconds makes the next check return
            // true until the window ages out.
            return count >= MaxFailuresPerWindow;
        }

        private static void RecordFailure(string remoteIpKey, string reason, string claimedHost, ILogManager logManager)
        {
            var now = DateTime.UtcNow;
            var window = TimeSpan.FromSeconds(WindowSeconds);
            // The update delegate may run more than once under contention, so it only computes
            // from the existing value and has no side effects.
            FailureCountByIp.AddOrUpdate(
                remoteIpKey,
                _ => (1, now),
                (_, existing) =>
                {
                    var (count, start) = existing;
                    // An expired window restarts at a count of 1 from now rather than adding to
                    // the stale count.
                    if (now - start > window)
                    {
                        return (1, now);
                    }
                    return (count + 1, start);
                }
            );

            // The failure is counted even when no logger is supplied; only the audit line is
            // skipped.
            if (logManager == null) return;
            logManager.Warn(
                " ** CLUSTER:: AUDIT: PostAddConfirm caller verification failed: " +
                $"remoteIp={remoteIpKey}, reason={reason}, claimedHost={claimedHost ?? "(null)"}."
            );
        }
    }
}
