/*
 * Choices for the Win key's target; StartMenu is 0 and therefore the default value.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

public enum DesktopStartMenuWinKeyBehaviorType
{
	[EnumDescription(Name = "Start Menu")]
	StartMenu,
	[EnumDescription(Name = "Windows 8 Metro")]
	Windows8Metro
}
