/*
 * Every setter returns this type. WithArguments takes a params array of NetshArgument, while
 * SetArgument pairs any argument name with an object value.
 */
using System;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Commands
{
    public interface INetshCommand : ICommand
    {
        INetshCommand SetArgument(string argument, object value);

        INetshCommand WithAppId(Guid appId);

        INetshCommand WithArguments(params NetshArgument[] netshArguments);

        INetshCommand WithCertificateHash(string certHash);

        INetshCommand WithClientCertNegotiation(bool enable);

        INetshCommand WithIpport(string ipPort);
    }
}
