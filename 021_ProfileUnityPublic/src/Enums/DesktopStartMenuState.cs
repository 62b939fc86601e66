/*
 * Two-state choice; Disable is implicitly 0, so it is the default value.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

public enum DesktopStartMenuState
{
	[EnumDescription(Name = "Disable")]
	Disable,
	[EnumDescription(Name = "Enable")]
	Enable
}
