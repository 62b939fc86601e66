/*
 * Gives callers one directory manager that can run its queries either in this process or in the
 * helper process, chosen again on every call. Both managers are built once in the constructor from
 * the same dependencies. Every directory operation goes through Manager to whichever one the
 * setting selects at that moment. Settings and ClearAdCache bypass that choice and always use the
 * in-process manager. Callers therefore need no call order, and the setting can flip between two
 * calls.
 */
using System.Collections.Generic;
using System.Security;
using ProfileUnity.ActiveDirectory;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.WindowsManagement.ActiveDirectory
{
    /// <summary>
    /// Runs directory queries in this process, or in the directory helper process when the app
    /// setting RunGroupADQueriesOutOfProcess is true (ADOoPMaxTries, ADOoPTryTimeoutMs and
    /// ADOoPWaitBetweenTriesMs tune the helper's retries). The settings and the cache always
    /// belong to the in-process manager.
    /// </summary>
    public class ProcessAwareActiveDirectoryManager : IActiveDirectoryManager, IProuManager<IActiveDirectoryProuSettings>
    {
        /// <summary>
        /// Built even when every query goes out of process, because Settings and ClearAdCache read
        /// it directly.
        /// </summary>
        private readonly InProcessActiveDirectoryManager _inProcess;
        /// <summary>
        /// Built even while the out-of-process setting is false, so switching the setting on needs
        /// no new instance.
        /// </summary>
        private readonly OutOfProcessActiveDirectoryManager _outOfProcess;

        /// <summary>
        /// Both managers get the same four dependencies, so either one sees the same settings
        /// objects and impersonation factory.
        /// </summary>
        public ProcessAwareActiveDirectoryManager(ILogManager logManager, IImpersonationFactory impersonationFactory,
            IActiveDirectoryProuSettings activeDirectoryProuSettings, IWebProuSettings webProuSettings)
        {
            _inProcess = new InProcessActiveDirectoryManager(logManager, impersonationFactory, activeDirectoryProuSettings, webProuSettings);
            // The three retry values are read only here, once per instance (defaults 5 tries,
            // 10000 ms per try, 500 ms between tries). Unlike the out-of-process switch, later
            // changes to them are not picked up by this instance.
            _outOfProcess = new OutOfProcessActiveDirectoryManager(logManager, impersonationFactory, activeDirectoryProuSettings, webProuSettings,
                AppConfigUtility.Get("ADOoPMaxTries", 5),
                AppConfigUtility.Get("ADOoPTryTimeoutMs", 10000),
                AppConfigUtility.Get("ADOoPWaitBetweenTriesMs", 500));
        }

        /// <summary>
        /// Read through AppConfigUtility on every access rather than stored, so each forwarded call
        /// makes its own choice. With the setting absent, the default false keeps queries in
        /// process.
        /// </summary>
        private IActiveDirectoryManager Manager => AppConfigUtility.Get("RunGroupADQueriesOutOfProcess", false) ? _outOfProcess : _inProcess;

        /// <summary>
        /// Settings come from the in-process manager even while queries run out of process.
        /// </summary>
        public IActiveDirectoryProuSettings Settings => _inProcess.Settings;

        public void CreateGroup(string groupName, string ouName, string domain, IWindowsCredentials impersonationCreds) => Manager.CreateGroup(groupName, ouName, domain, impersonationCreds);

        public IList<IGroup> GetAllGroups(string pattern, bool includeNetBios, string domain, bool useCache, IWindowsCredentials impersonationCreds) => Manager.GetAllGroups(pattern, includeNetBios, domain, useCache, impersonationCreds);

        public IGroup GetGroup(string groupName, string domain, IWindowsCredentials impersonationCreds) => Manager.GetGroup(groupName, domain, impersonationCreds);

        public IList<IComputer> GetComputers(string pattern, string domain, IWindowsCredentials impersonationCreds) => Manager.GetComputers(pattern, domain, impersonationCreds);

        public IList<IDomainController> GetDomainControllers(IWindowsCredentials impersonationCreds) => Manager.GetDomainControllers(impersonationCreds);

        /// <summary>
        /// GetDomains, GetUserByEmail, GetMembers and GetObjectBySid take no impersonation
        /// credentials and pass none to the selected manager.
        /// </summary>
        public DomainEnumerationResult GetDomains(bool getForestChildren) => Manager.GetDomains(getForestChildren);

        public void CreateOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds) => Manager.CreateOrganizationalUnitByDistinguishedName(ouName, domain, impersonationCreds);

        public IOu GetOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds) => Manager.GetOrganizationalUnitByDistinguishedName(ouName, domain, impersonationCreds);

        public IOu GetOrganizationalUnitByName(string ouName, string domain, IWindowsCredentials impersonationCreds) => Manager.GetOrganizationalUnitByName(ouName, domain, impersonationCreds);

        public IList<IOu> GetOrganizationalUnits(string pattern, string domain, IWindowsCredentials impersonationCreds) => Manager.GetOrganizationalUnits(pattern, domain, impersonationCreds);

        public IUser GetUser(IWindowsCredentials userCreds, IWindowsCredentials impersonationCreds) => Manager.GetUser(userCreds, impersonationCreds);

        public IUser GetUserByEmail(string email, bool getUserGroups, string domain) => Manager.GetUserByEmail(email, getUserGroups, domain);

        public IUser GetUserByUsername(string username, string domain, bool getUserGroups, IWindowsCredentials impersonationCreds) => Manager.GetUserByUsername(username, domain, getUserGroups, impersonationCreds);

        public byte[] GetUserImage(string username, string domain, IWindowsCredentials impersonationCreds) => Manager.GetUserImage(username, domain, impersonationCreds);

        public IList<IUser> GetUsers(string pattern, string domain, IWindowsCredentials impersonationCreds) => Manager.GetUsers(pattern, domain, impersonationCreds);

        public IList<IUser> GetUsersFromGroup(string groupName, bool recursively, string domain, IWindowsCredentials impersonationCreds) => Manager.GetUsersFromGroup(groupName, recursively, domain, impersonationCreds);

        public void UploadUserImage(string username, string domain, byte[] userImage, bool clearImage, IWindowsCredentials impersonationCreds) => Manager.UploadUserImage(username, domain, userImage, clearImage, impersonationCreds);

        /// <summary>
        /// Both out lists are filled by the selected manager and passed back unchanged.
        /// </summary>
        public void GetMembers(string groupName, string domain, out IList<IUser> users, out IList<IGroup> groups) => Manager.GetMembers(groupName, domain, out users, out groups);

        public IDirectoryObject GetObjectBySid(string sid) => Manager.GetObjectBySid(sid);

        public IDirectoryNode<IDirectoryObject> GetAdTree(string domain, IWindowsCredentials impersonationCreds) => Manager.GetAdTree(domain, impersonationCreds);

        public IList<IDirectoryObject> SearchAdObjects(string pattern, string domain, IWindowsCredentials impersonationCreds) => Manager.SearchAdObjects(pattern, domain, impersonationCreds);

        /// <summary>
        /// Clears only the in-process manager's cache, whichever manager the setting currently
        /// selects for queries.
        /// </summary>
        public void ClearAdCache() => _inProcess.ClearAdCache();

        /// <summary>
        /// Follows the out-of-process setting like the queries; the SecureString password is handed
        /// on as is.
        /// </summary>
        public bool StartTLS(string username, SecureString password, string domain, int ldapPort, bool authtypeIsNegotiate) => Manager.StartTLS(username, password, domain, ldapPort, authtypeIsNegotiate);
    }
}
