/*
 * Assembles a Windows net use argument string through a fluent chain. Every method appends to the
 * shared Arguments buffer and returns this instance. Attach must come before WithCredentials,
 * because net use wants the share path ahead of the password: use <path> <password>
 * /user:<account>. Delete starts its own chain and drops one connection or, by default, all of
 * them.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.WindowsManagement.Commands
{
    internal class NetUseCommand : Command, INetUseCommand
    {
        public NetUseCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("net");
        }

        public INetUseCommand Attach(string uncPath)
        {
            Arguments.Append("use ");
            // Slashes become backslashes, so //srv/share turns into \\srv\share, and the trailing
            // space separates the path from the password that follows.
            Arguments.Append(uncPath.Replace('/', '\\') + " ");
            return this;
        }

        public ICommand WithCredentials(IWindowsCredentials windowsCredentials)
        {
            Arguments.Append(windowsCredentials.Password.ToNormalString() + " ");
            if (windowsCredentials.Domain.IsEmpty())
                Arguments.Append("/user:" + windowsCredentials.Username);
            else
                Arguments.Append("/user:" + windowsCredentials.Domain + "\\" + windowsCredentials.Username);
            return this;
        }

        public ICommand WithCredentials(string username, System.Security.SecureString password, string domain)
        {
            Arguments.Append(password.ToNormalString() + " ");
            if (domain.IsEmpty())
                Arguments.Append("/user:" + username);
            else
                Arguments.Append("/user:" + domain + "\\" + username);
            return this;
        }

        public ICommand Delete(string uncPath = "*")
        {
            Arguments.Append("use ");
            // Empty input falls back to *, which covers every connection, and /y suppresses the
            // confirmation prompt so the call does not wait for input.
            uncPath = uncPath.IsEmpty() ? "*" : uncPath.Replace('/', '\\');
            Arguments.Append(uncPath + " /delete /y");
            return this;
        }
    }
}
