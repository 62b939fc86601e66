/*
 * Reads and changes Active Directory: it creates groups and OUs, builds a full directory tree,
 * resolves users with their group SIDs, lists groups, users, computers, OUs and trusted domains,
 * and reads or writes user photos. Searches go through GetAllObjects or GetOneObject against an
 * LDAP path for a domain picked from the argument, the settings and the machine's domain, and raw
 * results are mapped to Group, User, Computer and Ou objects, with GUIDs and SIDs rendered as
 * text. Pattern lists of groups, users, computers and OUs are cached per domain-and-filter key
 * with a timestamp and a background refresh task, so an expired entry is returned stale while a
 * new search runs. User lookups try several resolvers in a fixed order, optionally under
 * impersonation. Group membership falls back from the principal APIs to the Windows token and then
 * to raw LDAP, and group and object searches can also run out of process, returning rows of
 * strings aligned to the requested attribute list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.WindowsManagement.Utility;

namespace ProfileUnity.WindowsManagement.ActiveDirectory
{
    /// <summary>
    /// Implements both the directory interface and the manager interface for its settings type. One
    /// instance owns the four caches, so every caller of that instance shares the cached lists and
    /// their refresh tasks.
    /// </summary>
    public class ActiveDirectoryManager : IActiveDirectoryManager, IProuManager<IActiveDirectoryProuSettings>
    {

        /// <summary>
        /// Reg expression for extracting the domain name from distinguished names
        /// </summary>
        /// <example>
        /// the pattern dc=([^,]+),* on the string OU=users,OU = Doman,DC = MyDomain, DC=com, DC=au
        /// would return 3 matches, matches would contain
        /// MyDomain, com, au
        /// </example>
        private static readonly Regex _dcRegex = new Regex("dc=([^,]+),*", RegexOptions.IgnoreCase);

        /// <summary>
        /// Group search cache keyed by domain;filter. Each value holds the time the entry was
        /// written or its refresh began, the last non-empty group list, and the refresh task
        /// started for it, which is reset to null when that refresh stores a new list. Entries with
        /// empty results are never kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, (DateTime, IList<IGroup>, Task<IList<IGroup>>)> _cachedGroups;

        /// <summary>
        /// OU search cache keyed like the group cache. A null value is a placeholder written on the
        /// first miss. The Task item keeps pointing at the refresh task even after it completes, so
        /// only a Running status counts as a refresh in flight.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Tuple<DateTime, IList<IOu>, Task>> _cachedOus;

        /// <summary>
        /// Users and computers use the same Tuple layout, key scheme and null placeholder rule as
        /// _cachedOus.
        /// </summary>
        private readonly ConcurrentDictionary<string, System.Tuple<DateTime, IList<IUser>, Task>> _cachedUsers;
        private readonly ConcurrentDictionary<string, System.Tuple<DateTime, IList<IComputer>, Task>> _cachedComputers;
        
        /// <summary>
        /// Adds one principal to a name-to-SID dictionary. It is built once in the constructor and
        /// shared by both membership queries in GetGroupsViaPrincipal, so both fill the dictionary
        /// under the same rules.
        /// </summary>
        private readonly Action<Principal, IDictionary<string, string>> _collectGroup;

        private readonly ILogManager _logManager;
        /// <summary>
        /// Minutes a cached list stays fresh, read once per instance from PROU_AD_CACHE_EXPIRATION
        /// with "5" as the fallback text. With 5, an entry written at 10:00 is returned as-is until
        /// 10:05 and refreshed on the first call after that.
        /// </summary>
        private readonly int _cacheExpiration = StringExtensions.ToInt32(StringExtensions.GetEnvironmentVariable("PROU_AD_CACHE_EXPIRATION", "5"));

        /// <summary>
        /// Stores the dependencies, creates the four empty caches and tries to turn off ADSI
        /// caching on the host before any query can run. A failure to write the registry is only
        /// logged, so construction still succeeds without administrative rights.
        /// </summary>
        public ActiveDirectoryManager(ILogManager logManager, IActiveDirectoryProuSettings activeDirectoryProuSettings)
        {
            _logManager = logManager;
            _cachedGroups = new ConcurrentDictionary<string, (DateTime, IList<IGroup>, Task<IList<IGroup>>)>();
            _cachedOus = new ConcurrentDictionary<string, System.Tuple<DateTime, IList<IOu>, Task>>();
            _cachedUsers = new ConcurrentDictionary<string, System.Tuple<DateTime, IList<IUser>, Task>>();
            _cachedComputers = new ConcurrentDictionary<string, System.Tuple<DateTime, IList<IComputer>, Task>>();

            // Every domain default and the page and size limits used by the searches come from
            // these settings.
            Settings = activeDirectoryProuSettings;
            RemoveAdCaching();
            _collectGroup = ((p, g) =>
            {
                // Principals without a distinguished name are skipped. Keys are lowercase
                // sAMAccountNames, so Admins and admins collapse into one entry and the first SID
                // seen is the one kept.
                if (!p.DistinguishedName.IsNotEmpty()) return;
                var samAccountName = p.SamAccountName.ToLower();

                if (g.ContainsKey(samAccountName))
                {
                    _logManager.Debug("Duplicate group found: {0}, ignoring...", samAccountName);
                    return;
                }

                g.Add(samAccountName, p.Sid.Value);
            });
            _logManager.Debug($"Ad Cache Expiry: {_cacheExpiration}");
        }

        /// <summary>
        /// Creates an Active Directory group.
        /// </summary>
        /// <param name="groupName">Name of the group.</param>
        /// <param name="ouName">DistinguishedName of parent OU.</param>
        /// <param name="domain"></param>
        public void CreateGroup(string groupName, string ouName, string domain)
        {
            // The group name is escaped for DN use before CN= is prefixed, so a name containing a
            // comma stays one RDN instead of splitting the path.
            var groupCn = "CN=" + LdapUtility.EscapeDistinquishedName(groupName);
            // Binds to the root of the domain, passed through Coalesce with
            // EnvironmentUtility.DomainName as the fallback.
            using (DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + (domain.Coalesce(EnvironmentUtility.DomainName))))
            {
                DirectoryEntry parent = directoryEntry;

                // If the parent is non-empty, descend the ous down to the specific one we are interested in.
                if (ouName.IsNotEmpty())
                {
                    // Escaped commas are swapped for a placeholder so the split below breaks only
                    // on RDN separators; each component gets its \, back afterwards.
                    string ouNameCheck = ouName.Replace(@"\,", "ESCAPED_COMMA");

                    var parentOus = ouNameCheck.Split(new char[] { ',' });
                    // Keeps only OU= and CN= components, dropping the DC= part that the root
                    // binding already stands for, and reverses them so the walk goes from the root
                    // down. Example: OU=Sales\, East,OU=Corp,DC=ex,DC=com yields OU=Corp, then
                    // OU=Sales\, East.
                    var parentOuList = parentOus.Where(x => x.StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase) || x.StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Replace("ESCAPED_COMMA", @"\,")).Reverse().ToList();
                    // Each Find descends one level. A missing component makes Find throw, so the
                    // group is created only when the whole OU chain already exists; nothing here
                    // creates missing OUs.
                    parent = parentOuList.Aggregate(parent, (current, ou) => current.Children.Find(ou));
                }

                // Adds the group under the resolved parent with the fixed description; nothing
                // reaches the directory until CommitChanges.
                using (DirectoryEntry newGroup = parent.Children.Add(groupCn, "group"))
                {
                    newGroup.Properties["description"].Value = "Generated by ProfileUnity Group.";
                    newGroup.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Creates an Active Directory organizational unit.
        /// </summary>
        /// <param name="ouName">Name of the organizational unit.</param>
        /// <param name="domain"></param>
        public void CreateOrganizationalUnit(string ouName, string domain)
        {
            using (DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + (domain.Coalesce(EnvironmentUtility.DomainName))))
            {
                // The OU is created directly under the domain root, so the name must be a single
                // RDN value; nested paths go through CreateOrganizationalUnitByDistinguishedName.
                string ouCn = "OU=" + LdapUtility.EscapeDistinquishedName(ouName);

                using (DirectoryEntry newUnit = directoryEntry.Children.Add(ouCn, "OrganizationalUnit"))
                {
                    newUnit.Properties["description"].Value = "Generated by ProfileUnity OU.";
                    newUnit.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Creates an Active Directory organizational unit.
        /// </summary>
        /// <param name="ouName"></param>
        /// <param name="domain"></param>
        public void CreateOrganizationalUnitByDistinguishedName(string ouName, string domain)
        {
            using (DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + (domain.Coalesce(EnvironmentUtility.DomainName))))
            {
                // Same placeholder step as CreateGroup, so escaped commas inside an OU name
                // survive the split.
                string ouNameCheck = ouName.Replace(@"\,", "ESCAPED_COMMA");

                var ous = ouNameCheck.Split(new char[] { ',' });
                // OU= and CN= components in root-first order; DC= parts are left to the root
                // binding.
                var ouList = ous.Where(x => x.StartsWith("OU=", StringComparison.InvariantCultureIgnoreCase) || x.StartsWith("CN=", StringComparison.InvariantCultureIgnoreCase)).Select(x => x.Replace("ESCAPED_COMMA", @"\,")).Reverse().ToList();
                DirectoryEntry parent = directoryEntry;
                // Walks the chain the way a recursive directory create does: existing components
                // are entered, missing ones are created and then entered, so a second run for the
                // same DN changes nothing. Example: for OU=Team,OU=Sales,DC=ex,DC=com with only
                // OU=Sales present, it enters OU=Sales and creates OU=Team inside it.
                foreach (var ouCn in ouList)
                {
                    try
                    {
                        parent = parent.Children.Find(ouCn);
                    }
                    catch (DirectoryServicesCOMException)
                    {
                        // The object class follows the RDN prefix: OU components become
                        // organizational units and CN components become plain containers.
                        var ouType = ouCn.StartsWith("OU", StringComparison.InvariantCultureIgnoreCase) ? "OrganizationalUnit" : "Container";
                        using (DirectoryEntry newUnit = parent.Children.Add(ouCn, ouType))
                        {
                            newUnit.Properties["description"].Value = "Generated by ProfileUnity OU.";
                            newUnit.CommitChanges();
                        }
                        // Looks the new child up again so the loop continues from a bound entry at
                        // the next level.
                        parent = parent.Children.Find(ouCn);
                    }
                }
            }
        }

        /// <summary>
        /// Gets an Active Directory directory tree.
        /// </summary>
        public IDirectoryNode<IDirectoryObject> GetAdTree(string domain)
        {
            // Loads the entire directory below the domain root into memory by recursing through
            // every child, so both time and memory grow with the size of the domain.
            using (DirectoryEntry directoryEntry = new DirectoryEntry("LDAP://" + (domain.Coalesce(EnvironmentUtility.DomainName))))
            {
                // The root node stands for the domain itself; BuildAdTree attaches everything else
                // beneath it depth first.
                var root = BuildAdNodeFromDirectoryEntry(directoryEntry);
                foreach (DirectoryEntry childDirectoryEntry in directoryEntry.Children)
                {
                    BuildAdTree(root, childDirectoryEntry);
                }

                return root;
            }
        }

        /// <summary>
        /// Flags for DsGetDcName.
        /// </summary>
        [Flags]
        private enum DSGETDCNAME_FLAGS : uint
        {
            /// <summary>
            /// Bit values of the Windows DsGetDcName API. Only DS_IS_DNS_NAME and
            /// DS_RETURN_FLAT_NAME are combined in this class; the others are there for
            /// completeness.
            /// </summary>
            DS_FORCE_REDISCOVERY = 0x00000001,
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,
            DS_GC_SERVER_REQUIRED = 0x00000040,
            DS_PDC_REQUIRED = 0x00000080,
            DS_BACKGROUND_ONLY = 0x00000100,
            DS_IP_REQUIRED = 0x00000200,
            DS_KDC_REQUIRED = 0x00000400,
            DS_TIMESERV_REQUIRED = 0x00000800,
            DS_WRITABLE_REQUIRED = 0x00001000,
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,
            DS_AVOID_SELF = 0x00004000,
            DS_ONLY_LDAP_NEEDED = 0x00008000,
            DS_IS_FLAT_NAME = 0x00010000,
            DS_IS_DNS_NAME = 0x00020000,
            DS_RETURN_DNS_NAME = 0x40000000,
            DS_RETURN_FLAT_NAME = 0x80000000
        }

        /// <summary>
        /// Asks the domain controller locator for the NetBIOS name of a DNS domain: DS_IS_DNS_NAME
        /// marks the input as a DNS name and DS_RETURN_FLAT_NAME asks for the flat name in
        /// DomainName. On failure it throws Win32Exception carrying the API's error code, which
        /// GetAllGroups catches and treats as no prefix.
        /// </summary>
        internal static string GetNetbiosNameForDomain(string dns)
        {
            IntPtr domainControllerInfoPointer;
            // Computer and site are left null and no domain GUID is passed. The returned buffer is
            // owned by the API and must be released with NetApiBufferFree.
            int success = DsGetDcName(computerName: null, domainName:dns, domainGuid:IntPtr.Zero, siteName: null, flags:
                DSGETDCNAME_FLAGS.DS_IS_DNS_NAME |
                DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME, domainControllerInfo: out domainControllerInfoPointer);
            try
            {
                if (success != ERROR_SUCCESS) 
                    throw new Win32Exception(success);

                var domainControllerInfo = new DomainControllerInfo();
                // Copies the native structure into the managed class. The marshaller copies the
                // strings out of the buffer, so the returned name stays valid after the buffer is
                // freed in finally.
                Marshal.PtrToStructure(domainControllerInfoPointer, domainControllerInfo);
                return domainControllerInfo.DomainName;
            }
            finally
            {
                // The free runs on both the success and the failure path, but only when the API
                // handed back a buffer.
                if (domainControllerInfoPointer != IntPtr.Zero)
                    NetApiBufferFree(domainControllerInfoPointer);
            }
        }

        /// <summary>
        /// Managed mirror of the native DOMAIN_CONTROLLER_INFO. Fields must keep this order and
        /// these types, because sequential layout maps them by position onto the native buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DomainControllerInfo
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public Int32 DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public Int32 Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        /// <summary>
        /// EntryPoint selects the Unicode variant, matching the Unicode string marshalling used by
        /// the structure and the parameters.
        /// </summary>
        [DllImport("Netapi32.dll", EntryPoint = "DsGetDcNameW", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern int DsGetDcName([In] string computerName, [In] string domainName, [In] IntPtr domainGuid, [In] string siteName, [In] DSGETDCNAME_FLAGS flags, out IntPtr domainControllerInfo);

        [DllImport("Netapi32.dll")]
        static extern int NetApiBufferFree([In] IntPtr buffer);

        /// <summary>
        /// Win32 success code compared against the DsGetDcName result.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// Gets all of the Active Directory group names of which user is a member, in a given domain.
        /// </summary>
        /// <param name="pattern">The pattern.</param>
        /// <param name="includeNetBios">include the NetBIOS domain name in the group name if true</param>
        /// <param name="domain"></param>
        /// <param name="runGroupADQueriesOutOfProcess"></param>
        /// <param name="useCache"></param>
        /// <returns></returns>
        /// <exception cref="DomainNotSearchableException"></exception>
        public IList<IGroup> GetAllGroups(string pattern, bool includeNetBios, bool runGroupADQueriesOutOfProcess, string domain, bool useCache = true)
        {
            _logManager.Debug($"GetAllGroups - start");
            try
            {
                // Resolves the domain from the argument, then Settings.Domain, then
                // EnvironmentUtility.DomainName, through the Coalesce chain.
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Only the enabled SearchableDomains plus the default domain may be searched,
                // compared with EqualsIc. A rejected domain throws DomainNotSearchableException,
                // which the catch below turns into an empty list.
                var isSearchable = Settings.SearchableDomains.Where(d => !d.Disabled).Select(d => d.Name).Concat(new[] { Settings.Domain.Coalesce(EnvironmentUtility.DomainName) }).Any(d => domain.EqualsIc(d));
                string netBiosName = null;
                if (!isSearchable)
                {
                    throw new DomainNotSearchableException("This domain cannot be searched: " + domain);
                }
                // A failed NetBIOS lookup is only a warning; the groups are then named without a
                // domain prefix.
                if (includeNetBios)
                {
                    try
                    {
                        netBiosName = GetNetbiosNameForDomain(domain);
                        _logManager.Debug($"GetAllGroups - Retrieved Netbios name: {netBiosName} for Domain: {domain}");
                    }
                    catch (Exception)
                    {
                        _logManager.Warn($"GetAllGroups - Unable to retrieve Netbios name for Domain: " + domain);

                    }
                }
                // Match: security enabled groups
                var filter = $"(&(objectCategory=group){(pattern.IsEmpty() ? "" : $"(samAccountName=*{EscapeLdapFilterValue(pattern, true)}*)")}(groupType:1.2.840.113556.1.4.803:=2147483648))".ToLower();

                _logManager.Debug("GetAllGroups - Pattern (" + pattern + ")");

                // The key is domain;filter only. includeNetBios and runGroupADQueriesOutOfProcess
                // are not part of it, so calls that differ only in those share one entry and the
                // names it holds.
                var cacheKey = domain + ";" + filter;
                (DateTime, IList<IGroup>, Task<IList<IGroup>>) cachedValue;
                if (_cachedGroups.TryGetValue(cacheKey, out cachedValue))
                {
                    _logManager.Debug($"GetAllGroups - Found cached data.");
                    var cachedGroups = cachedValue.Item2;

                    // With the default of 5, an entry stamped 10:00 counts as fresh at 10:04:59
                    // and as expired at 10:05.
                    var cacheNotExpired = DateTime.UtcNow - cachedValue.Item1 < TimeSpan.FromMinutes(_cacheExpiration);
                    // Only the Running status counts as in flight; a refresh task that is still
                    // queued does not. The entry is restamped when a refresh starts, though, so it
                    // reads as fresh for the next expiry window anyway.
                    var taskRunning = cachedValue.Item3?.Status == TaskStatus.Running;
                    _logManager.Debug($"GetAllGroups - cache not expired: {cacheNotExpired} task running: {taskRunning}");
                    if (cacheNotExpired || taskRunning)
                    {
                        _logManager.Debug($"GetAllGroups - Returning cached results.");
                        return cachedGroups;
                    }
                    _logManager.Debug($"GetAllGroups - Cached results still pending...");
                    // Expired and idle: start a background refresh, restamp the entry with the old
                    // list and the new task, and return the old list without waiting.
                    var t = UpdateGroupsAsync(cacheKey, filter, domain, netBiosName, runGroupADQueriesOutOfProcess);
                    _cachedGroups[cacheKey] = (DateTime.UtcNow, cachedGroups, t);
                    // When the refresh completes, a non-empty result replaces the entry and clears
                    // the task, while a null or empty result removes the entry so the next call
                    // searches synchronously. OnlyOnRanToCompletion keeps the continuation from
                    // running after a failed refresh.
                    t.ContinueWith(t0 =>
                    {
                        _logManager.Debug($"GetAllGroups - Task Continue called.");
                        if (t0.Status == TaskStatus.RanToCompletion)
                        {
                            _logManager.Debug($"GetAllGroups - Task Continue complete.");
                            if (t0.Result == null || t0.Result.Count == 0)
                            {
                                _logManager.Debug($"GetAllGroups - list was null or empty so will not add to cache (0)");
                                _cachedGroups.TryRemove(cacheKey, out _);
                            }
                            else
                            {
                                _cachedGroups[cacheKey] = (DateTime.UtcNow, t0.Result, (Task<IList<IGroup>>)null);
                            }
                        }
                    }, TaskContinuationOptions.OnlyOnRanToCompletion);


                    _logManager.Debug($"GetAllGroups - Task returning initial list.");
                    return cachedGroups;
                }

                _logManager.Debug($"GetAllGroups - Cached results not found; searching...");
                // Cache miss: the search runs synchronously by blocking on Result. Only a
                // non-empty list is cached, so a domain or pattern with no groups is searched
                // again on every call.
                var task = UpdateGroupsAsync(cacheKey, filter, domain, netBiosName, runGroupADQueriesOutOfProcess);
                var groups = task.Result;
                if (groups == null || groups.Count == 0)
                {
                    _logManager.Debug($"GetAllGroups - list was null or empty so will not add to cache (1)");
                }
                else
                {
                    // TryAdd leaves in place an entry that a concurrent caller stored first.
                    _cachedGroups.TryAdd(cacheKey, (DateTime.UtcNow, groups, (Task<IList<IGroup>>)null));
                }

                _logManager.Debug($"GetAllGroups - Search returning list.");
                return groups;
            }
            catch (Exception e)
            {
                _logManager.Debug(e, "GetAllGroups - Failure during GetAllGroups: " + e.Message);
                return new List<IGroup>();
            }
            finally
            {
                _logManager.Debug("GetAllGroups - end");
            }
        }

        /// <summary>
        /// Picks the in-process or out-of-process search. Both return a task already started by
        /// Task.Run, so the elapsed time logged here covers dispatch only, not the search. cacheKey
        /// is passed through to both.
        /// </summary>
        private Task<IList<IGroup>> UpdateGroupsAsync(string cacheKey, string filter, string domain,
            string netBiosName, bool runGroupADQueriesOutOfProcess)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Task<IList<IGroup>> ret;
            if (runGroupADQueriesOutOfProcess)
            {
                _logManager.Info("runGroupADQueriesOutOfProcess is true");
                ret = UpdateGroupsAsyncOutOfProcess(cacheKey, filter, domain, netBiosName);
            }
            else
            {
                ret = UpdateGroupsAsyncInProcess(cacheKey, filter, domain, netBiosName);
            }
            _logManager.Debug($"UpdateGroupsAsync elapsed:{sw.Elapsed}");
            return ret;
        }

        private Task<IList<IGroup>> UpdateGroupsAsyncInProcess(string cacheKey, string filter, string domain,
            string netBiosName)
        {
            // The search runs on a thread-pool thread. Errors from the search and from each item
            // are logged here, so the task returns a partial or empty list instead of carrying
            // those exceptions.
            return Task.Run(() =>
            {
                _logManager.Debug($"UpdateGroupsAsyncInProcess - Executing search task. Filter: {filter}");
                var groups = new List<IGroup>();

                var searchResults = default(SearchResultCollection);
                try
                {

                    var propertiesToLoad = new[]
                        {"objectsid", "objectcategory", "objectclass", "objectguid", "name", "sAMAccountName", "adspath"};
                    searchResults = GetAllObjects(filter, domain, propertiesToLoad);
                    if (searchResults != null)
                    {
                        // Materialises the results into an array so Parallel.ForEach can partition
                        // them. The capacity is only a hint, since items missing attributes are
                        // dropped.
                        var items = searchResults.Cast<SearchResult>().ToArray();
                        groups = new List<IGroup>(items.Length);

                        _logManager.Debug($"We collected {items.Length} results (1).");
                        Parallel.ForEach(items, item =>
                        {
                            try
                            {

                                // Entries missing any of GUID, name, ADsPath or SID are skipped,
                                // because each of these is read at index 0 or cast to byte[]
                                // below.
                                if (item.Properties["objectguid"].Count < 1 || item.Properties["name"].Count < 1 ||
                                    item.Properties["adspath"].Count < 1 ||
                                    item.Properties["objectsid"].Count < 1)
                                {
                                    return;
                                }

                                var objectCategory = SafeGetProperty(item, "objectcategory", String.Empty);
                                var objectClass = SafeGetProperty(item, "objectclass", String.Empty);
                                var objectGuidByteArray = (byte[]) item.Properties["objectguid"][0];
                                var name = SafeGetProperty(item, "name", String.Empty);
                                var samAccountName = SafeGetProperty(item, "sAMAccountName", String.Empty);
                                var path = SafeGetProperty(item, "adspath", String.Empty);
                                var objectSidByteArray = (byte[]) item.Properties["objectsid"][0];

                                // objectGUID arrives as 16 raw bytes. Each byte becomes two
                                // lowercase hex digits in array order, and ToEndianGuid turns that
                                // 32-digit string into the Guid whose text form is stored.
                                var objectGuid =
                                    objectGuidByteArray.Aggregate("", (current, b) => current + b.ToString("x2"))
                                        .ToEndianGuid()
                                        .ToString();

                                // With netBiosName CORP and sAMAccountName Sales, the name is
                                // CORP\Sales; a group without a sAMAccountName falls back to its
                                // RDN name.
                                var prefix = (netBiosName != null) ? netBiosName + @"\" : "";
                                var group = new Group
                                {
                                    Name = prefix + (samAccountName.IsEmpty() ? name : samAccountName),
                                    ObjectCategory = objectCategory,
                                    ObjectClass = objectClass,
                                    ObjectGuid = objectGuid,
                                    Path = path,
                                    Sid = new SecurityIdentifier(objectSidByteArray, 0).Value
                                };
                                // List<T> does not support concurrent writers, so the parallel
                                // workers serialise Add on the list itself.
                                lock (groups)
                                {
                                    groups.Add(group);
                                }
                            }
                            catch (Exception e)
                            {
                                _logManager.Error($"UpdateGroupsAsyncInProcess - Item processing error: {e.Message}", e);
                            }
                        });
                    }
                }
                catch (Exception e)
                {
                    _logManager.Error($"UpdateGroupsAsyncInProcess - Executing search task: GetAllObjects failed.", e);
                }
                finally
                {
                    _logManager.Debug("UpdateGroupsAsyncInProcess - Executing search task finished");
                    // Disposing the collection releases the unmanaged search handle once every
                    // item has been read.
                    searchResults?.Dispose();
                }

                // Results arrive in parallel completion order, so they are re-sorted by name,
                // case-insensitive in the current culture; a null name compares equal to
                // everything.
                groups.Sort((a, b) =>
                {
                    if (a == null || a.Name == null || b == null || b.Name == null)
                        return 0;
                    return String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                });

                _logManager.Debug($"UpdateGroupsAsyncInProcess - Executing search task: returning groups, count: {groups.Count}");
                return (IList<IGroup>)groups;
            });
        }
        /// <summary>
        /// Dumps out-of-process rows to the debug log when a translation fails. It stops at the
        /// first null row, so rows after it are not logged.
        /// </summary>
        private void PrintList(List<List<string>> outerList)
        {
            if (outerList == null)
            {
                _logManager.Debug($"outerList is null");
            }
            else
            {
                for (int i = 0, length = outerList.Count; i < length; i++)
                {
                    var innerList = outerList[i];
                    if (innerList == null)
                    {
                        _logManager.Debug($"innerList {i} is null");
                        return;
                    }
                    _logManager.Debug($"innerList # {i}");
                    foreach (var s in innerList)
                    {
                        _logManager.Debug($"   {s}");
                    }
                }
            }
        }

        /// <summary>
        /// Same contract as UpdateGroupsAsyncInProcess, but the query goes through
        /// GetAllObjectsOutOfProcess and each row comes back as strings, so no byte[] decoding or
        /// parallel loop is needed here.
        /// </summary>
        private Task<IList<IGroup>> UpdateGroupsAsyncOutOfProcess(string cacheKey, string filter, string domain,
            string netBiosName)
        {
            return Task.Run(() =>
            {
                _logManager.Debug($"UpdateGroupsAsyncOutOfProcess - Executing search task. Filter: {filter}");
                var groups = new List<IGroup>();

                var results = default(List<List<string>>);
                try
                {

                    var propertiesToLoad = new[]
                        { "objectsid", "objectcategory", "objectclass", "objectguid", "name", "sAMAccountName", "adspath" };

                    results = GetAllObjectsOutOfProcess(filter, domain, propertiesToLoad);
                    if (results != null)
                    {
                        // Rows are positional: column i holds the attribute propertiesToLoad[i].
                        // The indexes are looked up from the array rather than written as numbers,
                        // so reordering the array keeps the mapping correct.
                        var indexOfObjectsid         = Array.IndexOf(propertiesToLoad, "objectsid");
                        var indexOfObjectcategory    = Array.IndexOf(propertiesToLoad, "objectcategory");
                        var indexOfObjectclass       = Array.IndexOf(propertiesToLoad, "objectclass");
                        var indexOfObjectguid        = Array.IndexOf(propertiesToLoad, "objectguid");
                        var indexOfName              = Array.IndexOf(propertiesToLoad, "name");
                        var indexOfsAMAccountName    = Array.IndexOf(propertiesToLoad, "sAMAccountName");
                        var indexOfadspath           = Array.IndexOf(propertiesToLoad, "adspath");
                        foreach (var resultInnerList in results)
                        {
                            try
                            {
                                if (resultInnerList == null)
                                {
                                    _logManager.Warn("resultInnerList is null, skipping");
                                    continue;
                                }
                                // A row whose length differs from the attribute list cannot be
                                // mapped by position, so it is skipped with a warning.
                                if (propertiesToLoad.Length != resultInnerList.Count)
                                {
                                    _logManager.Warn($"result.Count:{resultInnerList.Count} != propertiesToLoad.Length:{propertiesToLoad.Length}.  result:{string.Join(",",resultInnerList)}");
                                    continue;
                                }
                                var _objectsid      = resultInnerList[indexOfObjectsid]     ;
                                var _objectcategory = resultInnerList[indexOfObjectcategory];
                                var _objectclass    = resultInnerList[indexOfObjectclass]   ;
                                var _objectguid     = resultInnerList[indexOfObjectguid]    ;
                                var _name           = resultInnerList[indexOfName]          ;
                                var _sAMAccountName = resultInnerList[indexOfsAMAccountName];
                                var _adspath        = resultInnerList[indexOfadspath]       ;

                                var prefix = (netBiosName != null) ? netBiosName + @"\" : "";
                                var name = _sAMAccountName;

                                // SID and GUID columns are used as the text the query returned.
                                // Naming follows the in-process rule of prefix plus
                                // sAMAccountName, falling back to name, and this loop is
                                // sequential, so Add needs no lock.
                                groups.Add(new Group
                                {
                                    Name = prefix + (string.IsNullOrEmpty(name) ? _name : name),
                                    ObjectCategory = _objectcategory,
                                    ObjectClass = _objectclass,
                                    ObjectGuid = _objectguid,
                                    Path = _adspath,
                                    Sid = _objectsid
                                });
                            }
                            catch (Exception e)
                            {
                                _logManager.Error($"UpdateGroupsAsyncOutOfProcess error translating search result");
                                _logManager.Error($"UpdateGroupsAsyncOutOfProcess error translating search result: {e.GetType().Name} {e.Message} {e.StackTrace}");
                                // On a row failure the whole result set is logged, not just the
                                // row that failed.
                                PrintList(results);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _logManager.Error($"UpdateGroupsAsyncOutOfProcess - Executing search task: GetAllObjects failed");
                    _logManager.Error($"UpdateGroupsAsyncOutOfProcess - Executing search task: GetAllObjects failed: {e.GetType().Name} {e.Message} {e.StackTrace}");
                    PrintList(results);
                }
                finally
                {
                    _logManager.Debug("UpdateGroupsAsyncOutOfProcess - Executing search task finished");
                }

                groups.Sort((a, b) =>
                {
                    if (a == null || a.Name == null || b == null || b.Name == null)
                        return 0;
                    return String.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
                });

                _logManager.Debug($"UpdateGroupsAsyncOutOfProcess - Executing search task: returning groups, count: {groups.Count}");
                return (IList<IGroup>)groups;
            });
        }

        /// <summary>
        /// Get Ad Computers matching pattern
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public IList<IComputer> GetComputers(string pattern, string domain)
        {
            try
            {
                _logManager.Debug("Get Computers start");
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Matches computers whose name attribute contains the pattern; an empty pattern
                // lists every computer. The lowercased filter is also part of the cache key.
                var filter = $"(&(objectCategory=Computer){(pattern.IsEmpty() ? "" : $"(name=*{EscapeLdapFilterValue(pattern, true)}*)")})".ToLower();
                IList<IComputer> ret = new List<IComputer>();
                var queryAD = false;
                var cacheKey = domain + ";" + filter;
                Tuple<DateTime, IList<IComputer>, Task> container;
                // A missing key gets a null placeholder, and a null placeholder is treated like a
                // miss, so both lead to a synchronous search below.
                if (_cachedComputers.TryGetValue(cacheKey, out container) && container != null)
                {
                    ret = container.Item2;
                    // Fresh or refreshing entries are returned as-is. An expired idle entry falls
                    // through with queryAD set, so its stale list is returned while a refresh
                    // runs.
                    if ((DateTime.UtcNow - container.Item1 < TimeSpan.FromMinutes(_cacheExpiration)) || (container.Item3 != null && container.Item3.Status == TaskStatus.Running))
                    {
                        return ret;
                    }
                    queryAD = true;
                }
                else
                {
                    _cachedComputers.TryAdd(cacheKey, null);
                }

                // The search task is started in both branches; queryAD decides whether the caller
                // waits for it.
                var task = Task.Run(() =>
                {
                    var computers = new List<IComputer>();
                    SearchResultCollection searchResults = null;
                    try
                    {
                        var propertiesToLoad = new[] { "objectsid", "objectguid", "name", "adspath" };
                        searchResults = GetAllObjects(filter, domain, propertiesToLoad);
                        if (searchResults != null)
                        {
                            _logManager.Debug($"We collected {searchResults.Count} results (2).");
                            computers = new List<IComputer>(searchResults.Count);
                            var items = searchResults.Cast<SearchResult>().ToArray();
                            // Parallel.For fills the list concurrently; the lock below serialises
                            // Add.
                            Parallel.For(0, items.Length, i =>
                            {
                                if (items[i].Properties["objectguid"].Count < 1 || items[i].Properties["name"].Count < 1 || items[i].Properties["adspath"].Count < 1 || items[i].Properties["objectsid"].Count < 1)
                                {
                                    return;
                                }

                                var objectGuidByteArray = (byte[])items[i].Properties["objectguid"][0];
                                var name = SafeGetProperty(items[i], "name", String.Empty);
                                var path = SafeGetProperty(items[i], "adspath", String.Empty);
                                var objectSidByteArray = (byte[])items[i].Properties["objectsid"][0];
                                var objectGuid = objectGuidByteArray.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
                                var computer = new Computer
                                {
                                    Name = name,
                                    ObjectGuid = objectGuid,
                                    Path = path,
                                    Sid = (new SecurityIdentifier(objectSidByteArray, 0)).Value
                                };
                                lock (computers)
                                {
                                    computers.Add(computer);
                                }
                            });
                        }
                    }
                    finally
                    {
                        searchResults?.Dispose();
                    }

                    // Sorted by lowercase name in ordinal order. Name is never null here, because
                    // SafeGetProperty returns at least its empty default and the attribute check
                    // above requires a name.
                    computers.Sort((a, b) => (a == null || b == null) ? 0 : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));
                    return computers;
                    }
                );

                if (queryAD)
                {
                    // Restamps the entry with the stale list and the running task before returning
                    // it; the continuation then writes the fresh list. If the search fails,
                    // reading Result inside the continuation throws there and the entry keeps the
                    // stale list with the refresh-start time.
                    _cachedComputers[cacheKey] = Tuple.Create(DateTime.UtcNow, ret, (Task)task);
                    task.ContinueWith(t => _cachedComputers[cacheKey] = Tuple.Create(DateTime.UtcNow, (IList<IComputer>)t.Result, (Task)task));
                    return ret;
                }
                // First search for this key: block on the result and cache it even when empty,
                // unlike the group cache.
                ret = task.Result;
                _cachedComputers[cacheKey] = Tuple.Create(DateTime.UtcNow, ret, (Task)null);
                return ret;
            }
            finally
            {
                _logManager.Debug("Get Computers end");
            }
        }

        /// <summary>
        /// Gets the AD domain controllers for current forest.
        /// </summary>
        /// <returns>The domain controllers for current forest.</returns>
        public IList<IDomainController> GetDomainControllers()
        {
            // Delegates to DomainControllerSearcher; nothing is cached here.
            return DomainControllerSearcher.Retrieve();
        }

        /// <summary>
        /// Gets the AD root domains for current forest.
        /// </summary>
        /// <returns>The domains for current forest.</returns>
        public IList<IDomain> GetDomains()
        {
            _logManager.Debug("GetDomains :: start.");
            var domains = new List<IDomain>();

            System.DirectoryServices.ActiveDirectory.Domain currentDomain = null;
            // Up to six lookups in total, with no pause between them: retries is decremented after
            // each attempt and the loop stops once it drops below zero or a domain is found.
            var retries = 5;
            do
            {
                try
                {
                    currentDomain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                    _logManager.Debug($"GetDomains :: current domain: {currentDomain}");
                }
                catch (Exception e)
                {
                    _logManager.Debug($"GetDomains :: failed (retrying {retries}) : {e.Message}");
                }
                retries--;
                if (retries < 0)
                {
                    if (currentDomain == null) _logManager.Debug("GetDomains :: failed, no more retries");
                    break;
                }
            } while (currentDomain == null);               
                
            // When found, the current domain comes first and is marked IsCurrent. When it cannot
            // be found, an empty list is returned and no trusts are read.
            if (currentDomain != null)
            {
                _logManager.Debug("GetDomains :: currentDomain is " + currentDomain.Name);
                domains.Add(new ActiveDirectoryDomain { Name = currentDomain.Name, IsCurrent = true });
            }
            else
            {
                _logManager.Debug("GetDomains :: currentDomain not found.");
                return domains;
            }

            // Now gather up trusted domains
            _logManager.Debug($"GetDomains :: Gathering trused domain information");
            // Domain trusts and then forest trusts are appended in parallel under a lock, so their
            // order after the current domain is not fixed. Exceptions from these calls are not
            // caught here and reach the caller.
            var trustedDomains = currentDomain.GetAllTrustRelationships();
            trustedDomains.Cast<System.DirectoryServices.ActiveDirectory.TrustRelationshipInformation>().AsParallel().ForAll(e => 
            {
                _logManager.Debug($"GetDomains :: Adding trusted domain source: {e.SourceName} target: {e.TargetName}");
                var trustedDomain = new TrustedActiveDirectoryDomain
                {
                    Name = e.SourceName,
                    Target = e.TargetName,
                    IsCurrent = false,
                    TrustDirection = e.TrustDirection,
                    TrustType = e.TrustType
                };
                lock (domains)
                {
                    domains.Add(trustedDomain);
                }
            });

            // Now gather up forest trusted ..
            var forest = System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest();
            // Forest trusts use the same mapping as domain trusts, with SourceName as Name and
            // TargetName as Target.
            var trustedForests = forest.GetAllTrustRelationships();
            trustedForests.Cast<System.DirectoryServices.ActiveDirectory.TrustRelationshipInformation>().AsParallel().ForAll(e =>
            {
                _logManager.Debug($"GetDomains :: Adding trusted forest source: {e.SourceName} target: {e.TargetName}");
                var trustedDomain = new TrustedActiveDirectoryDomain
                {
                    Name = e.SourceName,
                    Target = e.TargetName,
                    IsCurrent = false,
                    TrustDirection = e.TrustDirection,
                    TrustType = e.TrustType
                };
                lock (domains)
                {
                    domains.Add(trustedDomain);
                }
            });
            _logManager.Debug($"GetDomains :: finish");
            return domains;
        }

        /// <summary>
        /// Get Windows ad group based on group name.
        /// </summary>
        public IGroup GetGroup(string groupName, string domain)
        {
            _logManager.Debug("Get GetGroup start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Matches on the RDN name with wildcards escaped, so the name is taken literally;
                // only the first match is used.
                var filter = $"(&(objectCategory=group)(name={EscapeLdapFilterValue(groupName)}))";
                var searchResult = GetOneObject(filter, domain);
                if (searchResult == null)
                {
                    throw new ActiveDirectoryGroupNotFoundException("Active Directory group not found: " + groupName);
                }
                // Without a property list the searcher returns every attribute, and every
                // directory object carries objectGUID, so index 0 is present.
                var guidArray = (byte[])searchResult.Properties["objectguid"][0];
                var guidFormatted = guidArray.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
                return new Group
                {
                    Name = SafeGetProperty(searchResult, "name", String.Empty),
                    ObjectClass = SafeGetProperty(searchResult, "objectclass", String.Empty),
                    ObjectGuid = guidFormatted,
                    Path = SafeGetProperty(searchResult, "adspath", String.Empty),
                };
            }
            finally
            {
                _logManager.Debug("Get GetGroup end");
            }
        }

        public IDirectoryObject GetObjectBySid(string sid)
        {
            // Binds directly through the LDAP <SID=...> form instead of searching. For a person,
            // ParseAdResult then also runs the full group lookup.
            using (var searchResult = new DirectoryEntry("LDAP://<SID=" + sid + ">"))
            {
                var result = ParseAdResult(searchResult);
                return result;
            }
        }

        /// <summary>
        /// Gets the ou based on its distinguished name.
        /// </summary>
        /// <param name="ouName">Name of the ou.</param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public IOu GetOrganizationalUnitByDistinguishedName(string ouName, string domain)
        {
            _logManager.Debug("Get GetOu by Dn start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                var ouDomain = ouName.ToLower().Replace("ldap://", "");
                if (ouDomain.Length > domain.Length && ouDomain.StartsWith(domain.ToLower()))
                {
                    ouDomain = ouDomain.Substring(domain.Length + 1);
                }
                var filter = $"(&(objectCategory=organizationalUnit)(distinguishedName={EscapeLdapFilterValue(ouDomain)}))";
                var searchResult = GetOneObject(filter, domain);
                // A missing OU makes GetOrganizationalUnit throw rather than return null.
                return GetOrganizationalUnit(searchResult);
            }
            finally
            {
                _logManager.Debug("Get GetOu by Dn end");
            }
        }

        /// <summary>
        /// Gets the ou based on its name.
        /// </summary>
        /// <param name="ouName">Name of the ou.</param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public IOu GetOrganizationalUnitByName(string ouName, string domain)
        {
            _logManager.Debug("Get GetOu by Name start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Exact name match; when several OUs share the name, only the first result the
                // server returns is used.
                var filter = $"(&(objectCategory=organizationalUnit)(name={EscapeLdapFilterValue(ouName)}))";
                var searchResult = GetOneObject(filter, domain);
                return GetOrganizationalUnit(searchResult);
            }
            finally
            {
                _logManager.Debug("Get GetOu by Name end");
            }
        }

        /// <summary>
        /// Gets the ous based on a search pattern.
        /// </summary>
        /// <param name="pattern">The search pattern.</param>
        /// <param name="domain"></param>
        /// <returns></returns>
        public IList<IOu> GetOrganizationalUnits(string pattern, string domain)
        {
            _logManager.Debug("Get Ou start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                var filter = $"(&(objectCategory=organizationalUnit){(pattern.IsEmpty()?"":$"(name=*{EscapeLdapFilterValue(pattern, true)}*)")})".ToLower();
                IList<IOu> ret = new List<IOu>();
                var queryAD = false;
                var cacheKey = domain + ";" + filter;
                Tuple<DateTime,IList<IOu>,Task> container;
                // A null placeholder is treated like a miss, and a missing key gets one, so both
                // paths search synchronously.
                if (_cachedOus.TryGetValue(cacheKey, out container))
                {
                    if (container != null)
                    {
                        ret = container.Item2;
                        if ((DateTime.UtcNow - container.Item1 < TimeSpan.FromMinutes(_cacheExpiration)) ||
                            (container.Item3 != null && container.Item3.Status == TaskStatus.Running))
                        {
                            return ret;
                        }
                        queryAD = true;
                    }
                }
                else
                {
                    _cachedOus.TryAdd(cacheKey, null);
                }

                var task = Task.Run(() =>
                {
                    var ous = new List<IOu>();
                    SearchResultCollection searchResults = null;
                    try
                    {
                        // Only the three attributes the Ou objects below need are requested.
                        var propertiesToLoad = new[] {"objectguid", "name", "adspath"};
                        searchResults = GetAllObjects(filter, domain, propertiesToLoad);

                        if (searchResults != null)
                        {
                            _logManager.Debug($"We collected {searchResults.Count} results (3).");
                            ous = new List<IOu>(searchResults.Count);
                            var items = searchResults.Cast<SearchResult>().ToArray();
                            Parallel.For(0, searchResults.Count, i =>
                            {
                                if (items[i].Properties["objectguid"].Count < 1 ||
                                    items[i].Properties["name"].Count < 1 ||
                                    items[i].Properties["adspath"].Count < 1)
                                {
                                    return;
                                }
                                var objectGuidByteArray = (byte[]) items[i].Properties["objectguid"][0];
                                // The variable adspath holds the name attribute and becomes Name;
                                // the real ADsPath goes into path.
                                var adspath = SafeGetProperty(items[i], "name", String.Empty);
                                var path = SafeGetProperty(items[i], "adspath", String.Empty);
                                var guidFormatted =
                                    objectGuidByteArray.Aggregate("", (current, b) => current + b.ToString("x2"))
                                        .ToEndianGuid()
                                        .ToString();
                                var ou = new Ou
                                {
                                    Name = adspath,
                                    ObjectGuid = guidFormatted,
                                    Path = path
                                };
                                lock (ous)
                                {
                                    ous.Add(ou);
                                }

                            }
                            );
                        }
                    }
                    finally
                    {
                        searchResults?.Dispose();
                    }

                    ous.Sort(
                        (a, b) =>
                            (a == null || b == null)
                                ? 0
                                : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));
                    return ous;
                });

                if (queryAD)
                {
                    // Same stale-while-refreshing handoff as GetComputers: the old list is
                    // returned now and the continuation stores the new one.
                    _cachedOus[cacheKey] = Tuple.Create(DateTime.UtcNow,ret,(Task)task);
                    task.ContinueWith(task1 => _cachedOus[cacheKey] = Tuple.Create(DateTime.UtcNow,(IList<IOu>) task1.Result, (Task) task));
                    return ret;
                }
                ret = task.Result;
                _cachedOus[cacheKey] = Tuple.Create(DateTime.UtcNow,ret,(Task)null);
                return ret;
            }

            finally
            {
                _logManager.Debug("Get Ou end");
            }
        }

        /// <summary>
        /// Gets an AD user by the distinguished name.
        /// </summary>
        public IUser GetUserByDistinguishedName(string distinguishedName)
        {
            // Binds to the DN directly. The as cast returns null for groups, computers, OUs and
            // unknown kinds; for a person, ParseAdResult also runs the group lookup.
            using (var searchResult = new DirectoryEntry("LDAP://" + distinguishedName))
            {
                return ParseAdResult(searchResult) as IUser;
            }
        }

        /// <summary>
        /// Gets user by email address.
        /// </summary>
        /// <param name="email">The email address.</param>
        /// <param name="getUserGroups"></param>
        /// <param name="domain"></param>
        /// <returns>The matching AD user, or <c>null</c>.</returns>
        public IUser GetUserByEmail(string email, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by email: " + email);

            string username;
            string uDomain;
            // The address is split only to pick a domain when none is given; the search itself
            // uses the full address as userPrincipalName.
            LdapUtility.ParseDomainAndUser(email, out username, out uDomain);
            domain = domain.Coalesce(uDomain.Coalesce(EnvironmentUtility.DomainName));
            var filter = $"(&(objectCategory=Person)(userPrincipalName={EscapeLdapFilterValue(email)}))";
            var searchResult = GetOneObject(filter, domain);
            if (searchResult == null)
            {
                return null;
            }

            // Null was already returned when no person has that UPN; group SIDs are loaded only
            // when getUserGroups is set.
            return ParseAdResult(searchResult, getUserGroups) as IUser;
        }

        /// <summary>
        /// Get ad user based on credentials.
        /// </summary>
        public IUser GetUser(IWindowsCredentials credentials , IImpersonator impersonator)
        {
            // Tries resolvers from the most direct to the most general and stops at the first
            // non-null user: credential bind, then under optional impersonation a UPN
            // query-by-example, the Windows-identity lookup, a principal lookup and finally an
            // LDAP search. Each resolver but the last swallows its exception; errors from
            // Impersonate or GetUserByUsernameEx reach the caller.
            IUser user = null;
            IToken oToken = null;
            try
            {
                _logManager.Debug("Starting GetUserByCredentials.");
                // This step binds with the caller's own password and runs before any
                // impersonation.
                user = GetUserByCredentials(credentials);

                if (user != null) return user;
            }
            catch (Exception ex)
            {
                _logManager.Info("Could not retrieve user via GetUserByCredentials call: " + ex.Message);
            }

            try
            {
                if (impersonator != null)
                {
                    // The token, if any, is disposed in the finally block below whether or not the
                    // last resolver throws.
                    oToken = impersonator.Impersonate();
                    _logManager.Debug("We should now be impersonated.");
                }
                else
                {
                    _logManager.Debug("*** No impersonator supplied, attempting without impersonation. ***");
                }
                try
                {
                    _logManager.Debug("Starting YetAnotherGetByUserMethod.");
                    user = YetAnotherGetByUserMethod(credentials.Username);
                    _logManager.Debug("Ended YetAnotherGetByUserMethod.");
                }
                catch (Exception ex)
                {
                    _logManager.Debug("Ended YetAnotherGetByUserMethod with Exception.");
                    _logManager.Info("Could not retrieve user via YetAnotherGetByUser call: " + ex.Message);
                }
                try
                {
                    if (user == null)
                    {
                        _logManager.Debug("Starting GetUserByUsernameByIdentity (1).");
                        // Each fallback in this chain passes true, so groups are loaded whichever
                        // one succeeds.
                        user = GetUserByUsernameByIdentity(credentials.Username, true, credentials.Domain);
                        _logManager.Debug("Ended GetUserByUsernameByIdentity (1).");
                    }
                }
                catch (Exception ex)
                {
                    _logManager.Info("Could not retrieve user via GetUserByUsernameByIdentity call: " + ex.Message);
                }

                try
                {
                    if (user == null)
                    {
                        _logManager.Debug("Starting GetUserByUsernameByUserPrincipal.");
                        user = GetUserByUsernameByUserPrincipal(credentials.Username, true, credentials.Domain);
                        _logManager.Debug("Ending GetUserByUsernameByUserPrincipal.");
                    }
                }
                catch (Exception ex)
                {
                    _logManager.Info("Could not retrieve user via GetUserByUsernameByUserPrincipal call: " + ex.Message);
                }
                if (user == null)
                {
                    _logManager.Info("Falling back to using GetUserByUsernameEx call");
                    user = GetUserByUsernameEx(credentials.Username, true, credentials.Domain);
                }
            }
            finally
            {
                oToken?.Dispose();
            }

            _logManager.Debug($"GetUser result null: {user == null}");
            return user;
        }

        /// <summary>
        /// Retrieves the user based on credentials.
        /// </summary>
        /// <returns>The retrieved user.</returns>
        public IUser GetUserByCredentials(IWindowsCredentials credentials)
        {
            string userSid;
            string uEmail = null;
            string path = null;
            IDictionary<string, string> groups = new Dictionary<string, string>();

            var time = System.Diagnostics.Stopwatch.StartNew();
            _logManager.Debug("Retrieving user principal by windows credentials " +credentials.Username+ " in " + credentials.Domain);
            // Binds the principal context with the user's own credentials, so the lookups below
            // run with that account's rights.
            using (var ctx = new PrincipalContext(ContextType.Domain, credentials.Domain, credentials.Username, credentials.Password.ToNormalString()))
            {
                bool isValid = ctx.ValidateCredentials(credentials.Username, credentials.Password.ToNormalString(), ContextOptions.Negotiate);
                // Looked up strictly by sAMAccountName, so credentials.Username must be the bare
                // account name.
                using (var upUser = UserPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, credentials.Username))
                {
                    if (upUser == null)
                    {
                        throw new ActiveDirectoryException("User identity not found using windows credentials by " + credentials.Username + " in " + credentials.Domain + ".");
                    }

                    userSid = upUser.Sid.ToString();
                    uEmail = upUser.EmailAddress;

                    // GetUnderlyingObject exposes the DirectoryEntry behind the principal; its
                    // Path becomes the user's Path.
                    var deObject = upUser.GetUnderlyingObject() as DirectoryEntry;

                    if (deObject != null)
                    {
                        path = deObject.Path;
                    }
                    PrincipalSearchResult<Principal> grp;
                    try
                    {
                        // First get groups from AuthZGroups method call (which is a bit more accurate at nested group membership than UserPrincipal.GetGroups),
                        // But if we don't have access to do that, for example, the user account that we are authenticating as doesn't have access, we use the regular
                        // UserPrincipal.GetGroups.
                        grp = upUser.GetAuthorizationGroups();
                    }
                    catch (Exception ex)
                    {
                        _logManager.Warn(ex);
                        _logManager.Info("UserPrincipal.GetAuthorizationGroups() failed. Trying UserPrincipal.GetGroups instead");
                        grp = upUser.GetGroups(ctx);
                    }
                    // Only GroupPrincipal results are kept, keyed by group Name with the first SID
                    // seen winning; keys keep their case here, unlike _collectGroup.
                    foreach (var p in grp)
                    {
                        if (!(p is GroupPrincipal)) continue;

                        var g = (GroupPrincipal)p;
                        if (groups.ContainsKey(g.Name))
                        {
                            _logManager.Debug("Duplicate group found: " + g.Name);
                            continue;
                        }
                        groups.Add(g.Name, g.Sid.ToString());
                    }
                }
            }
            _logManager.Debug($"Retrieved user identity by principal in {time.ElapsedMilliseconds}ms");

            var emailHasDomain = !string.IsNullOrEmpty(uEmail) && uEmail.Contains(credentials.Domain);
            if (!emailHasDomain) uEmail = credentials.Username + '@' + credentials.Domain;

            return new User
            {
                AccountName = credentials.Username,
                Domain = credentials.Domain,
                Email = uEmail,
                Path = path,
                Sid = userSid,
                GroupSids = groups
            };
        }

        /// <summary>
        /// Query-by-example search in the machine's domain: a blank UserPrincipal with only
        /// UserPrincipalName set acts as the filter, so username must be a full UPN to match. The
        /// first match is returned with its groups; null means no match.
        /// </summary>
        public IUser YetAnotherGetByUserMethod(string username)
        {
            var domain = EnvironmentUtility.DomainName;
            using (var ctx = new PrincipalContext(ContextType.Domain, domain))
            {
                _logManager.Debug("Step-1 " + username+ " / " + domain);
                using (UserPrincipal user = new UserPrincipal(ctx))
                {
                    _logManager.Debug("Step-2");
                    user.UserPrincipalName = username;
                    _logManager.Debug("Step-3");
                    using (PrincipalSearcher pSearcher = new PrincipalSearcher())
                    {
                        _logManager.Debug("Step-4");
                        pSearcher.QueryFilter = user;
                        // Find all the results
                        var results = pSearcher.FindAll();
                        // Count() runs the query to log how many matched before the loop below
                        // reads the results.
                        _logManager.Debug($"Step-5 Is Results null? {results==null} - Count= {results.Count()}");

                        foreach (var result in results)
                        {
                            _logManager.Debug($"Step-6");
                            var groups = new Dictionary<string, string>();
                            DirectoryEntry deObject = result.GetUnderlyingObject() as DirectoryEntry;
                            string path = null;

                            if (deObject != null)
                                path = deObject.Path;
                            _logManager.Debug($"Step-7");

                            // GetGroups(ctx) returns direct memberships, unlike the
                            // GetAuthorizationGroups call used by the other resolvers.
                            var authGroups = result.GetGroups(ctx);
                            foreach (var p in authGroups)
                            {
                                if (!(p is GroupPrincipal)) continue;
                                var g = (GroupPrincipal)p;

                                if (groups.ContainsKey(g.Name))
                                {
                                    continue;
                                }
                                groups.Add(g.Name, g.Sid.ToString());
                            }
                            _logManager.Debug($"Step-8");
                            // The email is derived from the principal's Name, appending @domain
                            // unless the domain text already appears in it.
                            string mail = result.Name ;
                            var hasDomain = mail.Contains(domain);
                            if (!hasDomain) mail = result.Name + '@' + domain;
                            return new User
                            {
                                AccountName = result.Name,
                                Domain = domain,
                                Email = mail,
                                Path = path,
                                Sid = result.Sid.ToString(),
                                GroupSids = groups
                            };
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Gets user by username.
        /// </summary>
        public IUser GetUserByUsername(string username, string domain, bool getUserGroups, IImpersonator impersonator)
        {
            // Same resolver chain as GetUser without the credential step, honouring the caller's
            // getUserGroups flag. Exceptions from the first three resolvers are logged and
            // swallowed; those from Impersonate and GetUserByUsernameEx reach the caller.
            IUser user = null;
            IToken oToken = null;

            _logManager.Debug("GetUserByUsername name: " + username);
            try
            {
                if (impersonator != null)
                {
                    oToken = impersonator.Impersonate();
                    _logManager.Debug("We should now be impersonated.");
                }
                else
                {
                    _logManager.Debug("*** No impersonator supplied, attempting without impersonation. ***");
                }

                try
                {
                    _logManager.Debug("Starting YetAnotherGetByUserMethod (2).");
                    user = YetAnotherGetByUserMethod(username);
                    _logManager.Debug("Ended YetAnotherGetByUserMethod (2).");
                }
                catch (Exception ex)
                {
                    _logManager.Debug($"Ended YetAnotherGetByUserMethod with Exception (2).");
                    _logManager.Warn(ex);
                    _logManager.Info("Could not retrieve user via YetAnotherGetByUser call: " + ex.Message);
                }
                try
                {
                    if (user == null)
                    {
                        _logManager.Debug("Starting GetUserByUsernameByIdentity (3).");
                        user = GetUserByUsernameByIdentity(username, getUserGroups, domain);
                    }
                }
                catch (Exception ex)
                {
                    _logManager.Warn(ex);
                    _logManager.Info("Could not retrieve user via GetUserByUsernameByIdentity call: " + ex.Message);
                }

                try
                {
                    if (user == null) user = GetUserByUsernameByUserPrincipal(username, getUserGroups, domain);
                }
                catch (Exception ex)
                {
                    _logManager.Warn(ex);
                    _logManager.Info("Could not retrieve user via GetUserByUsernameByUserPrincipal call: " + ex.Message);
                }
                if (user == null)
                {
                    _logManager.Debug("Falling back to using GetUserByUsernameEx call");
                    user = GetUserByUsernameEx(username, getUserGroups, domain);
                }
            }
            finally
            {
                oToken?.Dispose();
            }

            _logManager.Debug($"GetUserByUsername user null: {user == null}");
            return user;
        }

        /// <summary>
        /// Gets user by username, resolving groups through the Windows identity.
        /// </summary>
        public IUser GetUserByUsernameByIdentity(string username, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by username: " + username);

            string userName;
            string uDomain;
            // ParseDomainAndUser supplies the account part that the identity lookup below uses.
            LdapUtility.ParseDomainAndUser(username, out userName, out uDomain);
            domain = domain.Coalesce(uDomain.Coalesce(EnvironmentUtility.DomainName));
            _logManager.Debug("GetUserByUsernameByIdentity = " + username + " - " + userName + " - " + domain);
            domain = EnvironmentUtility.DomainName;
            _logManager.Debug("domain = " + domain);
            IDictionary<string, string> groups = null;
            string uSid;

            // The Windows-identity path returns its error instead of throwing; rethrowing it here
            // lets GetUser and GetUserByUsername move to their next resolver.
            var ex = GetGroupsViaWindowsIdentity(domain, userName, ref groups, out uSid);
            if (ex != null) throw ex;
            var emailHasDomain = userName.Contains(domain);
            string uEmail = userName;
            if (!emailHasDomain) uEmail = userName + '@' + domain;

            return new User
            {
                AccountName = userName,
                Domain = domain,
                Email = uEmail,
                Sid = uSid,
                GroupSids = groups
            };
        }

        /// <summary>
        /// Gets the user by username.
        /// </summary>
        public IUser GetUserByUsernameByUserPrincipal(string username, bool getUserGroups, string domain)
        {
            string userName;
            string uDomain;
            LdapUtility.ParseDomainAndUser(username, out userName, out uDomain);
            _logManager.Debug("GetUserByUsernameByUserPrincipal = " + username + " - " + userName + " - " + domain);

            string userSid;
            string path = null;
            domain = EnvironmentUtility.DomainName;
            _logManager.Debug("domain = " + domain);
            IDictionary<string, string> groups = new Dictionary<string, string>();

            var time = System.Diagnostics.Stopwatch.StartNew();
            _logManager.Debug("Retrieving user principal " +userName+ " in " + domain);
            using (var ctx = new PrincipalContext(ContextType.Domain, domain))
            {
                // FindByIdentity without an IdentityType matches the value against any identity
                // form, such as sAMAccountName or UPN, and throws when more than one principal
                // matches.
                using (var userPrincipal = UserPrincipal.FindByIdentity(ctx, userName))
                {
                    if (userPrincipal == null)
                    {
                        throw new ActiveDirectoryException("User identity not found by " + userName + " in " + domain + ".");
                    }

                    userSid = userPrincipal.Sid.ToString();

                    var deObject = userPrincipal.GetUnderlyingObject() as DirectoryEntry;

                    if (deObject != null)
                    {
                        path = deObject.Path;
                    }

                    // Group resolution is skipped when getUserGroups is false, leaving GroupSids
                    // an empty dictionary.
                    if (getUserGroups)
                    {
                        PrincipalSearchResult<Principal> authGroups;
                        try
                        {
                            // First get groups from AuthZGroups method call (which is a bit more accurate at nested group membership than UserPrincipal.GetGroups),
                            // But if we don't have access to do that, for example, the user account that we are authenticating as doesn't have access, we use the regular
                            // UserPrincipal.GetGroups.
                            authGroups = userPrincipal.GetAuthorizationGroups();
                        }
                        catch (Exception ex)
                        {
                            _logManager.Warn(ex);
                            _logManager.Debug("UserPrincipal.GetAuthorizationGroups() failed. Trying UserPrincipal.GetGroups instead");
                            authGroups = userPrincipal.GetGroups(ctx);
                        }
                        foreach (var p in authGroups)
                        {
                            if (!(p is GroupPrincipal)) continue;

                            var gp = (GroupPrincipal)p;
                            if (groups.ContainsKey(gp.Name))
                            {
                                _logManager.Debug("Duplicate group found: " + gp.Name);
                                continue;
                            }
                            groups.Add(gp.Name, gp.Sid.ToString());
                        }
                    }
                }
            }
            _logManager.Debug($"Retrieved user identity by principal in {time.ElapsedMilliseconds}ms");

            var emailHasDomain = userName.Contains(domain);
            string uEmail = userName;
            if (!emailHasDomain) uEmail = userName + '@' + domain;

            return new User
            {
                AccountName = userName,
                Domain = domain,
                Email = uEmail,
                Path = path,
                Sid = userSid,
                GroupSids = groups
            };
        }


        /// <summary>
        /// Gets user by username.
        /// </summary>
        public IUser GetUserByUsernameEx(string username, bool getUserGroups, string domain)
        {
            _logManager.Debug("Getting AD user by username: " + username);

            string uName;
            string uDomain;
            LdapUtility.ParseDomainAndUser(username, out uName, out uDomain);
            domain = domain.Coalesce(uDomain.Coalesce(EnvironmentUtility.DomainName));
            // First search: input containing @ is treated as a UPN, anything else as a
            // sAMAccountName using the full input. If that misses, a second search uses the
            // account part from ParseDomainAndUser as sAMAccountName.
            var searchResult = GetOneObject(username.Contains("@") ? $"(&(objectCategory=Person)(userPrincipalName={EscapeLdapFilterValue(username)}))" : $"(&(objectCategory=Person)(samAccountName={EscapeLdapFilterValue(username)}))", domain);

            _logManager.Debug($"Found user? {searchResult != null}");

            if (searchResult == null)
            {
                searchResult = GetOneObject($"(&(objectCategory=Person)(samAccountName={EscapeLdapFilterValue(uName)}))", domain);
            }

            if (searchResult == null)
            {
                throw new ActiveDirectoryException("User could not be retrieved from Active Directory");
            }

            _logManager.Debug("Found user: " + searchResult.Path);
            // Every returned attribute is logged as JSON at debug level before mapping.
            var props = searchResult.Properties.Cast<DictionaryEntry>().ToArray().ToJson();
            _logManager.Debug("Found properties: " + props);
            // A non-person result maps to a group, computer, OU or null, and the as cast then
            // returns null.
            return ParseAdResult(searchResult, getUserGroups) as IUser;
        }

        /// <summary>
        /// Gets the user groups for a specific domain.
        /// </summary>
        /// <param name="windowsCredentials"></param>
        public IDictionary<string, string> GetUserGroups(IWindowsCredentials windowsCredentials)
        {
            // Delegates to the multi-step lookup in GetUserGroupsInternal with the caller's
            // credentials; it throws only when every step fails and nothing was found.
            return GetUserGroupsInternal(windowsCredentials.Domain, windowsCredentials.Username, windowsCredentials.Password.ToNormalString());
        }

        /// <summary>
        /// Gets the user image.
        /// </summary>
        public byte[] GetUserImage(string username, string domain)
        {
            // Resolves the user only to get its ADsPath, without loading groups; a user without a
            // path yields null.
            var user = GetUserByUsernameByUserPrincipal(username, false, domain);
            if (user.Path.IsEmpty()) return null;

            using (var directoryEntry = new DirectoryEntry(user.Path))
            {
                var imageResult = directoryEntry.Properties["jpegPhoto"].Value;
                // jpegPhoto comes back as one byte[] when single-valued or as object[] when
                // multi-valued; only the first photo is returned.
                var imageArrayResult = imageResult as object[];
                if (imageArrayResult == null) return imageResult as byte[]; // Single byte array
                if (imageArrayResult.Length > 0) // Multiple byte arrays
                {
                    return imageArrayResult[0] as byte[];
                }
                return null;
            }
        }

        /// <summary>
        /// Get Ad Users matching a pattern.
        /// </summary>
        public IList<IUser> GetUsers(string pattern, string domain)
        {
            _logManager.Debug("Get Users start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Person objects of class user whose sAMAccountName contains the pattern; same
                // cache scheme as GetComputers.
                var filter = $"(&(objectCategory=person)(objectClass=user){(pattern.IsEmpty() ? "" : $"(samAccountName=*{EscapeLdapFilterValue(pattern, true)}*)")})".ToLower();
                IList<IUser> ret = new List<IUser>();
                var queryAD = false;
                var cacheKey = domain + ";" + filter;
                Tuple<DateTime, IList<IUser>, Task> container;
                if (_cachedUsers.TryGetValue(cacheKey, out container) && container != null)
                {
                    ret = container.Item2;
                    if ((DateTime.UtcNow - container.Item1 < TimeSpan.FromMinutes(_cacheExpiration)) || (container.Item3 != null && container.Item3.Status == TaskStatus.Running))
                    {
                        return ret;
                    }
                    queryAD = true;
                }
                else
                {
                    _cachedUsers.TryAdd(cacheKey, null);
                }

                var task = Task.Run(() =>
                {
                    var users = new List<IUser>();
                    // The using block disposes the collection even if mapping throws. A failed
                    // search makes the task fault, which surfaces through task.Result as an
                    // AggregateException on the synchronous path.
                    using (var searchResults = GetAllObjects(filter, domain, new[] {"objectsid", "objectguid", "objectcategory", "name", "adspath"}))
                    {
                        if (searchResults != null)
                        {
                            _logManager.Debug($"We collected {searchResults.Count} results (4).");
                            users = new List<IUser>(searchResults.Count);
                            var items = searchResults.Cast<SearchResult>().ToArray();
                            Parallel.For(0, items.Length, i =>
                            {
                                if (items[i].Properties["objectguid"].Count < 1 ||
                                    items[i].Properties["name"].Count < 1 ||
                                    items[i].Properties["adspath"].Count < 1 ||
                                    items[i].Properties["objectsid"].Count < 1)
                                {
                                    return;
                                }

                                var objectGuidByteArray = (byte[]) items[i].Properties["objectguid"][0];
                                var name = SafeGetProperty(items[i], "name", String.Empty);
                                var objectCategory = SafeGetProperty(items[i], "objectcategory", String.Empty);
                                var path = SafeGetProperty(items[i], "adspath", String.Empty);
                                var objectSidByteArray = (byte[]) items[i].Properties["objectsid"][0];
                                var objectGuid =
                                    objectGuidByteArray.Aggregate("", (current, b) => current + b.ToString("x2"))
                                        .ToEndianGuid()
                                        .ToString();
                                var user = new User
                                {
                                    Name = name,
                                    ObjectGuid = objectGuid,
                                    Path = path,
                                    Sid = (new SecurityIdentifier(objectSidByteArray, 0)).Value,
                                    ObjectCategory = objectCategory
                                };
                                lock (users)
                                {
                                    users.Add(user);
                                }

                            });
                        }
                    }

                    users.Sort((a, b) => (a == null || b == null) ? 0 : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));
                    return users;
                });

                if (queryAD)
                {
                    // The stale list is returned while the refresh runs; the continuation stores
                    // the new list with a fresh timestamp.
                    _cachedUsers[cacheKey] = Tuple.Create(DateTime.UtcNow, ret, (Task)task);
                    task.ContinueWith(task1 => _cachedUsers[cacheKey] = Tuple.Create(DateTime.UtcNow, (IList<IUser>)task1.Result, (Task)task));
                    return ret;
                }
                ret = task.Result;
                _cachedUsers[cacheKey] = Tuple.Create(DateTime.UtcNow, ret, (Task)null);
                return ret;
            }
            finally
            {
                _logManager.Debug("Get Users end");
            }
        }
        /// <summary>
        /// Gets the AD users from an AD group.
        /// </summary>
        /// <param name="groupName">Name of the AD group to browse.</param>
        /// <param name="recursively">Indicates if group will be browsed recursively.</param>
        /// <param name="domain"></param>
        /// <returns>The AD users matching the search criteria.</returns>
        public IList<IUser> GetUsersFromGroup(string groupName, bool recursively, string domain)
        {
            _logManager.Debug("Get Users from group start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                var ret = new List<IUser>();

                if (recursively)
                {
                    if (groupName.IsEmpty()) return ret;

                    var group = GetGroup(groupName, domain);
                    var filter = $"(&(objectCategory=Person)(objectCategory=User)(memberof:1.2.840.113556.1.4.1941:={EscapeLdapFilterValue(group.Path.Replace("LDAP://", ""))}))";
                    SearchResultCollection searchResults = null;
                    try
                    {
                        // The extra attributes fill the display and account fields of each User.
                        var propertiesToLoad = new[] { "objectguid", "name", "adspath", "cn", "givenname", "sn", "samaccountname", "userprincipalname" };
                        searchResults = GetAllObjects(filter, domain, propertiesToLoad);

                        if (searchResults != null)
                        {
                            var items = searchResults.Cast<SearchResult>().ToArray();
                            Parallel.For(0, searchResults.Count, i =>
                            {
                                if (items[i].Properties["objectguid"].Count < 1 ||
                                    items[i].Properties["name"].Count < 1 ||
                                    items[i].Properties["adspath"].Count < 1)
                                {
                                    return;
                                }
                                var guidArray = (byte[]) items[i].Properties["objectguid"][0];
                                var name = SafeGetProperty(items[i], "name", String.Empty);
                                var path = SafeGetProperty(items[i], "adspath", String.Empty);
                                var guidFormatted =
                                    guidArray.Aggregate("", (current, b) => current + b.ToString("x2"))
                                        .ToEndianGuid()
                                        .ToString();
                                // Domain is derived from the DC components of the ADsPath by
                                // ParseDomain.
                                lock (ret)
                                {
                                    ret.Add(new User
                                    {
                                        Name = name,
                                        ObjectGuid = guidFormatted,
                                        Path = path,
                                        CommonName = SafeGetProperty(items[i], "cn", String.Empty),
                                        GivenName = SafeGetProperty(items[i], "givenname", String.Empty),
                                        SurName = SafeGetProperty(items[i], "sn", String.Empty),
                                        AccountName = SafeGetProperty(items[i], "samaccountname", String.Empty),
                                        Domain = ParseDomain(path),
                                        Email = SafeGetProperty(items[i], "userprincipalname", String.Empty)
                                    });
                                }
                            });
                        }
                        else
                        {
                            return ret;
                        }
                    }
                    finally
                    {
                        searchResults?.Dispose();
                    }
                }
                else
                {
                    // Direct members only, found through GroupPrincipal by sAMAccountName in a
                    // context for the computer's domain; only user objects are kept and the list
                    // is sorted. The recursive branch above returns its members unsorted, in
                    // parallel completion order.
                    using (var ctx = new PrincipalContext(ContextType.Domain))
                    using (var group = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, LdapUtility.EscapeDistinquishedName(groupName)))
                    {
                        if (group != null)
                        {
                            ret.AddRange(group.Members.Where(m => m.StructuralObjectClass == "user").Select(m =>
                                new User
                                {
                                    AccountName = m.SamAccountName,
                                    Name = m.Name,
                                    Domain = ParseDomain(m.DistinguishedName)
                                }));
                        }
                    }

                    ret.Sort(
                        (a, b) =>
                            (a == null || b == null)
                                ? 0
                                : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));
                }

                return ret;
            }

            finally
            {
                _logManager.Debug("Get Users from group end");
            }
        }

        /// <summary>
        /// Lists the direct members of a group, split into users and groups. Both out lists are
        /// created before any lookup, so they are never null, and a group that is not found leaves
        /// them empty.
        /// </summary>
        public void GetMembers(string groupName, string domain, out IList<IUser> users, out IList<IGroup> groups)
        {
            _logManager.Debug("Get members start");
            try
            {
                users = new List<IUser>();
                groups = new List<IGroup>();
                if (string.IsNullOrEmpty(domain))
                {
                    domain = Settings.Domain.Coalesce(EnvironmentUtility.DomainName);
                }

                _logManager.Info($"** GetMembers for group: {groupName} on domain: {domain} ");

                // If the group name includes the netbios name then it won't work in the subsequent code.
                if (groupName.IndexOf(@"\") >= 0)
                {
                    // Strips a NetBIOS or slash prefix, so CORP\Sales and CORP/Sales both become
                    // Sales, because the lookup below is by sAMAccountName.
                    groupName = groupName.Substring(groupName.IndexOf(@"\") + 1);
                }
                else if (groupName.IndexOf(@"/") >= 0)
                {
                    groupName = groupName.Substring(groupName.IndexOf(@"/") + 1);
                }
                using (var ctx = new PrincipalContext(ContextType.Domain, domain))
                {
                    var distname = LdapUtility.EscapeDistinquishedName(groupName);
                    _logManager.Info($"** GetMembers distname: {distname}");
                    using (var prObj = GroupPrincipal.FindByIdentity(ctx, IdentityType.SamAccountName, LdapUtility.EscapeDistinquishedName(groupName)))
                    {
                        _logManager.Info($"** GetMembers prObj -{prObj == null}");
                        if (prObj != null)
                        {
                            _logManager.Info($"** GetMembers member count: {prObj.Members.Count}");
                            var sw2 = System.Diagnostics.Stopwatch.StartNew();
                            // Users are named by UPN, else Name, else sAMAccountName, else SID
                            // text, else UNKNOWN, so the sort below rarely meets a null name.
                            users.AddRange(prObj.Members.Where(m => m.StructuralObjectClass == "user").Select(m =>
                                (IUser)new User
                                {
                                    Sid = m.Sid.ToString(),
                                    AccountName = m.SamAccountName,
                                    Name = m.UserPrincipalName ?? m.Name ?? m.SamAccountName ?? m.Sid?.ToString() ?? "UNKNOWN",
                                    Domain = ParseDomain(m.DistinguishedName)
                                }));
                            _logManager.Info($"** GetMembers AddUserInfo elapsed:{sw2.Elapsed} count:{users.Count}");

                            sw2.Reset();
                            // Group members keep their distinguished name in ObjectCategory and
                            // their GUID and SID as text; Members is enumerated again for this
                            // pass.
                            groups.AddRange(prObj.Members.Where(m => m.StructuralObjectClass == "group").Select(m =>
                                (IGroup)new Group
                                {
                                    Name = m.Name,
                                    ObjectCategory = m.DistinguishedName,
                                    ObjectGuid = m.Guid.ToString(),
                                    Sid = m.Sid.ToString()
                                }));
                            _logManager.Info($"** GetMembers AddGroupInfo elapsed:{sw2.Elapsed} count:{groups.Count}");
                        }
                    }
                }

                ((List<IUser>)users).Sort(
                    (a, b) =>
                        (a == null || b == null || a.Name == null || b.Name == null)
                            ? 0
                            : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));

                ((List<IGroup>)groups).Sort(
                    (a, b) =>
                        (a == null || b == null || a.Name == null || b.Name == null)
                            ? 0
                            : String.Compare(a.Name.ToLower(), b.Name.ToLower(), StringComparison.Ordinal));
            }
            finally
            {
                _logManager.Debug("Get members end");
            }
        }

        /// <summary>
        /// Search Ad Objects matching a pattern.
        /// </summary>
        public IList<IDirectoryObject> SearchAdObjects(string pattern, string domain, bool runGroupADQueriesOutOfProcess = false)
        {
            // Dispatches to the in-process or out-of-process search; neither path caches its
            // results.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            IList<IDirectoryObject> ret;
            if (runGroupADQueriesOutOfProcess)
            {
                _logManager.Info("runGroupADQueriesOutOfProcess is true");
                ret = SearchAdObjectsOutOfProcess(pattern, domain);
            }
            else
            {
                ret = SearchAdObjectsInProcess(pattern, domain);
            }
            _logManager.Debug($"SearchAdObjects elapsed:{sw.Elapsed}");
            return ret;
        }


        public IList<IDirectoryObject> SearchAdObjectsInProcess(string pattern, string domain)
        {
            _logManager.Debug("SearchAdObjects start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                // Matches any object whose sAMAccountName contains the pattern, which covers
                // users, groups and computers; objects without a sAMAccountName, such as OUs, do
                // not match.
                var filter = $"(&(objectClass=*)(samAccountName=*{EscapeLdapFilterValue(pattern, true)}*))";
                IList<IDirectoryObject> ret = new List<IDirectoryObject>();
                SearchResultCollection searchResults = null;
                try
                {
                    var propertiesToLoad = new[]
                    {
                        "objectguid", "objectcategory", "objectclass", "name", "adspath", "objectsid", "cn", "givenname", "sn", "samaccountname", "userprincipalname"
                    };
                    searchResults = GetAllObjects(filter, domain, propertiesToLoad);
                    if (searchResults == null) return ret;
                    var items = searchResults.Cast<SearchResult>().ToArray();

                    _logManager.Debug($"We collected {searchResults.Count} results (5).");
                    ret = new List<IDirectoryObject>(searchResults.Count);
                    Parallel.For(0, items.Length, i =>
                    {
                        var result = items[i];
                        // Each result is mapped without loading groups; unrecognised categories
                        // map to null and are dropped, and the list stays in parallel completion
                        // order.
                        var ad_object = ParseAdResult(result, false);
                        if (ad_object != null)
                        {
                            lock (ret)
                            {
                                ret.Add(ad_object);
                            }
                        }
                    });
                }
                finally
                {
                    searchResults?.Dispose();
                }
                return ret;
            }
            finally
            {
                _logManager.Debug("SearchAdObjects end");
            }
        }
        public IList<IDirectoryObject> SearchAdObjectsOutOfProcess(string pattern, string domain)
        {
            _logManager.Debug("SearchAdObjectsOutOfProcess start");
            try
            {
                domain = domain.Coalesce(Settings.Domain.Coalesce(EnvironmentUtility.DomainName));
                var filter = $"(&(objectClass=*)(samAccountName=*{EscapeLdapFilterValue(pattern, true)}*))";
                IList<IDirectoryObject> ret = new List<IDirectoryObject>();

                var propertiesToLoad = new[]
                {
                    "objectguid", "objectcategory", "objectclass", "name", "adspath", "objectsid", "cn", "givenname", "sn", "samaccountname", "userprincipalname"
                };

                // Rows are string lists aligned by position with propertiesToLoad and read by the
                // indexes looked up below.
                var results = GetAllObjectsOutOfProcess(filter, domain, propertiesToLoad);
                if (results != null)
                {
                    for (int i = 0, length = results.Count; i < length; i++)
                    {
                        var result                          = results[i];
                        var indexOfObjectguid = Array.IndexOf(propertiesToLoad, "objectguid");
                        var indexOfObjectcategory = Array.IndexOf(propertiesToLoad, "objectcategory");
                        var indexOfObjectclass = Array.IndexOf(propertiesToLoad, "objectclass");
                        var indexOfName = Array.IndexOf(propertiesToLoad, "name");
                        var indexOfadspath = Array.IndexOf(propertiesToLoad, "adspath");
                        var indexOfObjectsid = Array.IndexOf(propertiesToLoad, "objectsid");
                        var indexOfcn = Array.IndexOf(propertiesToLoad, "cn");
                        var indexOfgivename = Array.IndexOf(propertiesToLoad, "givenname");
                        var indexOfsn = Array.IndexOf(propertiesToLoad, "sn");
                        var indexOfsAMAccountName = Array.IndexOf(propertiesToLoad, "samaccountname");
                        var indexOfuserprincipalname = Array.IndexOf(propertiesToLoad, "userprincipalname");


                        string objectguid   = result[indexOfObjectguid];
                        string objectcategory   = result[indexOfObjectcategory];
                        string objectclass      = result[indexOfObjectclass];
                        string name             = result[indexOfName];
                        string adspath          = result[indexOfadspath];
                        string objectsid        = result[indexOfObjectsid];
                        string cn               = result[indexOfcn];
                        string givenname        = result[indexOfgivename];
                        string sn               = result[indexOfsn];
                        string samaccountname   = result[indexOfsAMAccountName];
                        string userprincipalname = result[indexOfuserprincipalname];

                        // userSid holds the samaccountname column; a group is named by it, falling
                        // back to name when it is empty, as in ParseAdResult.
                        var userSid = samaccountname;
                        // The category checks are separate ifs, not else-ifs, so each row is
                        // tested against all four kinds; a row matching none is dropped.
                        if (objectcategory.IndexOf("CN=Person",         StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ret.Add(new User { Name = name, ObjectCategory = objectcategory, ObjectClass = objectclass, ObjectGuid = objectguid, Path = adspath,
                                       CommonName = cn,
                                       GivenName = givenname,
                                       SurName = sn,
                                       AccountName = samaccountname,
                                       Domain = ParseDomain(adspath),
                                       Email = userprincipalname,
                                       Sid = objectsid
                            });
                        }
                        if (objectcategory.IndexOf("CN=Group",          StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ret.Add(new Group { Name = userSid.IsEmpty() ? name : userSid, ObjectCategory = objectcategory, ObjectClass = objectclass, ObjectGuid = objectguid, Path = adspath, Sid = objectsid});
                        }
                        if (objectcategory.IndexOf("CN=Computer",       StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ret.Add(new Computer { Name = name, ObjectCategory = objectcategory, ObjectClass = objectclass, ObjectGuid = objectguid, Path = adspath, Sid = objectsid});
                        }
                        if (objectcategory.IndexOf("CN=Organization-Unit", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            ret.Add(new Ou { Name = name, ObjectCategory = objectcategory, ObjectClass = objectclass, ObjectGuid = objectguid, Path = adspath });
                        }
                    }
                }
                return ret;
            }
            finally
            {
                _logManager.Debug("SearchAdObjectsOutOfProcess end");
            }
        }

        /// <summary>
        /// Uploads the user image.
        /// </summary>
        public void UploadUserImage(string username, string domain, byte[] userImage, bool clearImage)
        {
            // Resolves the user's ADsPath without loading groups; a user without a path is left
            // unchanged and no error is raised.
            var user = GetUserByUsernameByUserPrincipal(username, false, domain);
            if (user.Path.IsEmpty()) return;

            using (DirectoryEntry entry = new DirectoryEntry(user.Path))
            {
                // Existing photos are cleared first so an upload replaces rather than adds a
                // value; with clearImage set, only the clear is committed.
                entry.Properties["jpegPhoto"].Clear();
                if (!clearImage)
                {
                    entry.Properties["jpegPhoto"].Add(userImage);
                }

                entry.CommitChanges();
            }
        }

        /// <summary>
        ///    Clear AD Cache
        /// </summary>
        public void ClearAdCache()
        {
            // Empties all four caches. A refresh continuation still in flight writes its entry
            // back when it finishes.
            _cachedGroups.Clear();
            _cachedUsers.Clear();
            _cachedComputers.Clear();
            _cachedOus.Clear();
        }

        /// <summary>
        /// Gets a reference to the AD provider settings.
        /// </summary>
        public IActiveDirectoryProuSettings Settings { get; }

        /// <summary>
        /// Wraps one entry's GUID, ADsPath and RDN name in a node; no other attributes are read.
        /// </summary>
        private IDirectoryNode BuildAdNodeFromDirectoryEntry(System.DirectoryServices.DirectoryEntry entry)
        {
            return new DirectoryNode(new DirectoryObject
            {
                ObjectGuid = entry.Guid.ToString(),
                Path = entry.Path,
                Name = entry.Name
            });
        }

        /// <summary>
        /// Builds the network tree.
        /// </summary>
        /// <param name="parent">The parent.</param>
        /// <param name="entry">The entry.</param>
        private void BuildAdTree(IDirectoryNode<IDirectoryObject> parent, DirectoryEntry entry)
        {
            // Depth first: the node is attached to its parent before its own children are visited,
            // so the tree mirrors the directory's nesting.
            var node = BuildAdNodeFromDirectoryEntry(entry);
            parent.Children.Add(node);

            foreach (DirectoryEntry childDirectoryEntry in entry.Children)
            {
                BuildAdTree(node, childDirectoryEntry);
            }
        }

        /// <summary>
        /// Gets all objects from Ad.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="domain">Domain to search user in.</param>
        /// <param name="properties">properties to load</param>
        private SearchResultCollection GetAllObjects(string filter, string domain, string[] properties)
        {
            // Runs a subtree search from the domain root. The caller owns the returned
            // SearchResultCollection and must dispose it, and errors are logged and rethrown
            // unchanged.
            _logManager.Debug("GAO start");
            try
            {
                using (var directoryEntry = new DirectoryEntry("LDAP://" + domain))
                {
                    _logManager.Debug("Filter being used: {0}", filter);
                    _logManager.Debug("LDAP path being used: {0}", directoryEntry.Path);
                    _logManager.Debug($"Size Limit: {Settings.SizeLimit}");
                    _logManager.Debug($"Page Size: {Settings.PageSize}");

                    using (var searcher = new DirectorySearcher(directoryEntry, filter, properties))
                    {
                        // A page size turns on paged retrieval so results beyond the server's
                        // per-request limit still come back; SizeLimit caps the total count.
                        searcher.PageSize = Settings.PageSize;
                        // Asks the server to sort by name, although callers that map in parallel
                        // re-sort or lose this order.
                        searcher.Sort = new SortOption("name", SortDirection.Ascending);
                        searcher.SizeLimit = Settings.SizeLimit;
                        // Referrals are chased so objects held in other partitions or domains can
                        // be returned.
                        searcher.ReferralChasing = ReferralChasingOption.All;
                        return searcher.FindAll();
                    }
                }
            }
            catch (DirectoryServicesCOMException ex)
            {
                _logManager.Debug(string.Format("GetAllObjects: Active Directory error: {0}", ex.Message));
                throw;
            }
            catch (Exception ex)
            {
                _logManager.Debug($"GetAllObjects: Unexpected error: {ex.Message}");
                throw;
            }
            finally
            {
                _logManager.Debug("GAO end");
            }

        }

        /// <summary>
        /// Turns a DNS domain into a DC= path: corp.example.com becomes dc=corp,dc=example,dc=com,
        /// and an empty domain yields an empty container.
        /// </summary>
        public string GetContainer(string domain)
        {
           return domain.IsEmpty() ? "" : "dc=" + domain.Replace(".", ",dc=");
        }

        /// <summary>
        /// Builds an entry for the given path, or for the domain controller's IP address when no
        /// path is given. Without a password it uses the process identity; with one it tries the
        /// user@domain form and then the bare username, returning null only if both constructors
        /// throw.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string domain, string username, string password, string path = null)
        {
            DirectoryEntry de = null;

            string fullPath = path.IsEmpty()? $"LDAP://{EnvironmentUtility.DomainControllerIpAddress}": path;

            if (password.IsEmpty())
            {
                de = new DirectoryEntry(fullPath);
                return de;
            }

            string userNameFormat = username + "@" + domain;
            try
            {
                de = new DirectoryEntry(fullPath, userNameFormat, password, AuthenticationTypes.Secure);
            }
            catch (Exception ex)
            {
                _logManager.Debug(ex, "Get directory entry");
            }

            if (de != null) return de;

            _logManager.Debug("Failed to get DirectoryEntry by first method.");
            try
            {
                de = new DirectoryEntry(fullPath, username, password, AuthenticationTypes.Secure);
            }
            catch (Exception ex)
            {
                _logManager.Debug(ex, "Get directory entry 2");
            }
            if (de == null)
            {
                _logManager.Debug("Failed to get DirectoryEntry by second method.");
            }

            return de;
        }

        /// <summary>
        /// Last membership source: finds the user by sAMAccountName, then binds to each DN in
        /// memberOf to read its name and objectSid, so only direct memberships are seen. Errors are
        /// returned, not thrown, and groups found before an error stay in the dictionary.
        /// </summary>
        private Exception GetGroupsViaLdap(string domain, string username, string password, ref IDictionary<string, string> groups)
        {
            Exception ex = null;
            _logManager.Debug("Get Groups LDAP start");
            try
            {
                using (var dEntry = GetDirectoryEntry(domain, username, password))
                {
                    var strFilter = $"(&(objectCategory=user)(sAMAccountName={EscapeLdapFilterValue(username)}))";
                    using (var search = new DirectorySearcher(dEntry, strFilter, new[] { "distinguishedName", "memberof" }, SearchScope.Subtree))
                    {
                        _logManager.Debug("DirectorySearcher Created");

                        search.ReferralChasing = ReferralChasingOption.All;
                        using (var allResults = search.FindAll())
                        {
                            foreach (SearchResult result in allResults)
                            {
                                if (result.Properties["memberOf"] == null)
                                {
                                    continue;
                                }

                                foreach (string groupDistinguishedName in result.Properties["memberOf"])
                                {
                                    // Each group is bound on the domain controller's IP address
                                    // with the same credentials as the user search.
                                    var groupPath = $"LDAP://{EnvironmentUtility.DomainControllerIpAddress}/{groupDistinguishedName}";
                                    using (var groupEntry = GetDirectoryEntry(domain, username, password, groupPath))
                                    {
                                        // Keys are lowercase names and the first SID per name
                                        // wins; groups without a binary objectSid are skipped.
                                        var name = groupEntry.Properties["name"].Value.ToString().ToLower();

                                        if (groups.ContainsKey(name))
                                        {
                                            continue;
                                        }

                                        if (groupEntry.Properties["objectSid"] == null || groupEntry.Properties["objectSid"].Count == 0)
                                        {
                                            continue;
                                        }
                                        var binarySid = groupEntry.Properties["objectSid"][0] as Byte[];
                                        if (binarySid == null)
                                        {
                                            continue;
                                        }

                                        var sid = new SecurityIdentifier(binarySid, 0);

                                        groups.Add(name, sid.ToString());
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                ex = e;
                _logManager.Warn("Failed using LDAP to get user groups: " + e.Message, e);
            }
            finally
            {
                _logManager.Debug("Get Groups LDAP end");
            }
            return ex;
        }

        /// <summary>
        /// Fills groups from GetAuthorizationGroups, which expands nested memberships, and falls
        /// back to GetGroups when that call fails. Errors come back as the return value rather than
        /// being thrown, and groups gathered before a failure stay in the dictionary.
        /// </summary>
        private Exception GetGroupsViaPrincipal(PrincipalContext ctx, IdentityType identityType, string username, ref IDictionary<string, string> groups)
        {
            Exception ex = null;
            _logManager.Debug("Get Groups Principal start");
            try
            {
                using (var user = UserPrincipal.FindByIdentity(ctx, identityType, username))
                {
                    // A missing user becomes an exception caught below, so it is reported through
                    // the return value.
                    if (user == null) throw new Exception("Could not get UserPrincipal.");

                    try
                    {
                        // First get groups from AuthZGroups method call (which is a bit more accurate at nested group membership than UserPrincipal.GetGroups),
                        // but if we don't have access to do that, for example, the user account that we are authenticating as doesn't have access, we use the regular
                        // UserPrincipal.GetGroups.
                        using (var search = user.GetAuthorizationGroups())
                        {
                            // ForEach hands each principal and the shared dictionary to
                            // _collectGroup, which removes duplicates by lowercase sAMAccountName.
                            search.ForEach(groups, _collectGroup);
                        }
                    }
                    catch (Exception e)
                    {
                        ex = e;
                        var msg = "Failed using GetAuthorizationGroups().";
                        _logManager.Debug(msg);
                        try
                        {
                            using (var search = user.GetGroups())
                            {
                                search.ForEach(groups, _collectGroup);
                            }
                        }
                        catch (Exception e2)
                        {
                            ex = e2;
                            msg = "Failed using GetGroups().";
                            _logManager.Debug(msg);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ex = e;
                _logManager.Warn("Failed using Principle to get user groups: " + e.Message, e);
            }
            finally
            {
                _logManager.Debug("Get Groups Principal end");
            }

            return ex;
        }

        /// <summary>
        /// Builds a Windows token for the account and resolves the group SIDs in that token through
        /// one LDAP OR-search. userSid receives the account's own SID, and errors are returned
        /// rather than thrown.
        /// </summary>
        private Exception GetGroupsViaWindowsIdentity(string domain, string username, ref IDictionary<string, string> groups, out string userSid)
        {
            Exception ex = null;
            _logManager.Debug("Get Groups WindowsId start");
            userSid = null;

            try
            {
                username = username ?? "";

                // The name is passed to the WindowsIdentity constructor that takes a user
                // principal name.
                using (var windowsIdentity = new WindowsIdentity(username))
                {
                    userSid = windowsIdentity.User?.Value;
                    if (windowsIdentity.Groups == null)
                    {
                        throw  new Exception("Windows Identity returned null groups");
                    }
                    // Example: a token with two group SIDs gives the filter
                    // (|(objectSID=sid1)(objectSID=sid2)); token SIDs with no matching directory
                    // object simply produce no result.
                    var sids = string.Join("", windowsIdentity.Groups.Select(g => $"(objectSID={g.Value})"));
                    using (var root = new DirectoryEntry("LDAP://" + domain))
                    using (var searcher = new DirectorySearcher(root) { Filter = "(|" + sids + ")" })
                    using (var results = searcher.FindAll())
                    {
                        var result = results.Cast<SearchResult>();
                        IDictionary<string, string> found = new Dictionary<string, string>();
                        result.ForEach(r =>
                        {
                            // Names are lowercased and the first SID per name wins; the results
                            // are then merged into groups with AddRange, creating the dictionary
                            // if the caller passed null.
                            var name = $"{r.Properties["Name"][0]}".ToLower();
                            var sidGroup = new SecurityIdentifier((byte[])r.Properties["objectSID"][0], 0).ToString();
                            if (!found.ContainsKey(name))
                                found.Add(name, sidGroup);
                        });
                        if (groups == null)
                            groups = new Dictionary<string, string>();
                        groups.AddRange(found);
                    }
                }
            }
            catch (Exception e)
            {
                ex = e;
                _logManager.Warn("Failed using Windows Identity to get user groups: " + e.Message, e);
            }
            finally
            {
                _logManager.Debug("Get Groups WindowsId end");
            }
            return ex;
        }

        /// <summary>
        /// Gets one object from AD.
        /// </summary>
        /// <param name="filter">The filter.</param>
        /// <param name="domain"></param>
        private SearchResult GetOneObject(string filter, string domain)
        {
            try
            {
                _logManager.Debug("GetObj start");
                // Binds to the domain root and returns the first match with every attribute, or
                // null when nothing matches; referrals are chased as in GetAllObjects.
                using (var de = new DirectoryEntry("LDAP://" + domain))
                {
                    _logManager.Debug("Looking for one object with parameters:" + Environment.NewLine + "Filter: " + filter + Environment.NewLine + "Path: " + domain + Environment.NewLine);

                    using (var searcher = new DirectorySearcher(de))
                    {
                        searcher.ReferralChasing = ReferralChasingOption.All;
                        searcher.Filter = filter;
                        var sw = System.Diagnostics.Stopwatch.StartNew();
                        var searchResult = searcher.FindOne();
                        _logManager.Debug($"Found result is null {searchResult==null}");
                        _logManager.Debug($"Found result in {sw.ElapsedMilliseconds}ms");
                        return searchResult;
                    }
                }
            }
            finally
            {
                _logManager.Debug("GetObj end");
            }
        }

        /// <summary>
        /// Gets the organizational unit.
        /// </summary>
        /// <returns>Retrieved organizational unit.</returns>
        private IOu GetOrganizationalUnit(SearchResult searchResult)
        {
            if (searchResult == null)
            {
                throw new ProfileUnity.Public.Exceptions.ActiveDirectoryOrginazationalUnitNotFoundException();
            }

            var guidArray = (byte[])searchResult.Properties["objectguid"][0];

            // Make sure that we change the guid to your endian, so that it will match the values in the connectors table.
            var guidFormatted = guidArray.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();

            return new Ou
            {
                Name = SafeGetProperty(searchResult, "name", String.Empty),
                ObjectGuid = guidFormatted,
                Path = SafeGetProperty(searchResult, "adspath", String.Empty)
            };
        }

        /// <summary>
        /// Retrieves user groups.
        /// </summary>
        /// <returns>The domain user groups.</returns>
        private IDictionary<string, string> GetUserGroupsInternal(string domain, string username, string password)
        {
            // Tries up to six membership sources in order and stops at the first that reports no
            // error: principal lookups by Name, by username@domain as UPN, by the username as UPN
            // and by sAMAccountName, then the Windows identity, then raw LDAP. Groups from a
            // failed attempt are kept and merged with later ones, and only the LDAP error is
            // thrown, when that step fails and nothing at all was found.
            _logManager.Debug("GetUserGroup Internal start");
            try
            {
                IDictionary<string, string> groups = new Dictionary<string, string>();

                // Scopes the principal context to the domain's DC= path, for example
                // dc=corp,dc=example,dc=com.
                var container = GetContainer(domain);

                Exception ex;
                PrincipalContext ctx = null;
                var sw = new System.Diagnostics.Stopwatch();
                try
                {
                    sw.Start();
                    // With no password the context uses the process identity, otherwise it binds
                    // as the user. EnvironmentUtility.DomainName takes precedence over the
                    // argument whenever it is not null.
                    ctx = password.IsEmpty() ?
                              new PrincipalContext(ContextType.Domain, EnvironmentUtility.DomainName ?? domain, container)
                              : new PrincipalContext(ContextType.Domain, EnvironmentUtility.DomainName ?? domain,
                                    container, username, password);

                    _logManager.Info($"Getting groups by domain ({ctx.Name}), container ({container}) and username ({username})...");
                    _logManager.Debug("PrincipalContext Completed {0}", sw.ElapsedMilliseconds);

                    ex = GetGroupsViaPrincipal(ctx, IdentityType.Name, username, ref groups);
                    _logManager.Debug("First Credential Validation Attempt Completed {0}", sw.ElapsedMilliseconds);
                    _logManager.Info("Groups found: " + string.Join(", ", groups));
                    if (ex == null) return groups;

                    var principalName = username + '@' + domain;
                    ex = GetGroupsViaPrincipal(ctx, IdentityType.UserPrincipalName, principalName, ref groups);
                    _logManager.Debug("Second Credential Validation Attempt Completed {0}", sw.ElapsedMilliseconds);
                    _logManager.Info("Groups found: " + string.Join(", ", groups));
                    if (ex == null) return groups;

                    ex = GetGroupsViaPrincipal(ctx, IdentityType.UserPrincipalName, username, ref groups);
                    _logManager.Debug("Third Credential Validation Attempt Completed {0}", sw.ElapsedMilliseconds);
                    _logManager.Info("Groups found: " + string.Join(", ", groups));
                    if (ex == null) return groups;

                    ex = GetGroupsViaPrincipal(ctx, IdentityType.SamAccountName, username, ref groups);
                    _logManager.Debug("Fourth Credential Validation Attempt Completed {0}", sw.ElapsedMilliseconds);
                    _logManager.Info("Groups found: " + string.Join(", ", groups));
                    if (ex == null) return groups;

                    _logManager.Info("Getting groups by WindowsIdentity: " + username);
                    _logManager.Info("Groups found: " + string.Join(", ", groups));
                    string uSid;
                    ex = GetGroupsViaWindowsIdentity(domain, username, ref groups, out uSid);
                }
                finally
                {
                    // The context is disposed before the LDAP step, which opens its own
                    // connections.
                    ctx?.Dispose();
                }

                if (ex == null) return groups;

                ex = GetGroupsViaLdap(domain, username, password, ref groups);

                _logManager.Debug("Fifth Credential Validation Attempt Completed {0}", sw.ElapsedMilliseconds);
                sw.Stop();
                // Partial success counts: any collected group suppresses the LDAP error.
                if (ex != null && groups.Count < 1)
                {
                    throw ex;
                }
                return groups;
            }
            finally
            {
                _logManager.Debug("GetUserGroup Internal end");
            }
        }

        /// <summary>
        /// Maps a bound entry to a User, Group, Computer or Ou by the text of objectCategory,
        /// tested in that order; other categories yield null. For a person it runs
        /// GetUserGroupsInternal with the RDN name and a null password, which can throw when every
        /// group source fails.
        /// </summary>
        private IDirectoryObject ParseAdResult(DirectoryEntry result)
        {
            string objectGuid = "";
            string objectCategory = "";
            string objectClass = "";
            string name = "";
            string path = "";
            string userSid = "";

            if (result.Properties["objectguid"].Count > 0)
            {
                var guidArray = (byte[])result.Properties["objectguid"][0];
                objectGuid = guidArray.Aggregate("", (current, b) => current + b.ToString("x2")).ToEndianGuid().ToString();
            }

            if (result.Properties["objectcategory"].Count > 0)
            {
                objectCategory = SafeGetProperty(result, "objectcategory", String.Empty);
            }

            if (result.Properties["objectclass"].Count > 0)
            {
                objectClass = SafeGetProperty(result, "objectclass", String.Empty);
            }

            if (result.Properties["name"].Count > 0)
                name = SafeGetProperty(result, "name", String.Empty);

            if (result.Properties["adspath"].Count > 0)
                path = SafeGetProperty(result, "adspath", String.Empty);

            if (result.Properties["objectsid"].Count > 0)
            {
                userSid = (new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0)).Value;
            }

            if (result.Properties["objectsid"].Count > 0)
            {
                userSid = (new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0)).Value;
            }

            var sam = SafeGetProperty(result, "sAMAccountName", String.Empty);
            // objectCategory holds a schema DN such as CN=Person,CN=Schema,CN=Configuration
            // followed by the forest's DC parts, so a substring test identifies the kind.
            if (objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var ro_user = new User
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = SafeGetProperty(result, "objectclass", String.Empty),
                    ObjectGuid = objectGuid,
                    Path = SafeGetProperty(result, "adspath", String.Empty),
                    CommonName = SafeGetProperty(result, "cn", String.Empty),
                    GivenName = SafeGetProperty(result, "givenname", String.Empty),
                    SurName = SafeGetProperty(result, "sn", String.Empty),
                    AccountName = SafeGetProperty(result, "samaccountname", String.Empty),
                    Domain = ParseDomain(SafeGetProperty(result, "adspath", String.Empty)),
                    Email = SafeGetProperty(result, "userprincipalname", String.Empty),
                    Sid = userSid
                };
                IDictionary<string, string> groups = GetUserGroupsInternal(ro_user.Domain, ro_user.Name, null);
                ro_user.GroupSids = groups;
                return ro_user;
            }

            if (objectCategory.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Groups are named by sAMAccountName when present, else by their RDN name.
                return new Group
                {
                    Name = sam.IsEmpty()? name : sam,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = userSid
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
                    Sid = userSid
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
                    Path = path
                };
            }

            return null;
        }

        /// <summary>
        /// Parses AD result.
        /// </summary>
        /// <returns>The parsed ad user.</returns>
        private IDirectoryObject ParseAdResult(SearchResult result, bool getUserGroups)
        {
            // Same mapping as the DirectoryEntry overload, but for a person the groups are loaded
            // only when getUserGroups is set, and they are looked up by AccountName rather than by
            // Name.
            string objectGuid = "";
            string objectCategory = "";
            string objectClass = "";
            string name = "";
            string path = "";
            string userSid = "";

            if (result.Properties["objectguid"].Count > 0)
            {
                var guidArray = (byte[])result.Properties["objectguid"][0];
                objectGuid = guidArray.Aggregate("", (current, b) => current+ b.ToString("x2")).ToEndianGuid().ToString();
            }

            if (result.Properties["objectcategory"].Count > 0)
            {
                objectCategory = SafeGetProperty(result, "objectcategory", String.Empty);
            }

            if (result.Properties["objectclass"].Count > 0)
            {
                objectClass = SafeGetProperty(result, "objectclass", String.Empty);
            }

            if (result.Properties["name"].Count > 0)
                name = SafeGetProperty(result, "name", String.Empty);

            if (result.Properties["adspath"].Count > 0)
                path = SafeGetProperty(result, "adspath", String.Empty);

            if (result.Properties["objectsid"].Count > 0)
            {
                userSid = (new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0)).Value;
            }

            var sam = SafeGetProperty(result, "sAMAccountName", String.Empty);
            if (objectCategory.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var ro_user = new User
                {
                    Name = name,
                    ObjectCategory = objectCategory,
                    ObjectClass = SafeGetProperty(result, "objectclass", String.Empty),
                    ObjectGuid = objectGuid,
                    Path = SafeGetProperty(result, "adspath", String.Empty),
                    CommonName = SafeGetProperty(result, "cn", String.Empty),
                    GivenName = SafeGetProperty(result, "givenname", String.Empty),
                    SurName = SafeGetProperty(result, "sn", String.Empty),
                    AccountName = SafeGetProperty(result, "samaccountname", String.Empty),
                    Domain = ParseDomain(SafeGetProperty(result, "adspath", String.Empty)),
                    Email = SafeGetProperty(result, "userprincipalname", String.Empty),
                    Sid = userSid
                };
                if (getUserGroups)
                {
                    IDictionary<string, string> groups = GetUserGroupsInternal(ro_user.Domain, ro_user.AccountName, null);
                    ro_user.GroupSids = groups;
                }
                return ro_user;
            }

            if (objectCategory.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return new Group
                {
                    Name = sam.IsEmpty() ? name : sam,
                    ObjectCategory = objectCategory,
                    ObjectClass = objectClass,
                    ObjectGuid = objectGuid,
                    Path = path,
                    Sid = userSid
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
                    Sid = userSid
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
                    Path = path
                };
            }

            return null;
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP search filter (RFC 4515).
        /// </summary>
        private static string EscapeLdapFilterValue(string value, bool allowWildcards = false)
        {
            // Null passes through as null. Example: a*(b) becomes a\2a\28b\29, or a*\28b\29 with
            // allowWildcards, where the star stays a substring wildcard; every other character is
            // copied unchanged.
            if (value == null) return null;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(allowWildcards ? "*" : @"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the domain.
        /// </summary>
        private string ParseDomain(string distinguishedName)
        {
            var sb = new StringBuilder();
            if (distinguishedName.IsNotEmpty())
            {
                // first starts false and turns true after the first value, so every later value is
                // preceded by a dot.
                bool first =false;
                var matches = _dcRegex.Matches(distinguishedName);
                for (var index = 0; index < matches.Count; index++)
                {
                    var match = matches[index];
                    if (match.Groups.Count <= 1)
                    {
                        continue;
                    }
                    var value = match.Groups[1];
                    sb.Append($"{(first ? "." : "")}{value}");
                    first = true;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes AD caching by setting registry flag, needed to make sure that no caching occurs on the host machine by winldap (a lot more performant than setting object permissions).
        /// </summary>
        private void RemoveAdCaching()
        {
            try
            {
                // Opens the key writable under HKLM, which needs administrative rights; a missing
                // key is turned into an exception so both failures end in the same warning.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\adsi\Cache\", true))
                {
                    if (key == null) throw new Exception($"Registry key '{@"SYSTEM\CurrentControlSet\services\adsi\Cache\"}' could not be found.");
                    key.SetValue("PerMachine", 1, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                _logManager.Warn("Failed to write to registry and disable AD caching.");
                _logManager.Warn(ex);
            }
        }

        /// <summary>
        /// Safely gets a property from a dn
        /// </summary>
        private string SafeGetProperty(DirectoryEntry result, string fieldName, string defaultValue)
        {
            // Returns the default when the entry is null or the attribute is absent or empty.
            // Values must be strings for the Cast below, so byte[] attributes such as objectguid
            // are read directly elsewhere. Example: objectclass with top, person,
            // organizationalPerson and user returns top;person;organizationalPerson;user.
            if (result == null || !result.Properties.Contains(fieldName) || result.Properties[fieldName.ToLower()] == null || result.Properties[fieldName.ToLower()].Count <= 0)
            {
                return defaultValue;
            }

            // Combine all of the multiple fields into a single string.  By default, we were only returning the first element of the attribute that matches the query (too limited).
            var array = result.Properties[fieldName.ToLower()].Cast<string>().ToArray();
            var combinedString = string.Join(";", array);
            return combinedString;
        }

        /// <summary>
        /// Safely gets property from AD.
        /// </summary>
        private string SafeGetProperty(SearchResult result, string fieldName, string defaultValue)
        {
            // Same default and joining rules as the DirectoryEntry overload, applied to a search
            // result.
            if (result == null || !result.Properties.Contains(fieldName) || result.Properties[fieldName.ToLower()] == null || result.Properties[fieldName.ToLower()].Count <= 0)
            {
                return defaultValue;
            }

            // Combine all of the multiple fields into a single string.  By default, we were only returning the first element of the attribute that matches the query (too limited).
            var array = result.Properties[fieldName.ToLower()].Cast<string>().ToArray();
            var combinedString = string.Join(";", array);
            return combinedString;
        }

        private List<List<string>> GetAllObjectsOutOfProcess(string filter, string domain, string[] properties)
        {
            // Hands the search to RetryRunProcessGetAllObjects with the same page and size limits
            // as GetAllObjects and routes its messages to the debug log. Each returned row is a
            // list of strings aligned with properties.
            var results = ProfileUnity.WinLdapGetDirectoryEntry.Program.RetryRunProcessGetAllObjects(5, 10000, 500, filter, domain, Settings.PageSize, Settings.SizeLimit, properties,
                s => _logManager.Debug(s));

            return results;
        }
    }
}
