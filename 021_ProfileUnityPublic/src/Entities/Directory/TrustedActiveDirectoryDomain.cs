/*
 * Extends ActiveDirectoryDomain with a trust's target, direction and type; this is the type held
 * in DomainEnumerationResult.Domains.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Entities.Directory;

public class TrustedActiveDirectoryDomain : ActiveDirectoryDomain, ITrustedDomain
{
	#region ITrustedDomain

	public string Target { get; set; }
	public TrustDirection TrustDirection { get; set; }
	public TrustType TrustType { get; set; }

	#endregion ITrustedDomain
}
