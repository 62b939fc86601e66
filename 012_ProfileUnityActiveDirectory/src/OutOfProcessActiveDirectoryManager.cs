/*
 * Implements the Active Directory manager interface by handing each operation to an external
 * process instead of querying the directory in this process. Each public method builds a command
 * line from a verb, the shared settings arguments from CommonArgs, and its own quoted arguments,
 * escaped where they are free text. It then passes that line to ProcessUtil.RetryProcess together
 * with the configured try count, per-try timeout, wait between tries, a debug-log delegate,
 * optional impersonation credentials and a default value, and gets back a value of the requested
 * type. Credentials sent as arguments are first joined into one string and AES-encrypted. Settings
 * and ClearAdCache throw NotSupportedException.
 */
#region

using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Security;
using System.Text.RegularExpressions;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Extensions;
using ProfileUnity.ActiveDirectory.Internal;
using DomainController = ProfileUnity.ActiveDirectory.Internal.DomainController;
using Group = ProfileUnity.Public.Entities.Directory.Group;
#endregion

namespace ProfileUnity.ActiveDirectory
{
    public class OutOfProcessActiveDirectoryManager : IActiveDirectoryManager, IProuManager<IActiveDirectoryProuSettings>
    {
        private readonly ILogManager _logManager;
        private readonly IImpersonationFactory _impersonationFactory;
        private readonly IActiveDirectoryProuSettings _activeDirectoryProuSettings;
        private readonly IWebProuSettings _webProuSettings;
        /// <summary>
        /// Set once in the constructor; ProcessUtil receives only this delegate and logs through
        /// the log manager's Debug level.
        /// </summary>
        private Action<string> _log;

        /// <summary>
        /// The try count, per-try timeout and wait between tries are not used here; RetryProcess
        /// forwards all three unchanged to ProcessUtil.
        /// </summary>
        private readonly int _aDOoPMaxTries;
        private readonly int _aDOoPTryTimeoutMs;
        private readonly int _aDOoPWaitBetweenTriesMs;
        /// <summary>
        /// Both legacy flags reach the external process only as the last two values of CommonArgs.
        /// </summary>
        private readonly bool _useLegacyLogonUserSearchOrder;
        private readonly bool _useLegacyGroupResolution;

        public OutOfProcessActiveDirectoryManager(ILogManager logManager, IImpersonationFactory impersonationFactory,
            IActiveDirectoryProuSettings activeDirectoryProuSettings, IWebProuSettings webProuSettings, 
            int aDOoPMaxTries, int aDOoPTryTimeoutMs, int aDOoPWaitBetweenTriesMs, bool useLegacyLogonUserSearchOrder = false, bool useLegacyGroupResolution = false)
        {
            _logManager = logManager;
            _impersonationFactory = impersonationFactory;
            _activeDirectoryProuSettings = activeDirectoryProuSettings;
            _webProuSettings = webProuSettings;
            _log = delegate (string s) { _logManager.Debug(s); };

            _aDOoPMaxTries = aDOoPMaxTries;
            _aDOoPTryTimeoutMs = aDOoPTryTimeoutMs;
            _aDOoPWaitBetweenTriesMs = aDOoPWaitBetweenTriesMs;
            _useLegacyLogonUserSearchOrder = useLegacyLogonUserSearchOrder;
            _useLegacyGroupResolution = useLegacyGroupResolution;
        }

        /// <summary>
        /// Settings is part of IProuManager but is not available here, so reading it throws.
        /// </summary>
        public IActiveDirectoryProuSettings Settings => throw new NotSupportedException();

        public void CreateGroup(string groupName, string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            // The result type is object and the return value is discarded. Each argument is
            // escaped and then wrapped in double quotes.
            RetryProcess<object>($"CreateGroup {CommonArgs()} \"{EscapeArg(groupName)}\" \"{EscapeArg(ouName)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IList<IGroup> GetAllGroups(string pattern, bool includeNetBios, string domain, bool useCache, IWindowsCredentials impersonationCreds)
        {
            // Booleans interpolate as True or False. An empty list is passed as the default, but
            // the null-conditional still yields null if RetryProcess returns null. Cast converts
            // the concrete Group items to IGroup.
            List<Group> groups = RetryProcess<List<Group>>($"GetAllGroups {CommonArgs()} \"{EscapeArg(pattern)}\" \"{includeNetBios}\" \"{EscapeArg(domain)}\" \"{useCache}\"",impersonationCreds, new List<Group>());
            return groups?.Cast<IGroup>().ToList();
        }
        public IGroup GetGroup(string groupName, string domain, IWindowsCredentials impersonationCreds)
        {
            return RetryProcess<Group>($"GetGroup {CommonArgs()} \"{EscapeArg(groupName)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IList<IComputer> GetComputers(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            // Unlike the other list methods, this one requests List<IComputer> directly, so Cast
            // only copies the list.
            List<IComputer> computers =
                RetryProcess<List<IComputer>>($"GetComputers {CommonArgs()} \"{EscapeArg(pattern)}\" \"{EscapeArg(domain)}\"",impersonationCreds, new List<IComputer>());
            return computers?.Cast<IComputer>().ToList();
        }
        public IList<IDomainController> GetDomainControllers(IWindowsCredentials impersonationCreds)
        {
            List<DomainController> domainControllers =
                RetryProcess<List<DomainController>>($"GetDomainControllers {CommonArgs()}",impersonationCreds, new List<DomainController>());
            return domainControllers?.Cast<IDomainController>().ToList();
        }
        public DomainEnumerationResult GetDomains(bool getForestChildren)
        {
            // No impersonation credentials are passed. The default result has Complete set to
            // false.
            return RetryProcess<DomainEnumerationResult>($"GetDomains {CommonArgs()} \"{getForestChildren}\"", null, new DomainEnumerationResult { Complete = false });
        }
        public void CreateOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            RetryProcess<object>($"CreateOrganizationalUnitByDistinguishedName {CommonArgs()} \"{EscapeArg(ouName)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IOu GetOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            return RetryProcess<Ou>($"GetOrganizationalUnitByDistinguishedName {CommonArgs()} \"{EscapeArg(ouName)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IOu GetOrganizationalUnitByName(string ouName, string domain, IWindowsCredentials impersonationCreds)
        {
            return RetryProcess<Ou>($"GetOrganizationalUnitByName {CommonArgs()} \"{EscapeArg(ouName)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IList<IOu> GetOrganizationalUnits(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            var ous = RetryProcess<List<Ou>>($"GetOrganizationalUnits {CommonArgs()} \"{EscapeArg(pattern)}\" \"{EscapeArg(domain)}\"",impersonationCreds, new List<Ou>());
            return ous?.Cast<IOu>().ToList();
        }

        public IUser GetUser(IWindowsCredentials userCreds, IWindowsCredentials impersonationCreds)
        {
            // With null credentials, Encrypt returns an empty string and the argument becomes two
            // bare quotes. The encrypted text is not passed through EscapeArg.
            string encryptedUserCredentials = Encrypt(userCreds);
            return RetryProcess<User>($"GetUser {CommonArgs()} \"{encryptedUserCredentials}\"",impersonationCreds);
        }
        public IUser GetUserByEmail(string email, bool getUserGroups, string domain)
        {
            // No default is given, so the fallback is default(T), which is null for User. No
            // impersonation credentials are used.
            return RetryProcess<User>($"GetUserByEmail {CommonArgs()} \"{EscapeArg(email)}\" \"{getUserGroups}\" \"{EscapeArg(domain)}\"", null);
        }
        public IUser GetUserByUsername(string username, string domain, bool getUserGroups, IWindowsCredentials impersonationCreds)
        {
            return RetryProcess<User>($"GetUserByUsername {CommonArgs()} \"{EscapeArg(username)}\" \"{EscapeArg(domain)}\" \"{getUserGroups}\"",impersonationCreds);
        }
        public byte[] GetUserImage(string username, string domain, IWindowsCredentials impersonationCreds)
        {
            string image = RetryProcess<string>($"GetUserImage {CommonArgs()} \"{EscapeArg(username)}\" \"{EscapeArg(domain)}\"",impersonationCreds);
            // The image comes back as a Base64 string and is decoded here; a null result stays
            // null.
            return image != null ? Convert.FromBase64String(image) : null;
        }
        public IList<IUser> GetUsers(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            List<User> users = RetryProcess<List<User>>($"GetUsers {CommonArgs()} \"{EscapeArg(pattern)}\" \"{EscapeArg(domain)}\"",impersonationCreds, new List<User>());
            return users?.Cast<IUser>().ToList();
        }
        public IList<IUser> GetUsersFromGroup(string groupName, bool recursively, string domain, IWindowsCredentials impersonationCreds)
        {
            List<User> users = RetryProcess<List<User>>($"GetUsersFromGroup {CommonArgs()} \"{EscapeArg(groupName)}\" \"{recursively}\" \"{EscapeArg(domain)}\"",impersonationCreds, new List<User>());
            return users?.Cast<IUser>().ToList();
        }
        public void UploadUserImage(string username, string domain, byte[] userImage, bool clearImage, IWindowsCredentials impersonationCreds)
        {
            // Base64 text contains no quotes or backslashes, so it needs no escaping. A null image
            // interpolates as an empty value between the quotes.
            string image = userImage == null ? null : Convert.ToBase64String(userImage);
            // The List<Group> result is discarded; only the side effect matters.
            RetryProcess<List<Group>>($"UploadUserImage {CommonArgs()} \"{EscapeArg(username)}\" \"{EscapeArg(domain)}\" \"{image}\" \"{clearImage}\"",impersonationCreds, new List<Group>());
        }
        public void GetMembers(string groupName, string domain, out IList<IUser> users, out IList<IGroup> groups)
        {
            UsersAndGroups usersAndGroups =
                RetryProcess<UsersAndGroups>($"GetMembers {CommonArgs()} \"{EscapeArg(groupName)}\" \"{EscapeArg(domain)}\"",null);
            // Both out lists are always non-null. Each is empty when the whole result, or that
            // part of it, is null.
            users = usersAndGroups?.Users?.Cast<IUser>().ToList() ?? new List<IUser>();
            groups = usersAndGroups?.Groups?.Cast<IGroup>().ToList() ?? new List<IGroup>();
        }
        public IDirectoryObject GetObjectBySid(string sid)
        {
            // The SID lookup runs without impersonation credentials.
            return RetryProcess<DirectoryObject>($"GetObjectBySid {CommonArgs()} \"{EscapeArg(sid)}\"", null);
        }
        public IDirectoryNode<IDirectoryObject> GetAdTree(string domain, IWindowsCredentials impersonationCreds)
        {
            return RetryProcess<DirectoryNode>($"GetAdTree {CommonArgs()} \"{EscapeArg(domain)}\"",impersonationCreds);
        }
        public IList<IDirectoryObject> SearchAdObjects(string pattern, string domain, IWindowsCredentials impersonationCreds)
        {
            List<DirectoryObject> directoryObjects =
                RetryProcess<List<DirectoryObject>>($"SearchAdObjects {CommonArgs()} \"{EscapeArg(pattern)}\" \"{EscapeArg(domain)}\"",impersonationCreds, new List<DirectoryObject>());
            return directoryObjects?.Cast<IDirectoryObject>().ToList();
        }

        public void ClearAdCache()
        {
            throw new NotSupportedException();
        }

        public bool StartTLS(string username, SecureString password, string domain, int ldapPort, bool authtypeIsNegotiate)
        {
            // The username, password and domain are encrypted as one token. A null username gives
            // an empty token.
            var creds = Encrypt(username, password, domain);
            // Returns false as the default value.
            return RetryProcess<bool>($"StartTLS {CommonArgs()} \"{creds}\" \"{ldapPort}\" \"{authtypeIsNegotiate}\"", null, false);
        }

        private string CommonArgs()
        {
            // Produces seven quoted values, each followed by a space, in a fixed order: domain,
            // page size, size limit, gov mode, searchable domains, legacy logon flag and legacy
            // group flag. The trailing space lets callers append their own arguments directly. The
            // domain names are not escaped. Only enabled searchable domains are joined, with " |"
            // between them. For example, enabled a and b plus a disabled c give "a |b".
            var args = string.Empty +
                       "\"" + _activeDirectoryProuSettings.Domain + "\" " +
                       $"\"{_activeDirectoryProuSettings.PageSize}\" " +
                       $"\"{_activeDirectoryProuSettings.SizeLimit}\" " +
                       $"\"{_webProuSettings.GovMode}\" " +
                       "\"" + string.Join(" |", _activeDirectoryProuSettings.SearchableDomains.Where(d => !d.Disabled).Select(d => d.Name).ToList()) + "\" " +
                       $"\"{_useLegacyLogonUserSearchOrder}\" " +
                       $"\"{_useLegacyGroupResolution}\" "
                ;
            return args;
        }

        private static string EscapeArg(string value)
        {
            // Null or empty input is returned unchanged; interpolating null later yields an empty
            // quoted value.
            if (string.IsNullOrEmpty(value)) { return value; }
            // Follows Windows command-line quoting: backslashes before a quote are doubled and the
            // quote itself is escaped. For example, a\"b becomes a\\\"b.
            var escaped = Regex.Replace(value, "(\\\\*)\"", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            // Trailing backslashes are doubled so they do not escape the closing quote that
            // callers add. For example, dir\ becomes dir\\.
            return Regex.Replace(escaped, "(\\\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
        }

        static private string Encrypt(IWindowsCredentials credentials)
        {
            if (credentials == null) { return ""; }
            // Joins the username, plain-text password and domain with the ||-|| separator, then
            // applies the AesEncrypt extension. Null credentials give an empty string.
            return ( $"{credentials.Username}||-||{credentials.Password.ToNormalString()}||-||{credentials.Domain}" ).AesEncrypt();
        }

        static private string Encrypt(string username, SecureString password, string domain)
        {
            if (username == null) { return ""; }
            // NetworkCredential is used only to read the SecureString as plain text before it is
            // joined and encrypted.
            return ( $"{username}||-||{new NetworkCredential(string.Empty, password).Password}||-||{domain}" ).AesEncrypt();
        }

        private T RetryProcess<T>(string args, IWindowsCredentials impersonationCreds, T defaultValue = default(T))
        {
            // Every public operation funnels through here, so the retry limits, the logging
            // delegate and the impersonation factory are applied in one place.
            return ProcessUtil.RetryProcess(_aDOoPMaxTries, _aDOoPTryTimeoutMs, _aDOoPWaitBetweenTriesMs, _log, args, impersonationCreds, _impersonationFactory, defaultValue);
        }
    }
}
