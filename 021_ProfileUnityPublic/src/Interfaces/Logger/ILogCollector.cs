/*
 * Collects logs from this node or from all nodes, optionally with credentials, and returns a
 * string.
 */
using ProfileUnity.Public.Interfaces.Security.Credentials;

namespace ProfileUnity.Public.Interfaces.Logger
{
    public interface ILogCollector
    {
        string Collect(bool collectAllNodes, ICredentials credentials = null);
    }
}
