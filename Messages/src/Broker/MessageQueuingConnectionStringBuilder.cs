/*
 * Converts between broker connection strings and RabbitConnectionStringParams in both directions,
 * and uses the parsed form to build an EasyNetQ-style string or to open a test connection. Parsing
 * is one regex match whose captures are unescaped, with default ports added to servers and "/"
 * taken as the default vhost; building escapes the login and vhost again. SafeConnectionString and
 * VerifyConnectionString both go through GetConnectionStringParams, so an unparsable string throws
 * CouldNotParseConnectionStringException from either.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.MessageBroker;
using RabbitMQ.Client;

namespace Messages.Broker
{
    /// <summary>
    /// Reads and writes broker connection strings of the form
    /// amqp[s]://[user[:password]@]host[:port][,host[:port]...][/vhost]. Parsed servers always
    /// carry a port: 5672, or 5671 for amqps.
    /// </summary>
    public class MessageQueuingConnectionStringBuilder : IMessageQueuingConnectionStringBuilder
    {
        /// <summary>
        /// The password runs greedily to the last @ that is followed by a valid host list. A host
        /// is a bracketed IPv6 literal or text without : , / ? #, each with an optional numeric
        /// port, and every host lands in the repeated host group. A trailing slash and any query
        /// are matched and dropped.
        /// </summary>
        private static readonly Regex AmqpUri = new Regex(
            @"^amqp(?<ssl>s?)://((?<username>[^:@/]+)(:(?<password>.*))?@)?" +
            @"(?<host>(\[[^\]]+\]|[^:,/?#]+)(:\d+)?)(,(?<host>(\[[^\]]+\]|[^:,/?#]+)(:\d+)?))*" +
            @"(/(?<vhost>[^/?]*))?/?(\?.*)?$", RegexOptions.IgnoreCase);

        public string BuildConnectionString(IRabbitConnectionStringParams parameters)
        {
            if (parameters.Servers == null || parameters.Servers.Length == 0)
            {
                throw new CouldNotBuildConnectionStringException("A message queue connection string needs at least one server.");
            }

            var login = string.Empty;
            if (parameters.Username.IsNotEmpty())
            {
                // Escaping stops a : or @ inside the credentials from ending them early;
                // GetConnectionStringParams unescapes them again.
                login = Uri.EscapeDataString(parameters.Username) + (parameters.Password.IsNotEmpty() ? ":" + Uri.EscapeDataString(parameters.Password) : string.Empty) + "@";
            }

            // The default vhost "/" is left out of the path.
            var vhost = parameters.VHost.IsEmpty() || parameters.VHost == "/" ? string.Empty : "/" + Uri.EscapeDataString(parameters.VHost);

            return $"amqp{(parameters.UseSsl ? "s" : string.Empty)}://{login}{string.Join(",", parameters.Servers)}{vhost}";
        }

        public IRabbitConnectionStringParams GetConnectionStringParams(string connectionString = null)
        {
            var params1 = new RabbitConnectionStringParams();

            // An empty string gives a parameter object with every field unset.
            if (connectionString.IsEmpty()) { return params1; }

            var match = AmqpUri.Match(connectionString.Trim());
            if (!match.Success)
            {
                throw new CouldNotParseConnectionStringException("The message queue connection string is not valid: " + connectionString.MaskUri());
            }

            params1.UseSsl = match.Groups["ssl"].Value.Length > 0;
            var defaultPort = params1.UseSsl ? 5671 : 5672;
            // A host that ends in ] or holds no colon gets the default port: h1,h2:5673 gives
            // h1:5672 and h2:5673, and [::1] gives [::1]:5672.
            params1.Servers = match.Groups["host"].Captures.Select(c => c.Value.EndsWith("]") || !c.Value.Contains(":") ? $"{c.Value}:{defaultPort}" : c.Value).ToArray();
            params1.Username = match.Groups["username"].Success ? Uri.UnescapeDataString(match.Groups["username"].Value) : null;
            // user:@host gives an empty password, while plain user@host gives null.
            params1.Password = match.Groups["password"].Success ? Uri.UnescapeDataString(match.Groups["password"].Value) : null;
            params1.VHost = match.Groups["vhost"].Value.IsEmpty() ? "/" : Uri.UnescapeDataString(match.Groups["vhost"].Value);

            return params1;
        }

        public string RabbitMqToEasyNetQConnectionString(string connectionString)
        {
            var parameters = GetConnectionStringParams(connectionString);
            return $"host={string.Join(",", parameters.Servers)};virtualHost={parameters.VHost};username={parameters.Username};password={parameters.Password};ssl={parameters.UseSsl}";
        }

        public string SafeConnectionString(string connectionString)
        {
            // Empty input comes back unchanged, with no parsing.
            if (connectionString.IsEmpty()) { return connectionString; }
            // Rebuilding normalizes the string: every server carries its port, any query is gone
            // and a "/" vhost is left out.
            return BuildConnectionString(GetConnectionStringParams(connectionString));
        }

        /// <summary>
        /// Opens and closes one connection to the broker; any failure is thrown.
        /// </summary>
        public void VerifyConnectionString(string connectionString)
        {
            var cc = GetConnectionStringParams(connectionString).GetConnectionConfiguration();
            var factory = new ConnectionFactory
            {
                UserName = cc.UserName,
                Password = cc.Password,
                VirtualHost = cc.VirtualHost
            };

            // Blocks on the async calls; each endpoint keeps the TLS settings of its host.
            using (var connection = factory.CreateConnectionAsync(cc.Hosts.Select(h => new AmqpTcpEndpoint(h.Host, h.Port, h.Ssl)).ToList()).GetAwaiter().GetResult())
            {
                connection.CloseAsync().GetAwaiter().GetResult();
            }
        }
    }
}
