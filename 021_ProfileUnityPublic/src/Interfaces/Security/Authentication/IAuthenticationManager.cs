/*
 * Sign-in contract: credentials are built either from a username and SecureString password or from
 * a request Stream. ParseLoginRequest returns a stream's username and password through out
 * parameters.
 */
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System.IO;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Security.Authentication
{
    public interface IAuthenticationManager
    {
        ICredentials Authenticate(string username, SecureString password);
        ICredentials Authenticate(Stream contents);
        void ParseLoginRequest(Stream contents, out string username, out SecureString password);
    }
}
