/*
 * Reads and writes an Active Directory through System.DirectoryServices in the current process. It
 * finds users, groups, computers and OUs, creates groups and OUs, lists domains and trusts, checks
 * credentials with a StartTLS bind, and works out a user's group set. Most public methods wrap
 * their work in Impersonate, so the directory sees the impersonated account when credentials are
 * given and the process identity otherwise. List searches share one path: GetAllObjectsInProcess
 * returns a SearchResultCollection, the caller copies it to an array, maps each entry in parallel
 * under a lock, sorts the list and disposes the collection. User lookups try several strategies in
 * order until one returns a user. Group sets come from the tokenGroups read first, with the
 * AccountManagement, WindowsIdentity and memberOf readers as fallbacks.
 */
using ProfileUnity.ActiveDirectory.Internal;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using LogLevel = ProfileUnity.Public.Enums.LogLevel;
using SearchScope = System.DirectoryServices.SearchScope;
using Group = ProfileUnity.Public.Entities.Directory.Group;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Impersonation;
using ProfileUnity.Public.Interfaces.Manager;

namespace ProfileUnity.ActiveDirectory
{
    /// <summary>
    /// Every field is readonly and set only in a constructor, so an instance keeps no state from
    /// one call to the next. The public methods can therefore be called in any order and on any
    /// thread the directory libraries allow.
    /// </summary>
    public class InProcessActiveDirectoryManager : IActiveDirectoryManager, IProuManager<IActiveDirectoryProuSettings>
    {
        /// <summary>
        /// Collector used by GetGroupsViaPrincipal. It keys each group by its lowercased SAM
        /// account name and stores the SID string. Principals with an empty distinguished name are
        /// dropped, and a second principal with the same lowercased name is logged and skipped, so
        /// the first one read wins.
        /// </summary>
        private readonly Action<Principal, IDictionary<string, string>> _collectGroup;
        private readonly ILogManager _logManager;
        private readonly IImpersonationFactory _impersonationFactory;
        /// <summary>
        /// Null when the test constructor is used. The Settings* properties below then fall back to
        /// the explicit test values.
        /// </summary>
        private readonly IActiveDirectoryProuSettings _activeDirectoryProuSettings;
        /// <summary>
        /// Handed to the default ImpersonationFactory when the caller passes no factory.
        /// </summary>
        private readonly IWebProuSettings _webProuSettings;

        // Set when constructed via the test-only internal constructor; the properties fall back to these
        // values when no settings object is present.
        private readonly string _settingsDomain;
        private readonly int _settingsPageSize;
        private readonly int _settingsSizeLimit;
        private readonly List<string> _settingsSearchableDomains;

        /// <summary>
        /// Chooses the strategy order in ResolveUserByUsername. When true, the UPN search in
        /// YetAnotherGetByUserMethod runs first instead of last.
        /// </summary>
        private readonly bool _useLegacyLogonUserSearchOrder;

        // GROUPSET rollback switch: when true the tokenGroups read is skipped and only the
        // legacy readers run.
        private readonly bool _useLegacyGroupResolution;

        /// <summary>
        /// How many group SIDs one resolution lookup may carry, so that a user in thousands of groups never
        /// produces a single huge LDAP filter.
        /// </summary>
        private const int SID_RESOLUTION_BATCH_SIZE = 500;

        /// <summary>
        /// Production constructor. The page size, size limit, domain and searchable domains come
        /// from the settings object through the Settings* properties, so the _settings* fields keep
        /// their default values of null and 0.
        /// </summary>
        public InProcessActiveDirectoryManager(
            ILogManager logManager,
            IImpersonationFactory impersonationFactory,
            IActiveDirectoryProuSettings activeDirectoryProuSettings,
            IWebProuSettings webProuSettings,
            bool useLegacyLogonUserSearchOrder = false,
            bool useLegacyGroupResolution = false)
        {
            _activeDirectoryProuSettings = activeDirectoryProuSettings;
            _webProuSettings = webProuSettings;
            _useLegacyLogonUserSearchOrder = useLegacyLogonUserSearchOrder;
            _useLegacyGroupResolution = useLegacyGroupResolution;
            _logManager = logManager;
            // When no factory is injected, one is built from the log manager and the web settings.
            // Impersonate calls its Create once for each impersonated call.
            _impersonationFactory = impersonationFactory ?? new ImpersonationFactory(_logManager, webProuSettings);
            _collectGroup = (p, g) =>
            {
                // We have had reports of null DistinguishedName, we don't exactly know why but we will protect against it
                if (!p.DistinguishedName.IsNotEmpty()) return;
                // The key is lowercased, so "Sales" and "sales" count as the same group and only
                // the first one read is stored.
                var r = p.SamAccountName.ToLower();
                // Checking ContainsKey first avoids the ArgumentException that Dictionary.Add
                // throws on a duplicate key. Because the dictionary can be shared across several
                // readers, duplicates are expected.
                if (g.ContainsKey(r))
                {
                    _logManager.Debug($"Duplicate group found: {r}, ignoring...");
                    return;
                }
                // The value is the SID in its string form, for example "S-1-5-21-...". A group is
                // identified by its SID and named by its lowercased SAM name.
                g.Add(r, p.Sid.Value);
            };
        }

        /// <summary>
        /// Internal test-only constructor. Accepts the settings explicitly.
        /// </summary>
        internal InProcessActiveDirectoryManager(
            string settingsDomain,
            int settingsPageSize,
            int settingsSizeLimit,
            List<string> settingsSearchableDomains,
            bool govMode,
            ILogManager logManager,
            IImpersonationFactory impersonationFactory,
            bool useLegacyLogonUserSearchOrder = false,
            bool useLegacyGroupResolution = false)
        {
            // These values are only read when _activeDirectoryProuSettings is null, which it
            // always is after this constructor.
            _settingsDomain = settingsDomain;
            _settingsPageSize = settingsPageSize;
            _settingsSizeLimit = settingsSizeLimit;
            _settingsSearchableDomains = settingsSearchableDomains;
            _useLegacyLogonUserSearchOrder = useLegacyLogonUserSearchOrder;
            _useLegacyGroupResolution = useLegacyGroupResolution;
            _logManager = logManager;
            // govMode is only used to build the default ImpersonationFactory when none is passed
            // in.
            _impersonationFactory = impersonationFactory ?? new ImpersonationFactory(_logManager, govMode);
            _collectGroup = (p, g) =>
            {
                // Same empty-distinguished-name guard and lowercase-SAM keying as the collector
                // built by the public constructor.
                if (!p.DistinguishedName.IsNotEmpty()) return;
                var r = p.SamAccountName.ToLower();
                if (g.ContainsKey(r))
                {
                    _logManager.Debug($"Duplicate group found: {r}, ignoring...");
                    return;
                }
                g.Add(r, p.Sid.Value);
            };
        }

        /// <summary>
        /// Read through the generic settings interface. When the settings object is absent or does
        /// not implement that interface, the test constructor's value is used instead.
        /// </summary>
        private string SettingsDomain => (_activeDirectoryProuSettings as IActiveDirectoryProuSettings<ISearchableDomain>)?.Domain ?? _settingsDomain;
        /// <summary>
        /// A page size of 0 leaves paging off. ResolveGroupSids sets PageSize only when the value
        /// is positive, while GetAllObjectsInProcess assigns it as it is.
        /// </summary>
        private int SettingsPageSize => (_activeDirectoryProuSettings as IActiveDirectoryProuSettings<ISearchableDomain>)?.PageSize ?? _settingsPageSize;
        /// <summary>
        /// Passed straight to DirectorySearcher.SizeLimit in GetAllObjectsInProcess. There, 0 means
        /// the server's own limit applies.
        /// </summary>
        private int SettingsSizeLimit => (_activeDirectoryProuSettings as IActiveDirectoryProuSettings<ISearchableDomain>)?.SizeLimit ?? _settingsSizeLimit;

        /// <summary>
        /// Only the names of domains not marked Disabled are kept. GetAllGroups accepts a domain
        /// only if it appears here or is the default domain.
        /// </summary>
        private List<string> SettingsSearchableDomains =>
            _activeDirectoryProuSettings
            ?.SearchableDomains.Where(d => !d.Disabled).Select(d => d.Name).ToList()
            ?? _settingsSearchableDomains;

        /// <summary>
        /// Exposes the injected settings object, which is null when the test constructor was used.
        /// </summary>
        public IActiveDirectoryProuSettings Settings => _activeDirectoryProuSettings;

        /// <summary>
        /// Second collector, used by the AccountManagement fallbacks. Unlike _collectGroup, it keys
        /// by the group's Name exactly as returned, without lowercasing, and ignores principals
        /// that are not GroupPrincipal.
        /// </summary>
        private void CollectGroupByName(Principal principal, IDictionary<string, string> collected)
        {
            // GetAuthorizationGroups and GetGroups can yield principal types other than
            // GroupPrincipal. Those entries are skipped here.
            if (!(principal is GroupPrincipal group)) return;
            // A repeated name is logged and dropped, so the first SID seen for a name stays in the
            // dictionary.
            if (collected.ContainsKey(group.Name))
            {
                _logManager.Debug($"Duplicate group found: {group.Name}");
                return;
            }
            collected.Add(group.Name, group.Sid.ToString());
        }

        /// <summary>
        /// Enumerates an AccountManagement group result with tolerance for partial failures: a membership entry
        /// the directory refuses to resolve is logged and skipped instead of abandoning the whole group set.
        /// Logs a group-set summary line and, when debug logging is on, the collected names and SIDs.
        /// </summary>
        private TolerantEnumerationResult CollectGroups(
            string reader,
            string user,
            IEnumerable<Principal> foundGroups,
            IDictionary<string, string> groups,
            Action<Principal, IDictionary<string, string>> collect)
        {
            // TolerantEnumeration.ForEach feeds each principal to the chosen collector, which
            // writes into the caller's dictionary. Each entry the directory fails to resolve goes
            // to the Warn callback. The returned result carries the Failures list and the
            // Abandoned flag that callers use to decide whether to try another reader.
            var tolerantResult = TolerantEnumeration.ForEach(
                foundGroups,
                principal => collect(principal, groups),
                failure => _logManager.Warn($"[GROUPSET] reader={reader} user={user} skipping a membership entry the directory " +
                                            $"could not resolve: {failure.GetType().Name} {failure.Message}"));

            // The count covers the whole dictionary, including entries added by an earlier reader
            // on the same dictionary, so it can be larger than what this reader added.
            _logManager.Info($"[GROUPSET] reader={reader} user={user} count={groups?.Count ?? 0} " +
                             $"skipped={tolerantResult.Failures.Count} abandoned={tolerantResult.Abandoned}");

            // The HasFlag check avoids building the joined name|SID string for a large group set
            // unless debug logging is on.
            if (groups != null && _logManager.LogLevel.HasFlag(LogLevel.Debug))
            {
                _logManager.Debug($"[GROUPSET] reader={reader} user={user} groups=" +
                                  string.Join(", ", groups.Select(g => $"[{g.Key}|{g.Value}]")));
            }

            return tolerantResult;
        }

        /// <summary>
        /// Resolves a user's group set from the tokenGroups attribute and names the groups with targeted
        /// lookups. Throws when the read itself fails.
        /// </summary>
        private IDictionary<string, string> GetGroupsViaTokenGroups(string domain, string userDistinguishedName, out bool resolutionIncomplete)
        {
            // Exceptions from either step are not caught here. They reach TryGetCanonicalGroups,
            // which logs them and reports false.
            var sids = GetTokenGroups(domain, userDistinguishedName);
            // ResolveGroupSids sets resolutionIncomplete when any name-lookup batch failed. The
            // caller rejects such a set.
            return ResolveGroupSids(domain, sids, out resolutionIncomplete);
        }

        /// <summary>
        /// Tries the canonical tokenGroups read. Returns false, so that the caller uses the legacy readers,
        /// when legacy resolution is on, no distinguished name is known, the read fails, part of the names
        /// could not be resolved, no name at all was resolved or no group was found.
        /// </summary>
        private bool TryGetCanonicalGroups(string domain, string userDistinguishedName, string user, out IDictionary<string, string> groups)
        {
            // Set before any early return, so every false path leaves groups null and callers use
            // only their fallback dictionary.
            groups = null;
            // With the rollback switch on, no tokenGroups read is tried at all and no log line is
            // written.
            if (_useLegacyGroupResolution) return false;
            // The tokenGroups read binds to the user's own object by DN. Without a DN there is
            // nothing to bind to.
            if (userDistinguishedName.IsEmpty())
            {
                _logManager.Warn($"[GROUPSET] reader=tokenGroups user={user} no distinguished name available in {domain}; " +
                                 "falling back to the legacy readers");
                return false;
            }
            // Any exception from the read or the name resolution is caught below, so this method
            // only returns true or false and never throws.
            try
            {
                var tokenGroups = GetGroupsViaTokenGroups(domain, userDistinguishedName, out var resolutionIncomplete);
                // A partly named set is discarded as a whole rather than mixed with legacy
                // results. For example, if 1,200 SIDs were read and one batch of 500 failed, false
                // is returned even though 700 names were found.
                if (resolutionIncomplete)
                {
                    _logManager.Warn($"[GROUPSET] reader=tokenGroups user={user} read {tokenGroups.Count} SID(s) but part of the " +
                                     "name resolution failed; falling back to the legacy readers");
                    return false;
                }
                // An entry whose key equals its value is read as a SID without a name. If every
                // entry is like that, for example {"S-1-5-21-...-513": "S-1-5-21-...-513"}, the
                // set is treated as unusable and the legacy readers run.
                if (tokenGroups.Count > 0 && tokenGroups.All(g => g.Key == g.Value))
                {
                    _logManager.Warn($"[GROUPSET] reader=tokenGroups user={user} read {tokenGroups.Count} SID(s) but resolved no " +
                                     "names (global catalog unreachable?); falling back to the legacy readers");
                    return false;
                }
                // Only a non-empty set with at least one named group is accepted as the canonical
                // result.
                if (tokenGroups.Count > 0)
                {
                    _logManager.Info($"[GROUPSET] reader=tokenGroups user={user} count={tokenGroups.Count}");
                    groups = tokenGroups;
                    return true;
                }
                // Reached when the read succeeded but returned zero SIDs. It falls through to the
                // final return false.
                _logManager.Warn($"[GROUPSET] reader=tokenGroups user={user} produced no groups; falling back to the legacy readers");
            }
            catch (Exception ex)
            {
                // This also catches the ActiveDirectoryUnavailableException thrown by
                // GetTokenGroups and the client timeouts, so a slow or missing directory leads to
                // a fallback rather than a failed logon.
                _logManager.Warn($"[GROUPSET] reader=tokenGroups user={user} failed, falling back to the legacy readers: {ex.GetType().Name} {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Reads the user's tokenGroups attribute with a base-scope search on the user's own object and
        /// returns the group SIDs it holds.
        /// </summary>
        private IList<SecurityIdentifier> GetTokenGroups(string domain, string userDistinguishedName)
        {
            var stopwatch = Stopwatch.StartNew();
            // Escape "/" in the DN so it is not taken as a path separator.
            var dn = userDistinguishedName.Replace("/", "\\/");
            using (var entry = new DirectoryEntry($"LDAP://{domain}/{dn}"))
            using (var searcher = new DirectorySearcher(entry, "(objectClass=*)", new[] { "tokenGroups" }, SearchScope.Base))
            {
                // With referrals off, the read stays on the domain named in the path and does not
                // follow a referral to another server.
                searcher.ReferralChasing = ReferralChasingOption.None;
                // Bound the read so that an unreachable directory cannot hang the logon.
                searcher.ClientTimeout = CANONICAL_READ_CLIENT_TIMEOUT;
                // tokenGroups is a constructed attribute that the directory computes only for a
                // base-scope read of a single object, which is why the search is scoped to the
                // user's own entry.
                var result = searcher.FindOne();
                // A missing object becomes an exception, so TryGetCanonicalGroups logs it and
                // falls back instead of treating it as zero groups.
                if (result == null)
                    throw new ActiveDirectoryUnavailableException($"tokenGroups could not be read for {userDistinguishedName} in {domain}.");
                // Each value is a binary SID, decoded from offset 0. An absent attribute gives an
                // empty collection and so an empty list, which the caller then rejects as "no
                // groups".
                var sids = result.Properties["tokenGroups"].Cast<byte[]>().Select(b => new SecurityIdentifier(b, 0)).ToList();
                _logManager.Debug($"tokenGroups read {sids.Count} SID(s) in {stopwatch.ElapsedMilliseconds}ms");
                return sids;
            }
        }

        /// <summary>
        /// Client-side time limit for the tokenGroups read and the SID name resolution.
        /// </summary>
        private static readonly TimeSpan CANONICAL_READ_CLIENT_TIMEOUT = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Names a set of group SIDs with batched global catalog lookups. When a batch fails its SIDs are kept
        /// by SID and resolutionIncomplete is set.
        /// </summary>
        private IDictionary<string, string> ResolveGroupSids(
            string domain,
            IList<SecurityIdentifier> sids,
            out bool resolutionIncomplete)
        {
            // Starts false. Any failed batch below sets it, and nothing sets it back.
            resolutionIncomplete = false;
            // Collects the (SAM name, SID string) pairs that the global catalog returns, across
            // all batches.
            var resolved = new List<ResolvedGroup>();
            // The full SID list is kept apart from the resolved pairs so that TokenGroupSet.Build
            // can still account for SIDs that no batch named.
            var sidValues = sids.Select(s => s.Value).ToList();
            // With no SIDs, no global catalog bind happens and Build receives two empty lists.
            if (sids.Count > 0)
            {
                var stopwatch = Stopwatch.StartNew();
                using (var entry = new DirectoryEntry($"GC://{domain}"))
                {
                    // Chunking bounds the filter size. For example, 1,200 SIDs become batches of
                    // 500, 500 and 200, so three searches run.
                    foreach (var batch in sids.Chunk(SID_RESOLUTION_BATCH_SIZE))
                    {
                        // objectSid is binary, so each SID is written into the filter as escaped bytes.
                        var idFilters = string.Concat(batch.Select(s => $"(objectSid={LdapUtility.ToLdapFilterBytes(s)})"));
                        // The batch is ORed together, for example
                        // "(|(objectSid=...)(objectSid=...))", so one search returns every group
                        // of the batch that exists.
                        var filter = $"(|{idFilters})";
                        // The try is per batch, so a failing batch is logged and the loop goes on
                        // to the next one instead of losing the whole set.
                        try
                        {
                            // Bounded like the tokenGroups read above.
                            using (var searcher = new DirectorySearcher(entry, filter, new[] { "samaccountname", "objectsid" }) { ClientTimeout = CANONICAL_READ_CLIENT_TIMEOUT })
                            {
                                // Paging is only turned on for a positive configured page size.
                                // Otherwise the searcher's default applies.
                                if (SettingsPageSize > 0) searcher.PageSize = SettingsPageSize;
                                using (var results = searcher.FindAll())
                                {
                                    foreach (SearchResult result in results)
                                    {
                                        // A result without objectsid cannot be matched back to a
                                        // SID, so it is skipped and its SID stays unnamed.
                                        if (result.Properties["objectsid"].Count == 0) continue;
                                        var bytes = result.Properties["objectsid"][0] as byte[];
                                        if (bytes == null) continue;
                                        // A group that has no samaccountname gets an empty name
                                        // rather than being dropped.
                                        resolved.Add(new ResolvedGroup(SafeGetProperty(result, "samaccountname", string.Empty), new SecurityIdentifier(bytes, 0).Value));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // This flag is what makes TryGetCanonicalGroups reject the set. The
                            // SIDs of the failed batch stay only in sidValues.
                            resolutionIncomplete = true;
                            _logManager.Warn($"Could not resolve names for {batch.Length} group SID(s) in {domain}; they are kept " +
                                             $"by SID: {ex.GetType().Name} {ex.Message}");
                        }
                    }
                }
                // Compares the named count with the SID count, for example "Resolved 1180 of
                // 1200", which shows how many SIDs had no matching global catalog object.
                _logManager.Debug($"Resolved {resolved.Count} of {sids.Count} group SID(s) in {stopwatch.ElapsedMilliseconds}ms");
            }
            // TokenGroupSet.Build combines the named pairs with the full SID list.
            // TryGetCanonicalGroups treats an entry whose key equals its value as an unnamed SID.
            return TokenGroupSet.Build(resolved, sidValues);
        }

        private static string DistinguishedNameFromAdsPath(string adsPath)
        {
            // Empty or null input returns null, which TryGetCanonicalGroups later treats as "no
            // distinguished name available".
            if (adsPath.IsEmpty()) return null;
            var path = adsPath;
            // Strip the ADSI provider prefix (LDAP://, GC://) before isolating the server name.
            var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            // The +3 skips the "://" itself. With no scheme present, the whole string is examined
            // as it is.
            if (schemeEnd >= 0) path = path.Substring(schemeEnd + 3);
            var serverSeparator = path.IndexOf('/');
            if (serverSeparator < 0)
                return path.IsEmpty() ? null : path;
            // The part before the first "/" is a server name when it carries no attribute "=" (a DN's RDNs
            // always do). Keep only the DN then.
            return path.Substring(0, serverSeparator).Contains("=") ? path : path.Substring(serverSeparator + 1);
        }

        /// <summary>
        /// User's distinguished name via a person lookup in the given domain - the base path the
        /// tokenGroups read runs against.
        /// </summary>
        private string ResolveUserDistinguishedName(string domain, string username)
        {
            // Used by GetUserGroupsInternal when no DN was supplied. Its exceptions are caught
            // there and lead to the legacy readers.
            string user;
            // Only the short user name is used. The parsed domain part is discarded, and the
            // search runs in the domain argument.
            LdapUtility.ParseDomainAndUser(username, out user, out var netbios);
            // Referral chasing is off and only distinguishedname is loaded, to keep the lookup to
            // a single small read in the given domain.
            var result = GetOneObject(
                $"(&(objectCategory=Person)(samAccountName={EscapeLdapFilter(user)}))",
                domain,
                ReferralChasingOption.None,
                new[] { "distinguishedname" });
            // UPN-style ("user@dns.domain") resolution - the samAccountName attribute holds the short name.
            if (result == null && username.Contains("@"))
                result = GetOneObject(
                    $"(&(objectCategory=Person)(userPrincipalName={EscapeLdapFilter(username)}))",
                    domain,
                    ReferralChasingOption.None,
                    new[] { "distinguishedname" });
            // SafeGetProperty returns the null default when both searches failed, so callers see
            // "no DN" rather than an exception.
            return SafeGetProperty(result, "distinguishedname", null);
        }

        /// <summary>
        /// Creates a security or distribution group object named groupName under the OU path, or at
        /// the domain root when ouName is empty. The whole operation runs under the impersonated
        /// account.
        /// </summary>
        public void CreateGroup(string groupName, string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            Impersonate(impersonationCreds, () =>
            {
                // The group name is escaped before being joined into the relative name "CN=...",
                // so commas or other DN characters in the name do not split it.
                var distinguishedName = "CN=" + groupName.EscapeDistinquishedName();
                // With no domain given, EnvironmentUtility.DomainName supplies the bind target.
                using (var root = new DirectoryEntry($"LDAP://{domain.Coalesce(EnvironmentUtility.DomainName)}"))
                {
                    var parent = root;
                    // An empty ouName leaves parent at the domain root.
                    if (ouName.IsNotEmpty())
                    {
                        // Escaped commas are swapped for a placeholder so that Split breaks only
                        // on real RDN separators. For example,
                        // "OU=Sales\,East,OU=Staff,DC=corp,DC=example" gives the path
                        // ["OU=Staff","OU=Sales\,East"] after filtering and reversing. Find then
                        // walks down one level per step and throws when a level is missing.
                        parent = ouName
                            .Replace("\\,", "ESCAPED_COMMA")
                            .Split(',')
                            .Where(x => x.StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase) || x.StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase))
                            .Select(x => x.Replace("ESCAPED_COMMA", "\\,"))
                            .Reverse()
                            .ToList()
                            .Aggregate(parent, (current, ou) => current.Children.Find(ou));
                    }
                    // Children.Add only stages the object. CommitChanges writes it together with
                    // the description. A name clash at that point surfaces as an exception from
                    // CommitChanges.
                    using (var group = parent.Children.Add(distinguishedName, "group"))
                    {
                        group.Properties["description"].Value = "Generated by ProfileUnity Group.";
                        group.CommitChanges();
                    }
                }
            });
        }

        /// <summary>
        /// Like the path walk in CreateGroup, but each missing level is created instead of causing
        /// a failure. An existing full path leaves the directory unchanged.
        /// </summary>
        public void CreateOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            Impersonate(impersonationCreds, () =>
            {
                using (var root = new DirectoryEntry($"LDAP://{domain.Coalesce(EnvironmentUtility.DomainName)}"))
                {
                    // This uses the same escaped-comma and reverse handling as CreateGroup. DC=
                    // parts are filtered out, because the walk starts at the domain root.
                    var ouParts = ouName
                        .Replace("\\,", "ESCAPED_COMMA")
                        .Split(',')
                        .Where(x => x.StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase) || x.StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase))
                        .Select(x => x.Replace("ESCAPED_COMMA", "\\,"))
                        .Reverse()
                        .ToList();
                    var parent = root;
                    // Each step moves parent one level deeper. A level created in this loop
                    // becomes the parent of the next one.
                    foreach (var ou in ouParts)
                    {
                        try
                        {
                            // DirectoryEntries.Find throws DirectoryServicesCOMException when no
                            // child matches. That exception is the cue to create the level.
                            parent = parent.Children.Find(ou);
                        }
                        catch (DirectoryServicesCOMException)
                        {
                            // Parts starting with "OU" become organizationalUnit objects. Anything
                            // else that survived the filter, that is CN= parts, becomes a plain
                            // container.
                            var type = ou.StartsWith("OU", StringComparison.InvariantCultureIgnoreCase)
                                ? "OrganizationalUnit"
                                : "Container";
                            // Each created level is committed straight away, because the next Find
                            // or Add needs it to exist.
                            var current = parent.Children.Add(ou, type);
                            current.Properties["description"].Value = "Generated by ProfileUnity OU.";
                            current.CommitChanges();
                            parent = current;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Walks every child of the domain root, recursively, into a DirectoryNode tree. The cost
        /// grows with the number of objects in the domain.
        /// </summary>
        public IDirectoryNode<IDirectoryObject> GetAdTree(string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                using (var domainDirectoryEntry = new DirectoryEntry($"LDAP://{domain.Coalesce(EnvironmentUtility.DomainName)}"))
                {
                    // The root node represents the domain entry itself, and its subtrees are
                    // attached below.
                    var root = BuildAdNodeFromDirectoryEntry(domainDirectoryEntry);
                    // Each top-level child starts its own depth-first recursion in BuildAdTree.
                    foreach (DirectoryEntry directoryEntry in domainDirectoryEntry.Children)
                    {
                        BuildAdTree(root, directoryEntry);
                    }
                    return root;
                }
            });
        }

        /// <summary>
        /// Returns security groups whose SAM name contains the pattern. Every failure is logged at
        /// Debug and turned into an empty list, so callers cannot tell "no match" from "search
        /// failed".
        /// </summary>
        public IList<IGroup> GetAllGroups(string pattern, bool includeNetBios, string domain, bool useCache, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug($"GetAllGroups - start {pattern} {includeNetBios} {domain} {useCache}");
                try
                {
                    // The caller's domain is used when given, otherwise SettingsDomain, otherwise
                    // EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // The comparison ignores case. For example, "CORP.EXAMPLE" passes when
                    // "corp.example" is an enabled searchable domain or the default domain.
                    var isValidDomain = SettingsSearchableDomains.Concat(new [] {SettingsDomain.Coalesce(EnvironmentUtility.DomainName)}).Any(d => domain.EqualsIc(d));
                    var netbiosName = default(string);
                    if (!isValidDomain)
                    {
                        // Thrown inside the try, so it ends up in the catch below and becomes an
                        // empty result.
                        throw new Exception("This domain cannot be searched: " + domain);
                    }
                    // A failed NetBIOS lookup is only a warning. The groups are then returned
                    // without a "NETBIOS\" prefix.
                    if (includeNetBios)
                    {
                        try
                        {
                            netbiosName = DomainControllerResolver.GetNetbiosNameForDomain(domain);
                            _logManager.Debug("GetAllGroups - Retrieved Netbios name: " + netbiosName + " for Domain: " + domain);
                        }
                        catch (Exception)
                        {
                            _logManager.Warn("GetAllGroups - Unable to retrieve Netbios name for Domain: " + domain);
                        }
                    }
                    // The groupType clause uses the bitwise-AND matching rule to require the
                    // security-enabled bit. The pattern is escaped with "*" kept as a wildcard and
                    // wrapped in "*...*" for a contains-match.
                    var filter = $"(&(objectCategory=group){(pattern.IsEmpty() ? "" : "(samAccountName=*" + EscapeLdapSearchPattern(pattern) + "*)")}(groupType:1.2.840.113556.1.4.803:=2147483648))"; // Security groups only
                    // The whole filter, escaped pattern included, is lowercased. The cache key is
                    // built from this lowercased form, so patterns differing only in case give the
                    // same key.
                    filter = filter.ToLower();
                    _logManager.Debug("GetAllGroups - Pattern (" + pattern + ")");
                    var cacheKeyName = $"{domain};{filter}";

                    // Blocks on the task's Result, so the impersonation context stays active for
                    // the whole search.
                    var groups = UpdateGroupsAsync(cacheKeyName, filter, domain, netbiosName).Result;
                    if (groups == null || groups.Count == 0)
                    {
                        _logManager.Debug("GetAllGroups - list was null or empty so will not add to cache (1)");
                    }
                    _logManager.Debug("GetAllGroups - Search returning list.");
                    return groups;
                }
                catch (Exception ex)
                {
                    // Any failure, including an invalid domain, is logged only at Debug level and
                    // hidden behind an empty list.
                    _logManager.Debug("GetAllGroups - Failure during GetAllGroups: " + ex.GetType().Name + " " + ex.Message);
                    return new List<IGroup>();
                }
                finally
                {
                    _logManager.Debug("GetAllGroups - end");
                }
            });
        }

        /// <summary>
        /// Starts the search task and returns it. GetAllGroups waits for it with Result.
        /// </summary>
        private Task<IList<IGroup>> UpdateGroupsAsync(string cacheKey, string filter, string domain, string netBiosName)
        {
            var searchTime = Stopwatch.StartNew();
            var result = UpdateGroupsAsyncInProcess(cacheKey, filter, domain, netBiosName);
            _logManager.Debug($"UpdateGroupsAsync elapsed:{searchTime.Elapsed}");
            return result;
        }

        /// <summary>
        /// Runs the search on a pool thread and maps every result to a Group. Search failures and
        /// per-item failures are logged and leave a smaller, but sorted, list.
        /// </summary>
        private Task<IList<IGroup>> UpdateGroupsAsyncInProcess(string cacheKey, string filter, string domain, string netBiosName)
        {
            // The Task<IList<IGroup>> type argument makes the lambda's List<IGroup> fit the
            // declared return type.
            return Task.Run<IList<IGroup>>(() =>
            {
                _logManager.Debug("UpdateGroupsAsyncInProcess - Executing search task. Filter: " + filter);
                var groups = new List<IGroup>();

                // Declared outside the try so the finally block can dispose whatever collection
                // was returned.
                SearchResultCollection groupsCollected = null;
                try
                {
                    var propertiesToLoad = new[] { "objectsid", "objectcategory", "objectclass", "objectguid", "name", "samaccountname", "adspath" };

                    // Paging, size limit and referral chasing come from GetAllObjectsInProcess.
                    groupsCollected = GetAllObjectsInProcess(filter, domain, propertiesToLoad);
                    if (groupsCollected != null)
                    {
                        // Copied to an array first, so the parallel loop indexes a fixed snapshot
                        // instead of enumerating the collection from several threads.
                        var results = groupsCollected.Cast<SearchResult>().ToArray();
                        groups = new List<IGroup>(results.Length);
                        _logManager.Debug($"We collected {results.Length} results (1).");
                        // The parallel loop adds in nondeterministic order. The sort after the
                        // finally restores a stable name order.
                        Parallel.ForEach(results, item =>
                        {
                            try
                            {
                                // An entry missing any of these four attributes cannot form a full
                                // Group, so it is dropped without logging.
                                if (item.Properties["objectguid"].Count < 1 || item.Properties["name"].Count < 1 || item.Properties["adspath"].Count < 1 || item.Properties["objectsid"].Count < 1)
                                {
                                    return;
                                }

                                var objectCategory = SafeGetProperty(item, "objectcategory", string.Empty);
                                var objectClass = SafeGetProperty(item, "objectclass", string.Empty);
                                var objectGuid = (byte[])item.Properties["objectguid"][0];
                                var name = SafeGetProperty(item, "name", string.Empty);
                                var accountName = SafeGetProperty(item, "samaccountname", string.Empty);
                                var path = SafeGetProperty(item, "adspath", string.Empty);
                                var objectSid = (byte[])item.Properties["objectsid"][0];
                                // The raw objectGUID bytes are turned into a lowercase hex string,
                                // which ToEndianGuid converts into the Guid whose string form is
                                // stored.
                                var guid = objectGuid.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
                                // With a NetBIOS name, "Admins" becomes "CORP\Admins". Otherwise
                                // the name is left bare.
                                var netBios = netBiosName != null ? netBiosName + "\\" : "";

                                var directoryObject = new Group
                                {
                                    Name = netBios + (accountName.IsEmpty() ? name : accountName),
                                    ObjectCategory = objectCategory,
                                    ObjectClass = objectClass,
                                    ObjectGuid = guid,
                                    Path = path,
                                    Sid = new SecurityIdentifier(objectSid, 0).Value,
                                };
                                // List<T>.Add is not thread-safe, so the list itself serves as the
                                // lock for the parallel workers.
                                lock (groups)
                                {
                                    groups.Add(directoryObject);
                                }

                            }
                            catch (Exception ex)
                            {
                                // A bad entry, such as an unexpected attribute type, costs only
                                // that one group.
                                _logManager.Error($"UpdateGroupsAsyncInProcess - Item processing error: {ex.GetType().Name} {ex.Message}");
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    // An error in the search itself leaves the list empty. It is logged, not
                    // rethrown.
                    _logManager.Error($"UpdateGroupsAsyncInProcess - Executing search task: GetAllObjects failed. error: {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }
                finally
                {
                    _logManager.Debug("UpdateGroupsAsyncInProcess - Executing search task finished");
                    // The collection is disposed in the finally, after the array copy and the
                    // parallel mapping have finished with it.
                    groupsCollected?.Dispose();
                    groupsCollected = null;
                }

                // Sort groups
                groups.Sort((a, b) => a != null && a.Name != null && b != null && b.Name != null ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : 0);

                // Reached whether or not the search succeeded. A failed search returns an empty,
                // sorted list.
                _logManager.Debug($"UpdateGroupsAsyncInProcess - Executing search task: returning groups, count: {groups.Count}");
                return groups;
            });
        }

        /// <summary>
        /// Returns computer objects whose name contains the pattern, mapped in parallel and sorted
        /// ordinally on the lowercased name.
        /// </summary>
        public IList<IComputer> GetComputers(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                try
                {
                    _logManager.Debug("Get Computers start");
                    // Same domain order as the other searches: the argument, then SettingsDomain,
                    // then EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // Matches on name rather than samAccountName. With an empty pattern, every
                    // computer object is returned.
                    var filter = $"(&(objectCategory=Computer){(pattern.IsEmpty() ? "" : "(name=*" + EscapeLdapSearchPattern(pattern) + "*)")})".ToLower();

                    // Runs on a pool thread and blocks on Result while still inside the
                    // impersonation scope.
                    return Task.Run(() =>
                    {
                        SearchResult[] items;
                        var computers = new List<IComputer>();
                        try
                        {
                            var propertiesToLoad = new[] { "objectsid", "objectguid", "name", "adspath" };
                            _logManager.Debug("Using in-process AD query for GetComputers");
                            var computersCollected = GetAllObjectsInProcess(filter, domain, propertiesToLoad);
                            if (computersCollected != null)
                            {
                                items = computersCollected.Cast<SearchResult>().ToArray();
                                computers = new List<IComputer>(items.Length);
                                _logManager.Debug($"We collected {items.Length} results (2).");
                                // Each worker reads its own index of the snapshot array and takes
                                // the list lock only to add.
                                Parallel.For(0, items.Length, i =>
                                {
                                    // Computers without all four attributes are skipped, as in the
                                    // group search.
                                    if (items[i].Properties["objectguid"].Count < 1 || items[i].Properties["name"].Count < 1 || items[i].Properties["adspath"].Count < 1 || items[i].Properties["objectsid"].Count < 1)
                                    {
                                        return;
                                    }

                                    var objectGuid = (byte[])items[i].Properties["objectguid"][0];
                                    var name = SafeGetProperty(items[i], "name", string.Empty);
                                    var path = SafeGetProperty(items[i], "adspath", string.Empty);
                                    var objectSid = (byte[])items[i].Properties["objectsid"][0];
                                    var guid = objectGuid.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();

                                    var computer = new Computer
                                    {
                                        Name = name,
                                        ObjectGuid = guid,
                                        Path = path,
                                        Sid = new SecurityIdentifier(objectSid, 0).Value
                                    };
                                    lock (computers)
                                    {
                                        computers.Add(computer);
                                    }
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed search is logged as an error and still returns whatever
                            // list exists, usually an empty one.
                            _logManager.Error("Error retrieving computers: " + ex.GetType().Name + " " + ex.Message);
                        }

                        // Sort Computers
                        computers.Sort((a, b) => a != null && b != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);

                        return computers;
                    }).Result;
                }
                finally
                {
                    _logManager.Debug("Get Computers end");
                }
            });
        }

        /// <summary>
        /// The search itself is done by DomainControllerSearcher.Retrieve. This method adds the
        /// optional impersonation around it.
        /// </summary>
        public IList<IDomainController> GetDomainControllers(IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, DomainControllerSearcher.Retrieve);
        }

        /// <summary>
        /// Lists the current domain and the domains reached through its domain and forest trusts. When an
        /// enumeration fails part-way, the domains found so far are returned with Complete set to false.
        /// </summary>
        public ProfileUnity.Public.Entities.Directory.DomainEnumerationResult GetDomains(bool getForestChildren)
        {
            // One stopwatch measures the whole call. The phase stopwatch is restarted for each
            // stage, and the times are written in the [PERF] line.
            var totalStopwatch = Stopwatch.StartNew();
            var phaseStopwatch = new Stopwatch();
            long currentDomainMs = 0, trustRelationshipsMs = 0, forestTrustRelationshipsMs = 0, forestChildrenMs = 0;

            _logManager.Debug("GetDomains :: start.");
            _logManager.Debug($"GetDomains :: GetForestChildren = {getForestChildren}");
            var trustedDomain = new List<TrustedActiveDirectoryDomain>();

            Domain currentDomain = null;
            // Complete stays true only if no stage below fails. The caller uses it to tell a full
            // list from a partial one.
            var complete = true;
            // The loop tries GetCurrentDomain at most six times with no delay. retryCount reaches
            // -1 after the sixth failure, which breaks out.
            var retryCount = 5;

            phaseStopwatch.Start();
            // A thrown exception is only logged, so the loop goes on until a domain is found or
            // the retries run out.
            do
            {
                try
                {
                    currentDomain = Domain.GetCurrentDomain();
                    _logManager.Debug("GetDomains :: current domain: " + currentDomain);
                }
                catch (Exception ex)
                {
                    _logManager.Debug($"GetDomains :: failed (retrying {retryCount}) : {ex.Message}");
                }
                // The counter drops on every pass, successful ones included, but a success ends
                // the loop through the while condition first.
                retryCount--;
                // Both branches break. The inner check only tells a late success apart from final
                // failure for logging.
                if (retryCount < 0)
                {
                    if (currentDomain != null)
                    {
                        break;
                    }
                    _logManager.Debug($"GetDomains :: failed, no more retries");
                    break;
                }
            }
            while (currentDomain == null);
            phaseStopwatch.Stop();
            currentDomainMs = phaseStopwatch.ElapsedMilliseconds;

            // The current domain is added first with IsCurrent true, so later name checks keep it
            // from being added again from a trust.
            if (currentDomain != null)
            {
                _logManager.Debug($"GetDomains :: Adding currentDomain {currentDomain.Name}");
                trustedDomain.Add(new TrustedActiveDirectoryDomain { Name = currentDomain.Name, IsCurrent = true });
            }
            else
            {
                _logManager.Debug("GetDomains :: currentDomain not found.");
                totalStopwatch.Stop();
                _logManager.Debug($"[PERF] GetDomains - Total: {totalStopwatch.ElapsedMilliseconds}ms | GetCurrentDomain: {currentDomainMs}ms | Failed: true");
                // Without a current domain there is nothing to enumerate trusts from, so an empty,
                // incomplete result is returned at once.
                return new ProfileUnity.Public.Entities.Directory.DomainEnumerationResult
                {
                    Complete = false,
                    Domains = trustedDomain,
                };
            }

            _logManager.Debug("GetDomains :: Gathering trusted domain information");
            phaseStopwatch.Restart();
            try
            {
                // Both ends of each trust are added unless a domain with that name is already
                // listed, compared without case. Each new entry records the trust's other end as
                // its Target.
                foreach (TrustRelationshipInformation tri in currentDomain.GetAllTrustRelationships())
                {
                    // This check makes a domain reached through several trusts appear once,
                    // keeping the details of the first trust seen.
                    if (!trustedDomain.Any(x => x.Name.Equals(tri.SourceName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        _logManager.Debug($"GetDomains :: Adding trusted domain source: {tri.SourceName} target: {tri.TargetName}");
                        _logManager.Debug($"GetDomains :: Trust direction: {tri.TrustDirection} Trust Type: {tri.TrustType}");
                        trustedDomain.Add(new TrustedActiveDirectoryDomain
                        {
                            Name = tri.SourceName,
                            Target = tri.TargetName,
                            IsCurrent = false,
                            TrustDirection = (Public.Enums.TrustDirection)tri.TrustDirection,
                            TrustType = (Public.Enums.TrustType)tri.TrustType
                        });
                    }
                    // The target end is added with Source and Target swapped, so Target always
                    // names the other side of that trust.
                    if (!trustedDomain.Any(x => x.Name.Equals(tri.TargetName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        _logManager.Debug($"GetDomains :: Adding trusted domain target: {tri.TargetName} from source: {tri.SourceName}");
                        trustedDomain.Add(new TrustedActiveDirectoryDomain
                        {
                            Name = tri.TargetName,
                            Target = tri.SourceName,
                            IsCurrent = false,
                            TrustDirection = (Public.Enums.TrustDirection)tri.TrustDirection,
                            TrustType = (Public.Enums.TrustType)tri.TrustType
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way keeps the domains already added, and only marks the result
                // incomplete.
                complete = false;
                _logManager.Warn($"GetDomains :: Failed to gather trusted domain information (continuing with partial results): {ex.GetType().Name} : {ex.Message}");
            }
            phaseStopwatch.Stop();
            trustRelationshipsMs = phaseStopwatch.ElapsedMilliseconds;

            _logManager.Debug("GetDomains :: Gathering forest domain information");
            phaseStopwatch.Restart();
            try
            {
                // Forest trusts are read separately from domain trusts. The same de-duplication by
                // name applies, so a domain seen in both appears once.
                var forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
                foreach (TrustRelationshipInformation tri in forest.GetAllTrustRelationships())
                {
                    if (!trustedDomain.Any(x => x.Name.Equals(tri.SourceName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        _logManager.Debug($"GetDomains :: Adding trusted forest source: {tri.SourceName} target: {tri.TargetName}");
                        trustedDomain.Add(new TrustedActiveDirectoryDomain
                        {
                            Name = tri.SourceName,
                            Target = tri.TargetName,
                            IsCurrent = false,
                            TrustDirection = (Public.Enums.TrustDirection)tri.TrustDirection,
                            TrustType = (Public.Enums.TrustType)tri.TrustType
                        });
                    }
                    if (!trustedDomain.Any(x => x.Name.Equals(tri.TargetName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        _logManager.Debug($"GetDomains :: Adding trusted forest target: {tri.TargetName} from source: {tri.SourceName}");
                        trustedDomain.Add(new TrustedActiveDirectoryDomain
                        {
                            Name = tri.TargetName,
                            Target = tri.SourceName,
                            IsCurrent = false,
                            TrustDirection = (Public.Enums.TrustDirection)tri.TrustDirection,
                            TrustType = (Public.Enums.TrustType)tri.TrustType
                        });
                    }
                    // When forest children are wanted, every domain in the trusted forest is
                    // listed, not just its root.
                    if (getForestChildren)
                    {
                        _logManager.Debug($"GetDomains :: Gathering forest child domain information");
                        var forestChildrenStopwatch = Stopwatch.StartNew();
                        try
                        {
                            // The context names the trusted forest by its target name, so
                            // Forest.GetForest contacts that forest rather than the local one.
                            var context = new DirectoryContext(DirectoryContextType.Forest, tri.TargetName);
                            foreach (Domain domain in Forest.GetForest(context).Domains)
                            {
                                // The forest root itself was already added as the trust target, so
                                // only other domains not yet listed are added. They carry no trust
                                // details.
                                if (!domain.Name.Equals(tri.TargetName, StringComparison.InvariantCultureIgnoreCase)
                                    && !trustedDomain.Any(x => x.Name.Equals(domain.Name, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    _logManager.Debug($"GetDomains :: Adding trusted forest domain {domain.Name} from the forest of {tri.TargetName}:");
                                    trustedDomain.Add(new TrustedActiveDirectoryDomain
                                    {
                                        Name = domain.Name,
                                        IsCurrent = false
                                    });
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A failure on one trusted forest marks the result incomplete, but the
                            // outer loop goes on with the next trust.
                            complete = false;
                            _logManager.Warn($"GetDomains :: Failed to get additional details from the forest: {tri.TargetName}");
                        }
                        forestChildrenStopwatch.Stop();
                        forestChildrenMs += forestChildrenStopwatch.ElapsedMilliseconds;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the outer forest read keeps everything gathered so far.
                complete = false;
                _logManager.Warn($"GetDomains :: Failed to gather forest domain information (continuing with partial results): {ex.GetType().Name} : {ex.Message}");
            }
            phaseStopwatch.Stop();
            forestTrustRelationshipsMs = phaseStopwatch.ElapsedMilliseconds;

            totalStopwatch.Stop();
            _logManager.Debug($"[PERF] GetDomains - Total: {totalStopwatch.ElapsedMilliseconds}ms | GetCurrentDomain: {currentDomainMs}ms | DomainTrusts: {trustRelationshipsMs}ms | ForestTrusts: {forestTrustRelationshipsMs}ms | ForestChildren: {forestChildrenMs}ms | DomainsFound: {trustedDomain.Count} | Complete: {complete}");

            _logManager.Debug("GetDomains :: finish");
            // The list holds the current domain first, followed by the trust and forest domains in
            // the order they were found.
            return new ProfileUnity.Public.Entities.Directory.DomainEnumerationResult
            {
                Complete = complete,
                Domains = trustedDomain,
            };
        }

        /// <summary>
        /// Finds one group by its name attribute. It throws when none matches, and returns a Group
        /// without a SID.
        /// </summary>
        public IGroup GetGroup(string groupName, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get GetGroup start");
                try
                {
                    // Same domain order as the other searches: the argument, then SettingsDomain,
                    // then EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // The name is fully escaped, so "*" is matched literally here, unlike in the
                    // pattern searches.
                    var filter = $"(&(objectCategory=group)(name={EscapeLdapFilter(groupName)}))";
                    // No property list is passed, so the searcher loads its default attribute set
                    // and chases referrals.
                    var searchResult = GetOneObject(filter, domain);
                    // The thrown exception reaches callers such as GetUsersFromGroup unchanged.
                    if (searchResult == null)
                    {
                        throw new Exception("Active Directory group not found: " + groupName);
                    }
                    // The first objectGUID value is cast directly. A result without it throws
                    // here.
                    var bytes = (byte[])searchResult.Properties["objectguid"][0];
                    string guid = bytes.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();

                    // Only name, class, GUID and path are filled in, from the single matching
                    // result.
                    var group = new Group
                    {
                        Name = SafeGetProperty(searchResult, "name", string.Empty),
                        ObjectClass = SafeGetProperty(searchResult, "objectclass", string.Empty),
                        ObjectGuid = guid,
                        Path = SafeGetProperty(searchResult, "adspath", string.Empty)
                    };
                    return group;
                }
                finally
                {
                    _logManager.Debug("Get GetGroup end");
                }
            });
        }

        /// <summary>
        /// Binds with the "&lt;SID=...&gt;" path form, which lets the directory find the object by
        /// SID. This runs under the current identity, because no impersonation parameter exists.
        /// </summary>
        public IDirectoryObject GetObjectBySid(string sid)
        {
            using (var entry = new DirectoryEntry("LDAP://<SID=" + sid + ">"))
            {
                // ParseAdResult picks the object type from objectCategory. A Person result also
                // triggers a group-set read.
                return ParseAdResult(entry);
            }
        }

        /// <summary>
        /// Accepts either a bare DN or an LDAP URL that may start with the domain, and looks the OU
        /// up by exact distinguishedName.
        /// </summary>
        public IOu GetOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get GetOu by Dn start");
                try
                {
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    var ouDistinguishedName = ouName.ToLower().Replace("ldap://", "");
                    if (ouDistinguishedName.Length > domain.Length && ouDistinguishedName.StartsWith(domain.ToLower()))
                    {
                        ouDistinguishedName = ouDistinguishedName.Substring(domain.Length + 1); // +1 removes the '/' character as well
                    }
                    // The DN is escaped, so parentheses or "*" in an OU name cannot change the
                    // filter's structure.
                    var filter = $"(&(objectCategory=organizationalUnit)(distinguishedName={EscapeLdapFilter(ouDistinguishedName)}))";
                    var searchResult = GetOneObject(filter, domain);
                    // A missing OU makes GetOrganizationalUnit throw
                    // ActiveDirectoryOrginazationalUnitNotFoundException.
                    return GetOrganizationalUnit(searchResult);
                }
                finally
                {
                    _logManager.Debug("Get GetOu by Dn end");
                }
            });
        }

        /// <summary>
        /// Finds an OU by its exact name attribute. When several match, the searcher returns
        /// whichever comes first.
        /// </summary>
        public IOu GetOrganizationalUnitByName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get GetOu by Name start");
                try
                {
                    // Same domain order as the other searches: the argument, then SettingsDomain,
                    // then EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // The name is fully escaped, so it must match exactly. A missing OU throws
                    // through GetOrganizationalUnit.
                    var filter = $"(&(objectCategory=organizationalUnit)(name={EscapeLdapFilter(ouName)}))";
                    var searchResult = GetOneObject(filter, domain);
                    return GetOrganizationalUnit(searchResult);
                }
                finally
                {
                    _logManager.Debug("Get GetOu by Name end");
                }
            });
        }

        /// <summary>
        /// Returns OUs whose name contains the pattern, using the same search, parallel mapping and
        /// sort as the other list methods.
        /// </summary>
        public IList<IOu> GetOrganizationalUnits(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get Ou start");
                try
                {
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // An empty pattern drops the name clause and lists every OU in the domain.
                    var filter = $"(&(objectCategory=organizationalUnit){(pattern.IsEmpty() ? "" : "(name=*" + EscapeLdapSearchPattern(pattern) + "*)")})".ToLower();

                    // Runs on a pool thread and blocks on Result while still inside the
                    // impersonation scope.
                    return Task.Run(() =>
                    {
                        SearchResult[] items;
                        var ous = new List<IOu>();
                        var propertiesToLoad = new[] { "objectguid", "name", "adspath" };

                        SearchResultCollection ouCollection = null;
                        try
                        {
                            ouCollection = GetAllObjectsInProcess(filter, domain, propertiesToLoad);
                            if (ouCollection != null)
                            {
                                items = ouCollection.Cast<SearchResult>().ToArray();
                                ous = new List<IOu>(items.Length);
                                _logManager.Debug($"We collected {items.Length} results (3).");
                                // The loop bound comes from the collection count while the body
                                // reads the snapshot array, and both hold the same number of
                                // entries.
                                Parallel.For(0, ouCollection.Count, i =>
                                {
                                    // OUs have no SID, so only GUID, name and path are required.
                                    if (items[i].Properties["objectguid"].Count < 1 || items[i].Properties["name"].Count < 1 || items[i].Properties["adspath"].Count < 1)
                                    {
                                        return;
                                    }
                                    var objectGuid = (byte[])items[i].Properties["objectguid"][0];
                                    var name = SafeGetProperty(items[i], "name", string.Empty);
                                    var path = SafeGetProperty(items[i], "adspath", string.Empty);
                                    var guid = objectGuid.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();

                                    var ou = new Ou
                                    {
                                        Name = name,
                                        ObjectGuid = guid,
                                        Path = path,
                                    };
                                    lock (ous)
                                    {
                                        ous.Add(ou);
                                    }
                                });
                            }
                        }
                        finally
                        {
                            // Disposed in the finally so that a failed mapping still releases the
                            // search results.
                            ouCollection?.Dispose();
                            ouCollection = null;
                        }

                        // Sort Ous
                        ous.Sort((a, b) => a != null && b != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);

                        return ous;
                    }).Result;

                }
                finally
                {
                    _logManager.Debug("Get Ou end");
                }
            });
        }

        /// <summary>
        /// Looks a person up by exact userPrincipalName. It returns null when nothing matches, and
        /// reads the user's groups only when asked.
        /// </summary>
        public IUser GetUserByEmail(string email, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by email: " + email);
            string user;
            SearchResult result;
            string netbios;
            LdapUtility.ParseDomainAndUser(email, out user, out netbios);
            // Here the caller's domain comes first, then the domain parsed from the email, then
            // EnvironmentUtility.DomainName. This order differs from ResolveLookupDomain, where
            // the parsed domain wins.
            domain = domain.Coalesce(netbios.Coalesce(EnvironmentUtility.DomainName));
            // The whole email is escaped and matched, not the user part alone.
            var filter = $"(&(objectCategory=Person)(userPrincipalName={EscapeLdapFilter(email)}))";
            result = GetOneObject(filter, domain);
            // "Not found" is reported as null, whereas most other single-object lookups throw.
            if (result == null)
            {
                return null;
            }
            // Only a Person result parses as a User. Any other object type gives null through the
            // "as" cast.
            return ParseAdResult(result, getUserGroups) as User;
        }

        /// <summary>
        /// Tries the credential bind first. If it throws or finds no one, the lookup is repeated by
        /// name under the impersonation credentials, with groups requested.
        /// </summary>
        public IUser GetUser(IWindowsCredentials userCreds, IWindowsCredentials impersonationCreds)
        {
            // Kept so the final warning can report why the direct route failed once the second
            // route also finds nothing.
            Exception primaryLookupFailure = null;
            try
            {
                _logManager.Debug("Starting GetUserByCredentials.");
                // This binds with the user's own password, so the lookup also confirms that the
                // credentials work against the directory.
                var credentialUser = GetUserByCredentials(userCreds);
                // A user found by the direct route is returned as is, and the impersonated lookup
                // is skipped.
                if (credentialUser != null) return credentialUser;
            }
            catch (Exception ex)
            {
                // Failures of the direct route are not rethrown. They only change the wording of
                // the warning below.
                primaryLookupFailure = ex;
                _logManager.Info("Could not retrieve user via GetUserByCredentials call: " + ex.Message);
            }

            // Group reading is forced on here, whatever the caller needed, because the user's
            // group set is part of the result.
            var impersonatedUser = Impersonate(impersonationCreds, () => ResolveUserByUsername(userCreds.Username, true, userCreds.Domain));
            // Null means every strategy in ResolveUserByUsername failed or found nothing. The
            // warning is the only signal of that.
            if (impersonatedUser == null)
            {
                // The credentials were accepted, yet no lookup produced the account; report it, with the direct
                // lookup's failure when there was one.
                _logManager.Warn($"Credentials for {userCreds.Username} were accepted, but neither the direct nor the impersonated lookup could read the account from the directory" +
                                 (primaryLookupFailure == null
                                     ? " (neither route reported a failure; both simply found nothing)."
                                     : $": {primaryLookupFailure.GetType().Name} {primaryLookupFailure.Message}"));
            }
            // May be null. Callers must handle a missing user rather than expect an exception.
            return impersonatedUser;
        }

        /// <summary>
        /// Binds as the user, reads SID, mail and DN, and then builds the group set. Missing users
        /// and bad domains throw.
        /// </summary>
        public IUser GetUserByCredentials(IWindowsCredentials credentials)
        {
            // Assigned from the search result below. Every path that reaches the User constructor
            // sets it.
            string userSid;
            string email = null;
            string path = null;
            // Starts as a new empty dictionary. It is kept only when the canonical read fails, and
            // is then filled by the AccountManagement readers.
            IDictionary<string, string> userGroups = new Dictionary<string, string>();
            var stopwatch = Stopwatch.StartNew();

            // A domain with characters outside letters, digits, dots and hyphens throws
            // ArgumentException before any bind.
            var netbios = SanitizeLdapDomain(credentials.Domain);

            _logManager.Debug("Retrieving user principal by windows credentials " + credentials.Username + " in " + netbios);
            // Retrieve user from LDAP
            using (var searcher = new DirectoryEntry("LDAP://" + netbios))
            {
                searcher.Username = credentials.Username + "@" + netbios;
                searcher.Password = credentials.Password.ToNormalString();
                // Secure asks for Negotiate authentication instead of a simple bind.
                searcher.AuthenticationType = AuthenticationTypes.Secure;

                // The searcher's root is the entry above, so the search runs with the user's own
                // credentials.
                using (var search = new DirectorySearcher(searcher))
                {
                    // Escape LDAP special characters to prevent LDAP injection
                    string escapedUsername = EscapeLdapFilter(credentials.Username);
                    // Restricted to user objects with the exact SAM name, escaped so that "*" and
                    // parentheses in a name are taken literally.
                    search.Filter = $"(&(objectClass=user)(sAMAccountName={escapedUsername}))";
                    search.PropertiesToLoad.Add("objectSid");
                    search.PropertiesToLoad.Add("mail");
                    search.PropertiesToLoad.Add("distinguishedName");
                    search.PropertiesToLoad.Add("userPrincipalName");
                    // DirectoryEntry binds lazily, so a wrong password or an unreachable domain
                    // surfaces here as an exception, on the first real operation.
                    var result = search.FindOne();
                    // A successful bind with no matching account throws too, and GetUser then
                    // falls back to the impersonated lookup.
                    if (result == null)
                    {
                        throw new Exception($"User identity not found using windows credentials by {credentials.Username} in {netbios}.");
                    }
                    // The first objectSid value is decoded from offset 0.
                    var sidArray = result.Properties["objectSid"][0] as byte[];
                    userSid = new SecurityIdentifier(sidArray, 0).ToString();
                    // Mail may be absent, in which case it stays null and the fallback further
                    // down builds an address.
                    email = result.Properties["mail"].Count > 0 ? result.Properties["mail"][0].ToString() : null;
                    // Path here holds the plain DN, which is what TryGetCanonicalGroups needs. The
                    // other lookups store an ADsPath in Path instead.
                    path = result.Properties["distinguishedName"].Count > 0 ? result.Properties["distinguishedName"][0].ToString() : null;
                }
            }

            // GROUPSET: the canonical tokenGroups read goes first; the AccountManagement readers below are the
            // fallback.
            if (TryGetCanonicalGroups(netbios, path, credentials.Username, out var canonicalGroups))
            {
                // The canonical set replaces the empty dictionary. The AccountManagement readers
                // do not run.
                userGroups = canonicalGroups;
            }
            else
            {
                // The context targets the sanitized domain, and the user is found again by SID, so
                // the account matches the one the bind search returned.
                using (var domainContext = new PrincipalContext(ContextType.Domain, netbios))
                {
                    // FindByIdentity returns null when no principal matches the SID, and the
                    // groups then stay empty.
                    using (var principal = UserPrincipal.FindByIdentity(domainContext, IdentityType.Sid, userSid))
                    {
                        // With no principal, the group set stays empty and the user is still
                        // returned.
                        if (principal != null)
                        {
                            // Becomes true only when the authorization read produced groups and
                            // was not abandoned. Any other outcome lets GetGroups run.
                            var groupsFound = false;
                            try
                            {
                                using (var authorizationGroups = principal.GetAuthorizationGroups())
                                {
                                    var enumeration = CollectGroups(
                                        "GetUserByCredentials/GetAuthorizationGroups", credentials.Username,
                                        authorizationGroups, userGroups, CollectGroupByName);
                                    // A partial authorization set, where enumeration was abandoned
                                    // part-way, counts as not found. GetGroups then adds to the
                                    // same dictionary instead of starting over.
                                    groupsFound = userGroups.Count > 0 && !enumeration.Abandoned;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception from GetAuthorizationGroups is only a warning.
                                // groupsFound stays false and the fallback runs.
                                _logManager.Warn($"{ex.GetType().Name} {ex.Message}");
                            }
                            // GetAuthorizationGroups can fail or find nothing; let GetGroups contribute then.
                            if (!groupsFound)
                            {
                                _logManager.Info("UserPrincipal.GetAuthorizationGroups() produced no groups. Trying UserPrincipal.GetGroups instead");
                                // GetGroups returns the groups the account is directly a member
                                // of, unlike the expanded token-style set of
                                // GetAuthorizationGroups.
                                using (var groups = principal.GetGroups(domainContext))
                                {
                                    CollectGroups(
                                        "GetUserByCredentials/GetGroups", credentials.Username,
                                        groups, userGroups, CollectGroupByName);
                                }
                            }
                        }
                    }
                }
            }

            // Covers the bind search, the group read and any fallback.
            _logManager.Debug($"Retrieved user identity by principal in {stopwatch.ElapsedMilliseconds}ms");

            if (string.IsNullOrEmpty(email) || !email.Contains(netbios))
            {
                email = $"{credentials.Username}@{netbios}";
            }
            // AccountName is the name as typed, and Domain is the sanitized domain, not whatever
            // the directory holds.
            return new User
            {
                AccountName = credentials.Username,
                Domain = netbios,
                Email = email,
                Path = path,
                Sid = userSid,
                GroupSids = userGroups
            };
        }

        /// <summary>
        /// Escapes LDAP filter special characters to prevent LDAP injection attacks.
        /// </summary>
        private static string EscapeLdapFilter(string input)
        {
            // Null or empty input is returned unchanged. For example, "a*(b)" becomes
            // "a\2a\28b\29". Backslashes are replaced first so that the backslashes added by later
            // replacements are not escaped again.
            if (string.IsNullOrEmpty(input)) return input;

            // RFC 4515 requires escaping: backslash, asterisk, parentheses, and null byte
            return input
                .Replace("\\", "\\5c") // Backslash must be escaped first
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("*", "\\2a")
                .Replace("/", "\\2f")
                .Replace("\0", "\\00");
        }

        /// <summary>
        /// Escapes a substring search pattern for an LDAP filter, keeping "*" as a wildcard.
        /// </summary>
        private static string EscapeLdapSearchPattern(string pattern)
        {
            // Escapes each piece between "*" and joins the pieces with "*" again, so the caller's
            // wildcards survive. For example, "ad*m(n" becomes "ad*m\28n".
            if (string.IsNullOrEmpty(pattern)) return pattern;
            return string.Join("*", pattern.Split('*').Select(EscapeLdapFilter));
        }

        /// <summary>
        /// Normalizes and validates domain names for secure LDAP binding.
        /// </summary>
        private static string SanitizeLdapDomain(string domain)
        {
            // Null, empty and whitespace-padded input is handled first. Padding is trimmed, so "
            // corp.example " becomes "corp.example".
            if (string.IsNullOrEmpty(domain))
                throw new ArgumentException("Domain cannot be null or empty", nameof(domain));

            // Trim whitespace
            string sanitizedDomain = domain.Trim();

            // Validate domain format (allow alphanumeric, dots, and hyphens only)
            if (!Regex.IsMatch(sanitizedDomain, @"^[a-zA-Z0-9.-]+$"))
                throw new ArgumentException("Invalid domain format. Domain can only contain alphanumeric characters, dots, and hyphens.", nameof(domain));

            // Additional validation: domain shouldn't start or end with dots or hyphens
            if (sanitizedDomain.StartsWith(".") || sanitizedDomain.EndsWith(".") ||
                sanitizedDomain.StartsWith("-") || sanitizedDomain.EndsWith("-"))
                throw new ArgumentException("Invalid domain format. Domain cannot start or end with dots or hyphens.", nameof(domain));

            // Prevent double dots
            if (sanitizedDomain.Contains(".."))
                throw new ArgumentException("Invalid domain format. Domain cannot contain consecutive dots.", nameof(domain));

            // For example, "corp.example" and "a-b" pass. "corp_example", ".corp", "corp-" and
            // "a..b" each throw ArgumentException.
            return sanitizedDomain;
        }

        /// <summary>
        /// UPN search using AccountManagement query-by-example. It returns the first matching user
        /// with a group set, or null when nothing matches.
        /// </summary>
        public IUser YetAnotherGetByUserMethod(string username)
        {
            // No caller domain is given, so the domain parsed from username is used, then
            // EnvironmentUtility.DomainName.
            var domain = ResolveLookupDomain(username, null, out _);
            // The context, the example principal and the searcher are all disposed on every path,
            // including the early return from inside the loop.
            using (var context = new PrincipalContext(ContextType.Domain, domain))
            {
                _logManager.Debug("Step-1 " + username + " / " + domain);
                // An unsaved UserPrincipal with only UserPrincipalName set is used as the search
                // template, so the search matches on that attribute.
                using (var user = new UserPrincipal(context))
                {
                    _logManager.Debug("Step-2");
                    // The full username, not the parsed short name, is compared with
                    // userPrincipalName.
                    user.UserPrincipalName = username;
                    _logManager.Debug("Step-3");
                    using (var search = new PrincipalSearcher())
                    {
                        _logManager.Debug("Step-4");
                        search.QueryFilter = user;
                        // Referral chasing is turned off on the underlying searcher, so the search
                        // stays inside the context's domain.
                        if (search.GetUnderlyingSearcher() is DirectorySearcher ds)
                        {
                            ds.ReferralChasing = ReferralChasingOption.None;
                        }
                        // The result is enumerated more than once: first by Count() for the debug
                        // line, then by the loop.
                        var results = search.FindAll();
                        // Count() walks the whole result set just to log it.
                        _logManager.Debug($"Step-5 Is Results null? {results == null} - Count= {results.Count()}");
                        // Only the first result is used, because the loop body always returns.
                        foreach (var result in results)
                        {
                            _logManager.Debug("Step-6");
                            IDictionary<string, string> groups = new Dictionary<string, string>();
                            // The ADsPath of the underlying entry gives the account's real domain
                            // and is stored as the user's Path.
                            var underlyingObject = result.GetUnderlyingObject() as DirectoryEntry;
                            string adsPath = null;
                            if (underlyingObject != null) adsPath = underlyingObject.Path;
                            _logManager.Debug("Step-7");
                            // The principal's DistinguishedName drives the tokenGroups read. Its
                            // Name is only used for logging.
                            if (TryGetCanonicalGroups(domain, result.DistinguishedName, result.Name, out var canonicalGroups))
                            {
                                // The canonical result is copied into a new Dictionary, so later
                                // changes to either one do not affect the other.
                                groups = new Dictionary<string, string>(canonicalGroups);
                            }
                            else
                            {
                                // GetGroups returns the direct memberships, read through the same
                                // context.
                                using (var groupPrincipals = result.GetGroups(context))
                                {
                                    // Unlike the other fallbacks, a failure here is not followed
                                    // by another reader. A partial set is accepted, and only an
                                    // empty set with failures throws.
                                    var enumeration = CollectGroups(
                                        "YetAnotherGetByUserMethod/GetGroups", result.Name,
                                        groupPrincipals, groups, CollectGroupByName);
                                    // A partial set beats an empty-set login; when nothing was readable at all
                                    // surface the failure to the caller's handler.
                                    if (groups.Count == 0 && enumeration.IsPartial)
                                        throw enumeration.Failures.Last();
                                }
                            }
                            // From here on the group set is final and only the user's identity
                            // fields are built.
                            _logManager.Debug("Step-8");
                            // Take the account's domain from the adsPath the directory returned, falling back to
                            // the searched domain.
                            var resultDomain = LdapUtility.DomainFromAdsPath(adsPath).Coalesce(domain);
                            // Starts from the principal's Name. The domain is appended below
                            // unless the name already contains it.
                            var email = result.Name;
                            if (!email.Contains(resultDomain, StringComparison.OrdinalIgnoreCase))
                            {
                                email = $"{result.Name}@{resultDomain}"; // Append domain if username doesn't have it
                            }
                            // Domain comes from the returned ADsPath when it yields one, so an
                            // account found through another domain reports that domain.
                            var tmpUser = new User
                            {
                                AccountName = result.Name,
                                Domain = resultDomain,
                                Email = email,
                                Path = adsPath,
                                Sid = result.Sid.ToString(),
                                GroupSids = groups
                            };
                            // The method returns on the first result, so any further matches are
                            // never looked at.
                            return tmpUser;
                        }
                    }
                }
            }
            // Reached only when the search returned no results.
            return null;
        }

        /// <summary>
        /// Runs the multi-strategy name lookup under the impersonated account and returns null when
        /// no strategy finds the user.
        /// </summary>
        public IUser GetUserByUsername(string username, string domain, bool getUserGroups, IWindowsCredentials impersonationCreds)
        {
            // Resolve under the impersonated identity.
            return Impersonate(impersonationCreds, () => ResolveUserByUsername(username, getUserGroups, domain));
        }

        /// <summary>
        /// Tries up to four lookup strategies in a fixed order and stops at the first one that
        /// returns a user. A failure in one only moves on to the next. An optional UPN-owner retry
        /// follows when all four fail.
        /// </summary>
        private IUser ResolveUserByUsername(string username, bool getUserGroups, string domain)
        {
            _logManager.Debug($"ResolveUserByUsername name: {username} (legacyOrder={_useLegacyLogonUserSearchOrder})");
            // Shared by the local Resolve function. Once it is set, every later Resolve call
            // returns immediately.
            IUser adUser = default;
            var totalStopwatch = Stopwatch.StartNew();
            var phaseStopwatch = new Stopwatch();
            // One timer per strategy, reported together in the [PERF] line. A skipped strategy
            // reports 0.
            long identityMs = 0, userPrincipalMs = 0, usernameExMs = 0, yetAnotherMs = 0, upnGlobalCatalogMs = 0, upnOwnerMs = 0;
            // Holds the name of the strategy that produced the user, or "none".
            var resolvedBy = "none";

            // Wraps one strategy: it skips it when a user is already known, times it, swallows its
            // exception and records the winning name.
            long Resolve(string name, Func<IUser> resolve)
            {
                // This early exit is what makes the call sequence a first-success chain.
                if (adUser != null) return 0;
                phaseStopwatch.Restart();
                try
                {
                    _logManager.Debug($"Starting {name}.");
                    // An exception leaves adUser unchanged, usually null, so the next strategy
                    // gets its turn.
                    adUser = resolve();
                    _logManager.Debug($"Ended {name}.");
                }
                catch (Exception ex)
                {
                    _logManager.Warn($"{ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                    _logManager.Info($"Could not retrieve user via {name} call: {ex.Message}");
                }
                // A strategy that returns null without throwing also leaves the next one to run.
                if (adUser != null) resolvedBy = name;
                // Returns the phase time, or 0 when the strategy was skipped.
                return phaseStopwatch.ElapsedMilliseconds;
            }

            // Both orders run the same four strategies. Only their position changes, which decides
            // which strategy's result is used when several could succeed.
            if (_useLegacyLogonUserSearchOrder)
            {
                // Legacy order: the UPN search first.
                yetAnotherMs = Resolve("YetAnother", () => YetAnotherGetByUserMethod(username));
                // With the legacy order, this runs only when the UPN search found nothing.
                identityMs = Resolve("Identity", () => GetUserByUsernameByIdentity(username, getUserGroups, domain));
                // Runs only if neither earlier strategy produced a user.
                userPrincipalMs = Resolve("UserPrincipal", () => GetUserByUsernameByUserPrincipal(username, getUserGroups, domain));
                // Last of the legacy order. A failure here leaves adUser null for the UPN-owner
                // retry.
                usernameExMs = Resolve("UsernameEx", () => GetUserByUsernameEx(username, getUserGroups, domain));
            }
            else
            {
                // Logon-path order: identity translation first, the UPN search last.
                identityMs = Resolve("Identity", () => GetUserByUsernameByIdentity(username, getUserGroups, domain));
                // Runs only when the identity translation failed, for example when the S4U logon
                // threw.
                userPrincipalMs = Resolve("UserPrincipal", () => GetUserByUsernameByUserPrincipal(username, getUserGroups, domain));
                // A search by userPrincipalName when the input contains "@", otherwise by SAM
                // name.
                usernameExMs = Resolve("UsernameEx", () => GetUserByUsernameEx(username, getUserGroups, domain));
                // Last of the logon-path order. The first strategy that succeeds decides whose
                // group set is returned.
                yetAnotherMs = Resolve("YetAnother", () => YetAnotherGetByUserMethod(username));
            }

            // A login that resolved nowhere and whose realm publishes no domain controller: look the owning
            // account up in the global catalog and retry with its SAM name and domain.
            if (adUser == null && username.IsNotEmpty())
            {
                // The realm is the domain from the username, or the caller's domain, or
                // EnvironmentUtility.DomainName. samName is the parsed short name.
                var upnRealm = ResolveLookupDomain(username, domain, out var samName);
                string upnDcName = null;
                // The retry happens only when the realm resolves to no domain controller, meaning
                // it is probably a UPN suffix rather than a real domain.
                if (upnRealm.IsNotEmpty() && samName.IsNotEmpty() && !DomainControllerResolver.TryGetDomainControllerDnsName(upnRealm, out upnDcName))
                {
                    phaseStopwatch.Restart();
                    var account = UpnAccountResolver.FindByUpn($"{samName}@{upnRealm}", m => _logManager.Debug(m));
                    upnGlobalCatalogMs = phaseStopwatch.ElapsedMilliseconds;
                    // Without an owning account, or one without a domain, adUser stays null and
                    // the method returns null.
                    if (account != null && account.Domain.IsNotEmpty())
                    {
                        // The account's own SAM name is used if present, otherwise the parsed one.
                        var ownerName = account.SamAccountName.Coalesce(samName);
                        // These three calls reuse Resolve, so they also stop at the first success.
                        // Their times add up in upnOwnerMs.
                        upnOwnerMs = Resolve("Identity-UpnOwner", () => GetUserByUsernameByIdentity(ownerName, getUserGroups, account.Domain));
                        upnOwnerMs += Resolve("UserPrincipal-UpnOwner", () => GetUserByUsernameByUserPrincipal(ownerName, getUserGroups, account.Domain));
                        upnOwnerMs += Resolve("UsernameEx-UpnOwner", () => GetUserByUsernameEx(ownerName, getUserGroups, account.Domain));
                    }
                }
            }

            totalStopwatch.Stop();
            _logManager.Debug($"[PERF] ResolveUserByUsername - Total: {totalStopwatch.ElapsedMilliseconds}ms | Identity: {identityMs}ms | UserPrincipal: {userPrincipalMs}ms | UsernameEx: {usernameExMs}ms | YetAnother: {yetAnotherMs}ms | UpnGlobalCatalog: {upnGlobalCatalogMs}ms | UpnOwnerRetry: {upnOwnerMs}ms | ResolvedBy: {resolvedBy}");

            _logManager.Debug($"ResolveUserByUsername user null: {adUser == null}");
            // Null when every strategy and the owner retry failed. The exceptions are only in the
            // logs.
            return adUser;
        }

        /// <summary>
        /// Splits the username into a short name and a domain. The domain embedded in the username
        /// wins over the caller's domain, which wins over EnvironmentUtility.DomainName.
        /// </summary>
        private string ResolveLookupDomain(string username, string callerDomain, out string user)
        {
            LdapUtility.ParseDomainAndUser(username, out user, out var parsed);
            // For example, with a username that carries its own domain and callerDomain
            // "other.example", the embedded domain is used. A bare "jo" with callerDomain
            // "other.example" gives "other.example".
            var resolved = parsed.Coalesce(callerDomain, EnvironmentUtility.DomainName);
            _logManager.Debug($"ResolveLookupDomain: username={username} -> user={user}, parsed={parsed}, caller={callerDomain}, resolved={resolved}");
            return resolved;
        }

        /// <summary>
        /// Builds the user from an S4U WindowsIdentity logon, then checks the SID against the
        /// directory object and optionally swaps in the canonical group set.
        /// </summary>
        public IUser GetUserByUsernameByIdentity(string username, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by username: " + username + " - " + domain);
            string user;
            // From here on, user is the short name and domain is the resolved lookup domain.
            domain = ResolveLookupDomain(username, domain, out user);
            _logManager.Debug($"GetUserByUsernameByIdentity = {username} - {user} - {domain}");
            // GetGroupsViaWindowsIdentity creates the dictionary when it reads groups. It can stay
            // null if that call fails.
            IDictionary<string, string> groups = null;
            // Do this as the FIRST thing so we can check if the LogonUserIdentity is valid.
            var ex = GetGroupsViaWindowsIdentity(domain, user, ref groups, out string userSid);
            // A failed identity logon ends this strategy. Resolve catches the exception and moves
            // on.
            if (ex != null)
            {
                throw ex;
            }

            var email = user;
            if (!email.Contains(domain))
            {
                // Append domain if username doesn't have it
                email = user + "@" + domain;
            }

            // Path stays empty and the SID check is skipped when the directory lookup below fails.
            // Neither of those stops the method.
            var path = string.Empty;
            string ldapSid = null;
            string distinguishedName = null;
            // This lookup only adds the path, the DN and the directory SID. Its failure is logged,
            // not thrown.
            try
            {
                // Referrals are off and only three attributes are loaded, with the same escaped
                // SAM-name filter used elsewhere.
                var result = GetOneObject($"(&(objectCategory=Person)(samAccountName={EscapeLdapFilter(user)}))", domain, ReferralChasingOption.None, new[] { "adspath", "objectsid", "distinguishedname" });
                if (result != null)
                {
                    path = SafeGetProperty(result, "adspath", string.Empty);
                    distinguishedName = SafeGetProperty(result, "distinguishedname", null);
                    if (result.Properties["objectsid"].Count > 0)
                    {
                        var bytes = result.Properties["objectsid"][0] as byte[];
                        if (bytes != null)
                            ldapSid = new SecurityIdentifier(bytes, 0).Value;
                    }
                }
            }
            catch (Exception lookupEx)
            {
                // With no DN found, the canonical read below falls back at once, and the
                // WindowsIdentity groups are kept.
                _logManager.Warn($"GetUserByUsernameByIdentity: could not resolve adspath for {user} in {domain}: {lookupEx.GetType().Name} {lookupEx.Message}");
            }

            // userSid is the SID the logon identity resolved; ldapSid is what the directory says this account
            // is. A mismatch means the identity bound to a different account than the profile read describes.
            if (ldapSid.IsNotEmpty() && userSid.IsNotEmpty() && !ldapSid.Equals(userSid, StringComparison.OrdinalIgnoreCase))
            {
                // The check runs only when both SIDs are known. A mismatch throws, so Resolve
                // moves on to the next strategy rather than returning a different account.
                throw new Exception($"Identity lookup for {user} returned SID {userSid} but the {domain} object is {ldapSid}; refusing mismatched account.");
            }

            // Prefer the canonical tokenGroups set when groups are wanted.
            if (getUserGroups && TryGetCanonicalGroups(domain, distinguishedName, user, out var canonicalGroups))
            {
                // Replaces the WindowsIdentity groups. When getUserGroups is false, those groups
                // are still returned, because the identity read already ran.
                groups = canonicalGroups;
            }

            // GroupSids may be null here if the WindowsIdentity read produced no dictionary and no
            // canonical set was used.
            var tempUser = new User
            {
                AccountName = user,
                Domain = domain,
                Email = email,
                Sid = userSid,
                GroupSids = groups,
                Path = path
            };

            return tempUser;
        }

        /// <summary>
        /// Finds the user through AccountManagement with any identity type, then builds the group
        /// set: canonical first, then GetAuthorizationGroups, then GetGroups. It throws when the
        /// user does not exist.
        /// </summary>
        public IUser GetUserByUsernameByUserPrincipal(string username, bool getUserGroups, string domain)
        {
            string user;
            // From here on, user is the short name and domain is the resolved lookup domain.
            domain = ResolveLookupDomain(username, domain, out user);
            _logManager.Debug($"GetUserByUsernameByUserPrincipal = {username} - {user} - {domain}");
            string userSid;
            string path = null;
            // Starts empty. It stays empty when getUserGroups is false or no reader returns
            // groups.
            IDictionary<string, string> groups = new Dictionary<string, string>();
            var stopwatch = Stopwatch.StartNew();
            _logManager.Debug("Retrieving user principal " + user + " in " + domain);
            // A context bound to the resolved domain, using the current or impersonated identity.
            using (var domainContext = new PrincipalContext(ContextType.Domain, domain))
            {
                // FindByIdentity without an IdentityType matches the short name against several
                // identity forms, such as SAM name, UPN or SID string.
                using (var principal = UserPrincipal.FindByIdentity(domainContext, user))
                {
                    // A missing user throws here, which Resolve treats as "try the next strategy".
                    if (principal == null)
                    {
                        throw new Exception($"User identity not found by {user} in {domain}.");
                    }
                    // The SID comes from the principal, so no separate directory read is needed.
                    userSid = principal.Sid.ToString();
                    var underlyingObject = principal.GetUnderlyingObject() as DirectoryEntry;
                    // Path holds the ADsPath of the underlying entry. GetUserImage and
                    // UploadUserImage later bind to it.
                    if (underlyingObject != null) path = underlyingObject.Path;

                    // The canonical tokenGroups read goes first; the AccountManagement readers remain the
                    // fallback so a canonical-read failure still leaves the login with some membership.
                    if (getUserGroups && TryGetCanonicalGroups(domain, principal.DistinguishedName, user, out var canonicalGroups))
                    {
                        // The canonical set replaces the empty dictionary, and the
                        // AccountManagement readers do not run.
                        groups = canonicalGroups;
                    }
                    else if (getUserGroups)
                    {
                        // GetAuthorizationGroups() can find nothing at all (or fail outright) while GetGroups
                        // still resolves groups, so let the alternate reader contribute before giving up.
                        var groupsFound = false;
                        // GetAuthorizationGroups can throw, for example on an unresolvable SID.
                        // The catch keeps that from ending the lookup.
                        try
                        {
                            using (var authorizationGroups = principal.GetAuthorizationGroups())
                            {
                                var enumeration = CollectGroups(
                                    "GetUserByUsernameByUserPrincipal/GetAuthorizationGroups", user,
                                    authorizationGroups, groups, CollectGroupByName);
                                // A mid-stream fault leaves a PARTIAL set - treat that as "not found" so the
                                // GetGroups fallback still contributes the rest.
                                groupsFound = groups.Count > 0 && !enumeration.Abandoned;
                            }
                        }
                        catch (Exception ex)
                        {
                            _logManager.Warn($"{ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                        }
                        // Runs when the authorization read failed, was empty or was abandoned. It
                        // adds to the same dictionary.
                        if (!groupsFound)
                        {
                            _logManager.Debug("UserPrincipal.GetAuthorizationGroups() produced no groups. Trying UserPrincipal.GetGroups instead");
                            // The context is passed so that GetGroups resolves groups through the
                            // same domain connection.
                            using (var groupPrincipals = principal.GetGroups(domainContext))
                            {
                                CollectGroups(
                                    "GetUserByUsernameByUserPrincipal/GetGroups", user,
                                    groupPrincipals, groups, CollectGroupByName);
                            }
                        }
                    }
                }
            }
            _logManager.Debug($"Retrieved user identity by principal in {stopwatch.ElapsedMilliseconds}ms");
            var email = user;
            // The same email rule as the other lookups: the domain is appended unless the short
            // name already contains it.
            if (!email.Contains(domain))
            {
                // Append domain if username doesn't have it
                email = user + "@" + domain;
            }
            // The User carries the short name and the resolved domain, not the name as the caller
            // typed it.
            var tmpUser = new User
            {
                AccountName = user,
                Domain = domain,
                Email = email,
                Path = path,
                Sid = userSid,
                GroupSids = groups
            };
            return tmpUser;
        }

        /// <summary>
        /// A direct LDAP search by UPN or SAM name, then ParseAdResult. It throws when nothing is
        /// found.
        /// </summary>
        public IUser GetUserByUsernameEx(string username, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by username: " + username + " - " + domain);
            string user;
            // Resolves the lookup domain and the short name from the input.
            domain = ResolveLookupDomain(username, domain, out user);
            _logManager.Debug("domain = " + domain);
            // Input containing "@" is matched whole against userPrincipalName. Otherwise the
            // parsed short name is matched against samAccountName. Referrals are off in both
            // cases.
            var result = GetOneObject(username.Contains("@") ? $"(&(objectCategory=Person)(userPrincipalName={EscapeLdapFilter(username)}))" : $"(&(objectCategory=Person)(samAccountName={EscapeLdapFilter(user)}))", domain, ReferralChasingOption.None);
            _logManager.Debug($"Found user? {result != null}");
            if (result == null)
            {
                // Thrown rather than returning null, so Resolve logs the failure and tries the
                // next strategy.
                throw new Exception("User could not be retrieved from Active Directory");
            }
            _logManager.Debug("Found user: " + result.Path);
            // Every loaded property is serialized to JSON for the debug log. This is done even
            // when debug logging is off.
            var propertiesJson = result.Properties.Cast<DictionaryEntry>().ToArray().ToJson();
            _logManager.Debug("Found properties: " + propertiesJson);
            // A non-Person result makes the "as User" cast return null, which Resolve treats as
            // not found.
            return ParseAdResult(result, getUserGroups) as User;
        }

        /// <summary>
        /// Reads the first jpegPhoto value of the user, or null when the user has no path or no
        /// photo.
        /// </summary>
        public byte[] GetUserImage(string username, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
                {
                    // Groups are not needed for a photo, so no group read runs. An unknown user
                    // throws from here.
                    var user = GetUserByUsernameByUserPrincipal(username, false, domain);

                    // An empty path means the user has no bindable entry, so no photo can be read.
                    if (user.Path.IsEmpty())
                    {
                        return null;
                    }

                    // Binds to the stored ADsPath, still under the impersonated account.
                    using (var userDirectoryEntry = new DirectoryEntry(user.Path))
                    {
                        var value = userDirectoryEntry.Properties["jpegPhoto"].Value;
                        // A multi-valued attribute arrives as an object[] whose first element is
                        // used, and an empty array gives null. A single value arrives as a byte[]
                        // directly.
                        return value is object[] p ? p.Length == 0 ? null : p[0] as byte[] : value as byte[];
                    }
                });
        }

        /// <summary>
        /// Returns user objects whose SAM name contains the pattern, including UPN and domain,
        /// without any group read.
        /// </summary>
        public IList<IUser> GetUsers(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get Users start");
                try
                {
                    // Same domain order as the other searches: the argument, then SettingsDomain,
                    // then EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // The filter requires both objectCategory person and objectClass user, which
                    // leaves out contacts that share the person category.
                    var filter = $"(&(objectCategory=person)(objectClass=user){(pattern.IsEmpty() ? "" : "(samAccountName=*" + EscapeLdapSearchPattern(pattern) + "*)")})".ToLower();

                    return Task.Run(() =>
                    {
                        SearchResult[] items;
                        var users = new List<IUser>();
                        var propertiesToLoad = new[] { "objectsid", "objectguid", "objectcategory", "name", "adspath", "samaccountname", "userprincipalname" };
                        SearchResultCollection userCollection = null;
                        try
                        {
                            userCollection = GetAllObjectsInProcess(filter, domain, propertiesToLoad);
                            if (userCollection != null)
                            {
                                items = userCollection.Cast<SearchResult>().ToArray();
                                users = new List<IUser>(items.Length);
                                _logManager.Debug($"We collected {items.Length} results (4).");
                                // This loop follows the same snapshot-array and list-lock pattern
                                // as the other parallel mappings.
                                Parallel.For(0, items.Length, i =>
                                {
                                    // Users missing any of the four required attributes are
                                    // dropped without logging.
                                    if (items[i].Properties["objectguid"].Count < 1 || items[i].Properties["name"].Count < 1 || items[i].Properties["adspath"].Count < 1 || items[i].Properties["objectsid"].Count < 1)
                                    {
                                        return;
                                    }
                                    var objectGuid = (byte[])items[i].Properties["objectguid"][0];
                                    var name = SafeGetProperty(items[i], "name", string.Empty);
                                    var objectCategory = SafeGetProperty(items[i], "objectcategory", string.Empty);
                                    var path = SafeGetProperty(items[i], "adspath", string.Empty);
                                    var objectSid = (byte[])items[i].Properties["objectsid"][0];
                                    var accountName = SafeGetProperty(items[i], "samaccountname", string.Empty);
                                    // Email here is the userPrincipalName, not the mail attribute,
                                    // and is empty when no UPN is set.
                                    var email = SafeGetProperty(items[i], "userprincipalname", string.Empty);
                                    var guid = objectGuid.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();

                                    var user = new User
                                    {
                                        Name = name,
                                        ObjectGuid = guid,
                                        Path = path,
                                        Sid = new SecurityIdentifier(objectSid, 0).Value,
                                        ObjectCategory = objectCategory,
                                        AccountName = accountName,
                                        Email = email,
                                        Domain = ParseDomain(path),
                                    };
                                    lock (users)
                                    {
                                        users.Add(user);
                                    }
                                });
                            }
                        }
                        finally
                        {
                            // Disposed in the finally, after the parallel mapping has finished
                            // reading the snapshot.
                            userCollection?.Dispose();
                            userCollection = null;
                        }
                        users.Sort((a, b) => a != null && b != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);
                        return users;
                    }).Result;
                }
                finally
                {
                    _logManager.Debug("Get Users end");
                }
            });
        }

        /// <summary>
        /// Lists a group's users. With recursively true, a transitive membership search is used.
        /// Otherwise the group's direct user members are listed through AccountManagement.
        /// </summary>
        public IList<IUser> GetUsersFromGroup(string groupName, bool recursively, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("Get Users from group start");
                try
                {
                    // The domain is the argument, else SettingsDomain, else
                    // EnvironmentUtility.DomainName.
                    var netbios = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    var users = new List<IUser>();
                    if (recursively)
                    {
                        // Without a group name there is nothing to expand, so an empty list is
                        // returned.
                        if (groupName.IsEmpty())
                        {
                            return users;
                        }
                        // Null credentials mean GetGroup runs directly under the identity already
                        // in effect, without a nested impersonation. A missing group throws.
                        var group = GetGroup(groupName, netbios, null);
                        // And then get the users.
                        var dnFilter = "(&(objectCategory=Person)(objectCategory=User)(memberof:1.2.840.113556.1.4.1941:=" + group.Path.Replace("LDAP://", "") + "))";
                        // The in-chain matching rule used in the filter expands nested groups on
                        // the server, and these attributes fill the User fields below.
                        var propertiesToLoad = new[] { "objectguid", "name", "adspath", "cn", "givenname", "sn", "samaccountname", "userprincipalname" };
                        SearchResultCollection dnResult = null;
                        try
                        {
                            // The collection is owned by this method and disposed in the finally
                            // block below.
                            dnResult = GetAllObjectsInProcess(dnFilter, netbios, propertiesToLoad);
                            if (dnResult != null)
                            {
                                var items = dnResult.Cast<SearchResult>().ToArray();
                                // Users from the parallel mapping are added under the list lock,
                                // and the list is returned unsorted on this path.
                                Parallel.For(0, dnResult.Count, i =>
                                {
                                    if (items[i].Properties["objectguid"].Count < 1 || items[i].Properties["name"].Count < 1 || items[i].Properties["adspath"].Count < 1)
                                    {
                                        return;
                                    }
                                    var objectGuid = (byte[])items[i].Properties["objectguid"][0];
                                    var name = SafeGetProperty(items[i], "name", string.Empty);
                                    var path = SafeGetProperty(items[i], "adspath", string.Empty);
                                    var guid = objectGuid.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
                                    lock (users)
                                    {
                                        users.Add(new User
                                        {
                                            Name = name,
                                            ObjectGuid = guid,
                                            Path = path,
                                            CommonName = SafeGetProperty(items[i], "cn", string.Empty),
                                            GivenName = SafeGetProperty(items[i], "givenname", string.Empty),
                                            SurName = SafeGetProperty(items[i], "sn", string.Empty),
                                            AccountName = SafeGetProperty(items[i], "samaccountname", string.Empty),
                                            Domain = ParseDomain(path),
                                            Email = SafeGetProperty(items[i], "userprincipalname", string.Empty),
                                        });
                                    }
                                });
                            }
                            else
                            {
                                // Returns the empty list when the search gave no collection.
                                return users;
                            }
                        }
                        finally
                        {
                            // Disposed whether the mapping succeeded or threw.
                            dnResult?.Dispose();
                        }
                        // Returns before the sort further down, so recursive results stay in the
                        // order the parallel mapping produced them.
                        return users;
                    }
                    else
                    {
                        // Get User that belong only to this group.
                        using (var domainContext = new PrincipalContext(ContextType.Domain))
                        {
                            // The group is looked up by escaped SAM account name in a context for
                            // the process's current domain.
                            using (var group = GroupPrincipal.FindByIdentity(domainContext, IdentityType.SamAccountName, groupName.EscapeDistinquishedName()))
                            {
                                // An unknown group leaves the list empty rather than throwing.
                                if (group != null)
                                {
                                    // Only direct members whose structural class is "user" are
                                    // taken. Nested groups are not expanded on this path.
                                    users.AddRange(group.Members
                                        .Where(m => m.StructuralObjectClass == "user")
                                        .Select(m => new User
                                        {
                                            AccountName = m.SamAccountName,
                                            Name = m.Name,
                                            Domain = ParseDomain(m.DistinguishedName),
                                        }));
                                }
                            }
                        }
                    }
                    // Sorted ordinally on the lowercased names, as in the other list methods.
                    users.Sort((a, b) => a != null && b != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);
                    return users;
                }
                finally
                {
                    _logManager.Debug("Get Users from group end");
                }
            });
        }

        /// <summary>
        /// Splits a group's direct members into users and groups. This runs without impersonation,
        /// and both lists come back sorted by lowercased name.
        /// </summary>
        public void GetMembers(string groupName, string domain, out IList<IUser> users, out IList<IGroup> groups)
        {
            _logManager.Debug("Get members start");
            try
            {
                // Both out lists are created before any lookup, so callers receive empty lists
                // when the group is not found.
                users = new List<IUser>();
                groups = new List<IGroup>();
                // An empty domain falls back to SettingsDomain, then
                // EnvironmentUtility.DomainName.
                if (string.IsNullOrEmpty(domain))
                {
                    domain = SettingsDomain.Coalesce(EnvironmentUtility.DomainName);
                }
                _logManager.Info("** GetMembers for group: " + groupName + " on domain: " + domain + " ");
                // A "DOMAIN\" or "DOMAIN/" prefix is removed, so "CORP\Sales" becomes "Sales".
                // Only the part after the first separator is kept.
                if (groupName.IndexOf("\\") >= 0)
                {
                    groupName = groupName.Substring(groupName.IndexOf("\\") + 1);
                }
                else if (groupName.IndexOf("/") >= 0)
                {
                    groupName = groupName.Substring(groupName.IndexOf("/") + 1);
                }
                // A context for the chosen domain, disposed after both lists are built and sorted.
                using (var domainContext = new PrincipalContext(ContextType.Domain, domain))
                {
                    var distname = groupName.EscapeDistinquishedName();
                    _logManager.Info("** GetMembers distname: " + distname);
                    // The lookup is by escaped SAM account name. An unknown group leaves both
                    // lists empty.
                    using (var group = GroupPrincipal.FindByIdentity(domainContext, IdentityType.SamAccountName, groupName.EscapeDistinquishedName()))
                    {
                        _logManager.Info($"** GetMembers prObj -{group == null}");
                        if (group != null)
                        {
                            // Members is enumerated again below for users and for groups, so the
                            // directory may be read more than once.
                            _logManager.Info($"** GetMembers member count: {group.Members.Count}");
                            var duration = Stopwatch.StartNew();
                            // The display name falls back from UPN to Name to SAM name to SID,
                            // then to "UNKNOWN", so the sort never sees a null name.
                            users.AddRange(group.Members.Where(m => m.StructuralObjectClass == "user").Select(m =>
                            new User
                            {
                                Sid = m.Sid.ToString(),
                                AccountName = m.SamAccountName,
                                Name = m.UserPrincipalName ?? m.Name ?? m.SamAccountName ?? m.Sid?.ToString() ?? "UNKNOWN",
                                Domain = ParseDomain(m.DistinguishedName),
                            }));
                            // The elapsed time covers only the user mapping. The stopwatch is
                            // reset before the group pass.
                            _logManager.Info($"** GetMembers AddUserInfo elapsed:{duration.Elapsed} count:{users.Count}");
                            duration.Reset();

                            // Nested group members are listed with their DN stored in
                            // ObjectCategory.
                            groups.AddRange(group.Members.Where(m => m.StructuralObjectClass == "group").Select(m =>
                            new Group
                            {
                                Name = m.Name,
                                ObjectCategory = m.DistinguishedName,
                                ObjectGuid = m.Guid.ToString(),
                                Sid = m.Sid.ToString(),
                            }));
                            _logManager.Info($"** GetMembers AddGroupInfo elapsed:{duration.Elapsed} count:{groups.Count}");
                        }
                    }

                    // Sort user and groups
                    ((List<IUser>)users).Sort((a, b) => a != null && b != null && a.Name != null && b.Name != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);
                    ((List<IGroup>)groups).Sort((a, b) => a != null && b != null && a.Name != null && b.Name != null ? string.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal) : 0);
                }
            }
            finally
            {
                _logManager.Debug("Get members end");
            }
        }

        /// <summary>
        /// Returns every object type whose SAM name contains the pattern, parsed into User, Group,
        /// Computer or Ou, without group reads.
        /// </summary>
        public IList<IDirectoryObject> SearchAdObjects(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            return Impersonate(impersonationCreds, () =>
            {
                _logManager.Debug("SearchAdObjects start");
                var elapsed = Stopwatch.StartNew();
                try
                {
                    // Same domain order as the other searches: the argument, then SettingsDomain,
                    // then EnvironmentUtility.DomainName.
                    domain = domain.Coalesce(SettingsDomain.Coalesce(EnvironmentUtility.DomainName));
                    // Any object class matches, so users, groups and computers that have a
                    // samAccountName all appear.
                    var filter = $"(&(objectClass=*)(samAccountName=*{EscapeLdapSearchPattern(pattern)}*))";
                    IList<IDirectoryObject> objects = new List<IDirectoryObject>();
                    var propertiesToLoad = new[] { "objectguid", "objectcategory", "objectclass", "name", "adspath", "objectsid", "cn", "givenname", "sn", "samaccountname", "userprincipalname" };
                    SearchResultCollection usersCollected = null;

                    try
                    {
                        usersCollected = GetAllObjectsInProcess(filter, domain, propertiesToLoad);
                        // With no collection, the empty list is returned before the loop.
                        if (usersCollected == null)
                        {
                            //No results
                            return objects;
                        }

                        // A snapshot array for the parallel loop, like the other list methods use.
                        var items = usersCollected.Cast<SearchResult>().ToArray();
                        objects = new List<IDirectoryObject>(items.Length);
                        _logManager.Debug($"We collected {items.Length} results (6).");

                        // The results are returned in the order the parallel workers added them,
                        // with no sort afterwards.
                        Parallel.For(0, items.Length, i =>
                        {
                            var item = items[i];
                            // Group reads are turned off, so a search hit costs no extra directory
                            // calls.
                            var newObj = ParseAdResult(item, false);
                            // Results whose objectCategory matches none of the four known kinds
                            // come back null and are left out.
                            if (newObj != null)
                            {
                                lock (objects)
                                {
                                    objects.Add(newObj);
                                }
                            }
                        });
                    }
                    finally
                    {
                        // Disposed in the finally, including on the early return above.
                        usersCollected?.Dispose();
                    }

                    return objects;
                }
                finally
                {
                    _logManager.Debug($"SearchAdObjects finished - elapsed:{elapsed.Elapsed}");
                }
            });
        }

        /// <summary>
        /// Replaces or removes the user's jpegPhoto, under the impersonated account.
        /// </summary>
        public void UploadUserImage(string username, string domain, byte[] userImage, bool clearImage, IWindowsCredentials impersonationCreds)
        {
            Impersonate(impersonationCreds, () =>
                {
                    // An unknown user throws here, before any change is made.
                    var user = GetUserByUsernameByUserPrincipal(username, false, domain);
                    // Without a bindable path, nothing is written and no error is raised.
                    if (user.Path.IsEmpty())
                    {
                        return;
                    }
                    using (var directoryEntry = new DirectoryEntry(user.Path))
                    {
                        // The attribute is always cleared first, so every existing photo value is
                        // removed before a new one is added.
                        directoryEntry.Properties["jpegPhoto"].Clear();
                        // With clearImage true, the attribute is left empty. Otherwise userImage
                        // becomes its single value.
                        if (!clearImage) directoryEntry.Properties["jpegPhoto"].Add(userImage);
                        // Nothing is written until CommitChanges. An access or size error surfaces
                        // here.
                        directoryEntry.CommitChanges();
                    }
                });
        }

        [ExcludeFromCodeCoverage]
        public void ClearAdCache()
        {
            // Always throws, because this implementation keeps no cache to clear.
            throw new NotSupportedException();
        }

        /// <summary>
        /// A node holds the entry's GUID, path and relative name. No other attributes are read.
        /// </summary>
        private IActiveDirectoryNode BuildAdNodeFromDirectoryEntry(DirectoryEntry entry)
        {
            var node = new DirectoryNode(new DirectoryObject { ObjectGuid = entry.Guid.ToString(), Path = entry.Path, Name = entry.Name });
            return node;
        }

        /// <summary>
        /// Depth-first recursion: the depth of the call stack equals the depth of the directory
        /// tree below the start entry.
        /// </summary>
        private void BuildAdTree(IDirectoryNode<IDirectoryObject> parent, DirectoryEntry entry)
        {
            // The node is attached to its parent before its own children are read.
            var node = BuildAdNodeFromDirectoryEntry(entry);
            parent.Children.Add(node);
            foreach (DirectoryEntry e in entry.Children)
            {
                BuildAdTree(node, e);
            }
        }

        /// <summary>
        /// Runs a subtree search from the domain root and hands the SearchResultCollection to the
        /// caller. The caller owns it and must dispose it.
        /// </summary>
        private SearchResultCollection GetAllObjectsInProcess(string filter, string domain, string[] properties)
        {
            _logManager.Debug("GAO start");
            try
            {
                using (var directoryEntry = new DirectoryEntry("LDAP://" + domain))
                {
                    _logManager.Debug("Filter being used: " + filter);
                    _logManager.Debug("LDAP path being used: " + directoryEntry.Path);
                    _logManager.Debug($"Size Limit: {SettingsSizeLimit}");
                    _logManager.Debug($"Page Size: {SettingsPageSize}");
                    using (var searcher = new DirectorySearcher(directoryEntry, filter, properties))
                    {
                        // A non-zero page size turns on paged search, so the server can return
                        // more results than its per-query maximum.
                        searcher.PageSize = SettingsPageSize;
                        // A SizeLimit of 0 leaves the cap to the server. A positive value
                        // truncates the result set.
                        searcher.SizeLimit = SettingsSizeLimit;
                        // Referrals are chased, so objects held by other partitions the server
                        // refers to can be included.
                        searcher.ReferralChasing = ReferralChasingOption.All;
                        return searcher.FindAll();
                    }
                }
            }
            catch (DirectoryServicesCOMException dsCOME)
            {
                // Directory errors are logged at Debug and rethrown unchanged to the caller.
                _logManager.Debug($"GetAllObjects: Active Directory error: {dsCOME.Message}");
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions get the same treatment, so all error handling is left to the
                // callers.
                _logManager.Debug($"GetAllObjects: Unexpected error: {ex.Message}");
                throw;
            }
            finally
            {
                _logManager.Debug("GAO end");
            }
        }

        [ExcludeFromCodeCoverage]
        private string GetContainer(string domain)
        {
            // For example, "corp.example.com" becomes "dc=corp,dc=example,dc=com". An empty domain
            // gives "", which leaves the PrincipalContext at its default container.
            return domain.IsEmpty() ? "" : $"dc={domain.Replace(".", ",dc=")}";
        }

        /// <summary>
        /// Builds an entry bound with the given account, trying "user@domain" first and the bare
        /// username second. Without a password, it binds as the current identity.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string domain, string username, string password, string path = null)
        {
            DirectoryEntry directoryEntry = null;

            // With no explicit path, the entry points at
            // EnvironmentUtility.DomainControllerIpAddress.
            var bindingPath = path.IsEmpty() ? $"LDAP://{EnvironmentUtility.DomainControllerIpAddress}" : path;

            // An empty password means the current or impersonated identity is used, and the
            // username is ignored.
            if (password.IsEmpty())
            {
                directoryEntry = new DirectoryEntry(bindingPath);
                return directoryEntry;
            }

            var principal = (username + "@" + domain);

            try
            {
                // A constructor exception is logged and leaves directoryEntry null, which starts
                // the second attempt.
                directoryEntry = new DirectoryEntry(bindingPath, principal, password, AuthenticationTypes.Secure);
            }
            catch (Exception ex)
            {
                _logManager.Debug($"Get directory entry {ex.GetType().Name} {ex.Message}");
            }
            if (directoryEntry != null)
            {
                return directoryEntry;
            }

            _logManager.Debug($"Failed to get DirectoryEntry by first method.");

            try
            {
                directoryEntry = new DirectoryEntry(bindingPath, username, password, AuthenticationTypes.Secure);
            }
            catch (Exception ex)
            {
                _logManager.Debug($"Get directory entry 2 {ex.GetType().Name} {ex.Message}");
            }

            if (directoryEntry == null)
            {
                _logManager.Debug($"Failed to get DirectoryEntry by second method.");
            }

            // Can be null when both constructions threw. Callers use it directly.
            return directoryEntry;
        }

        /// <summary>
        /// Last reader in GetUserGroupsInternal. It reads the user's direct memberOf DNs and binds
        /// to each group to get its name and SID. It returns the exception on failure and null on
        /// success.
        /// </summary>
        private Exception GetGroupsViaLdap(string domain, string username, string password, ref IDictionary<string, string> groups)
        {
            Exception ex = null;
            _logManager.Debug("Get Groups LDAP start");
            try
            {
                // Bound with the supplied credentials, or as the current identity when the
                // password is empty.
                using (var directoryEntry = GetDirectoryEntry(domain, username, password))
                {
                    // Restricted to user objects with the exact escaped SAM name.
                    var filter = $"(&(objectCategory=user)(sAMAccountName={EscapeLdapFilter(username)}))";
                    // Only distinguishedName and memberof are loaded, and the search covers the
                    // whole subtree under the bind point.
                    using (var directorySearcher = new DirectorySearcher(directoryEntry, filter, new []{"distinguishedName", "memberof"}, SearchScope.Subtree))
                    {
                        _logManager.Debug("DirectorySearcher Created");
                        // Referrals are chased, so a user held in another partition can still be
                        // found.
                        directorySearcher.ReferralChasing = ReferralChasingOption.All;
                        using (var results = directorySearcher.FindAll())
                        {
                            foreach (SearchResult result in results)
                            {
                                // memberOf lists only direct memberships. Nested groups are not
                                // expanded by this reader.
                                if (result.Properties["memberOf"] != null)
                                {
                                    foreach (string p in result.Properties["memberOf"])
                                    {
                                        var memberOfpath = $"LDAP://{EnvironmentUtility.DomainControllerIpAddress}/{p}";
                                        using (var resultEntry = GetDirectoryEntry(domain, username, password, memberOfpath))
                                        {

                                            // Keyed by the lowercased name attribute, matching the
                                            // key style of _collectGroup.
                                            var r = resultEntry.Properties["name"].Value.ToString().ToLower();

                                            // A group already in the dictionary, possibly from an
                                            // earlier reader, is skipped without binding further.
                                            if (groups.ContainsKey(r)) continue;

                                            if (resultEntry.Properties["objectSid"] == null || resultEntry.Properties["objectSid"].Count == 0) continue;
                                            // A group whose objectSid is missing or not binary is
                                            // skipped rather than stored without a SID.
                                            if (resultEntry.Properties["objectSid"][0] is byte[] sidArray == false) continue;
                                            var sid = new SecurityIdentifier(sidArray, 0);
                                            groups.Add(r, sid.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Groups read before the failure stay in the dictionary. The caller decides
                // whether a partial set is enough.
                ex = e;
                _logManager.Warn("Failed using LDAP to get user groups: " + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                _logManager.Debug("Get Groups LDAP end");
            }
            // Null means the whole memberOf walk finished, even if it found no groups.
            return ex;
        }

        /// <summary>
        /// Fills the dictionary through the lowercase-sAM collector. It returns null when groups
        /// were read, and otherwise the exception to report, so the caller can try the next
        /// identity type. A thrown lookup failure, such as no matching principal, is logged and
        /// returned too.
        /// </summary>
        private Exception GetGroupsViaPrincipal(PrincipalContext ctx, IdentityType identityType, string username, ref IDictionary<string, string> groups)
        {
            // Null on return means success for this identity type. The caller then stops trying
            // other types.
            Exception ex = null;
            _logManager.Debug("Get Groups Principal start");
            try
            {
                // identityType decides how username is matched, for example Name,
                // UserPrincipalName or SamAccountName.
                using (var user = UserPrincipal.FindByIdentity(ctx, identityType, username))
                {
                    if (user == null)
                    {
                        // Thrown inside the outer try, so it is caught below and returned as this
                        // attempt's failure.
                        throw new Exception("Could not get UserPrincipal.");
                    }
                    // The dictionary can already hold groups from an earlier attempt, so success
                    // is measured by growth, not by the total count.
                    var groupsBefore = groups.Count;
                    TolerantEnumerationResult authorizationEnumeration = null;
                    try
                    {
                        // The authorization set is the expanded, token-style membership, so nested
                        // groups are included.
                        using (var authorizationGroups = user.GetAuthorizationGroups())
                        {
                            authorizationEnumeration = CollectGroups(
                                $"GetGroupsViaPrincipal({identityType})/GetAuthorizationGroups", username,
                                authorizationGroups, groups, _collectGroup);
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Remembered so the method can still report failure if the fallback also
                        // finds nothing.
                        ex = ex1;
                        _logManager.Debug("Failed using GetAuthorizationGroups().");
                    }
                    // The fallback runs when the authorization read threw, added nothing new, or
                    // was abandoned part-way.
                    if (authorizationEnumeration == null || groups.Count <= groupsBefore || authorizationEnumeration.Abandoned)
                    {
                        // A half-read authorization set must not look like a successful one - make sure the
                        // alternate reader runs and that the failure is not silently swallowed.
                        if (ex == null && authorizationEnumeration != null && authorizationEnumeration.Abandoned)
                            ex = authorizationEnumeration.Failures[authorizationEnumeration.Failures.Count - 1];
                        // From here, GetGroups adds direct memberships to the same dictionary.
                        _logManager.Debug($"GetAuthorizationGroups() produced no groups. Trying GetGroups instead");
                        TolerantEnumerationResult groupsEnumeration = null;
                        try
                        {
                            // No context is passed, so GetGroups uses the principal's own context.
                            using (var groupPrincipals = user.GetGroups())
                            {
                                groupsEnumeration = CollectGroups(
                                    $"GetGroupsViaPrincipal({identityType})/GetGroups", username,
                                    groupPrincipals, groups, _collectGroup);
                            }
                        }
                        catch (Exception ex1)
                        {
                            // An exception here replaces any earlier one, so the most recent
                            // failure is the one reported.
                            ex = ex1;
                            _logManager.Debug("Failed using GetGroups().");
                        }
                        // When nothing new was read and no exception was kept, the last per-entry
                        // failure becomes the result. With no failures recorded at all, null is
                        // returned and the caller accepts the dictionary as it stands.
                        if (ex == null && groups.Count == groupsBefore)
                        {
                            Exception lastFailure = null;
                            if (groupsEnumeration != null && groupsEnumeration.Failures.Count > 0)
                                lastFailure = groupsEnumeration.Failures[groupsEnumeration.Failures.Count - 1];
                            else if (authorizationEnumeration != null && authorizationEnumeration.Failures.Count > 0)
                                lastFailure = authorizationEnumeration.Failures[authorizationEnumeration.Failures.Count - 1];
                            // Prefers the GetGroups failure, then the authorization failure.
                            if (lastFailure != null) ex = lastFailure;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Covers the missing-principal case and any lookup error before the group reads.
                ex = e;
                _logManager.Warn("Failed using Principle to get user groups: " + e.GetType().Name + " " + e.Message);
            }
            finally
            {
                _logManager.Debug("Get Groups Principal end");
            }
            // Null means success. Any other value is the failure for GetUserGroupsInternal to log
            // before trying the next reader.
            return ex;
        }

        /// <summary>
        /// Performs an S4U logon for the user to get the token's group SIDs, names them with one
        /// LDAP search and merges them into groups. Returns null on success and the exception
        /// otherwise.
        /// </summary>
        private Exception GetGroupsViaWindowsIdentity(string domain, string username, ref IDictionary<string, string> groups, out string userSid)
        {
            Exception ex = null;
            _logManager.Debug("Get Groups WindowsId start");
            // Starts null, so a logon failure leaves the caller with no SID.
            userSid = null;
            try
            {
                // ToImplicitUpn builds the logon name from the short name and the domain.
                var logonName = LdapUtility.ToImplicitUpn(username, domain);
                _logManager.Debug($"Get Groups WindowsId logon name: {logonName}");
                // WindowsIdentity(string) performs the name-based S4U logon. It needs no password
                // and fails when the account cannot be found.
                using (var wi = new WindowsIdentity(logonName))
                {
                    // The SID is taken before the group check, so it is set even when the groups
                    // step below throws.
                    userSid = wi.User?.Value;
                    if (wi.Groups == null)
                    {
                        throw new Exception("Windows Identity returned null groups");
                    }
                    // Each token SID is written in string form into an OR filter, for example
                    // "(|(objectSID=S-1-5-...)(objectSID=S-1-5-...))".
                    var search = string.Join("", wi.Groups.Select(g => $"(objectSID={g.Value})"));
                    // The search runs from the domain root under the current or impersonated
                    // identity.
                    using (var root = new DirectoryEntry($"LDAP://{domain}"))
                    using (var searcher = new DirectorySearcher(root) { Filter = $"(|{search})" })
                    using (var results = searcher.FindAll())
                    {
                        // Token SIDs with no matching directory object, such as well-known ones,
                        // simply produce no result.
                        var result = results.Cast<SearchResult>();
                        IDictionary<string, string> found = new Dictionary<string, string>();
                        // Results are first collected into a separate dictionary, so groups is
                        // only changed once the whole result set has been read.
                        result.ForEach(r =>
                        {
                            // Keyed by the lowercased name attribute, matching the other readers'
                            // key style.
                            var name = $"{r.Properties["Name"][0]}".ToLower();
                            var sid = new SecurityIdentifier(((byte[])r.Properties["objectSID"][0]), 0).ToString();
                            // A repeated name keeps its first SID.
                            if (!found.ContainsKey(name))
                            {
                                found.Add(name, sid);
                            }
                        });
                        // Creates the caller's dictionary when none was passed, which is the case
                        // for GetUserByUsernameByIdentity.
                        if (groups == null)
                        {
                            groups = new Dictionary<string, string>();
                        }
                        // The found pairs are merged into the caller's dictionary through the
                        // AddRange extension.
                        groups.AddRange(found);
                    }
                    // Success: no exception is reported, even when zero groups matched.
                    return null;
                }
            }
            catch (Exception iex)
            {
                // The exception is returned, not thrown. GetUserByUsernameByIdentity rethrows it,
                // while GetUserGroupsInternal moves on to the LDAP reader.
                ex = iex;
                // A SecurityException from the name-based S4U logon usually means the account does not exist in
                // the target domain rather than a bad password.
                var note = iex is SecurityException
                    ? " (name-based S4U lookup: this usually means no such account in the target domain, not a bad password)"
                    : string.Empty;
                // A SecurityException gets an extra note, because for this call it usually means
                // the account is missing from the target domain.
                _logManager.Warn($"Failed using Windows Identity to get user groups: {iex.GetType().Name} {iex.Message}{note}");
            }
            finally
            {
                _logManager.Debug("Get Groups WindowsId end");
            }
            // Reached only on failure, because the success path returns inside the using block.
            return ex;
        }

        /// <summary>
        /// Runs a subtree FindOne from the domain root and returns the first match or null.
        /// Exceptions reach the caller after the end is logged.
        /// </summary>
        private SearchResult GetOneObject(string filter, string domain, ReferralChasingOption? referralChasing = null, string[] propertiesToLoad = null)
        {
            try
            {
                _logManager.Debug("GetObj start");
                using (var d = new DirectoryEntry("LDAP://" + domain))
                {
                    _logManager.Debug($"Looking for one object with parameters:{Environment.NewLine}Filter: {filter}{Environment.NewLine}Path: {domain}{Environment.NewLine}");
                    // Referrals are chased unless the caller passes another option. The user
                    // lookups pass None to stay inside the domain.
                    using (var searcher = new DirectorySearcher(d) { ReferralChasing = referralChasing ?? ReferralChasingOption.All })
                    {
                        // With no property list, the searcher loads its default attribute set.
                        if (propertiesToLoad != null)
                        {
                            searcher.PropertiesToLoad.AddRange(propertiesToLoad);
                        }
                        searcher.Filter = filter;
                        var testingStopwatch = Stopwatch.StartNew();
                        // Null when nothing matches. Each caller decides whether that means
                        // throwing or returning null.
                        var result = searcher.FindOne();
                        _logManager.Debug($"Found result is null {result == null}");
                        _logManager.Debug($"Found result in {testingStopwatch.ElapsedMilliseconds}ms");
                        return result;
                    }
                }
            }
            finally
            {
                // Logged in the finally, so the "end" line appears even when the search throws.
                _logManager.Debug("GetObj end");
            }
        }

        /// <summary>
        /// Maps a search result to an Ou and throws the OU-not-found exception for null, which
        /// covers both GetOrganizationalUnitBy* methods.
        /// </summary>
        private IOu GetOrganizationalUnit(SearchResult searchResult)
        {
            if (searchResult == null)
            {
                throw new ActiveDirectoryOrginazationalUnitNotFoundException();
            }
            // Casts the first objectGUID value directly. A result without it throws.
            var bytes = (byte[])searchResult.Properties["objectguid"][0];
            string guid = bytes.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
            return new Ou
            {
                Name = SafeGetProperty(searchResult, "name", string.Empty),
                ObjectGuid = guid,
                Path = SafeGetProperty(searchResult, "adspath", string.Empty),
            };
        }

        /// <summary>
        /// Computes a user's group set: the canonical tokenGroups read first (unless legacy resolution is on),
        /// then the AccountManagement, Windows identity and LDAP memberOf readers.
        /// </summary>
        private IDictionary<string, string> GetUserGroupsInternal(string domain, string username, string password, string userDistinguishedName = null)
        {
            // The start and end lines bracket every reader below, including the canonical read.
            _logManager.Debug("GetUserGroup Internal start");
            try
            {
                // With the rollback switch off, the canonical read runs first, and its success
                // returns immediately.
                if (!_useLegacyGroupResolution)
                {
                    // No DN given: derive it from the usual lookup. A lookup failure feeds the fallbacks below,
                    // never a thrown login.
                    var distinguishedName = userDistinguishedName;
                    // Only looks up a DN when the caller did not supply one.
                    if (distinguishedName.IsEmpty())
                    {
                        try
                        {
                            // Errors from this lookup are caught, and the DN stays empty, which
                            // makes TryGetCanonicalGroups fall back.
                            distinguishedName = ResolveUserDistinguishedName(domain, username);
                        }
                        catch (Exception lookupEx)
                        {
                            _logManager.Warn($"[GROUPSET] reader=tokenGroups user={username} could not resolve a distinguished " +
                                             $"name in {domain}, falling back to the legacy readers: {lookupEx.GetType().Name} {lookupEx.Message}");
                        }
                    }
                    // Returns the canonical set directly. Every reader below is skipped.
                    if (TryGetCanonicalGroups(domain, distinguishedName, username, out var canonicalGroups))
                        return canonicalGroups;
                }

                // One dictionary is shared by all the readers below, so groups from a failed
                // attempt are kept and added to by the next one.
                IDictionary<string, string> groups = new Dictionary<string, string>();
                // The container is derived from the domain argument, for example
                // "dc=corp,dc=example".
                var container = GetContainer(domain);
                PrincipalContext principalContext = null;
                var stopwatch = new Stopwatch();
                Exception ex;
                try
                {
                    stopwatch.Start();
                    // EnvironmentUtility.DomainName is used as the context name when present, and
                    // domain only when it is null. Credentials are passed only when a password was
                    // given, which ParseAdResult never does.
                    principalContext = password.IsEmpty()
                        ? new PrincipalContext(ContextType.Domain, EnvironmentUtility.DomainName ?? domain, container)
                        : new PrincipalContext(ContextType.Domain, EnvironmentUtility.DomainName ?? domain, container, username, password);
                    _logManager.Info($"Getting groups by domain ({principalContext.Name}), container ({container}) and username ({username})...");
                    _logManager.Debug($"PrincipalContext Completed {stopwatch.ElapsedMilliseconds}");

                    // First attempt: match the username as an identity Name. Returning at the
                    // first null exception ends the chain.
                    ex = GetGroupsViaPrincipal(principalContext, IdentityType.Name, username, ref groups);
                    _logManager.Debug($"First Credential Validation Attempt Completed {stopwatch.ElapsedMilliseconds}");
                    _logManager.Info($"Groups found: {string.Join(", ", groups)}");
                    if (ex == null)
                    {
                        return groups;
                    }

                    // Legacy models on LDAP seem to require a UPN.
                    var principalName = username + "@" + domain;
                    ex = GetGroupsViaPrincipal(principalContext, IdentityType.UserPrincipalName, principalName, ref groups);
                    _logManager.Debug($"Second Credential Validation Attempt Completed {stopwatch.ElapsedMilliseconds}");
                    _logManager.Info($"Groups found: {string.Join(", ", groups)}");
                    if (ex == null)
                    {
                        return groups;
                    }

                    // We might be talking to legacy AD too (subdomains).
                    ex = GetGroupsViaPrincipal(principalContext, IdentityType.UserPrincipalName, username, ref groups);
                    // Third attempt: the username taken as a UPN as it stands, for input that
                    // already carries a suffix.
                    _logManager.Debug($"Third Credential Validation Attempt Completed {stopwatch.ElapsedMilliseconds}");
                    _logManager.Info($"Groups found: {string.Join(", ", groups)}");
                    if (ex == null)
                    {
                        return groups;
                    }

                    // Try the plain account name.
                    ex = GetGroupsViaPrincipal(principalContext, IdentityType.SamAccountName, username, ref groups);
                    // Fourth attempt: the plain SAM account name.
                    _logManager.Debug($"Fourth Credential Validation Attempt Completed {stopwatch.ElapsedMilliseconds}");
                    _logManager.Info($"Groups found: {string.Join(", ", groups)}");
                    if (ex == null)
                    {
                        return groups;
                    }

                    // Fall back to the Windows identity.
                    _logManager.Info($"Getting groups by WindowsIdentity: {username}");
                    _logManager.Info($"Groups found: {string.Join(", ", groups)}");
                    // Fifth attempt: the S4U WindowsIdentity reader. It does not use the
                    // PrincipalContext, and its SID output is discarded.
                    ex = GetGroupsViaWindowsIdentity(domain, username, ref groups, out var _);
                }
                finally
                {
                    // The context is disposed here, after the AccountManagement and
                    // WindowsIdentity attempts and before the LDAP fallback.
                    principalContext?.Dispose();
                }
                // A successful WindowsIdentity read ends the chain with the accumulated
                // dictionary.
                if (ex == null)
                {
                    return groups;
                }
                // Last attempt: walking memberOf through GetDirectoryEntry with the same username
                // and password.
                ex = GetGroupsViaLdap(domain, username, password, ref groups);
                // The stopwatch has run since the PrincipalContext was created, so this figure
                // covers all five attempts.
                _logManager.Debug($"Fifth Credential Validation Attempt Completed {stopwatch.ElapsedMilliseconds}");
                stopwatch.Stop();
                // Every reader failed and nothing was read: report the directory as unavailable.
                if (ex != null && groups.Count < 1)
                    throw new ActiveDirectoryUnavailableException(
                        $"Could not read group membership for {username} in {domain}: every group reader failed.", ex);
                // Reached on success, or when the last reader failed after some attempt had
                // already stored groups. That partial set is returned.
                return groups;
            }
            finally
            {
                _logManager.Debug("GetUserGroup Internal end");
            }
        }

        /// <summary>
        /// Maps a bound DirectoryEntry to a typed object from the text of its objectCategory. A
        /// Person match also reads the user's groups, and unknown categories give null.
        /// </summary>
        private IDirectoryObject ParseAdResult(DirectoryEntry result)
        {
            var objectGuid = string.Empty;
            var objectCategory = string.Empty;
            var objectClass = string.Empty;
            var name = string.Empty;
            var path = string.Empty;
            var sid = string.Empty;

            // Each attribute is read only when present, so a missing one leaves an empty string
            // instead of throwing.
            if (result.Properties["objectguid"].Count > 0)
            {
                objectGuid = ((byte[])result.Properties["objectguid"][0]).Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
            }
            if (result.Properties["objectcategory"].Count > 0)
            {
                objectCategory = SafeGetProperty(result, "objectcategory", string.Empty);
            }
            if (result.Properties["objectclass"].Count > 0)
            {
                objectClass = SafeGetProperty(result, "objectclass", string.Empty);
            }
            if (result.Properties["name"].Count > 0)
            {
                name = SafeGetProperty(result, "name", string.Empty);
            }
            if (result.Properties["adspath"].Count > 0)
            {
                path = SafeGetProperty(result, "adspath", string.Empty);
            }
            if (result.Properties["objectsid"].Count > 0)
            {
                sid = new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0).Value;
            }

            // Used only for Group names. A group with no SAM name falls back to its name
            // attribute.
            var accountName = SafeGetProperty(result, "sAMAccountName", string.Empty);

            // Categories are tested as substrings in a fixed order, so the first one found decides
            // the type, for example "CN=Person,CN=Schema,..." gives a User.
            if (objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var user = new User
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = SafeGetProperty(result, "objectclass", string.Empty),
                    ObjectGuid = objectGuid,
                    Path = SafeGetProperty(result, "adspath", string.Empty),
                    CommonName = SafeGetProperty(result, "cn", string.Empty),
                    GivenName = SafeGetProperty(result, "givenname", string.Empty),
                    SurName = SafeGetProperty(result, "sn", string.Empty),
                    AccountName = SafeGetProperty(result, "samaccountname", string.Empty),
                    Domain = ParseDomain(SafeGetProperty(result, "adspath", string.Empty)),
                    Email = SafeGetProperty(result, "userprincipalname", string.Empty),
                    Sid = sid,
                };

                // This overload always reads groups. It passes the user's Name as the username and
                // a DN derived from the ADsPath.
                var groups = GetUserGroupsInternal(user.Domain, user.Name, null,
                    DistinguishedNameFromAdsPath(user.Path));
                user.GroupSids = groups;
                return user;
            }

            // Groups are named by SAM name when available, matching the other group searches.
            if (objectCategory.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Group
                {
                    Name = accountName.IsEmpty() ? name : accountName,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = sid,
                };
            }

            // Computers keep their name attribute, which usually differs from the SAM name with
            // its trailing "$".
            if (objectCategory.IndexOf("CN=Computer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Computer
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = sid,
                };
            }

            // Organization-Unit is the category text for OUs. These objects carry no SID.
            if (objectCategory.IndexOf("CN=Organization-Unit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Ou
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                };
            }
            // Any other category, for example contacts or containers, gives null.
            return null;
        }

        /// <summary>
        /// Same mapping as the DirectoryEntry overload, for search results. Here the group read for
        /// Persons is optional.
        /// </summary>
        private IDirectoryObject ParseAdResult(SearchResult result, bool getUserGroups)
        {
            var objectGuid = string.Empty;
            var objectCategory = string.Empty;
            var objectClass = string.Empty;
            var name = string.Empty;
            var path = string.Empty;
            var sid = string.Empty;

            if (result.Properties["objectguid"].Count > 0)
            {
                objectGuid = ((byte[])result.Properties["objectguid"][0]).Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
            }
            if (result.Properties["objectcategory"].Count > 0)
            {
                objectCategory = SafeGetProperty(result, "objectcategory", string.Empty);
            }
            if (result.Properties["objectclass"].Count > 0)
            {
                objectClass = SafeGetProperty(result, "objectclass", string.Empty);
            }
            if (result.Properties["name"].Count > 0)
            {
                name = SafeGetProperty(result, "name", string.Empty);
            }
            if (result.Properties["adspath"].Count > 0)
            {
                path = SafeGetProperty(result, "adspath", string.Empty);
            }
            if (result.Properties["objectsid"].Count > 0)
            {
                sid = new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0).Value;
            }

            var accountName = SafeGetProperty(result, "samaccountname", string.Empty);

            if (objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var user = new User
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = SafeGetProperty(result, "objectclass", string.Empty),
                    ObjectGuid = objectGuid,
                    Path = SafeGetProperty(result, "adspath", string.Empty),
                    CommonName = SafeGetProperty(result, "cn", string.Empty),
                    GivenName = SafeGetProperty(result, "givenname", string.Empty),
                    SurName = SafeGetProperty(result, "sn", string.Empty),
                    AccountName = SafeGetProperty(result, "samaccountname", string.Empty),
                    Domain = ParseDomain(SafeGetProperty(result, "adspath", string.Empty)),
                    Email = SafeGetProperty(result, "userprincipalname", string.Empty),
                    Sid = sid,
                };

                // Group reads happen only when asked. SearchAdObjects passes false, so its hits
                // cost no extra directory calls.
                if (getUserGroups)
                {
                    // Canonical tokenGroups read from the user's own object, legacy readers as
                    // fallback.
                    var groups = GetUserGroupsInternal(user.Domain, user.AccountName, null,
                        DistinguishedNameFromAdsPath(user.Path));
                    user.GroupSids = groups;
                }

                return user;
            }

            if (objectCategory.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Group
                {
                    Name = accountName.IsEmpty() ? name : accountName,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = sid,
                };
            }

            if (objectCategory.IndexOf("CN=Computer", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Computer
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = sid,
                };
            }

            if (objectCategory.IndexOf("CN=Organization-Unit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Ou
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                };
            }
            // SearchAdObjects removes these nulls from its list.
            return null;
        }

        /// <summary>
        /// Returns "" instead of null, so User.Domain is never null when set through this helper.
        /// </summary>
        private string ParseDomain(string distinguishedName)
        {
            return LdapUtility.DomainFromAdsPath(distinguishedName) ?? "";
        }

        /// <summary>
        /// Multi-valued attributes are joined with ";", so objectclass can come back as
        /// "top;group". A null entry or a missing or empty attribute returns defaultValue.
        /// </summary>
        private string SafeGetProperty(DirectoryEntry result, string fieldName, string defaultValue)
        {
            //result.Properties.Contains is case sensitive...but result.Properties is not terribly consistent on what case the fields are
            if (result == null || !result.Properties.Contains(fieldName) || result.Properties[fieldName.ToLower()] == null || result.Properties[fieldName.ToLower()].Count <= 0)
            {
                return defaultValue;
            }
            // Each value is cast to string, so callers use this helper only for text attributes.
            // GUIDs and SIDs are read as byte[] elsewhere.
            var enumerable = result.Properties[fieldName.ToLower()].Cast<string>();
            var array = enumerable.ToArray();
            return string.Join(";", array);
        }

        /// <summary>
        /// The same lookup and ";" joining as the DirectoryEntry overload, applied to a search
        /// result's property collection.
        /// </summary>
        private string SafeGetProperty(SearchResult result, string fieldName, string defaultValue)
        {
            //result.Properties.Contains is case sensitive...but result.Properties is not terribly consistent on what case the fields are
            if (result == null || !result.Properties.Contains(fieldName) || result.Properties[fieldName.ToLower()] == null || result.Properties[fieldName.ToLower()].Count <= 0)
            {
                return defaultValue;
            }
            // Each value is cast to string and the values are joined in the order the directory
            // returned them.
            var enumerable = result.Properties[fieldName.ToLower()].Cast<string>();
            var array = enumerable.ToArray();
            return string.Join(";", array);
        }

        /// <summary>
        /// Checks the credentials by opening an LDAP connection, upgrading it with StartTLS and
        /// binding. Returns true only when the bind succeeds, and false on any exception, with the
        /// details only in the debug log.
        /// </summary>
        public bool StartTLS(string username, SecureString password, string domain, int ldapPort, bool authtypeIsNegotiate)
        {
            try
            {
                // Validate and sanitize domain input to prevent LDAP bind string injection
                string sanitizedDomain = SanitizeLdapDomain(domain);
                // The logged domain is the sanitized one. An invalid domain has already thrown and
                // been turned into false.
                _logManager.Debug("StartTLS validation using user: " + username + " on domain: " + sanitizedDomain);

                // Resolve the domain controller to the effective domain name to avoid NotFound TLS errors
                var serverName = sanitizedDomain; // Default to original domain

                try
                {
                    // When a domain controller name resolves, the connection targets that host
                    // instead of the bare domain name.
                    var controllerName = DomainControllerResolver.GetDomainControllerDnsName(sanitizedDomain);
                    if (!string.IsNullOrEmpty(controllerName))
                    {
                        serverName = controllerName;
                        _logManager.Debug($"StartTLS resolved domain controller: {controllerName} for domain: {sanitizedDomain}");
                    }
                }
                catch (Exception ex)
                {
                    // A failed resolution is not fatal. The connection falls back to the domain
                    // name itself.
                    _logManager.Debug($"StartTLS failed to resolve domain controller for {sanitizedDomain}, using domain name directly: {ex.Message}");
                }

                // The two false flags mean the server name is not taken as a fully qualified host
                // name and the connection is TCP rather than connectionless.
                using (var cn = new LdapConnection(new LdapDirectoryIdentifier(serverName, ldapPort, false, false)))
                {
                    // The credential's domain is the sanitized domain, whatever the server name
                    // ends up being.
                    var networkCredential = new NetworkCredential(username, password, sanitizedDomain);
                    // StartTLS is an LDAPv3 extended operation, so the protocol version must be
                    // set before it is invoked.
                    cn.SessionOptions.ProtocolVersion = 3;
                    // Replaces the default server certificate check with a chain build. Revocation
                    // is not checked, and any chain error is logged before the connection is
                    // refused.
                    cn.SessionOptions.VerifyServerCertificate += (sender, certificate) =>
                    {
                        // Using the certificate chain
                        var chain = new X509Chain
                        {
                            ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck }
                        };
                        var cert = new X509Certificate2(certificate);
                        // Build returns false for an untrusted root, an expired certificate or
                        // another chain fault. The status loop logs each of them.
                        var isOk = chain.Build(cert);
                        if (!isOk)
                        {
                            foreach (var status in chain.ChainStatus)
                            {
                                _logManager.Debug($"Chain Status {status.Status} : {status.StatusInformation}");
                            }
                        }
                        // Returning false rejects the certificate, which makes
                        // StartTransportLayerSecurity throw.
                        return isOk;
                    };
                    // The caller chooses between Negotiate and Basic authentication for the bind
                    // that follows the TLS upgrade.
                    if (authtypeIsNegotiate)
                    {
                        cn.AuthType = AuthType.Negotiate;
                    }
                    else
                    {
                        cn.AuthType = AuthType.Basic;
                    }
                    try
                    {
                        _logManager.Debug("StartTLS::Invoke");
                        // The null argument means no controls are sent with the StartTLS request.
                        cn.SessionOptions.StartTransportLayerSecurity(null);
                    }
                    catch (Exception ex)
                    {
                        _logManager.Debug($"LDAP failed to start TLS on login {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                        // Rethrown so the outer catch converts it into a false result.
                        throw;
                    }
                    // The bind runs over the TLS-protected channel. Bad credentials throw here and
                    // lead to false.
                    cn.Bind(networkCredential);
                    _logManager.Debug("StartTLS::Binding successful");
                    // Reached only when the TLS upgrade and the bind both succeeded.
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logManager.Debug($"STARTTLS Validation failed : {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                // Every failure, including domain validation and certificate rejection, leads to
                // the same false result.
                return false;
            }
        }

        /// <summary>
        /// Adapts a void action to the generic overload by returning null.
        /// </summary>
        private void Impersonate(IWindowsCredentials impersonationCreds, Action action)
        {
            Impersonate<object>(impersonationCreds, () =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs func as the impersonated account and returns its result. Null credentials run it
        /// directly under the current identity.
        /// </summary>
        private T Impersonate<T>(IWindowsCredentials impersonationCreds, Func<T> func)
        {
            // With no credentials there is no impersonator, and exceptions from func reach the
            // caller directly.
            if (impersonationCreds == null)
            {
                return func();
            }
            var returnObject = default(T);
            // A new impersonator is created for each call and disposed once func has returned.
            using (var impersonator = _impersonationFactory.Create(impersonationCreds))
            {
                // The result is captured through the closure, because the impersonator's callback
                // does not return a value. The callback's token argument is not used.
                impersonator.Impersonate(token => returnObject = func());
            }
            // Holds default(T) if the impersonator never invoked the callback.
            return returnObject;
        }
    }
}
