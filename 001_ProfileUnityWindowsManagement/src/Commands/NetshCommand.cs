/*
 * Builds a netsh.exe command line in call order. Enum context words come first through
 * WithArguments, then name=value pairs through SetArgument and its typed wrappers, and each piece
 * ends in a space. Every builder returns the same instance, so calls chain. After the command
 * runs, its standard output is scanned for failure text, because netsh reports errors there, and a
 * match raises CommandErrorException.
 */
using System;
using System.Linq;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// netsh.exe: context words in call order (e.g. "http add sslcert", "advfirewall firewall add
    /// rule"), then name=value parameters.
    /// </summary>
    internal class NetshCommand : Command, INetshCommand
    {
        public NetshCommand(ILogManager logManager) : base(logManager)
        {
            SetCommand("netsh.exe");
        }

        public INetshCommand SetArgument(string argument, object value)
        {
            // A bool becomes yes or no, and anything else becomes its Convert.ToString text. So
            // SetArgument("enable", true) appends enable=yes, and SetArgument("localport", 8080)
            // appends localport=8080.
            var text = value is bool flag ? (flag ? "yes" : "no") : Convert.ToString(value);
            // Only a value that contains a space goes through QuoteArgument, as with
            // name=ProfileUnity TCP 80.
            Arguments.Append($"{argument}={(text.Contains(' ') ? QuoteArgument(text) : text)} ");
            return this;
        }

        public INetshCommand WithAppId(Guid appId)
        {
            return SetArgument("appid", appId.ToString("B"));
        }

        public INetshCommand WithArguments(params NetshArgument[] netshArguments)
        {
            foreach (var netshArgument in netshArguments)
                Arguments.Append(netshArgument.ToString().ToLower() + " ");
            return this;
        }

        public INetshCommand WithCertificateHash(string certHash)
        {
            return SetArgument("certhash", certHash);
        }

        public INetshCommand WithClientCertNegotiation(bool enable)
        {
            return SetArgument("clientcertnegotiation", enable ? "enable" : "disable");
        }

        public INetshCommand WithIpport(string ipPort)
        {
            return SetArgument("ipport", ipPort);
        }

        /// <summary>
        /// netsh reports failures on standard output, e.g. "SSL Certificate add failed, Error: 183"
        /// or "No rules match the specified criteria."
        /// </summary>
        protected override void ParseOutputForException(string outputString, string errorString)
        {
            // One matching line is enough, and the exception carries the whole output. "SSL
            // Certificate add failed, Error: 183" matches on two counts. Output with no match is
            // passed on to the base check.
            if (outputString.IsNotEmpty() && outputString.Split('\n').Any(line =>
                    line.ContainsIc("Error:") || line.ContainsIc(" failed") || line.StartsWithIc("No rules match")))
                throw new CommandErrorException(outputString);
            base.ParseOutputForException(outputString, errorString);
        }
    }
}
