/*
 * Credential validation, generic over the credential type: a service builds credentials from a
 * username and either a plain or SecureString password, then checks them with ValidateCredentials.
 * The local-account variant also reports whether a user is disabled.
 */
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System.DirectoryServices.ActiveDirectory;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Security.Authentication
{
    public interface ICredentialValidationService<TCredentials> where TCredentials : ICredentials
    {
        /// <summary>
        /// The two GetCredentials overloads differ only in the password type, so a caller holding a
        /// SecureString never has to turn it into a plain string.
        /// </summary>
        TCredentials GetCredentials(string username, string password);
        TCredentials GetCredentials(string username, SecureString password);
        bool ValidateCredentials(TCredentials credentials);
    }
    public interface ILocalCredentialValidationService : ICredentialValidationService<ILocalCredentials>
    {
        bool IsUserDisabled(string username);
    }

    /// <summary>
    /// Windows (domain) account variant.
    /// </summary>
    public interface IWindowsCredentialValidationService : ICredentialValidationService<IWindowsCredentials>
    {
    }
}
