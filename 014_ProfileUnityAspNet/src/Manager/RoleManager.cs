/*
 * Decides which permission names a user gets, both overall (under the "*" key) and per
 * configuration. It matches the user's directory SID and group SIDs against stored RolePermission
 * records and lets the record with the highest Priority win. Admin status comes first: direct
 * membership in the group named "administrators" (case-insensitive), or a directory group that is
 * "domain admins" or matches an enabled app group user in that group. Directory users come from
 * the service account in settings or from a SAML tag, and are cached per app user id under a
 * shared lock. Update creates app-side users for role SIDs before saving, and Validate requires a
 * unique, non-empty name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.AspNet.Model.Login;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using Group = ProfileUnity.Public.Entities.Group;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using static ProfileUnity.Public.Utility.Roles;

namespace ProfileUnity.AspNet.Manager
{
    public class RoleManager : EntityManager<RolePermission>, IRoleManager
    {
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IUserManager _userManager;
        private readonly IGroupManager _groupManager;
        private readonly IWindowsCredentialValidationService _windowsCredentialValidationService;
        /// <summary>
        /// Guards both _userCache and _adLookupRetryAfter. GetAdUser holds it for the whole lookup,
        /// so concurrent callers wait on each other, directory round-trip included.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Keyed by app user id, holding the directory user and the UTC time it was fetched.
        /// Entries are only added or replaced after a successful lookup and are never removed here.
        /// GetAdUser judges staleness, while IsAdmin reads entries whatever their age.
        /// </summary>
        private readonly IDictionary<string, Tuple<IUser, DateTime>> _userCache = new
            Dictionary<string, Tuple<IUser, DateTime>>();

        // Negative-cache for AD lookups: when GetAdUser returns no user we mark the user
        // as "do not retry until" so subsequent requests don't pay the AD round-trip cost.
        private readonly IDictionary<string, DateTime> _adLookupRetryAfter = new
            Dictionary<string, DateTime>();

        /// <summary>
        /// Sets how long a failed lookup blocks retries. After a miss at 10:00:00 UTC, the next
        /// directory call for that user can happen only after 10:01:00.
        /// </summary>
        private static readonly TimeSpan AdLookupNegativeCacheDuration = TimeSpan.FromMinutes(1);

        public RoleManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager,
            IRoleProuSettings roleProuSettings,
            IWindowsCredentialValidationService windowsCredentialValidationService, IUserManager userManager,
            IGroupManager groupManager, IImpersonationFactory impersonationFactory,
            IActiveDirectoryManager activeDirectoryManager) : base(logManager, prouDatabaseManager)
        {
            // Supplies the service account username and password and the cache reload interval
            // that GetAdUser reads.
            Settings = roleProuSettings;
            _windowsCredentialValidationService = windowsCredentialValidationService;
            _userManager = userManager;
            _groupManager = groupManager;
            _impersonationFactory = impersonationFactory;
            _activeDirectoryManager = activeDirectoryManager;
        }

        public IRoleProuSettings Settings { get; }

        /// <summary>
        /// Returns configuration id to permission list, with "*" as the fallback entry. Checks run
        /// in order: admins get admin defaults, then local users that are neither LDAP-linked nor
        /// SAML get user defaults, then a missing service account outside gov mode gives admin
        /// defaults. Only after that are RolePermission records consulted.
        /// </summary>
        public Dictionary<string, IList<string>> GetConfigurationPermissions(string userId)
        {
            var user = _userManager.GetById(null, userId);
            // SAML users carry a JSON directory user in this tag. It replaces a directory lookup
            // here and in GetEntityPermissions and IsAdmin.
            var samlUser = user.Tags.ContainsKey("saml-user-cache");

            if (IsAdmin(user, null))
            {
                return new Dictionary<string, IList<string>>
                {
                    {
                        "*", Get.DefaultAdminPermissions
                    }
                };
            }

            if (!user.LinkToLdap && !samlUser)
            {
                return new Dictionary<string, IList<string>>
                {
                    {
                        "*", Get.DefaultUserPermissions
                    }
                };
            }

            // Without a service account (outside gov mode), GetAdUser would throw
            // RolePermissionsException, so this branch returns before any lookup.
            if (ServiceAccount == null && !_impersonationFactory.IsGovMode)
            {
                return new Dictionary<string, IList<string>>
                {
                    {
                        "*", Get.DefaultAdminPermissions
                    }
                };
            }

            IUser adUser;
            if (!samlUser)
            {
                // GetAdUser can return null. The member access inside the try block then throws,
                // the exception is logged as a warning, and the SID list stays empty.
                adUser = GetAdUser(user);
            }
            else
            {
                var s = user.Tags["saml-user-cache"].ParseJson<SamlUser>(false);
                adUser = s;
            }

            var allNameAndSid = new List<string>();
            try
            {
                if (adUser.Sid.IsNotEmpty())
                {
                    allNameAndSid.Add(adUser.Sid);
                }

                if (adUser.GroupSids != null && adUser.GroupSids.Count > 0)
                {
                    allNameAndSid.AddRange(adUser.GroupSids.Values);
                }
            }
            catch (Exception ex)
            {
                LogManager.Warn("GetConfigurationPermissions-> Failed to retrieve user GroupSids: " + ex.Message);
            }

            // Matches records where any element of ActiveDirectorySids has a Sid in the list. An
            // empty list matches nothing, so "*" falls back to user defaults and no configuration
            // entries are added.
            var query = Builders<RolePermission>.Filter.ElemMatch(permission => permission.ActiveDirectorySids,
                Builders<ActiveDirectorySid>.Filter.In(x => x.Sid, allNameAndSid));

            var permissions = GetAll(null, query);

            // Ascending Priority means later, higher-priority records overwrite earlier ones per
            // configuration. With priorities 1 and 5 both on config "A", the 1 is written first
            // and then replaced by the 5.
            var ordered = permissions.OrderBy(r => r.Priority).ToList();
            var result = new Dictionary<string, IList<string>>();
            // After the ascending sort, LastOrDefault is the highest-Priority record, so "*" takes
            // that record's permissions.
            var first = ordered.LastOrDefault();
            // A winning record with null Permissions gives "*" the default user permissions. In
            // the loop below, the same null instead gives its configurations every role flagged
            // true.
            var firstPerms = first?.Permissions ?? Get.DefaultUserPermissions;
            result.Add("*", firstPerms);
            foreach (var permission in ordered)
            {
                foreach (var configId in permission.ConfigurationIds)
                {
                    // Null Permissions on a record expands to every role in Get.AllRoles whose
                    // flag is true.
                    var perms = permission.Permissions ?? Get.AllRoles.Flatten()
                        .Where(r => r.Value).Select(r => r.Key).ToList();

                    if (result.ContainsKey(configId))
                    {
                        result[configId] = perms;
                    }
                    else
                    {
                        result.Add(configId, perms);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only Configuration entities consult RolePermission records; any other entity type gets
        /// default user permissions. The gate checks match GetConfigurationPermissions, but here a
        /// null directory user is caught explicitly.
        /// </summary>
        public IList<string> GetEntityPermissions(string userId, ProuEntity entity)
        {
            HashSet<string> sidsSet;
            var user = _userManager.GetById(null, userId);
            LogManager.Debug("GetEntityPermissions-> userId: " + userId);
            var samlUser = user.Tags.ContainsKey("saml-user-cache");
            if (!user.LinkToLdap && !samlUser && !IsAdmin(user, null))
            {
                LogManager.Debug("GetEntityPermissions-> defaultU");
                return Get.DefaultUserPermissions;
            }

            // A local, non-SAML user reaching this point passed the previous check only by being
            // admin. A missing service account outside gov mode also yields admin defaults, as in
            // GetConfigurationPermissions.
            if (!user.LinkToLdap && !samlUser || (ServiceAccount == null && !_impersonationFactory.IsGovMode) ||
                IsAdmin(user, null))
            {
                LogManager.Debug("GetEntityPermissions-> defaultA");
                return Get.DefaultAdminPermissions;
            }

            IUser adUser;
            IList<RolePermission> ordered;
            if (!samlUser)
            {
                adUser = GetAdUser(user);
            }
            else
            {
                var s = user.Tags["saml-user-cache"].ParseJson<SamlUser>(false);
                adUser = s;
            }

            // A failed or backed-off directory lookup lands here and gives user defaults rather
            // than an empty list.
            if (adUser == null)
            {
                LogManager.Warn("GetEntityPermissions-> AD lookup returned no user for '" + user.Name +
                                "'; returning default permissions.");
                return Get.DefaultUserPermissions;
            }

            var allNameAndSid = new List<string>();
            if (adUser.Sid.IsNotEmpty())
                allNameAndSid.Add(adUser.Sid);
            if (adUser.GroupSids != null)
                allNameAndSid.AddRange(adUser.GroupSids.Values);
            switch (entity)
            {
                case Configuration configuration:
                    // Loads every RolePermission record and filters by configuration id in memory,
                    // rather than with a database filter as GetConfigurationPermissions does.
                    var permissions =
                        ProuDatabaseManager.GetAll<RolePermission>()
                            .Where(permission => permission.ConfigurationIds.Contains(entity.Id))
                            .ToList();

                    // Filter by user sids in code: keep permissions whose sid list contains any of the user's sids.
                    sidsSet = new HashSet<string>(allNameAndSid);
                    ordered = permissions
                        .Where(permission => permission.ActiveDirectorySids.Any(x => sidsSet.Contains(x.Sid)))
                        .ToList();

                    // Highest Priority wins. OrderBy is a stable sort, so among equal priorities
                    // the record that came last in the list is chosen.
                    var last = ordered.OrderBy(r => r.Priority).LastOrDefault();
                    return last?.Permissions ?? Get.DefaultUserPermissions;
                default:
                    return Get.DefaultUserPermissions;
            }
        }

        /// <summary>
        /// Loads the user by id and delegates. The lookup passes no userId of its own (null), like
        /// the other lookups here.
        /// </summary>
        public bool IsAdmin(string userId, ICredentials credentials)
        {
            LogManager.Debug("IsAdmin-> userId: " + userId);
            var user = _userManager.GetById(null, userId);
            return IsAdmin(user, credentials);
        }

        /// <summary>
        /// Finds a directory user in this order: the directory credentials' UserTag, then the cache
        /// (any age), then a Windows-credentials lookup, then the SAML tag. The user argument must
        /// be non-null.
        /// </summary>
        public bool IsAdmin(User? user, ICredentials? credentials)
        {
            LogManager.Debug($"IsAdmin->  user null:{user == null} - credentials null: {credentials == null}");

            var filter = Builders<Group>.Filter.Regex(g => g.Name,
                new BsonRegularExpression("^" + Regex.Escape("administrators") + "$", "i"));
            // If the administrators group cannot be found, nobody is treated as admin by this
            // method.
            var adminGroup = _groupManager.GetByField(null, filter);
            if (adminGroup == null)
            {
                LogManager.Warn("The Administrator default group is missing.");
                return false;
            }

            if (user!.GroupId == adminGroup.Id)
            {
                return true;
            }

            IUser? adUser = null;
            if (credentials is IDirectoryCredentials directoryCredentials)
            {
                adUser = directoryCredentials.UserTag;
            }

            lock (_lock) { adUser ??= _userCache.ContainsKey(user.Id) ? _userCache[user.Id].Item1 : null; }
            if (adUser == null && credentials is IWindowsCredentials)
            {
                LogManager.Debug("IsAdmin-> winCreds");
                // This lookup passes null credentials, unlike GetAdUser, which passes the service
                // account.
                adUser = _activeDirectoryManager.GetUserByUsername(user.Name, "", true, null);
            }

            if (adUser == null && user.Tags.ContainsKey("saml-user-cache"))
            {
                LogManager.Debug("IsAdmin-> samlCache");
                adUser = user.Tags["saml-user-cache"].ParseJson<SamlUser>(false);
            }

            if (adUser == null)
            {
                LogManager.Debug($"IsAdmin-> return user group id = admin group id: {user.GroupId == adminGroup.Id}");
                return user.GroupId == adminGroup.Id;
            }

            ICollection<string> directoryGroups = null;
            List<User> adminGroups = null;
            if (adUser.GroupSids != null)
                directoryGroups = adUser.GroupSids.Keys;
            if (directoryGroups != null)
            {
                if (directoryGroups.Contains("domain admins"))
                {
                    LogManager.Debug("IsAdmin-> User is part of Domain Admins group.");
                    return true;
                }

                // Only enabled app users of type Group are candidates. Their names are compared to
                // directory group names with current-culture, case-insensitive matching.
                var usersFilter = Builders<User>.Filter.And(
                    Builders<User>.Filter.Eq(u => u.Type, UserCategoryType.Group),
                    Builders<User>.Filter.Eq(u => u.Disabled, false)
                );
                var groups = _userManager.GetAll(null, usersFilter);
                try
                {
                    // Compare the AD group names against the app's group users by name (case-insensitive).
                    adminGroups = groups
                        .Where(g => directoryGroups.Contains(g.Name, StringComparer.CurrentCultureIgnoreCase))
                        .ToList();
                }
                catch (Exception ex)
                {
                    LogManager.Warn(ex,"IsAdmin-> Failed comparing groups: " + ex.Message);
                }
            }

            if (adminGroups == null || adminGroups.Count == 0)
            {
                return user.GroupId == adminGroup.Id;
            }

            // Admin if any matched group user belongs to the administrators group. Directory
            // groups {"sales", "it-ops"} plus an app group user "IT-Ops" whose GroupId is the
            // administrators group give true.
            var actual = adminGroups.Any(g => g.GroupId == adminGroup.Id);
            return actual;
        }

        /// <summary>
        /// Builds fresh credentials from settings on every read, and returns null when no username
        /// is configured.
        /// </summary>
        public IWindowsCredentials ServiceAccount
        {
            get
            {
                if (Settings.Username.IsNotEmpty())
                    return _windowsCredentialValidationService.GetCredentials(Settings.Username,
                        Settings.GetPassword().ToSecureString());
                return null;
            }
        }

        /// <summary>
        /// An explicit argument takes precedence over the configured account. If neither exists, a
        /// ServiceAccountException is thrown instead of returning false.
        /// </summary>
        public bool ValidateServiceAccount(IWindowsCredentials serviceCredentials)
        {
            var credentials = serviceCredentials ?? ServiceAccount;
            if (credentials == null)
            {
                throw new ServiceAccountException("Service account credentials not provided.");
            }

            return _windowsCredentialValidationService.ValidateCredentials(credentials);
        }

        protected override void ScrubEntity(RolePermission entity)
        {
            entity.Name = entity.Name.Trim();
        }

        /// <summary>
        /// Before saving, makes sure each SID resolves to an app-side record. Directory users get
        /// an app user when none matches by lowercased email or by case-insensitive name with
        /// LinkToLdap. Directory groups get a group-type user. SIDs that don't resolve are logged
        /// and skipped but stay in the saved entity.
        /// </summary>
        public override RolePermission Update(string userId, RolePermission entity)
        {
            foreach (var sid in entity.ActiveDirectorySids)
            {
                IDirectoryObject dirObj = null;
                try
                {
                    // Lookup exceptions are logged at Info and treated the same as a SID that
                    // wasn't found.
                    dirObj = _activeDirectoryManager.GetObjectBySid(sid.Sid);
                }
                catch (Exception ex)
                {
                    LogManager.Info(ex);
                }

                if (dirObj == null)
                {
                    LogManager.Info(
                        $@"SID '{sid.Sid}'{(sid.Name.IsNotEmpty() ? " [" + sid.Name + "]" : "")} was not found. SKIPPING...");
                    continue;
                }

                if (dirObj is IUser adUser)
                {
                    var filter = Builders<User>.Filter.Or(
                        Builders<User>.Filter.Eq(user => user.Name, adUser.Email?.ToLower()),
                        Builders<User>.Filter.And(
                            Builders<User>.Filter.Regex(user => user.Name,
                                new BsonRegularExpression("^" + Regex.Escape(adUser.Name.ToLower()) + "$", "i")),
                            Builders<User>.Filter.Eq(user => user.LinkToLdap, true)
                        )
                    );
                    var existingUserLinked = _userManager.GetByField(userId, filter);
                    if (existingUserLinked == null)
                        _userManager.CreateUser(userId, adUser, false);
                }
                else if (dirObj is IGroup)
                {
                    // Looks up the SID a second time; its name drives the match, while the new
                    // user takes its Name from dirObj.
                    var obj = _activeDirectoryManager.GetObjectBySid(sid.Sid);
                    if (!obj.Name.IsEmpty())
                    {
                        var filter = Builders<User>.Filter.Regex(u => u.Name,
                            new BsonRegularExpression("^" + Regex.Escape(obj.Name.ToLower()) + "$", "i"));
                        var user = _userManager.GetByField(userId, filter);
                        if (user == null)
                        {
                            // New group users are placed in the group named exactly "Users".
                            var guestGroupFilter = Builders<Group>.Filter.Eq(g => g.Name, "Users");
                            var guestGroup = _groupManager.GetByField(userId, guestGroupFilter);
                            user = new User
                            {
                                Name = dirObj.Name,
                                LinkToLdap = true,
                                GroupId = guestGroup.Id,
                                Type = UserCategoryType.Group
                            };
                            // Group-type users are saved through Update, while directory users go
                            // through CreateUser.
                            _userManager.Update(userId, user);
                        }
                    }
                }
            }

            return base.Update(userId, entity);
        }

        /// <summary>
        /// Collects error messages instead of throwing. The duplicate check is an anchored,
        /// case-insensitive regex, and a match with the same Id is ignored so re-saving a record
        /// doesn't flag itself. With "Helpdesk" stored as id 1, saving "HELPDESK" as id 2 gives
        /// "'Helpdesk' already exists."
        /// </summary>
        protected override IList<string> Validate(RolePermission entity)
        {
            var errors = new List<string>();
            if (entity.Name.IsEmpty())
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));

            var name = entity.Name.ToLower();
            var filter = Builders<RolePermission>.Filter.Regex(c => c.Name,
                new BsonRegularExpression("^" + Regex.Escape(name) + "$", "i"));
            var existing = ProuDatabaseManager.GetByField<RolePermission>(filter);
            if (existing != null && existing.Id != entity.Id)
                errors.Add("'{0}' already exists.".F(existing.Name));

            return errors;
        }

        /// <summary>
        /// Serves a cache entry younger than the reload interval, which defaults to 60 minutes when
        /// the setting is 0 or negative. During backoff it serves the previous entry, possibly
        /// null. Otherwise it queries the directory with the service account and throws
        /// RolePermissionsException when none is configured outside gov mode. With a reload of 30,
        /// an entry fetched 20 minutes ago is returned, and one fetched 40 minutes ago is
        /// refetched.
        /// </summary>
        private IUser? GetAdUser(User user)
        {
            lock (_lock)
            {
                var reloadMinutes = Settings.UserRoleCacheReloadTimeInMinutes > 0 ? Settings.UserRoleCacheReloadTimeInMinutes : 60;
                _userCache.TryGetValue(user.Id, out var cachedEntry);
                if (cachedEntry != null)
                {
                    if (cachedEntry.Item2 > DateTime.UtcNow.AddMinutes(-reloadMinutes))
                        return cachedEntry.Item1;
                }

                // Negative backoff: if the most recent AD lookup for this user failed,
                // don't repeat the lookup on every request. Serve the stale entry if
                // there's one (could also be null, which the caller handles).
                if (_adLookupRetryAfter.TryGetValue(user.Id, out var retryAfter)
                    && retryAfter > DateTime.UtcNow)
                {
                    LogManager.Debug($"GetAdUser: skipping AD lookup for '{user.Name}' until {retryAfter:O} (recent failure); serving {(cachedEntry != null ? "previous cache entry" : "null")}.");
                    return cachedEntry?.Item1;
                }

                // Fetch new AD user and put in cache
                var credentials = ServiceAccount;
                if (credentials == null && !_impersonationFactory.IsGovMode)
                {
                    throw new RolePermissionsException("Service account not provided.");
                }

                var adUser = _activeDirectoryManager.GetUserByUsername(user.Name, "", true, credentials);

                // Don't overwrite a previous cache entry with null, and mark the
                // user as "do not retry until" to avoid repeated failing lookups.
                if (adUser == null)
                {
                    // A miss keeps any older entry and starts a one-minute backoff, so callers get
                    // the stale user rather than null when one exists.
                    LogManager.Warn($"GetAdUser: AD lookup for '{user.Name}' returned no user; not caching. Serving previous cache entry if present.");
                    _adLookupRetryAfter[user.Id] = DateTime.UtcNow.Add(AdLookupNegativeCacheDuration);
                    return cachedEntry?.Item1;
                }

                // Successful lookup clears any backoff state.
                _adLookupRetryAfter.Remove(user.Id);

                // The timestamp is reset on each successful fetch, which starts a new reload
                // window.
                if (_userCache.ContainsKey(user.Id))
                    _userCache[user.Id] = new Tuple<IUser, DateTime>(adUser, DateTime.UtcNow);
                else
                    _userCache.Add(user.Id, new Tuple<IUser, DateTime>(adUser, DateTime.UtcNow));

                return _userCache[user.Id].Item1;
            }
        }
    }
}
