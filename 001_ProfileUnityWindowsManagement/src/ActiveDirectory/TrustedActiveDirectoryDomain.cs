/*
 * Extends ActiveDirectoryDomain with a trust's target, direction and type, exposed through
 * ITrustedDomain.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Struct.Directory;

namespace ProfileUnity.WindowsManagement.ActiveDirectory
{
    public class TrustedActiveDirectoryDomain : ActiveDirectoryDomain, ITrustedDomain
    {
        /// <summary>
        /// Nullable and unchecked here, so callers must handle a missing target.
        /// </summary>
        public string? Target { get; set; }
        public TrustDirection TrustDirection { get; set; }
        public TrustType TrustType { get; set; }
    }
}
