using System.Text.RegularExpressions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Shared patterns for names, addresses and tool output.
    /// </summary>
    public static class RegexUtility
    {
        /// <summary>
        /// "DOMAIN\user" or a bare "user"; the domain group is empty for a bare name. A name with
        /// an @ is left to EmailUsernameFormat.
        /// </summary>
        public static readonly Regex NtUsernameFormat = new Regex(@"^(?:(?<domain>[^\\/@]+)\\)?(?<user>[^\\/@]+)$", RegexOptions.Compiled);

        /// <summary>
        /// "user@domain", split at the last @.
        /// </summary>
        public static readonly Regex EmailUsernameFormat = new Regex(@"^(?<user>[^\\]+)@(?<domain>[^\\@]+)$", RegexOptions.Compiled);

        /// <summary>
        /// An SQLite connection string names its file as "Data Source=...".
        /// </summary>
        public static readonly Regex SqliteConnectionStringParse = new Regex(@"(?:^|;)\s*Data Source\s*=\s*(?<datasource>[^;]+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// A server entry naming this machine by a loopback name. Group 1 is an optional scheme,
        /// group 2 the local name and group 3 an optional port, so "$1{0}$3" puts another host in
        /// its place.
        /// </summary>
        public static readonly Regex IsLocalAddress = new Regex(@"^([a-z][a-z0-9+.-]*://)?(localhost|127\.0\.0\.1|\[::1\]|::1)(:\d+)?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits a distinguished name at the commas between its parts, leaving commas inside
        /// quoted values alone (O="Company, Inc.").
        /// </summary>
        public static readonly Regex DistinguishNameSplit = new Regex(@",(?=(?:[^""]*""[^""]*"")*[^""]*$)", RegexOptions.Compiled);

        /// <summary>
        /// The lines the group policy tool writes for a new policy: "Display name: '...'" and
        /// "ID: '...'", with any other output between them.
        /// </summary>
        public static readonly Regex GpoUtilityCommandOutput = new Regex(@"Display name: '(?<DisplayName>[^\r\n]*)'[\s\S]*?ID: '(?<Id>[^'\r\n]*)'", RegexOptions.Compiled);

        /// <summary>
        /// SID of a domain's Domain Admins group: the domain SID followed by the RID 512.
        /// </summary>
        public static readonly Regex DomainAdminSid = new Regex(@"^S-1-5-21-\d+-\d+-\d+-512$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsDomainAdminSid(string sid)
        {
            return sid != null && DomainAdminSid.IsMatch(sid);
        }

        /// <summary>
        /// A legacy license file holds one "Name: value" line for each field, in any order.
        /// </summary>
        public static readonly Regex LegacyLicenseParse = new Regex(
            @"^(?=[\s\S]*^\s*Organization\s*[:=][ \t]*(?<organization>[^\r\n]*?)\s*$)" +
            @"(?=[\s\S]*^\s*Type\s*[:=][ \t]*(?<type>[^\r\n]*?)\s*$)" +
            @"(?=[\s\S]*^\s*Count\s*[:=][ \t]*(?<count>[^\r\n]*?)\s*$)" +
            @"(?=[\s\S]*^\s*Expiration\s*[:=][ \t]*(?<expiration>[^\r\n]*?)\s*$)" +
            @"(?=[\s\S]*^\s*Version\s*[:=][ \t]*(?<version>[^\r\n]*?)\s*$)" +
            @"(?=[\s\S]*^\s*Product\s*Key\s*[:=][ \t]*(?<productkey>[^\r\n]*?)\s*$)" +
            @"(?:(?=[\s\S]*^\s*(?:License\s*)?Group\s*[:=][ \t]*(?<licensegroup>[^\r\n]*?)\s*$))?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
    }
}
