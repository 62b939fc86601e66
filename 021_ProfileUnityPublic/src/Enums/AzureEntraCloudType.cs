/*
 * Two cloud choices, Global at 0 and UsGov at 1; Global is therefore the default value.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

public enum AzureEntraCloudType
{
	[EnumDescription(Name = "Global", Description = "")]
    Global = 0,
	[EnumDescription(Name = "US GOV - GCC HIGH", Description = "")]
    UsGov = 1,
}
