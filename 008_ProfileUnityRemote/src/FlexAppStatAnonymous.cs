/*
 * Builds a snapshot of a product's run statistics that tolerates missing data. A null stat, or any
 * null field on it, falls back to "NA" for text and 0 for counters.
 */
using Proxies = ProfileUnity.Remote.Proxies;
using ProfileUnity.Public.Entities;
using System.Collections.Generic;

namespace ProfileUnity.Remote
{
    class FlexAppStatAnonymous
    {
        public FlexAppStatAnonymous(FlexAppStat? other)
        {
            this.ProductName = other?.ProductName ?? "NA";
            this.ProductVersion = other?.ProductVersion ?? "NA";
            this.Successes = other?.Successes ?? 0;
            this.Failures = other?.Failures ?? 0;
            this.UnknownExits = other?.UnknownExits ?? 0;
            // Each license is projected into a new LicenseProxy carrying only its Organization. A
            // null list becomes an empty one, so LicensedUsers is not null when construction
            // finishes.
            this.LicensedUsers = other?.LicensedUsers?.ConvertAll(x => new Proxies.LicenseProxy { Organization = x.Organization }) ?? new List<Proxies.LicenseProxy>();
        }

        public string ProductName { get; set; } = "NA";
        public string ProductVersion { get; set; } = "NA";
        public long Successes { get; set; } = 0;
        public long Failures { get; set; } = 0;
        public long UnknownExits { get; set; } = 0;
        public List<Proxies.LicenseProxy> LicensedUsers { get; set; } = new List<Proxies.LicenseProxy>();
    }
}
