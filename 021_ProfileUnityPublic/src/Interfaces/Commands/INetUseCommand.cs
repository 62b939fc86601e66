/*
 * Declares a chainable net use command contract: Attach returns this interface, so either
 * WithCredentials overload can follow before the finished command is used.
 */
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface INetUseCommand : ICommand
    {
        INetUseCommand Attach(string uncPath);

        /// <summary>
        /// With no argument, the path defaults to "*".
        /// </summary>
        ICommand Delete(string uncPath = "*");

        ICommand WithCredentials(string username, SecureString password, string domain = "");

        ICommand WithCredentials(IWindowsCredentials windowsCredentials);
    }
}
