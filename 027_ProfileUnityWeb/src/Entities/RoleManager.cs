/*
 * Works out which permissions a user holds by matching the user's directory or SAML-cached SIDs
 * against stored role permissions, and decides whether a user is an administrator.
 * GetConfigurationPermissions and GetEntityPermissions share one gate: only directory-linked or
 * SAML-cached non-admin users, with a service account or gov mode available, get role-based
 * results, and everyone else gets the default admin permissions. Directory lookups go through a
 * per-user cache guarded by _lock, which IsAdmin also reads. Update makes sure each SID in a role
 * has a matching local user or group before the role is saved.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Authentication;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility.Roles;
using System;
using System.Collections.Generic;
using System.Linq;
using User = ProfileUnity.Public.Entities.User;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Web.Saml;

namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// Manages <see cref="RolePermission"/>s.
    /// </summary>
    public class RoleManager : EntityManager<RolePermission>, IRoleManager
    {
        #region Fields

        /// <summary>
        /// Used to resolve users by username and role SIDs to directory objects.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IUserManager _userManager;
        private readonly IGroupManager _groupManager;
        private readonly IWindowsCredentialValidationService _windowsCredentialValidationService;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RoleManager"/> class.
        /// </summary>
        public RoleManager(ILogManager logManager, 
            IProuDatabaseManager prouDatabaseManager, 
            IRoleProuSettings roleProuSettings, 
            IWindowsCredentialValidationService windowsCredentialValidationService, 
            IUserManager userManager, 
            IGroupManager groupManager, 
            IImpersonationFactory impersonationFactory, 
            IActiveDirectoryManager activeDirectoryManager) : base(logManager, prouDatabaseManager)
        {
            // Settings supplies the service account username and password and the user cache
            // reload interval.
            Settings = roleProuSettings;
            _windowsCredentialValidationService = windowsCredentialValidationService;
            _userManager = userManager;
            _groupManager = groupManager;
            _impersonationFactory = impersonationFactory;
            _activeDirectoryManager = activeDirectoryManager;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// The settings for the this manager.
        /// </summary>
        public IRoleProuSettings Settings { get; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Returns configuration IDs mapped to permission lists, where the "*" key holds the
        /// fallback for any configuration not listed.
        /// </summary>
        public Dictionary<string, IList<string>> GetConfigurationPermissions(string userId)
        {
            var user = _userManager.GetById(null, userId);
            // The "saml-user-cache" tag holds a JSON-serialized SamlUser that stands in for a
            // directory query.
            var userHasSamlCache = user.Tags.ContainsKey("saml-user-cache");
            if ((user.LinkToLdap || userHasSamlCache) && (ServiceAccount != null || _impersonationFactory.IsGovMode) && !IsAdmin(user, null))
            {
                // Get AD user security groups if they are linked to ldap or they are saml user with cache
                IUser adUser;
                if (userHasSamlCache) {
                    adUser = user.Tags["saml-user-cache"].ParseJson<SamlUser>();
                } else {
                    // Goes through the time-limited per-user cache, so repeated calls within the
                    // reload window skip the directory.
                    adUser = GetAdUser(user);
                }

                var sids = new List<string>();
                // A failure here, including a null adUser, is only logged, so sids may be empty
                // and no role will match, which falls through to the defaults.
                try
                {
                    if (adUser.Sid.IsNotEmpty()) sids.Add(adUser.Sid);
                    if (adUser.GroupSids != null && adUser.GroupSids.Count > 0)
                    {
                        sids.AddRange(adUser.GroupSids.Values);
                    }
                }
                catch (Exception e)
                {
                    LogManager.Warn("GetConfigurationPermissions-> Failed to retrieve user GroupSids: " + e.Message);
                }

                // Get user's sid role permissions
                var rolePermissions = GetAll(null, permission => permission.ActiveDirectorySids.Any(x => sids.Contains(x.Sid))).OrderBy(r => r.Priority).ToList();
                var configurationPermissions = new Dictionary<string, IList<string>>();
                // Roles are sorted by ascending Priority, so the last one has the highest Priority
                // value; with roles at priority 1 and 5, "*" gets priority 5's permissions, or the
                // default user permissions if no role matched.
                var lastRolePermission = rolePermissions.LastOrDefault();
                var defaultPermissions = lastRolePermission != null ? lastRolePermission.Permissions : Roles.Get.DefaultUserPermissions;
                configurationPermissions.Add("*", defaultPermissions);

                // Because iteration follows ascending priority, a later role overwrites an earlier
                // one for the same configuration; if config "A" appears in roles with priority 2
                // and 7, "A" ends up with priority 7's list.
                foreach (var rp in rolePermissions)
                {
                    foreach (var id in rp.ConfigurationIds)
                    {
                        // A role with null Permissions grants every permission flagged true in
                        // Roles.Get.AllRoles.
                        var value = rp.Permissions ?? Roles.Get.AllRoles.Flatten().Where(r => r.Value).Select(r => r.Key).ToList();
                        if (configurationPermissions.ContainsKey(id))
                        {
                            configurationPermissions[id] = value;
                        }
                        else
                        {
                            configurationPermissions.Add(id, value);
                        }
                    }
                }
                return configurationPermissions;
            }
            // Admins, local-only users and callers with neither a service account nor gov mode
            // reach here and get admin permissions for every configuration.
            return new Dictionary<string, IList<string>> { { "*", Roles.Get.DefaultAdminPermissions } };
        }

        /// <summary>
        /// Uses the same gate as GetConfigurationPermissions, but only Configuration entities are
        /// checked against roles; any other entity type gets the default user permissions.
        /// </summary>
        public IList<string> GetEntityPermissions(string userId, ProuEntity entity)
        {
            LogManager.Debug("GetEntityPermissions-> userId: " + userId);
            var user = _userManager.GetById(null, userId);
            var userHasSamlCache = user.Tags.ContainsKey("saml-user-cache");

            if ((user.LinkToLdap || userHasSamlCache) && (ServiceAccount != null || _impersonationFactory.IsGovMode) && !IsAdmin(user, null))
            {
                IUser adUser;
                if (userHasSamlCache) {
                    adUser = user.Tags["saml-user-cache"].ParseJson<SamlUser>();
                } else {
                    adUser = GetAdUser(user); // Get user's sid information
                }
                var sids = new List<string>();
                // A null directory user contributes no SIDs, so no role matches and the default
                // user permissions are returned.
                if (adUser != null && adUser.Sid.IsNotEmpty()) sids.Add(adUser.Sid);
                if (adUser?.GroupSids != null) sids.AddRange(adUser.GroupSids.Values); // Get user's sid role permissions
                if (entity is Configuration)
                {
                    // Only roles that list this configuration and share at least one SID with the
                    // user count; the highest Priority value wins.
                    var rolePermissions = GetAll(null, permission => permission.ConfigurationIds.Contains(entity.Id) && permission.ActiveDirectorySids.Any(x => sids.Contains(x.Sid))).OrderBy(r => r.Priority).ToList();
                    var lastRolePermission = rolePermissions.LastOrDefault();
                    return lastRolePermission != null ? lastRolePermission.Permissions : Roles.Get.DefaultUserPermissions;
                }
                else return Roles.Get.DefaultUserPermissions;
            }
            else LogManager.Debug("GetEntityPermissions-> defaultA");
            // Reached when the gate fails, which includes administrators.
            return Roles.Get.DefaultAdminPermissions;
        }

        /// <summary>
        /// Resolves the local user record and defers to the User overload with the same
        /// credentials.
        /// </summary>
        public bool IsAdmin(string userId, ICredentials credentials)
        {
            LogManager.Debug("IsAdmin-> userId: " + userId);
            var user = _userManager.GetById(null, userId);
            return IsAdmin(user, credentials);
        }

        /// <summary>
        /// Checks sources in order: local admin group, then directory info from the credentials,
        /// the user cache, a Windows lookup, and the SAML cache tag, then directory group
        /// membership.
        /// </summary>
        public bool IsAdmin(User user, ICredentials credentials)
        {
            LogManager.Debug($"IsAdmin->  user null:{user == null} - credentials null: {credentials == null}");
            // Get admins group (or stop, if nonexistent)
            var adminGroup = _groupManager.GetByField(null, g => g.Name.ToLower() == "administrators");

            // Without a group named "administrators" (any case), nobody is treated as admin, even
            // a local member.
            if (adminGroup == null)
            {
                LogManager.Warn("The Administrator default group is missing.");
                return false;
            }
            // Direct local membership in the admin group short-circuits all directory checks.
            if (user.GroupId == adminGroup.Id) return true;

            IUser adUser = null;
            // Get user's sid information so we can check what groups
            // are permitted to administrate configurations
            // here we need to check if the current login used Domain creds (as opposed
            // to local creds)
            if (credentials is IDirectoryCredentials) adUser = ((IDirectoryCredentials)credentials).UserTag;
            // The cache is read under the same lock GetAdUser writes under; the entry's age is not
            // checked here.
            lock (_lock) { if (adUser == null) adUser = _userCache.ContainsKey(user.Id) ? _userCache[user.Id].Item1 : null; }
            // Windows logins are looked up without service credentials, passing null.
            if (adUser == null && credentials is IWindowsCredentials)
            {
                LogManager.Debug("IsAdmin-> winCreds");
                adUser = _activeDirectoryManager.GetUserByUsername(user.Name, "", true, null);
            }
            if (adUser == null && user.Tags.ContainsKey("saml-user-cache"))
            {
                LogManager.Debug("IsAdmin-> samlCache");
                adUser = user.Tags["saml-user-cache"].ParseJson<SamlUser>();
            }

            // Default to local group information
            if (adUser == null)
            {
                LogManager.Debug($"IsAdmin-> return user group id = admin group id: {user.GroupId == adminGroup.Id}");
                return user.GroupId == adminGroup.Id;
            }

            ICollection<string> directoryGroups = null;
            List<User> userGroups = null;
            // The GroupSids keys are treated as group names and the values as SIDs.
            if (adUser.GroupSids != null)
            {
                directoryGroups = adUser.GroupSids.Keys;
            }
            if (directoryGroups != null)
            {
                // The key must equal "domain admins" under the collection's own comparison, as
                // written in lower case.
                if (directoryGroups.Contains("domain admins")) // If they're in domain admins folder, they can admin
                {
                    LogManager.Debug("IsAdmin-> User is part of Domain Admins group.");
                    return true;
                }

                // Check to see if user is in admin groups
                var groups = _userManager.GetAll(null, u => u.Type == UserCategoryType.Group && !u.Disabled);
                try
                {
                    // Directory group names are matched case-insensitively against enabled local
                    // entries of group type; a comparison failure is logged and leaves userGroups
                    // null.
                    userGroups = groups.Where(
                        g => directoryGroups.Contains(g.Name, StringComparer.CurrentCultureIgnoreCase)).ToList();
                }
                catch (Exception exception)
                {
                    LogManager.Warn(exception, "IsAdmin-> Failed comparing groups: " + exception.Message);
                }
            }
            // If user is in a group with Local admin rights, they're an admin
            if (userGroups == null || userGroups.Count == 0)
            {
                return user.GroupId == adminGroup.Id;
            }
            // A matching local group entry whose GroupId is the admin group makes the user an
            // admin.
            return userGroups.Any(g => g.GroupId == adminGroup.Id);
        }

        /// <summary>
        /// Built again on every access from Settings, so changes to the username or password take
        /// effect right away; null when no username is configured.
        /// </summary>
        public IWindowsCredentials ServiceAccount
        {
            get
            {
                return Settings.Username.IsNotEmpty() ? _windowsCredentialValidationService.GetCredentials(Settings.Username, Settings.GetPassword().ToSecureString()) : null;
            }
        }

        /// <summary>
        /// An explicit credential takes precedence over the configured service account; when
        /// neither exists, a ServiceAccountException is thrown.
        /// </summary>
        public bool ValidateServiceAccount(IWindowsCredentials serviceCredentials)
        {
            var credentials = serviceCredentials ?? ServiceAccount;
            if (credentials == null) throw new ServiceAccountException("Service account credentials not provided.");

            return _windowsCredentialValidationService.ValidateCredentials(credentials);
        }

        protected override void ScrubEntity(RolePermission entity)
        {
            entity.Name = entity.Name.Trim();
        }

        /// <summary>
        /// Before the role is saved, each SID is resolved in the directory and given a local user
        /// or group entry if none exists; SIDs that can't be resolved are logged and skipped but
        /// stay on the role.
        /// </summary>
        public override RolePermission Update(string userId, RolePermission entity)
        {
            foreach (var sid in entity.ActiveDirectorySids)
            {
                IDirectoryObject adObject = null;
                try
                {
                    adObject = _activeDirectoryManager.GetObjectBySid(sid.Sid);
                }
                catch (Exception e)
                {
                    LogManager.Info(e);
                }
                if (adObject == null)
                {
                    LogManager.Info("SID '" + sid.Sid + "'" + (sid.Name.IsNotEmpty() ? " [" + sid.Name + "]" : "") + " was not found. SKIPPING...");
                    continue;
                }
                if (adObject is IUser adUser)
                {
                    // && binds tighter than ||, so this matches by email alone, or by
                    // case-insensitive name only when the local user is directory-linked.
                    var checkUser = _userManager.GetByField(userId, user => user.Name == adUser.Email || user.Name.ToLower() == adUser.Name.ToLower() && user.LinkToLdap);
                    // The new user is created from the directory object with false passed as the
                    // third argument.
                    if (checkUser == null) _userManager.CreateUser(userId, (IUser)adObject, false);
                }
                else if (adObject is IGroup)
                {
                    var directoryGroup = _activeDirectoryManager.GetObjectBySid(sid.Sid);
                    // Groups with an empty name get no local entry.
                    if (directoryGroup.Name.IsEmpty())
                    {
                        continue;
                    }
                    var userGroup = _userManager.GetByField(userId,
                        u =>
                            u.Name.ToLower() ==
                            directoryGroup.Name.ToLower());

                    // Any existing local entry with the same name, of any type, counts as already
                    // present.
                    if (userGroup != null)
                    {
                        continue;
                    }
                    {
                        // New directory groups are created as directory-linked group entries under
                        // the local "Users" group.
                        var usersGroup = _groupManager.GetByField(userId, g => g.Name == "Users");
                        userGroup = new User { Name = adObject.Name, LinkToLdap = true, GroupId = usersGroup.Id, Type = UserCategoryType.Group };
                        _userManager.Update(userId, userGroup);
                    }
                }
            }
            // The base update runs only after all SIDs are processed, so any local entries exist
            // before the role refers to them.
            var role = base.Update(userId, entity);
            return role;
        }

        /// <summary>
        /// Returns error messages, where an empty list means the role is valid.
        /// </summary>
        protected override IList<string> Validate(RolePermission entity)
        {
            var errors = new List<string>();
            if (entity.Name.IsEmpty()) errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            // Names are compared in lower case, so "Admins" clashes with an existing "admins"
            // unless that record has the same Id.
            var find = entity.Name.ToLower();
            var existingRole = ProuDatabaseManager.GetByField<RolePermission>(c => c.Name.ToLower() == find);
            if (existingRole != null && existingRole.Id != entity.Id) errors.Add("'{0}' already exists.".F(existingRole.Name));

            return errors;
        }

        /// <summary>
        /// The whole check-and-fetch runs under _lock, so concurrent callers wait for one directory
        /// query instead of each running their own.
        /// </summary>
        private IUser GetAdUser(User user)
        {
            lock (_lock)
            {
                // A zero or negative setting falls back to 60 minutes.
                var cacheReloadTime = Settings.UserRoleCacheReloadTimeInMinutes > 0 ? Settings.UserRoleCacheReloadTimeInMinutes : 60;
                // With a 15-minute window, an entry fetched 10 minutes ago is returned, and one
                // fetched 20 minutes ago is fetched again.
                if (_userCache.ContainsKey(user.Id) && _userCache[user.Id].Item2 > DateTime.UtcNow.AddMinutes(-cacheReloadTime))
                    return _userCache[user.Id].Item1;
                var serviceCredentials = ServiceAccount;
                // In gov mode, the lookup goes ahead with null credentials when no service account
                // is set.
                if (serviceCredentials == null && !_impersonationFactory.IsGovMode) throw new RolePermissionsException("Service account not provided.");
                var adUser = _activeDirectoryManager.GetUserByUsername(user.Name, "", true, serviceCredentials);
                // A null lookup result is cached too, and it is returned until the entry expires.
                if (_userCache.ContainsKey(user.Id)) _userCache[user.Id] = new Tuple<IUser, DateTime>(adUser, DateTime.UtcNow);
                else _userCache.Add(user.Id, new Tuple<IUser, DateTime>(adUser, DateTime.UtcNow));
                return _userCache[user.Id].Item1;
            }
        }

        #endregion Methods

        #region Caching

        // A cache for user directory information per user (keyed by user ID)
        private readonly object _lock = new object();
        /// <summary>
        /// Maps a user ID to the directory user and the UTC time it was fetched; GetAdUser applies
        /// the expiry, and IsAdmin only reads it.
        /// </summary>
        private readonly IDictionary<string, Tuple<IUser, DateTime>> _userCache = new Dictionary<string, Tuple<IUser, DateTime>>();

        #endregion Caching
    }
}
