/*
 * Manages Windows Firewall inbound rules for TCP ports by running netsh advfirewall firewall
 * commands. Each port gets one rule whose name comes from the port number. ClosePort can therefore
 * delete the same rule OpenPort adds, and by default OpenPort deletes before it adds.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Firewall
{
    /// <summary>
    /// Opens and closes inbound TCP ports in Windows Firewall through netsh, one named rule per
    /// port.
    /// </summary>
    public class FirewallManager : IFirewallManager
    {
        private readonly ICommandFactory _commandFactory;
        private readonly ILogManager _logManager;

        public FirewallManager(ICommandFactory commandFactory, ILogManager logManager)
        {
            _commandFactory = commandFactory;
            _logManager = logManager;
        }

        /// <summary>
        /// Port 8080 gives "ProfileUnity TCP 8080". The name contains spaces, which
        /// NetshCommand.SetArgument quotes.
        /// </summary>
        private static string RuleName(int port) => $"ProfileUnity TCP {port}";

        public void ClosePort(int port)
        {
            _logManager.Info("Closing firewall port {0}.", port);
            // Only CommandErrorException is absorbed, as when netsh answers that no rules match.
            // Any other exception from the command still propagates.
            try
            {
                _commandFactory.CreateNetshCommand()
                    .WithArguments(NetshArgument.AdvFirewall, NetshArgument.Firewall, NetshArgument.Delete, NetshArgument.Rule)
                    .SetArgument("name", RuleName(port))
                    .SetArgument("protocol", "TCP")
                    .SetArgument("localport", port)
                    .ExpectOutput()
                    .Run();
            }
            catch (CommandErrorException e)
            {
                // No rule for the port is the state asked for.
                _logManager.Debug("No firewall rule removed for port {0}: {1}", port, e.Message);
            }
        }

        public void OpenPort(int port, bool closeFirst = true)
        {
            // Deleting first keeps repeated calls from leaving several rules with the same name,
            // and passing false skips it. Errors from the add command are not caught.
            if (closeFirst)
                ClosePort(port);

            _logManager.Info("Opening firewall port {0}.", port);
            _commandFactory.CreateNetshCommand()
                .WithArguments(NetshArgument.AdvFirewall, NetshArgument.Firewall, NetshArgument.Add, NetshArgument.Rule)
                .SetArgument("name", RuleName(port))
                .SetArgument("dir", "in")
                .SetArgument("action", "allow")
                .SetArgument("protocol", "TCP")
                .SetArgument("localport", port)
                .ExpectOutput()
                .Run();
        }
    }
}
