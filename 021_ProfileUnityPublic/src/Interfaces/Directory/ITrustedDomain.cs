/*
 * Domain with a read-only trust target, direction and type.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Directory
{
    public interface ITrustedDomain : IDomain
    {
        string Target { get; }
        TrustDirection TrustDirection { get; }

        TrustType TrustType { get; }
    }
}
