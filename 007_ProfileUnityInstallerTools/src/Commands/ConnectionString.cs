/*
 * Splits an amqp or amqps URI into username, password, virtual host, a TLS flag and an ordered
 * list of broker endpoints. The constructor keeps the raw string and calls Parse, which applies
 * one anchored regex and then the Extract methods. ExtractSsl has to run before ExtractHosts
 * because the default port depends on _ssl. EndPointHelper turns each host's text into an
 * IPEndPoint or a DnsEndPoint. Query options are accepted by the pattern but not stored, and
 * ToString returns the input unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace ProfileUnity.Installer.Tools.Commands
{
    /// <summary>
    /// Parses an AMQP connection string.
    /// </summary>
    public sealed class ConnectionString
    {
        /// <summary>
        /// Helpers for parsing and comparing end points.
        /// </summary>
        private static class EndPointHelper
        {
            /// <summary>
            /// Endpoints are equal only if both are null, or if both share a runtime type and
            /// Equals agrees, so a DnsEndPoint never equals an IPEndPoint for the same address.
            /// </summary>
            public static IEqualityComparer<EndPoint> EndPointEqualityComparer => _endPointEqualityComparer;

            public static bool Contains(IEnumerable<EndPoint> endPoints, EndPoint endPoint)
            {
                return endPoints.Contains(endPoint, _endPointEqualityComparer);
            }

            public static bool Equals(EndPoint a, EndPoint b)
            {
                return _endPointEqualityComparer.Equals(a, b);
            }

            /// <summary>
            /// Throwing form of TryParse: null input gives ArgumentNullException, and text it
            /// cannot parse gives ArgumentException naming the value.
            /// </summary>
            public static EndPoint Parse(string value)
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                EndPoint endPoint;
                if (!TryParse(value, out endPoint))
                {
                    throw new ArgumentException(Utility.F("'{0}' is not a valid end point.", value), "value");
                }

                return endPoint;
            }

            public static bool SequenceEquals(IEnumerable<EndPoint> a, IEnumerable<EndPoint> b)
            {
                return a.SequenceEqual(b, _endPointEqualityComparer);
            }

            public static bool TryParse(string value, out EndPoint endPoint)
            {
                endPoint = null;

                if (value != null)
                {
                    value = value.ToLowerInvariant();
                    Match match;

                    // 1: parse as numeric
                    match = Regex.Match(value, "^(?<address>\\[[^]]+\\])(:(?<port>\\d+))?$");
                    if (match.Success)
                    {
                        string address = match.Groups["address"].Value;
                        string port = match.Groups["port"].Value;
                        // A digit run too large for int, such as 99999999999, makes int.Parse
                        // throw OverflowException instead of returning false.
                        int actualPort = port.Length == 0
                            ? 5672
                            : int.Parse(port, CultureInfo.InvariantCulture);

                        IPAddress ipAddress;
                        if (IPAddress.TryParse(address, out ipAddress))
                        {
                            endPoint = new IPEndPoint(ipAddress, actualPort);
                            return true;
                        }

                        // A bracketed value that is not an IP address fails here and never falls
                        // through to the host-name form.
                        return false;
                    }

                    // 2: parse as IP or host name
                    match = Regex.Match(value, "^(?<host>[^:]+)(:(?<port>\\d+))?$");
                    // The host part excludes ':', so a bare IPv6 address such as ::1 matches
                    // neither pattern and the method returns false.
                    if (match.Success)
                    {
                        string address = match.Groups["host"].Value;
                        string port = match.Groups["port"].Value;
                        int actualPort = port.Length == 0
                            ? 5672
                            : int.Parse(port, CultureInfo.InvariantCulture);

                        IPAddress ipAddress;
                        if (IPAddress.TryParse(address, out ipAddress))
                        {
                            endPoint = new IPEndPoint(ipAddress, actualPort);
                            return true;
                        }

                        // A port that fits int but exceeds 65535, e.g. 70000, makes the
                        // DnsEndPoint constructor throw ArgumentOutOfRangeException, which this
                        // catch turns into false.
                        try
                        {
                            endPoint = new DnsEndPoint(address, actualPort);
                            return true;
                        }
                        catch (ArgumentException)
                        {
                            return false;
                        }
                    }
                }

                return false;
            }

            /// <summary>
            /// One shared stateless instance serves every comparison.
            /// </summary>
            private static readonly IEqualityComparer<EndPoint> _endPointEqualityComparer =
                new EndPointEqualityComparerImpl();

            private class EndPointEqualityComparerImpl : IEqualityComparer<EndPoint>
            {
                bool IEqualityComparer<EndPoint>.Equals(EndPoint x, EndPoint y)
                {
                    if (x == null && y == null)
                    {
                        return true;
                    }

                    if (x == null || y == null)
                    {
                        return false;
                    }

                    if (x.GetType() != y.GetType())
                    {
                        return false;
                    }

                    return x.Equals(y);
                }

                public int GetHashCode(EndPoint obj)
                {
                    return obj.GetHashCode();
                }
            }
        }

        private readonly string _originalConnectionString;
        private IReadOnlyList<EndPoint> _hosts;
        private string _password;
        /// <summary>
        /// Stays null for plain amqp, since only ExtractSsl assigns it, and only to true.
        /// </summary>
        private bool? _ssl;
        private string _username;
        private string _vHost = "/";

        /// <summary>
        /// Instantiate an instance of <see cref="ConnectionString" />.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public ConnectionString(string connectionString)
        {
            if (connectionString.IsEmpty())
            {
                throw new ArgumentNullException(nameof(connectionString));
            }

            _originalConnectionString = connectionString;
            // Parsing runs eagerly, so an invalid string fails construction rather than a later
            // property read.
            Parse();
        }

        /// <summary>
        /// Gets the virtual host name.
        /// </summary>
        public string VHost => _vHost;

        /// <summary>
        /// Gets the list of hosts.
        /// </summary>
        public IReadOnlyList<EndPoint> Hosts => _hosts;

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string Password => _password;

        /// <summary>
        /// Gets a value indicating whether connection security is enabled (TLS).
        /// </summary>
        public bool? Ssl => _ssl;

        /// <summary>
        /// Gets the username.
        /// </summary>
        public string Username => _username;

        /// <summary>
        /// Print the original connection string.
        /// </summary>
        public override string ToString() => _originalConnectionString;

        /// <summary>
        /// Each repeated host capture becomes one endpoint in input order; the first unparseable
        /// host aborts with an Exception rather than being skipped.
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
                {
                    throw new Exception(Utility.F("Host '{0}' is not valid.", capture.Value));
                }
            }

            _hosts = endPoints;
        }

        private void ExtractSsl(Match match)
        {
            Group sslValueGroup = match.Groups["ssl"];

            if (sslValueGroup.Success && Utility.EqualsIc(sslValueGroup.Value, "s"))
            {
                _ssl = true;
            }
        }

        private void ExtractUsernameAndPassword(Match match)
        {
            Group usernameGroup = match.Groups["username"];

            if (usernameGroup.Success)
            {
                // Username and password are percent-decoded, so "p%40ss" becomes "p@ss". The vhost
                // is decoded too.
                _username = Uri.UnescapeDataString(usernameGroup.Value);
            }

            Group passwordGroup = match.Groups["password"];

            if (passwordGroup.Success)
            {
                _password = Uri.UnescapeDataString(passwordGroup.Value);
            }
        }

        private void ExtractVHostName(Match match)
        {
            Group vHostGroup = match.Groups["vhost"];

            if (vHostGroup.Success)
            {
                _vHost = Uri.UnescapeDataString(vHostGroup.Value);
            }
        }

        private void Parse()
        {
            Match match = Regex.Match
            (
                _originalConnectionString,

                @"^amqp(?<ssl>s*)://" +
                @"((?<username>[^:@]+)(:(?<password>.*(?=[^@]*)))?@)?" +
                // combined IPv6 + IPv4 + hostname - supports comma separated
                @"(?<host>((\[[^]]+?\]|[^:,/?#]+)(:\d+)?))(,(?<host>((\[[^]]+?\]|[^:,/?#]+)(:\d+)?)))*" +
                @"(/(?<vhost>[^/?]+))?/?" +
                @"(\?(?<option>[^&;]+=[^&;]+)((&|;)(?<option>[^&;]+=[^&;]+))*)?$"
            );

            if (!match.Success)
            {
                // There is no partial parse: any mismatch, such as a missing host, rejects the
                // whole string.
                throw new Exception("The connection string is not valid.");
            }

            ExtractSsl(match);
            ExtractUsernameAndPassword(match);
            ExtractVHostName(match);
            ExtractHosts(match);
        }
    }
}
