/*
 * Turns RabbitConnectionStringParams into an EasyNetQ ConnectionConfiguration. It fills a missing
 * vhost with "/", treats null Servers as none, and splits each server into host and port.
 */
using System.Linq;
using EasyNetQ;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.MessageBroker;

namespace Messages.Broker
{
    public static class RabbitConnectionStringParamsExtensions
    {
        /// <summary>
        /// The bus configuration for these parameters: one host per server, TLS on each host when
        /// UseSsl is set.
        /// </summary>
        public static ConnectionConfiguration GetConnectionConfiguration(this IRabbitConnectionStringParams parameters)
        {
            var cc = new ConnectionConfiguration
            {
                UserName = parameters.Username,
                Password = parameters.Password,
                VirtualHost = parameters.VHost.IsEmpty() ? "/" : parameters.VHost
            };

            cc.Hosts = (parameters.Servers ?? new string[0]).Select(server =>
            {
                var portAt = server.LastIndexOf(':');
                // A port is read only from a colon after the last ], so [::1] keeps its default
                // 5672, or 5671 with TLS, while h:5673 gives 5673; ushort.Parse throws on a port
                // that is not a number up to 65535.
                var host = portAt > server.LastIndexOf(']') ? new HostConfiguration(server.Substring(0, portAt), ushort.Parse(server.Substring(portAt + 1))) : new HostConfiguration(server, (ushort)(parameters.UseSsl ? 5671 : 5672));
                host.Ssl.Enabled = parameters.UseSsl;
                host.Ssl.ServerName = host.Host;
                return host;
            }).ToList();

            return cc;
        }
    }
}
