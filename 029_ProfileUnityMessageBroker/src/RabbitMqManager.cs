using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.MessageBroker
{
    /// <summary>
    /// The message queuing manager on a RabbitMQ broker that runs as a service on this server,
    /// with the server groups of a cluster joined by federation.
    /// </summary>
    public class RabbitMqManager : MessageQueuingManager, IRabbitMqManager
    {
        private readonly ICommandFactory _commandFactory;
        private readonly IWindowsServiceManager _windowsServiceManager;

        public RabbitMqManager(ILogManager logManager, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IMessageQueuingProuSettings messageQueuingProuSettings, IClusterProuSettings clusterProuSettings,
                               IDatabaseProuSettings databaseProuSettings, IWindowsServiceManager windowsServiceManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder, ICommandFactory commandFactory)
            : base(logManager, messageQueuingConnectionStringBuilder, messageQueuingProuSettings, clusterProuSettings, databaseProuSettings, windowsServiceManager, mongoConnectionStringBuilder)
        {
            _windowsServiceManager = windowsServiceManager;
            _commandFactory = commandFactory;
        }

        /// <summary>
        /// Makes every node of the other server groups a federation upstream of this broker, with
        /// this server's broker login, and clears upstreams of nodes no longer in another group.
        /// Standalone servers have no other groups.
        /// </summary>
        public override void FederateClusterSync()
        {
            var configuration = ClusterProuSettings.ClusterConfiguration;
            if (configuration == null)
            {
                return;
            }

            var localGroup = configuration.GetLocalGroup();
            var upstreams = configuration.GroupedNodeAddresses.Where(g => g != localGroup).SelectMany(g => g).Select(n => n.ToUri().Host).Distinct().ToList();

            var current = _commandFactory.CreateRabbitmqctlCommand().SetArguments("list_parameters -q").ExpectOutput().Run() ?? string.Empty;
            foreach (var name in current.Split('\n').Select(l => l.Trim().Split('\t')).Where(c => c.Length > 1 && c[0] == "federation-upstream").Select(c => c[1]).Where(n => !upstreams.Contains(n)))
            {
                Log.Info("Removing federation upstream {0}.", name);
                _commandFactory.CreateRabbitmqctlCommand().SetArguments($"clear_parameter federation-upstream {name}").ExpectOutput().Run();
            }

            var login = MessageQueuingConnectionStringBuilder.GetConnectionStringParams(Settings.GetConnectionString());
            foreach (var host in upstreams)
            {
                var upstream = MessageQueuingConnectionStringBuilder.GetConnectionStringParams();
                upstream.Servers = new[] {host};
                upstream.Username = login.Username;
                upstream.Password = login.Password;
                upstream.VHost = login.VHost;
                upstream.UseSsl = login.UseSsl;

                Log.Info("Setting federation upstream {0}.", host);
                _commandFactory.CreateRabbitmqctlCommand()
                    .SetArguments($"set_parameter federation-upstream {host} \"{{\"\"uri\"\":\"\"{MessageQueuingConnectionStringBuilder.BuildConnectionString(upstream)}\"\"}}\"")
                    .ExpectOutput()
                    .Run();
            }
        }

        /// <summary>
        /// The broker runs as the Erlang service wrapper, erlsrv.exe.
        /// </summary>
        public override bool IsRabbitInstalled()
        {
            return _windowsServiceManager.FindServiceByExecutablePath(new Regex("erlsrv.exe", RegexOptions.IgnoreCase)) != null;
        }

        /// <summary>
        /// The broker service's Erlang cookie, which the nodes of one group share.
        /// </summary>
        public string GetCookie()
        {
            var cookiePath = Path.Combine(EnvironmentUtility.WinDir, ".erlang.cookie");
            if (!File.Exists(cookiePath))
            {
                throw new RabbitMqCookieNotFoundException("RabbitMq service cookie could not be found.");
            }

            return File.ReadAllText(cookiePath);
        }

        /// <summary>
        /// The broker log named by the rabbitmq.config the cluster setup writes; rolled copies sit
        /// beside it. Empty where there is no broker log.
        /// </summary>
        public string GetLogFilePath()
        {
            var logFilePath = Path.Combine(EnvironmentUtility.AppData, "RabbitMQ", "log", "rabbit.log");
            return File.Exists(logFilePath) ? logFilePath : string.Empty;
        }

        /// <summary>
        /// The broker node name: the configured one, else rabbit@ and this machine's name.
        /// </summary>
        public string GetMachineName()
        {
            return Settings.MachineName.IsEmpty() ? EnvironmentUtility.Fqdn.ToUri().GetRabbitMachineName() : Settings.MachineName;
        }
    }
}
