/*
 * Keeps an in-memory table of web sessions keyed by GUID and turns a login's credentials into a
 * session bound to a ProfileUnity database user. Create matches the credentials to a database
 * user, and Windows and SAML logins each take their own route through Active Directory lookups,
 * group checks or automatic user creation. It then collects permissions, registers the session
 * with the user mapper, caches it, starts its expiry clock, raises OnCreate and saves a trimmed
 * login history. The table is guarded by locking the dictionary itself, while SessionOnExpire,
 * attached to every created session, removes the entry, releases the user's entity locks and
 * raises this class's OnExpire without taking that lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;

using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;

namespace ProfileUnity.Web.Session
{
    public class SessionManager : ISessionManager
    {
        public event EventHandler<SessionArgs> OnCreate;
        public event EventHandler<SessionArgs> OnExpire;

        private readonly IActiveDirectoryManager _activeDirectoryManager;
        /// <summary>
        /// Live sessions by ID; the dictionary also serves as the lock object used by the members
        /// below.
        /// </summary>
        private readonly Dictionary<Guid, Session> _cachedCredentials;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly ILogManager _logManager;
        private readonly IProfileUnityUserMapper _profileUnityUserMapper;
        private readonly ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager _prouDatabaseManager;
        private readonly IRoleManager _roleManager;
        private readonly IUserManager _userManager;
        private readonly IWebProuSettings _webProuSettings;
        private readonly IEntityLockManager _entityLockManager;

        public SessionManager(
            ILogManager logManager,
            IWebProuSettings webProuSettings,
            IProfileUnityUserMapper profileUnityUserMapper,
            IUserManager userManager,
            IRoleManager roleManager,
            IImpersonationFactory impersonationFactory,
            IActiveDirectoryManager activeDirectoryManager,
            ProfileUnity.Public.Interfaces.Database.IProuDatabaseManager prouDatabaseManager,
            IEntityLockManager entityLockManager)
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
            // Starts empty; sessions enter only through Create and leave through Expire, Clear or
            // SessionOnExpire.
            _cachedCredentials = new Dictionary<Guid, Session>();
        }

        public void AddTag(string sessionId, string tag)
        {
            lock (_cachedCredentials)
            {
                // Guid.Parse throws FormatException for a malformed ID and the indexer throws
                // KeyNotFoundException for an unknown one, so callers must pass the ID of a live
                // session; the same holds for ClearTags, RemoveTag and TagExists.
                var session = _cachedCredentials[Guid.Parse(sessionId)];
                // The Contains check keeps each tag at most once in the session's tags.
                if (session.Tags.Contains(tag)) return;

                session.Tags.Add(tag);
            }
        }

        public void Clear()
        {
            lock (_cachedCredentials)
            {
                // Takes one session at a time instead of enumerating Values, and the loop ends
                // only when Values is empty, so it relies on each Dispose taking its own session
                // out of the dictionary.
                for (; ; )
                {
                    var session = _cachedCredentials.Values.FirstOrDefault();
                    if (session == null)
                    {
                        break;
                    }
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
            {
                return _cachedCredentials.ContainsKey(sessionId);
            }
        }

        /// <summary>
        /// A database user found by email or principal name takes precedence; when none is found,
        /// the route depends on the credential type. Every refused login throws before the session
        /// is built, so nothing is cached for it. The whole body runs under the table lock, so
        /// logins are handled one at a time.
        /// </summary>
        public ISession Create(string userHostAddress, string userAgent, ICredentials credentials, IUser user, IDictionary<string, object> samlAttributes)
        {
            lock (_cachedCredentials)
            {

                // We have to have a user for government mode
                if (user == null && _webProuSettings.GovMode)
                {
                    throw new UserAccessDeniedException("The user name or password is incorrect. (USN1)");
                }

                _logManager.Debug(
                    // ReSharper disable once StringLiteralTypo
                    string.Format("SessionManger::Create=> Are they null? {0}  userHostAddress:{1} userAgent: {2} credentials: {3} user: {4}",
                        Environment.NewLine, string.IsNullOrEmpty(userHostAddress), string.IsNullOrEmpty(userAgent), credentials == null, user == null));

                // When the user supplies no email, the lookup name comes from the credentials'
                // principal name instead.
                string email = user?.Email;
                _logManager.Debug("SessionManger::Create=> Email: " + email);
                var userToCheckPrincipalName =
                    email.IsEmpty() ? credentials.GetUserPrincipalName() : email;

                // Both sides go through ToLower, so the name match ignores case; a null result
                // sends the login down the fallback routes below.
                var dbUser = _prouDatabaseManager.GetByField<User>(u => u.Name.ToLower() == userToCheckPrincipalName.ToLower());

                if (dbUser == null)
                {
                    _logManager.Info("User was not found in ProU database: " + userToCheckPrincipalName);

                    if (!_webProuSettings.GovMode)
                    {
                        // try to see if this is a < ProU 6.8 user pass ince there is no way to get the email with binding
                        var credName = credentials.Username.ToLower();
                        var dbUserNoEmail = _prouDatabaseManager.GetByField<User>(u => u.Name.ToLower() == credName);

                        _logManager.Info(dbUserNoEmail == null ? "User was not found in ProU database (bn): " + credName : "User was found (" + credName + ") in ProU database (bn)");

                        // The username match is adopted only when that record is linked to LDAP;
                        // any other match is ignored and dbUser stays null.
                        if (dbUserNoEmail?.LinkToLdap ?? false) dbUser = dbUserNoEmail;
                    }

                }
                else
                {
                    _logManager.Info("User was found by principal name (" + userToCheckPrincipalName + ") in ProU database");
                }

                // The configured service account, if any; Windows logins fall back to their own
                // credentials, while the SAML branch passes this value unchanged to the directory
                // lookup.
                var serviceCredentials = _roleManager.ServiceAccount;
                if (credentials is IWindowsCredentials windowsCredentials)
                {
                    serviceCredentials = serviceCredentials ?? windowsCredentials;

                    _logManager.Debug(
                        string.Format("Null Check:{0}  serviceCredentials is null: {1}{2}", Environment.NewLine, serviceCredentials == null, Environment.NewLine) +
                        string.Format("  windowsCredentials is null: {0}{1}  user is null: {2}{3}", windowsCredentials == null, Environment.NewLine, user == null, Environment.NewLine) +
                        string.Format("  dbUser is null: {0}{1}", dbUser == null, Environment.NewLine));

                    // This reads the impersonation factory's government flag, not the settings'
                    // GovMode used above. With a user present and no database match, the group
                    // SIDs from the user tag must pass ValidateGroups, which returns true or
                    // throws UnauthorizedAccessException, so a failing user is stopped by that
                    // exception.
                    if (serviceCredentials != null && user != null && _impersonationFactory.IsGovMode)
                    {
                        _logManager.Debug("Inside cac handler about to validate groups against creds if user is not null");
                        // Tags the credentials with the supplied user only when no tag is present,
                        // so an existing tag is kept.
                        if (windowsCredentials.UserTag == null) windowsCredentials.SetUserTag(user);


                        if (dbUser == null && !ValidateGroups(windowsCredentials.UserTag.GroupSids))
                        {
                             throw new UserAccessDeniedException("The user name or password is incorrect (GVDBU1).");
                        }
                    }
                    // Windows logins without a user object get one from Active Directory, looked
                    // up with the Windows credentials as both arguments, and the credentials are
                    // tagged with it.
                    if (serviceCredentials != null && user == null)
                    {

                        // set the user account from Active Directory

                        user = _activeDirectoryManager.GetUser(windowsCredentials, windowsCredentials);
                        windowsCredentials.SetUserTag(user);
                        _logManager.Debug("User info:" + Environment.NewLine + user.ToJson());

                        // Retries the database with the directory user's email before falling back
                        // to the group check.
                        if (dbUser == null)
                        {
                            dbUser = _prouDatabaseManager.GetByField<User>(u => u.Name.ToLower() ==  user.Email.ToLower());
                        }

                        if (dbUser == null && !ValidateGroups(windowsCredentials.UserTag.GroupSids))
                        {
                            throw new UserAccessDeniedException("The user name or password is incorrect (DBU1).");
                        }

                    }

                    // Last resort for a resolved user: picks a name, looks it up, and otherwise
                    // takes the record returned by CreateUser. For account 'ab' and an email
                    // starting 'ab@', the email begins with the account name, so the email is
                    // used; for an email starting 'cd.', the account name 'ab' is used.
                    if (dbUser == null && user != null)
                    {
                        bool isDomainUserName = !user.Email.ToLower().StartsWith(user.AccountName.ToLower());
                        var userByAdName = (isDomainUserName ? user.AccountName : user.Email).ToLower();
                        dbUser = _prouDatabaseManager.GetByField<User>(u => u.Name.ToLower() == userByAdName)
                                 ?? _userManager.CreateUser(null, user, false);
                    }


                    // Stores the directory user as JSON on the record, so it goes out with the
                    // Save at the end of Create.
                    if(dbUser != null )
                    {
                        dbUser.Tags["ad-user-cache"] = user.ToJson();
                    }
                }
                else if (credentials is ISamlCredentials samlCredentials)
                {
                    // SAML behaviour comes from the 'saml-settings' key-value entry, read and
                    // parsed as JSON on every SAML login.
                    var settings = _prouDatabaseManager.GetKeyValue("saml-settings").ParseJson<SamlSettings>();
                    IUser userByAdName = null;
                    try
                    {
                        // A directory miss or error is only logged and leaves userByAdName null;
                        // that matters only when MustMatchActiveDirectory is set.
                        userByAdName = _activeDirectoryManager.GetUserByUsername(samlCredentials.Username, EnvironmentUtility.DomainName, true, serviceCredentials);
                    }
                    catch (Exception ex)
                    {
                        _logManager.Debug(ex, "User " + samlCredentials.Username + " not found in Active Directory");
                    }

                    if (settings.MustMatchActiveDirectory && userByAdName == null)
                    {
                        // We have to block the user from logging in
                        _logManager.Info("User successfully logged in via SSO, but doesn't match AD.");
                        throw new UserAccessDeniedException("The user name or password is incorrect. (ADSSO1)");
                    }

                    // The supplied SAML user object drives the email lookup; the directory result
                    // above serves only the match check.
                    if (user != null)
                    {
                      
                        _logManager.Debug("User info:" + Environment.NewLine + user.ToJson());

                        if (dbUser == null)
                        {
                            dbUser = _prouDatabaseManager.GetByField<User>(u => u.Name.ToLower() == user.Email.ToLower());

                        }

                        if (dbUser == null)
                        {
                            // With AutoAddUser set, the unknown user is created outright;
                            // otherwise the user's group SIDs go through ValidateGroups.
                            if (settings.AutoAddUser)
                            {
                                dbUser = _userManager.CreateUser(null, user, false);
                            }
                            else
                            {
                                if (!ValidateGroups(user.GroupSids))
                                {
                                    throw new UserAccessDeniedException("This user is not in an authorized group.");
                                }
                            }
                        }

                    }
                    // Caches the user and the raw SAML attributes as JSON on the record, saved
                    // with it at the end of Create.
                    if (dbUser != null)
                    {
                        dbUser.Tags["saml-user-cache"] = user.ToJson();
                        dbUser.Tags["saml-claims-cache"] = samlAttributes.ToJson();
                    }
                }


                // Final gate for all credential types, including ones that are neither Windows nor
                // SAML, which rely only on the two name lookups above.
                if (dbUser == null) throw new UserAccessDeniedException("The user name or password is incorrect (DBU2).");

                // The session keeps the database user's ID and name plus the original credentials,
                // which the indexers later hand back.
                var session = new Session(userHostAddress, userAgent, dbUser.Id, dbUser.Name, credentials);

                var sessionPermissions = new List<string>();

                // Every user gets the default permission set unless a service account is
                // configured; then the role manager's permissions under the '*' key replace it
                // entirely rather than adding to it.
                var userPermissions = Public.Utility.Roles.Get.DefaultUserPermissions;
                if (_roleManager.ServiceAccount != null)  // only bother if there are other roles other than the default
                {
                    var rolePermissions = _roleManager.GetConfigurationPermissions(dbUser.Id);
                    userPermissions = rolePermissions["*"].ToList();
                }

                sessionPermissions.AddRange(userPermissions);

                _logManager.Debug("About to add session");
                // The mapper is registered before the session enters the table, so if it throws,
                // nothing is cached.
                _profileUnityUserMapper.Add(session, dbUser, sessionPermissions, credentials);

                _logManager.Debug("About to add cred cache");
                // Dictionary.Add throws on a duplicate key, so this relies on each new Session
                // having a fresh Id.
                _cachedCredentials.Add(session.Id, session);

                // Expiry is local time now plus the configured timeout, e.g. a 20-minute timeout
                // at 10:00 gives 10:20; ExtendExpiration moves it forward the same way.
                session.ExpireOn = DateTime.Now.AddMinutes(WebSessionTimeoutInMinutes);
                // This subscription is what lets a session that expires on its own leave the table
                // and release its entity locks through SessionOnExpire.
                session.OnExpire += SessionOnExpire;

                // Handlers run inside the table lock, on the caller's thread.
                OnCreate?.Invoke(this, new SessionArgs(session));

                _logManager.Info($"Session Created:: [" +
                                 $"ID: {session.Id}, " +
                                 $"User: {dbUser.Name}, " +
                                 $"Address: {session.UserHostAddress}]");

                // Add a login to the users event stream
                dbUser.LogUser(new UserLog
                {
                    DateLogin = DateTime.UtcNow,
                    Ip = session.UserHostAddress,
                    SessionId = session.Id
                });
                // Keeps at most ten entries by dropping from the front: with twelve entries, the
                // first two are removed.
                while (dbUser.UserLogs.Count > 10)
                {
                    dbUser.UserLogs.RemoveAt(0);
                }
                // Persists the new login entry and any cache tags set above.
                _prouDatabaseManager.Save<User>(dbUser, dbUser.Id);

                return session;
            }
        }

        /// <summary>
        /// Removing the entry before disposing means SessionOnExpire, if the disposal triggers it,
        /// finds nothing left to remove, and Dictionary.Remove just returns false. An unknown ID is
        /// only logged.
        /// </summary>
        public void Expire(Guid sessionId)
        {
            lock (_cachedCredentials)
            {
                if (!_cachedCredentials.ContainsKey(sessionId))
                {
                    _logManager.Debug("cachedCredentials did not contain sessionId");
                    return;
                }


                var session = _cachedCredentials[sessionId];

                _cachedCredentials.Remove(sessionId);
                // A session already being disposed is only dropped from the table, not disposed a
                // second time.
                if (session.Disposing) return;
                session.Dispose();

                _logManager.Debug("session expire, session disposed");
            }
        }

        /// <summary>
        /// Sliding expiry: each call restarts the full timeout from now, and unknown IDs are
        /// ignored without error.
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
        /// Read from settings on each call rather than stored, so every Create and ExtendExpiration
        /// uses the current value.
        /// </summary>
        public uint WebSessionTimeoutInMinutes => _webProuSettings.WebSessionTimeoutInMinutes;

        /// <summary>
        /// Both indexers throw for an unknown ID, and this one also for a malformed string, rather
        /// than returning null.
        /// </summary>
        public ICredentials this[string sessionId]
        {
            get
            {
                lock (_cachedCredentials)
                {
                    return _cachedCredentials[Guid.Parse(sessionId)].Credentials;
                }
            }
        }

        public ICredentials this[Guid sessionId]
        {
            get
            {
                lock (_cachedCredentials)
                {
                    return _cachedCredentials[sessionId].Credentials;
                }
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
        /// Parses before taking the lock; the Guid overload does the locked work.
        /// </summary>
        public void UpdatePassword(string sessionId, SecureString newPassword)
        {
            var id = Guid.Parse(sessionId);
            UpdatePassword(id, newPassword);
        }

        public void UpdatePassword(Guid sessionId, SecureString newPassword)
        {
            lock (_cachedCredentials)
            {
                // Only credentials implementing ILocalCredentials can change their password; any
                // other kind raises CanOnlyUpdateLocalCredentialsException.
                var localCredentials = _cachedCredentials[sessionId].Credentials as ILocalCredentials;
                if (localCredentials == null)
                {
                    throw new CanOnlyUpdateLocalCredentialsException();
                }

                localCredentials.UpdatePassword(newPassword);
            }
        }

        /// <summary>
        /// Handler attached in Create for a session's own expiry; the removal below does nothing
        /// when Expire already took the entry out.
        /// </summary>
        private void SessionOnExpire(object sender, EventArgs args)
        {
            var session = (Session)sender;

            _cachedCredentials.Remove(session.Id);

            // Failures to remove the user's locks are logged and swallowed, so the expiry log
            // entry and the OnExpire event still happen.
            try
            {
                _entityLockManager.RemoveAllLocalByUser(session.UserId);
            }
            catch (Exception)
            {
                _logManager.Info($"An exception occurred attempting to remove configuration locks; manual intervention may be required.");
            }

            _logManager.Info($"Session Expired:: [" +
                             $"ID: {session.Id}, " +
                             $"User: {session.Credentials.Username}, " +
                             $"Address: {session.UserHostAddress}]");

            // Raised after the entry is gone, so handlers no longer find the session in the table.
            OnExpire?.Invoke(this, new SessionArgs(session));
        }

        /// <summary>
        /// Accepts a user whose group dictionary shares a key or a value with the enabled group
        /// entities, or holds any value matching RegexUtility.DomainAdminSid. It never returns
        /// false: no match, a null dictionary or any exception (which is logged) all end in
        /// UnauthorizedAccessException.
        /// </summary>
        private bool ValidateGroups(IDictionary<string, string> groupSids)
        {
            try {
                // Each enabled group is identified by its 'sid' tag when present, otherwise by its
                // lowercased name. Select is deferred, so this sequence is evaluated again at each
                // use below.
                var validGroups = _userManager.GetAll(expression:
                    u => u.Type == UserType.Group && !u.Disabled).Select(g =>
                        g.Tags != null && g.Tags.ContainsKey("sid") ? g.Tags["sid"] : g.Name.ToLower());

                var userGroups = groupSids;

                _logManager.Debug($"validGroups is null {validGroups == null}");
                _logManager.Debug($"userGroups is null {userGroups == null}");

                if (userGroups != null)
                {
                    // Builds the group listings only when debug logging is on, since doing so
                    // walks both collections.
                    if (_logManager.LogLevel.HasFlag(ProfileUnity.Public.Enums.LogLevel.Debug_MessagesOnly))
                    {
                        var groups = "";
                        userGroups.ForEach(x => { groups += "[" + x.Key + "|" + x.Value + "]," ; });
                        _logManager.Debug("User Groups: " + groups);
                        var valids = "";
                        validGroups.ForEach(x => valids += "[" + x + "]");
                        _logManager.Debug("Valid Groups: " + valids);
                    }

                    // ReSharper disable once StringLiteralTypo
                    var direct = userGroups.Keys.Intersect(validGroups, StringComparer.OrdinalIgnoreCase).Any();
                    // Keys and values are both compared against the same list, ignoring case, so a
                    // group entity's identifier may match either side of the user's dictionary.
                    if (direct) return true;

                    // By SID also if available
                    var bySid = userGroups.Values.Intersect(validGroups, StringComparer.OrdinalIgnoreCase).Any();
                    if (bySid) return true;

                    // Accept a user holding a matching domain SID
                    var userDomainSid = userGroups.Values.FirstOrDefault(x => x.Matches(RegexUtility.DomainAdminSid));
                    // A value matching the pattern is enough on its own, even with no group entity
                    // configured.
                    var isUserDomainSid = userDomainSid != null;

                    if (isUserDomainSid)
                    {
                        return true;
                    }
                } else
                {
                    _logManager.Debug("No user groups found.");
                }
            } catch(Exception e)
            {
                _logManager.Error(e, "Valid Grp");
            }
            // Reached on no match, on null groups or after a caught exception.
            throw new UnauthorizedAccessException("User does not belong to an authorized group.");


        }
    }
}
