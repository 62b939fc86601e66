using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    /// RabbitMQ connection string.
    /// </summary>
    public sealed class ConnectionString
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ConnectionString"/> using the given connection string.
        /// </summary>
        /// <param name="connectionString">
        /// Connection string.
        /// </param>
        public ConnectionString(string connectionString)
        {
            // Empty input is rejected here, before the regex runs, and is reported as
            // ArgumentNullException.
            if (Utility.IsEmpty(connectionString))
                throw new ArgumentNullException("connectionString");

            _originalConnectionString = connectionString;
            Parse();
        }

        // From the AMQP specification:
        //     8.  URI Scheme
        //         The AMQP URI scheme is defined as follows:
        //         <amqpaddress>  = "amqp://" [ <user> [ ":" <password> ] "@" ] <host> [ ":" <port> ] [ <path the virtual host> ]
        //         ;  See RFC3986
        //         <host>         = <IP-literal> | <IPv4address> | <reg-name>
        //         <port>         = *DIGIT
        private static readonly Regex _connectionStringRegex = new Regex(
            @"^amqp(?<ssl>s*)://((?<username>[^:@]+)(:(?<password>.*(?=[^@]*)))?@)?" +
            "(?<host>((\\[[^]]+?\\]|[^:,/?#]+)(:\\d+)?))" +
            "(,(?<host>((\\[[^]]+?\\]|[^:,/?#]+)(:\\d+)?)))*" +
            "(/(?<vhost>[^/?]+))?/?(\\?(?<option>[^&;]+=[^&;]+)((&|;)(?<option>[^&;]+=[^&;]+))*)?$");

        private readonly string _originalConnectionString;

        private IReadOnlyList<EndPoint> _hosts;
        private string _password;
        /// <summary>
        /// Null means the scheme did not say. Only an exact "amqps" scheme sets true, and nothing
        /// here ever sets false.
        /// </summary>
        private bool? _ssl;
        private string _username;
        private string _vHost = "/";

        /// <summary>
        /// Gets the name of the virtual host.
        /// </summary>
        public string VHost { get { return _vHost; } }

        /// <summary>
        /// Gets the endpoints.
        /// </summary>
        public IReadOnlyList<EndPoint> Hosts { get { return _hosts; } }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password { get { return _password; } }

        /// <summary>
        /// Gets a value indicating whether this instance uses SSL.
        /// </summary>
        public bool? Ssl { get { return _ssl; } }

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string Username { get { return _username; } }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the current <see cref="Object"/>.
        /// </summary>
        /// <remarks>
        /// Returns the string representation of the original connection string.
        /// </remarks>
        /// <returns>
        /// A <see cref="string"/> that represents the current <see cref="Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Returns the raw input, password included, not a rebuilt or masked form.
            return _originalConnectionString;
        }

        /// <summary>
        /// Hosts keep the order in which they appear in the string. One host that does not parse
        /// aborts the whole parse with an exception; it is not skipped.
        /// </summary>
        private void ExtractHosts(Match match)
        {
            var endPoints = new List<EndPoint>();
            foreach (Capture capture in match.Groups["host"].Captures)
            {
                EndPoint endPoint;
                if (EndPointHelper.TryParse(capture.Value, out endPoint))
                {
                    if (_ssl == true && !Regex.IsMatch(capture.Value, ":\\d+$"))
                    {
                        var dnsEndPoint = endPoint as DnsEndPoint;
                        endPoint = dnsEndPoint != null
                            ? (EndPoint)new DnsEndPoint(dnsEndPoint.Host, 5671)
                            : new IPEndPoint(((IPEndPoint)endPoint).Address, 5671);
                    }

                    endPoints.Add(endPoint);
                }
                else
                    throw new Exception(Utility.F("Host '{0}' is not valid.", capture.Value));
            }

            _hosts = endPoints;
        }

        private void ExtractSsl(Match match)
        {
            Group sslGroup = match.Groups["ssl"];
            // "amqp" yields an empty but successful group, and "amqpss" yields "ss"; both leave
            // Ssl null.
            if (sslGroup.Success && Utility.EqualsIc(sslGroup.Value, "s"))
                _ssl = true;
        }

        /// <summary>
        /// User name and password are percent-decoded, so "p%40ss" becomes "p@ss". The vhost below
        /// is decoded too.
        /// </summary>
        private void ExtractUsernameAndPassword(Match match)
        {
            Group usernameGroup = match.Groups["username"];
            if (usernameGroup.Success)
                _username = Uri.UnescapeDataString(usernameGroup.Value);

            Group passwordGroup = match.Groups["password"];
            if (passwordGroup.Success)
                _password = Uri.UnescapeDataString(passwordGroup.Value);
        }

        private void ExtractVHostName(Match match)
        {
            Group vhostGroup = match.Groups["vhost"];
            if (vhostGroup.Success)
                _vHost = Uri.UnescapeDataString(vhostGroup.Value);
        }

        private void Parse()
        {
            Match match = _connectionStringRegex.Match(_originalConnectionString);
            if (!match.Success)
                throw new Exception("The connection string is not valid.");

            ExtractSsl(match);
            ExtractUsernameAndPassword(match);
            ExtractVHostName(match);
            ExtractHosts(match);
        }

        /// <summary>
        /// Turns one host token from the connection string into an EndPoint. A token without a port
        /// gets 5672.
        /// </summary>
        private static class EndPointHelper
        {
            private static readonly Regex
              _ipv6EndPointStringRegex = new Regex(@"^(?<address>\[[^]]+\])(:(?<port>\d+))?$");
            private static readonly Regex
              _hostNameEndPointStringRegex = new Regex(@"^(?<host>[^:]+)(:(?<port>\d+))?$");

            private static readonly IEqualityComparer<EndPoint> _endPointEqualityComparer =
                new EndPointEqualityComparerImpl();

            public static IEqualityComparer<EndPoint> EndPointEqualityComparer
            {
                get { return _endPointEqualityComparer; }
            }

            public static bool Contains(IEnumerable<EndPoint> endPoints, EndPoint endPoint)
            {
                return endPoints.Contains(endPoint, _endPointEqualityComparer);
            }

            public static bool Equals(EndPoint a, EndPoint b)
            {
                return _endPointEqualityComparer.Equals(a, b);
            }

            public static EndPoint Parse(string value)
            {
                if (value == null)
                    throw new ArgumentNullException("value");

                EndPoint endPoint;
                if (!TryParse(value, out endPoint))
                {
                    string message = Utility.F("'{0}' is not a valid end point.", value);
                    throw new ArgumentException(message, "value");
                }

                return endPoint;
            }

            public static bool SequenceEquals(IEnumerable<EndPoint> a, IEnumerable<EndPoint> b)
            {
                // Order-sensitive: the same hosts in a different order are not equal.
                return a.SequenceEqual(b, _endPointEqualityComparer);
            }

            public static bool TryParse(string value, out EndPoint endPoint)
            {
                endPoint = null;
                if (value != null)
                {
                    // Lower-casing first means DnsEndPoint host names always come out in lower
                    // case.
                    value = value.ToLowerInvariant();

                    // IPv6 and any other typical literals (it likely has a colon in it since it could have a port).
                    Match match = _ipv6EndPointStringRegex.Match(value);
                    // Bracketed literals are tried first because the host-name pattern rejects any
                    // colon inside the host part.
                    if (match.Success)
                    {
                        string address = match.Groups["address"].Value;
                        string port = match.Groups["port"].Value;

                        // A digit run too long for int makes int.Parse throw OverflowException
                        // instead of returning false.
                        var portNum = port.Length == 0 ? 5672 : int.Parse(port, System.Globalization.CultureInfo.InvariantCulture);
                        IPAddress ipAddress;
                        if (IPAddress.TryParse(address, out ipAddress))
                        {
                            endPoint = new IPEndPoint(ipAddress, portNum);
                            return true;
                        }

                        // A bracketed value that is not an IP address fails outright; it is not
                        // retried as a host name.
                        return false;
                    }

                    // Any other form. Could also have a port or not.
                    match = _hostNameEndPointStringRegex.Match(value);
                    if (match.Success)
                    {
                        string host = match.Groups["host"].Value;
                        string port = match.Groups["port"].Value;

                        var portNum = port.Length == 0 ? 5672 : int.Parse(port, System.Globalization.CultureInfo.InvariantCulture);
                        IPAddress address;
                        // Numeric hosts become IPEndPoint. Anything else becomes DnsEndPoint,
                        // which stores the name without resolving it.
                        if (IPAddress.TryParse(host, out address))
                        {
                            endPoint = new IPEndPoint(address, portNum);
                            return true;
                        }

                        // ArgumentOutOfRangeException derives from ArgumentException, so a port
                        // above 65535 on a host name also ends here as false.
                        try
                        {
                            endPoint = new DnsEndPoint(host, portNum);
                            return true;
                        }
                        catch (ArgumentException)
                        {
                            // The host name is too long.
                            return false;
                        }
                    }
                }
                return false;
            }

            /// <summary>
            /// Endpoints of different types never compare equal, so an IPEndPoint and a DnsEndPoint
            /// naming the same address do not match. Null equals only null.
            /// </summary>
            private class EndPointEqualityComparerImpl : IEqualityComparer<EndPoint>
            {
                bool IEqualityComparer<EndPoint>.Equals(EndPoint x, EndPoint y)
                {
                    // Reference/pointer test if they're the same instance, or, if they're both null.
                    if (x == null && y == null)
                        return true;
                    if (x == null || y == null)
                        return false;

                    // Type equality test.
                    if (x.GetType() != y.GetType())
                        return false;

                    // Let the type decide how to prove equality.
                    return x.Equals(y);
                }

                public int GetHashCode(EndPoint obj)
                {
                    return obj.GetHashCode();
                }
            }
        }
    }
}
