/*
 * Credentials identified by a username alone. The constructor stores the name,
 * GetUserPrincipalName returns it unchanged, and SetUserTag is the only way UserTag gets a value.
 */
using System.Security;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.WindowsManagement.Security.Credentials
{
    public class SamlCredentials : ISamlCredentials
    {
        public SamlCredentials(string username)
        {
            Username = username;
        }

        public SecureString Password { get; }
        public string Username { get; }

        public void SetUserTag(IUser user)
        {
            UserTag = user;
        }

        public IUser UserTag { get; private set; }

        public string GetUserPrincipalName()
        {
            return Username;
        }
    }
}
