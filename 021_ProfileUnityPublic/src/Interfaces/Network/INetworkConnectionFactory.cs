/*
 * A factory that builds an INetworkConnection for a UNC path. It takes either a username, a
 * SecureString password, a domain and an optional isEmpty flag, or a single IWindowsCredentials
 * object.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using System.Security;

namespace ProfileUnity.Public.Interfaces.Network
{
    public interface INetworkConnectionFactory
    {
        INetworkConnection Create(string uncPath, string username, SecureString password, string domain, bool isEmpty = false);
        INetworkConnection Create(string uncPath, IWindowsCredentials credentials);
    }
}
