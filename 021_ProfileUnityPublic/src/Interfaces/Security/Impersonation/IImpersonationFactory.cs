/*
 * A factory for IImpersonator objects, built with no arguments, from IWindowsCredentials, or from
 * a username, SecureString password and domain; IsGovMode exposes a mode flag.
 */
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Security.Impersonation
{
    public interface IImpersonationFactory
    {
        bool IsGovMode { get; }
        IImpersonator Create();
        IImpersonator Create(IWindowsCredentials windowsCredentials);
        IImpersonator Create(string username, SecureString password, string domain);
    }
}
