/*
 * Keeps live web sessions in an in-memory map keyed by Guid and decides at login whether a caller
 * may have one. Create resolves the caller to a stored user record by whole-name, case-insensitive
 * lookups. For Windows logins it pulls directory user data and may create the record; for SAML
 * logins it applies the stored SAML settings. When no record is found, ValidateGroups decides by
 * group membership. A new session is registered with the user mapper and the map, given an expiry
 * and subscribed to its own expire event, and a login entry is saved on the user record. Expiry
 * removes the map entry, releases the user's configuration locks and raises OnExpire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MongoDB.Driver;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using static ProfileUnity.Public.Utility.Roles;

namespace ProfileUnity.AspNet.Manager
{
    /// <summary>
    /// Every public member that reads or changes the session map first locks the map itself, so
    /// these operations and a whole Create call are serialized against each other.
    /// </summary>
    public class SessionManager : ISessionManager
    {
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        /// <summary>
        /// Maps session Id to its live Session and doubles as the lock object. Entries are added
        /// only by Create and removed by Expire, Clear or SessionOnExpire.
        /// </summary>
        private readonly Dictionary<Guid, Session> _cachedCredentials;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly ILogManager _logManager;
        private readonly IProfileUnityUserMapper _profileUnityUserMapper;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IRoleManager _roleManager;
        private readonly IUserManager _userManager;
        private readonly IWebProuSettings _webProuSettings;
        private readonly IEntityLockManager _entityLockManager;

        public SessionManager(ILogManager logManager, IWebProuSettings webProuSettings,
            IProfileUnityUserMapper profileUnityUserMapper, IUserManager userManager, IRoleManager roleManager,
            IImpersonationFactory impersonationFactory, IActiveDirectoryManager activeDirectoryManager,
            IProuDatabaseManager prouDatabaseManager, IEntityLockManager entityLockManager)
        {
            _logManager = logManager;
            _webProuSettings = webProuSettings;
            _profileUnityUserMapper = profileUnityUserMapper;
            _userManager = userManager;
            _roleManager = roleManager;
            _impersonationFactory = impersonationFactory;
            _activeDirectoryManager = activeDirectoryManager;
            _prouDatabaseManager = prouDatabaseManager;
            _entityLockManager = entityLockManager;

            _cachedCredentials = new Dictionary<Guid, Session>();
        }
        /// <summary>
        /// Read from settings on each use, so a changed timeout applies to the next Create or
        /// ExtendExpiration; a value of 20 puts expiry 20 minutes after that call.
        /// </summary>
        public uint WebSessionTimeoutInMinutes => _webProuSettings.WebSessionTimeoutInMinutes;

        public event EventHandler<SessionArgs> OnCreate;
        public event EventHandler<SessionArgs> OnExpire;

        /// <summary>
        /// A string that is not a Guid throws FormatException and an unknown id throws
        /// KeyNotFoundException. Adding a tag the session already holds changes nothing.
        /// </summary>
        public void AddTag(string sessionId, string tag)
        {
            lock (_cachedCredentials)
            {
                var session = _cachedCredentials[Guid.Parse(sessionId)];
                if (session.Tags.Contains(tag))
                    return;

                session.Tags.Add(tag);
            }
        }

        /// <summary>
        /// Each pass disposes whichever session comes first, and the loop ends only when
        /// FirstOrDefault finds none. Progress therefore relies on disposal taking the entry out of
        /// the map, which SessionOnExpire does when a session raises its expire event.
        /// </summary>
        public void Clear()
        {
            lock (_cachedCredentials)
            {
                while (true)
                {
                    Session session = _cachedCredentials.Values.FirstOrDefault();
                    if (session == null)
                        break;

                    session.Dispose();
                }
                _cachedCredentials.Clear();
            }
        }

        public void ClearTags(string sessionId)
        {
            lock (_cachedCredentials)
            {
                var session = _cachedCredentials[Guid.Parse(sessionId)];
                session.Tags.Clear();
            }
        }
        public bool ContainsId(Guid sessionId)
        {
            lock (_cachedCredentials)
                return _cachedCredentials.ContainsKey(sessionId);
        }

        /// <summary>
        /// Returns a session only after a stored user record is resolved. Every refusal is a
        /// UserAccessDeniedException whose message ends in a short code naming the failed check.
        /// The method runs entirely under the map lock, so its directory and database calls hold up
        /// other session operations until it returns.
        /// </summary>
        public ISession Create(string userHostAddress, string userAgent, ICredentials credentials, IUser user = null,
            IDictionary<string, object> samlAttributes = null)
        {
            lock (_cachedCredentials)
            {
                // In gov mode the caller must pass an already resolved directory user; without one
                // the login is refused before any lookup.
                if (user == null && _webProuSettings.GovMode)
                    throw new UserAccessDeniedException("The user name or password is incorrect. (USN1)");

                _logManager.Debug(new StringBuilder("SessionManger::Create=> Are they null? ").AppendLine().Append("  userHostAddress:").Append(string.IsNullOrEmpty(userHostAddress)).Append(" userAgent: ").Append(string.IsNullOrEmpty(userAgent)).Append(" credentials: ").Append(credentials == null)
                        .Append(" user: ").Append(user == null).ToString());

                var emailAddress = user?.Email;
                _logManager.Debug("SessionManger::Create=> Email: " +emailAddress);

                // The supplied user's email is the first lookup name; with no email, the name
                // comes from the credentials' principal name.
                var principalName = emailAddress.IsEmpty() ? credentials.GetUserPrincipalName() : emailAddress;
                

                // Each lookup in this method matches Name with an anchored, escaped pattern and
                // the "i" option, so it is a whole-name, case-insensitive match. Escaping keeps
                // metacharacters literal, so "j.doe" does not match "jxdoe".
                var filter = Builders<User>.Filter.Regex(u => u.Name,
                    new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(principalName.ToLower()) + "$", "i"));
                var dbUser = _prouDatabaseManager.GetByField<User>(filter);
                
                if (dbUser == null)
                {
                    _logManager.Info("SessionManger::Create=> User was not found in ProU database: " + principalName);
                    

                    // Outside gov mode, two fallbacks follow: the bare username from the
                    // credentials, then the directory common name for Windows logins.
                    if (!_webProuSettings.GovMode)
                    {
                        var sAmAccountName = credentials.Username.ToLower();
                        var filterSam = Builders<User>.Filter.Regex(u => u.Name,
                            new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(sAmAccountName) + "$",
                                "i"));

                        var dbUserSam = _prouDatabaseManager.GetByField<User>(filterSam);

                        _logManager.Info(dbUserSam == null ? "SessionManger::Create=> User was not found in ProU database (bn): " + sAmAccountName: "SessionManger::Create=> User was found (" + sAmAccountName + ") in ProU database (bn)");
                        // A record found by bare username is accepted only when it is linked to
                        // LDAP; otherwise a Windows login falls through to the directory lookup
                        // below.
                        if (dbUserSam is { LinkToLdap: true })
                            dbUser = dbUserSam;

                        else if (credentials is IWindowsCredentials)
                        {
                            var cred = credentials as IWindowsCredentials;

                            // The user's own credentials serve as both arguments, so the directory
                            // read runs as the user logging in.
                            var test = _activeDirectoryManager.GetUser(cred, cred);
                            _logManager.Info("User info not found, attempting LDAP Common Name (cn)");
                            _logManager.Debug("User info " + (test?.ToJson() ?? "null"));
                            // The common name is tried first. Only if that yields no record and
                            // the directory entry has a path is the common name parsed from that
                            // path tried.
                            if (!string.IsNullOrEmpty(test?.CommonName))
                            {
                                var filterCn = Builders<User>.Filter.Regex(u => u.Name,
                                    new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(test.CommonName.ToLower()) + "$",
                                        "i"));

                                dbUserSam = _prouDatabaseManager.GetByField<User>(filterCn);
                            }

                            if (dbUserSam == null && test is { Path: not null })
                            {
                                var filterLdap = Builders<User>.Filter.Regex(u => u.Name,
                                    new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(LdapUtility.ParseLdapCommonName(test.Path).ToLower()) + "$",
                                        "i"));

                                dbUserSam = _prouDatabaseManager.GetByField<User>(filterLdap);
                            }
                            _logManager.Info(dbUserSam == null ? "User was not found in ProU database (cn): " + test?.CommonName : "User was found (" + dbUserSam.Name + ") in ProU database (cn)");
                            // As with the username match, only an LDAP-linked record is taken from
                            // these common-name lookups.
                            if (dbUserSam is { LinkToLdap: true })
                                dbUser = dbUserSam;
                        }
                    }
                }
                else
                {
                    _logManager.Info("SessionManger::Create=> User was found by principal name (" + principalName + ") in ProU database");

                }



                // The role manager's service account is preferred for directory work; for Windows
                // logins the user's own credentials fill in when none is configured.
                IWindowsCredentials windowsServiceCredentials = _roleManager.ServiceAccount;

                var windowsCredentials = credentials as IWindowsCredentials;
                if (windowsCredentials != null)
                {
                    windowsServiceCredentials = windowsServiceCredentials ?? windowsCredentials;
                    _logManager.Debug(new StringBuilder("SessionManger::Create=> Null Check:").AppendLine()
                            .Append("  serviceCredentials is null: ").Append(windowsServiceCredentials == null).AppendLine()
                            .Append("  windowsCredentials is null: ").Append(windowsCredentials == null).AppendLine()
                            .Append("  user is null: ").Append(user == null).AppendLine()
                            .Append("  dbUser is null: ").Append(dbUser == null).AppendLine()
                            .ToString());

                    // This branch reads the gov-mode flag from the impersonation factory, while
                    // the earlier checks use the settings flag. With a supplied user and no stored
                    // record, the user's groups must match an authorized group.
                    if (windowsServiceCredentials != null && user != null && _impersonationFactory.IsGovMode)
                    {
                        _logManager.Debug("SessionManger::Create=> Inside cac handler about to validate groups against creds if user is not null");
                        //We have AD credentials for the user using a service account and we have an resolved AD user object. Validate their groups
                        if (windowsCredentials.UserTag == null)
                            windowsCredentials.SetUserTag(user);
                        if (dbUser == null && !ValidateGroups(windowsCredentials.UserTag.GroupSids))
                            throw new UserAccessDeniedException("The user name or password is incorrect (GVDBU1).");
                    }
                    // With no supplied user, the directory entry is fetched and stored as the
                    // credentials' user tag; a failed read refuses the login with ADR1.
                    if (windowsServiceCredentials != null && user == null)
                    {
                        user = _activeDirectoryManager.GetUser(windowsCredentials, windowsCredentials); // Get user directory object

                        if (user == null)
                        {
                            _logManager.Warn("SessionManager::Create=> Failed to retrieve AD user information for " + windowsCredentials.Username);
                            throw new UserAccessDeniedException("Active Directory could not be read. Contact your administrator. (ADR1)");
                        }

                        windowsCredentials.SetUserTag(user);

                        _logManager.Debug("SessionManger::Create=> User info:" + Environment.NewLine + user.ToJson());
                        // The directory email is tried as the record name before falling back to
                        // group membership, and a group miss refuses with DBU1.
                        if (dbUser == null)
                        {
                            var filterEmail = Builders<User>.Filter.Regex(u => u.Name,
                                new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(user.Email.ToLower()) + "$",
                                    "i"));
                            dbUser = _prouDatabaseManager.GetByField<User>(filterEmail);
                        }

                        if (dbUser == null && !ValidateGroups(windowsCredentials.UserTag.GroupSids))
                            throw new UserAccessDeniedException("The user name or password is incorrect (DBU1).");
                    }
                    // The lookup name is the email when it starts with the account name, otherwise
                    // the account name. For example, account jdoe with an email starting jdoe
                    // looks up the email, and an email starting with anything else looks up jdoe.
                    // A missing record is then created from the directory user.
                    if (dbUser == null && user != null)
                    {
                        var emailCustom = !user.Email.ToLower().StartsWith(user.AccountName.ToLower());
                        var name = (emailCustom ? user.AccountName : user.Email).ToLower();
                        var filterName = Builders<User>.Filter.Regex(u => u.Name,
                            new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(name) + "$", "i"));
                        dbUser = _prouDatabaseManager.GetByField<User>(filterName) ?? _userManager.CreateUser(null, user); // Create if user doesn't exist

                        _logManager.Debug("SessionManger::Create=> if (dbUser == null && user != null) " + name + " " + user.Email);
                    }

                    // Save AD information in the user tags
                    if (dbUser != null && user != null)
                    {
                        // The directory user is cached as JSON on the record and is saved with it
                        // at the end of Create.
                        dbUser.Tags["ad-user-cache"] = user.ToJson();
                    }
                    else if (dbUser != null && windowsCredentials != null)
                    {
                        _logManager.Warn("SessionManager::Create=> DB user exists but AD lookup failed for " + windowsCredentials.Username);
                        throw new UserAccessDeniedException("Active Directory could not be read. Contact your administrator. (ADR2)");
                    }
                }

                // SAML handling applies only to non-Windows credentials.
                var samlCredentials = windowsCredentials == null ? credentials as ISamlCredentials : null;
                if (samlCredentials != null)
                {
                    // SAML settings are read from the key-value store "saml-settings" on every
                    // SAML login.
                    var samlSettings = _prouDatabaseManager.GetKeyValue("saml-settings").ParseJson<SamlSettings>();
                    IUser activeDirectoryUser = null;
                    try
                    {
                        // A lookup error is logged and treated as no match; it refuses the login
                        // only when MustMatchActiveDirectory is set.
                        activeDirectoryUser = _activeDirectoryManager.GetUserByUsername(samlCredentials.Username, EnvironmentUtility.DomainName, true,
                            windowsServiceCredentials);
                    }
                    catch (Exception e)
                    {
                        _logManager.Debug(e, $"User {samlCredentials.Username} not found in Active Directory");
                    }

                    if (samlSettings.MustMatchActiveDirectory && activeDirectoryUser == null)
                    {
                        _logManager.Info("SessionManger::Create=> User successfully logged in via SSO, but doesn't match AD.");
                        throw new UserAccessDeniedException("The user name or password is incorrect. (ADSSO1)");
                    }

                    // Record lookup and creation here use the supplied user, not
                    // activeDirectoryUser, which serves only the match check above.
                    if (user != null)
                    {
                        _logManager.Debug("SessionManger::Create=> User info:" + Environment.NewLine + user.ToJson());
                        if (dbUser == null)
                        {
                            var filterEmail = Builders<User>.Filter.Regex(u => u.Name,
                                new MongoDB.Bson.BsonRegularExpression("^" + System.Text.RegularExpressions.Regex.Escape(user.Email.ToLower()) + "$",
                                    "i"));
                            dbUser = _prouDatabaseManager.GetByField<User>(filterEmail);
                        }

                        if (dbUser == null)
                        {
                            // With AutoAddUser, a missing record is created from the supplied
                            // user; otherwise the user's group SIDs are checked and a miss refuses
                            // with SAMLGRP1.
                            if (samlSettings.AutoAddUser)
                                dbUser = _userManager.CreateUser(null, user);
                            else if (!ValidateGroups(user.GroupSids))
                                throw new UserAccessDeniedException("The user name or password is incorrect (SAMLGRP1).");
                        }
                    }

                    // The SAML user and the raw claim attributes are cached as JSON tags on the
                    // record.
                    if (dbUser != null)
                    {
                      var json = user.ToJson();
                      var attributesJson = samlAttributes.ToJson();
                      dbUser.Tags["saml-user-cache"] = json;
                      dbUser.Tags["saml-claims-cache"] = attributesJson;
                    }
                }

                // This is the final gate for every credential type: no stored record means no
                // session.
                if (dbUser == null)
                    throw new UserAccessDeniedException("The user name or password is incorrect (DBU2).");


                var session = new Session(userHostAddress, userAgent, dbUser.Id, dbUser.Name, credentials);
                var permissions = new List<string>();

                // Default permissions apply unless a service account is configured, in which case
                // the "*" entry of the user's configuration permissions replaces them.
                var perms = Get.DefaultUserPermissions;
                if (_roleManager.ServiceAccount != null)
                {
                    var configurationPermissions = _roleManager.GetConfigurationPermissions(dbUser.Id);
                    perms = configurationPermissions["*"].ToList();
                }
                permissions.AddRange(perms);

                _logManager.Debug("SessionManger::Create=> About to add session");
                // The mapper registers the session before the map does. Expiry and the expire
                // handler are set next, so OnCreate handlers, which run under the lock, see a
                // session that is already cached and has an expiry.
                _profileUnityUserMapper.Add(session, dbUser, permissions, credentials);
                _logManager.Debug("SessionManger::Create=> About to add cred cache");
                _cachedCredentials.Add(session.Id, session);

                session.ExpireOn = DateTime.Now.AddMinutes(WebSessionTimeoutInMinutes);
                session.OnExpire += SessionOnExpire;
                OnCreate?.Invoke(this, new SessionArgs(session));
                _logManager.Info("SessionManger::Create=> [" + $"ID: {session.Id}, " + "User: " + dbUser.Name + ", Address: " + session.UserHostAddress + "]");

                // After the login entry is added, entries are removed from index 0 until ten
                // remain; a list of twelve loses its first two. The record, with any tags set
                // above, is then saved.
                dbUser.LogUser(new UserLog()
                {
                    DateLogin = DateTime.UtcNow,
                    Ip = session.UserHostAddress,
                    SessionId = session.Id
                });

                while (dbUser.UserLogs.Count > 10) dbUser.UserLogs.RemoveAt(0);

                _prouDatabaseManager.Save(dbUser, dbUser.Id);

                return session;
            }
        }

        /// <summary>
        /// An unknown id is logged and ignored. The entry leaves the map before Dispose, and a
        /// session already disposing is not disposed again. A later removal in SessionOnExpire
        /// finds nothing to remove, which Dictionary.Remove allows.
        /// </summary>
        public void Expire(Guid sessionId)
        {
            lock (_cachedCredentials)
            {
                if (!_cachedCredentials.ContainsKey(sessionId))
                {
                    _logManager.Debug($"SessionManager.Expire cachedCredentials did not contain sessionId '{sessionId}'");
                    return;
                }

                var session = _cachedCredentials[sessionId];
                //We are expiring the session so we are removing it from cached credentials
                _cachedCredentials.Remove(sessionId);

                if (session.Disposing)
                    return;

                session.Dispose();
                _logManager.Debug($"SessionManager.Expire session expire, session disposed, sessionId '{sessionId}'");
            }
        }

        /// <summary>
        /// Sliding expiry: each call resets ExpireOn to the timeout counted from now, in local
        /// time. An unknown id is ignored.
        /// </summary>
        public void ExtendExpiration(Guid sessionId)
        {
            lock (_cachedCredentials)
            {
                if (!_cachedCredentials.ContainsKey(sessionId))
                    return;

                var session = _cachedCredentials[sessionId];
                session.ExpireOn = DateTime.Now.AddMinutes(WebSessionTimeoutInMinutes);
            }
        }

        /// <summary>
        /// A non-Guid string throws FormatException and an unknown id throws KeyNotFoundException.
        /// </summary>
        public ICredentials this[string sessionId]
        {
            get
            {
                lock (_cachedCredentials)
                    return _cachedCredentials[Guid.Parse(sessionId)].Credentials;
            }
        }

        public ICredentials this[Guid sessionId]
        {
            get
            {
                lock (_cachedCredentials)
                    return _cachedCredentials[sessionId].Credentials;
            }
        }

        public void RemoveTag(string sessionId, string tag)
        {
            lock (_cachedCredentials)
            {
                var session = _cachedCredentials[Guid.Parse(sessionId)];
                session.Tags.Remove(tag);
            }
        }

        public bool TagExists(string sessionId, string tag)
        {
            lock (_cachedCredentials)
            {
                var session = _cachedCredentials[Guid.Parse(sessionId)];
                return session.Tags.Contains(tag);
            }
        }

        /// <summary>
        /// Parses the id and delegates, so a malformed string throws FormatException before any
        /// lock is taken.
        /// </summary>
        public void UpdatePassword(string sessionId, System.Security.SecureString newPassword)
        {
            var key = Guid.Parse(sessionId);
            UpdatePassword(key, newPassword);
        }

        /// <summary>
        /// Only local credentials can change password; any other credential type throws
        /// CanOnlyUpdateLocalCredentialsException. The change is made on the cached credentials
        /// object of the live session.
        /// </summary>
        public void UpdatePassword(Guid sessionId, System.Security.SecureString newPassword)
        {
            lock (_cachedCredentials)
            {
                var localCredentials = _cachedCredentials[sessionId].Credentials as ILocalCredentials;
                if (localCredentials == null)
                    throw new CanOnlyUpdateLocalCredentialsException();

                localCredentials.UpdatePassword(newPassword);
            }
        }

        /// <summary>
        /// Subscribed to each session in Create, this handler removes the entry itself without
        /// taking the map lock. A failure releasing the user's configuration locks is logged and
        /// swallowed, so the log line and OnExpire still follow.
        /// </summary>
        private void SessionOnExpire(object sender, EventArgs args)
        {
            var session = (Session)sender;
            _cachedCredentials.Remove(session.Id);

            try
            {
                _entityLockManager.RemoveAllLocalByUser(session.UserId);
            }
            catch (Exception)
            {
                _logManager.Info("An exception occurred attempting to remove configuration locks; manual intervention may be required.");
            }

            _logManager.Info("Session Expired:: [" + $"ID: {session.Id}, " + "User: " + session.Credentials.Username + ", Address: " + session.UserHostAddress + "]");

            OnExpire?.Invoke(this, new SessionArgs(session));
        }

        /// <summary>
        /// Builds the authorized list from enabled prouGroup records, using a record's "sid" tag
        /// when present and otherwise its lowercased name. Any exception is logged, and a null map
        /// or no match also yields false.
        /// </summary>
        internal bool ValidateGroups(IDictionary<string, string> groupSids)
        {
            try
            {
                // Filter results to prouGroup that are enabled
                var filter = Builders<User>.Filter.And(
                    Builders<User>.Filter.Eq(u => u.Type, UserCategoryType.prouGroup),
                    Builders<User>.Filter.Eq(u => u.Disabled, false)
                );
                var query = _userManager.GetAll(null, filter).Select(g =>
                {
                    //LDAP linked may have sid populated
                    if (g.Tags != null && g.Tags.ContainsKey("sid"))
                        return g.Tags["sid"];
                    return g.Name.ToLower();
                }).ToList();

                if (groupSids is not null)
                {
                    // Keys and values of the user's map are both compared, ignoring case. A group
                    // record named "Console Admins" with no sid tag becomes "console admins" and
                    // matches a user entry "CONSOLE ADMINS".
                    if (groupSids.Keys.Intersect(query, StringComparer.OrdinalIgnoreCase).Any())
                        return true;

                    if (groupSids.Values.Intersect(query, StringComparer.OrdinalIgnoreCase).Any())
                        return true;

                    // Domain Admins is a member indirectly (via Built-in Administrators and Admins group). Validate the RID
                    var domainAdmin = groupSids.Values.FirstOrDefault(RegexUtility.IsDomainAdminSid);
                    // A value that RegexUtility recognizes as a domain administrator SID passes
                    // even when no listed group matches.
                    if (domainAdmin != null)
                    {
                        _logManager.Debug("User is a domain administrator by group [" + domainAdmin + "]");
                        return true;
                    }

                    _logManager.Warn($"SessionManger::ValidateGroups=> refused: the user holds {groupSids.Count} group(s), "
                                     + $"none matching the {query.Count} group(s) authorized for this console: "
                                     + string.Join(", ", query));
                    _logManager.Debug("SessionManger::ValidateGroups=> user groups: "
                                      + string.Join(", ", groupSids.Select(x => $"[{x.Key}|{x.Value}]")));
                }
                else
                {
                    _logManager.Warn("SessionManger::ValidateGroups=> refused: no group membership was resolved for this user.");
                }
            }
            catch (Exception ex)
            {
                // Errors from the group query or the comparisons land here and fall through to the
                // refusal below.
                _logManager.Error(ex, "Valid Grp");
            }
            _logManager.Warn("User does not belong to an authorized group.");

            return false;
        }
    }
}
