/*
 * Queries and edits Active Directory: users, groups, computers, organizational units, domain
 * controllers, domains, user images and a full tree. Most calls take a domain and an
 * IWindowsCredentials used for impersonation. GetUserByEmail, GetMembers, GetObjectBySid,
 * GetDomains and ClearAdCache take no credentials. StartTLS takes a raw username and password
 * instead.
 */
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;
using ICredentials = ProfileUnity.Public.Interfaces.Security.Credentials.ICredentials;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    public interface IActiveDirectoryManager : IProuManager<IActiveDirectoryProuSettings>
    {

        void CreateGroup(string groupName, string ouName, string domain, IWindowsCredentials impersonationCreds);

        IList<IGroup> GetAllGroups(string pattern, bool includeNetBios, string domain, bool useCache,
            IWindowsCredentials impersonationCreds);

        IGroup GetGroup(string groupName, string domain, IWindowsCredentials impersonationCreds);

        IList<IComputer> GetComputers(string pattern, string domain, IWindowsCredentials impersonationCreds);

        IList<IDomainController> GetDomainControllers(IWindowsCredentials impersonationCreds);

        DomainEnumerationResult GetDomains(bool getForestChildren);

        /// <summary>
        /// Creates an organizational unit from a distinguished name, the same form that
        /// GetOrganizationalUnitByDistinguishedName accepts.
        /// </summary>
        void CreateOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds);

        /// <summary>
        /// Lookup by name and lookup by distinguished name are separate methods, so pass the form
        /// that matches.
        /// </summary>
        IOu GetOrganizationalUnitByDistinguishedName(string ouName, string domain, IWindowsCredentials impersonationCreds);

        IOu GetOrganizationalUnitByName(string ouName, string domain, IWindowsCredentials impersonationCreds);

        IList<IOu> GetOrganizationalUnits(string pattern, string domain, IWindowsCredentials impersonationCreds);

        /// <summary>
        /// Looks up the user described by userCreds while running as impersonationCreds.
        /// </summary>
        IUser GetUser(IWindowsCredentials userCreds, IWindowsCredentials impersonationCreds);

        IUser GetUserByEmail(string email, bool getUserGroups, string domain);

        IUser GetUserByUsername(string username, string domain, bool getUserGroups,
            IWindowsCredentials impersonationCreds);

        /// <summary>
        /// Returns the image as raw bytes.
        /// </summary>
        byte[] GetUserImage(string username, string domain, IWindowsCredentials impersonationCreds);

        IList<IUser> GetUsers(string pattern, string domain, IWindowsCredentials impersonationCreds);

        IList<IUser> GetUsersFromGroup(string groupName, bool recursively, string domain, IWindowsCredentials impersonationCreds);

        void UploadUserImage(string username, string domain, byte[] userImage, bool clearImage,
            IWindowsCredentials impersonationCreds);

        /// <summary>
        /// Results come back split into two out lists, users and groups.
        /// </summary>
        void GetMembers(string groupName, string domain, out IList<IUser> users, out IList<IGroup> groups);

        IDirectoryObject GetObjectBySid(string sid);

        /// <summary>
        /// Returns the root node; descend through Children to walk the tree.
        /// </summary>
        IDirectoryNode<IDirectoryObject> GetAdTree(string domain, IWindowsCredentials impersonationCreds);

        IList<IDirectoryObject> SearchAdObjects(string pattern, string domain, IWindowsCredentials impersonationCreds);

        void ClearAdCache();

        /// <summary>
        /// Takes a username, a SecureString password, a domain and an LDAP port rather than
        /// IWindowsCredentials, and returns a bool.
        /// </summary>
        bool StartTLS(string username, System.Security.SecureString password, string domain, int ldapPort,
            bool authtypeIsNegotiate);
    }
}
