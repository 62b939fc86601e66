/*
 * Holds one attached share for its lifetime. The constructor runs the given attach command and
 * reports any failure as CouldNotConnectToPathException with the trimmed message. Dispose detaches
 * the path through a new net use delete command, and a failed detach is only logged at debug
 * level, so Dispose does not throw.
 */
using System;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Network;
using ProfileUnity.WindowsManagement.Commands;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Network
{
    /// <summary>
    /// A "net use" connection to a share, made on construction and removed on Dispose.
    /// </summary>
    internal class NetworkConnection : INetworkConnection
    {
        private readonly ILogManager _logManager;
        private readonly string _uncPath;

        /// <param name="attach">The "net use" command that attaches the share.</param>
        public NetworkConnection(ILogManager logManager, string uncPath, ICommand attach)
        {
            _logManager = logManager;
            _uncPath = uncPath;
            try
            {
                attach.ExpectOutput().Run();
            }
            catch (Exception e)
            {
                throw new CouldNotConnectToPathException($"Could not connect to {uncPath}: {e.Message.Trim()}");
            }
        }

        public void Dispose()
        {
            try
            {
                // Built from the path alone, independent of the attach command's credentials.
                new NetUseNativeCommand(_logManager).Delete(_uncPath).ExpectOutput().Run();
            }
            catch (Exception e)
            {
                _logManager.Debug("Could not remove the connection to {0}: {1}", _uncPath, e.Message);
            }
        }
    }
}
