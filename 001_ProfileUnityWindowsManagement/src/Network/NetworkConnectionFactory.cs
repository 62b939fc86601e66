/*
 * Builds NetworkConnection objects from a net use attach command for the path, taking credentials
 * either piecewise or as one object. The returned connection is already attached, and disposing it
 * detaches the share.
 */
using System.Security;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.WindowsManagement.Commands;

namespace ProfileUnity.WindowsManagement.Network
{
    public class NetworkConnectionFactory : INetworkConnectionFactory
    {
        private readonly ILogManager _logManager;

        public NetworkConnectionFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public INetworkConnection Create(string uncPath, string username, SecureString password, string domain, bool isEmpty = false)
        {
            var netUse = new NetUseNativeCommand(_logManager).Attach(uncPath);
            // With isEmpty set, username, password and domain are ignored and the command carries
            // no credentials.
            ICommand attach = isEmpty ? netUse : netUse.WithCredentials(username, password, domain);
            return new NetworkConnection(_logManager, uncPath, attach);
        }

        public INetworkConnection Create(string uncPath, IWindowsCredentials credentials)
        {
            return new NetworkConnection(_logManager, uncPath, new NetUseNativeCommand(_logManager).Attach(uncPath).WithCredentials(credentials));
        }
    }
}
