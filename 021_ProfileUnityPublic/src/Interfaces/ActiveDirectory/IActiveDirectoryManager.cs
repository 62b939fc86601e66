/*
 * Contract for an Active Directory manager, generic over Active Directory settings. It creates
 * groups and organizational units, and looks up groups, computers, domain controllers, OUs, users
 * and objects by name, distinguished name, username or SID. It also searches by pattern, returns
 * the AD tree as nested nodes, and reads or uploads a user's image as bytes.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.ActiveDirectory
{
    public interface IActiveDirectoryManager : IProuManager<IActiveDirectoryProuSettings>
    {
        void CreateGroup(string groupName, string ouName);
        void CreateOrganizationalUnit(string ouName);
        void CreateOrganizationalUnitByDistinguishedName(string ouName);

        IAdNode<IAdObject> GetAdTree();
        IList<IGroup> GetAllGroups(string pattern = null);
        IList<IComputer> GetComputers();
        IList<IDomainController> GetDomainControllers();
        IGroup GetGroup(string groupName);
        IOu GetOrganizationalUnitByDistinguishedName(string ouName);
        IOu GetOrganizationalUnitByName(string ouName);
        IList<IOu> GetOrganizationalUnits();
        IUser GetUserByDistinquishedName(string distinguishedName);
        IUser GetUserByUsername(string username);
        byte[] GetUserImage(string username);
        IList<IUser> GetUsers();
        /// <summary>
        /// Group memberships for the given Windows credentials come back as a string-to-string map.
        /// </summary>
        IDictionary<string,string> GetUserGroups(IWindowsCredentials windowsCredentials);
        IList<IUser> GetUsersFromGroup(string groupName, bool recursively = false);

        IAdObject GetObjectBySid(string sid);
        IList<IAdObject> SearchAdObjects(string pattern);

        void UploadUserImage(string username, byte[] userImage, bool clearImage);
    }
}
