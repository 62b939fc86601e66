/*
 * Storage domain choices numbered 0 to 3; Azure, at zero, is the default, and CustomStorage is 3.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Custom Cloud Storage Domains for Azure
/// </summary>
public enum AzureStorageDomainType
{
	[EnumDescription(Name = "Azure", Description = "")]
	Azure = 0,
	[EnumDescription(Name = "Azure US Government", Description = "")]
	USGov = 1,
	[EnumDescription(Name = "Azure Germany", Description = "")]
	Germany = 2,
	[EnumDescription(Name = "Custom Storage", Description = "")]
	CustomStorage = 3
}
