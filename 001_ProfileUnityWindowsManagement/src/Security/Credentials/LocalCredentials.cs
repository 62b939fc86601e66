using System.Security;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.WindowsManagement.Security.Credentials
{
    /// <summary>
    /// Credentials of a console user kept in the database; the name is the principal name.
    /// </summary>
    public class LocalCredentials : ILocalCredentials
    {
        public LocalCredentials(string username, SecureString password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public SecureString Password { get; private set; }

        public string GetUserPrincipalName()
        {
            return Username;
        }

        public void UpdatePassword(SecureString newPassword)
        {
            Password = newPassword;
        }
    }
}
