using System;

namespace ProfileUnity.Public.Interfaces.Network
{
    /// <summary>
    /// An open connection to a UNC share; disposing it closes the connection.
    /// </summary>
    public interface INetworkConnection : IDisposable
    {
    }
}
