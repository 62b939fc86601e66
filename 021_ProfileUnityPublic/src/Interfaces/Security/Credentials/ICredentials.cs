/*
 * Credential hierarchy: every credential has a Username, a SecureString Password and a way to get
 * a user principal name. Directory credentials add an IUser tag, local credentials can change
 * their password, and Windows credentials add a Domain and a helper that splits one string into
 * username and domain.
 */
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.HeartBeat;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Security.Credentials
{
    public interface ICredentials
    {
        string Username { get;  }
        SecureString Password { get; }
        string GetUserPrincipalName();
    }
    public interface IDirectoryCredentials : ICredentials
    {
        /// <summary>
        /// UserTag has no setter, so SetUserTag is the only way to change it through this
        /// interface.
        /// </summary>
        IUser UserTag { get;  }
        void SetUserTag(IUser user);
    }

    public interface ILocalCredentials : ICredentials
    {
        void UpdatePassword(SecureString newPassword);
    }

    public interface IWindowsCredentials : IDirectoryCredentials
    {
        string Domain { get; }
        void ParseDomainAndUser(string stringToParse, out string username, out string domain);
    }

    /// <summary>
    /// Credentials of a SAML sign-in: a username and the resolved directory user.
    /// </summary>
    public interface ISamlCredentials : IDirectoryCredentials
    {
    }
}
