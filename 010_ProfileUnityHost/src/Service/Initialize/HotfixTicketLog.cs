using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ProfileUnity.Host.Service.Initialize
{
    /// <summary>
    /// Builds the "Hotfix Tickets" block that boot appends to the host
    /// console & log. It shows the fixes applied to the release the
    /// running service is serving.
    /// </summary>
    internal static class HotfixTicketLog
    {
        /// <summary>One cumulative hotfix and the JIRA tickets it fixes.</summary>
        internal sealed record HotfixEntry(string Version, IReadOnlyList<string> Tickets);

        /// <summary>The release base of a version: "6.9.5.9811" -> "6.9.5".</summary>
        internal static string? ReleaseVersion(string? version)
        {
            // A version without a build part (Build == -1) has no release base.
            return version is not null
                && Version.TryParse(version, out var v)
                && v.Build >= 0
                ? $"{v.Major}.{v.Minor}.{v.Build}"
                : null;
        }

        /// <summary>True if a hotfix belongs to the given release.</summary>
        internal static bool MatchesRelease(string hotfixVersion, string releaseVersion)
        {
            // Only an exact match or a "-" suffix counts, so release "6.9.5" takes "6.9.5-hf1" but
            // not "6.9.50-hf1", and "6.8.7" takes every "6.8.7-r2-..." entry.
            return hotfixVersion == releaseVersion ||
                   hotfixVersion.StartsWith(releaseVersion + "-", StringComparison.Ordinal);
        }

        // Tickets per hotfix; a release shows every hotfix that belongs to it.
        internal static readonly IReadOnlyList<HotfixEntry> Entries = new[]
        {
            new HotfixEntry("6.9.5-hf1", new[]
            {
                "PROUDOTNET-4105", "PROUDOTNET-4110", "PROUDOTNET-4112",
                "PROUDOTNET-4115", "PROUDOTNET-4116", "PROUDOTNET-4126"
            }),
            new HotfixEntry("6.9.5-hf2", new[]
            {
                "PROUDOTNET-4114", "PROUDOTNET-4129", "PROUDOTNET-4132",
                "PROUDOTNET-4135", "PROUDOTNET-4131", "PROUDOTNET-4141",
                "PROUDOTNET-4157", "PUNC-2460",
                "PROUDOTNET-4173", "PROUDOTNET-4178", "PUNC-2483", "PUNC-2485"
            }),
            new HotfixEntry("6.9.5-hf3", new[] { "PUNC-2504" }),
            new HotfixEntry("6.9.5-hf4", new[]
            {
                "PROUDOTNET-4270", "PROUDOTNET-4276", "PROUDOTNET-4286",
                "PROUDOTNET-4289", "PROUDOTNET-4293", "PROUDOTNET-4296",
                "PROUDOTNET-4336", "PROUDOTNET-4338", "PROUDOTNET-4340",
                "PUNC-2545", "PUNC-2544", "PUNC-2559"
            }),
            new HotfixEntry("6.9.5-hf5", new[]
            {
                "PROUDOTNET-4353", "PROUDOTNET-4354", "PUNC-2577", "PUNC-2605"
            }),
            new HotfixEntry("6.8.7-r2-hf7", new[] { "PROUDOTNET-3905" }),
            new HotfixEntry("6.8.7-r2-hf6", new[] { "PROUDOTNET-3820", "PROUDOTNET-3824" }),
            new HotfixEntry("6.8.7-r2-hf5", new[] { "PROUDOTNET-3806" }),
            new HotfixEntry("6.8.7-r2-hf4", new[] { "PROUDOTNET-3782", "PROUDOTNET-3100", "PROUDOTNET-3802" }),
            new HotfixEntry("6.8.7-r2-hf2", new[]
            {
                "PROUDOTNET-3580", "PROUDOTNET-3564", "PROUDOTNET-3672",
                "PROUDOTNET-3673", "PROUDOTNET-3677", "PROUDOTNET-3682",
                "PROUDOTNET-3685", "PROUDOTNET-3699"
            }),
            new HotfixEntry("6.8.7-r2-GA2-hf1", new[] { "PROUDOTNET-3682" }),
            new HotfixEntry("6.8.7-r2-hf1", new[]
            {
                "PROUDOTNET-3564", "PROUDOTNET-3560", "PROUDOTNET-3460",
                "PROUDOTNET-3555", "PROUDOTNET-3504", "PROUDOTNET-3508",
                "PROUDOTNET-3501", "PROUDOTNET-3492"
            })
        };

        /// <summary>
        /// Block for the hotfixes applied to the running release. Entries keep
        /// their declared order. Empty when no hotfix fixes this release.
        /// </summary>
        internal static string Build(string? consoleVersion, IEnumerable<HotfixEntry> entries)
        {
            // "6.9.5.9811" reduces to "6.9.5"; a null, unparsable or two-part version yields null
            // and no block is logged.
            var releaseVersion = ReleaseVersion(consoleVersion);
            if (releaseVersion is null)
            {
                return string.Empty;
            }

            // Filtering keeps the caller's order, so the list prints in declaration order, not
            // sorted by version.
            var matching = entries
                .Where(e => MatchesRelease(e.Version, releaseVersion))
                .ToList();
            // An empty string is returned rather than a header with no entries, so a release
            // without hotfixes logs an empty message.
            if (matching.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            // The leading blank line separates the block from whatever the log line prefix prints.
            sb.AppendLine("");
            sb.AppendLine("=================== Hotfix Tickets ====================");
            foreach (var entry in matching)
            {
                // Version lines and ticket lines share the same indent, so the only cue to the
                // grouping is the version text itself.
                sb.AppendLine($"   {entry.Version}");
                foreach (var ticket in entry.Tickets)
                {
                    sb.AppendLine($"   {ticket}");
                }
            }
            sb.AppendLine("=================== Hotfix Tickets ====================");
            return sb.ToString();
        }

        /// <summary>
        /// Uses the built-in table; the two-argument overload takes any entry list.
        /// </summary>
        internal static string Build(string? consoleVersion) =>
            Build(consoleVersion, Entries);
    }
}
