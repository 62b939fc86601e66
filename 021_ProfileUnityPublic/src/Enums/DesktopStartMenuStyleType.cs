using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// I'm not even sure these things exist anymore.  They were for the old Windows 7 start menu replacement stuff -
/// the "Metro" stuff with the Windows 10 crap.  This can probably go away now that Windows 7 has gone away.
/// </summary>
public enum DesktopStartMenuStyleType
{
	/// <summary>
	/// Implicit values in declaration order, so a new member must be added last to keep stored
	/// numbers unchanged.
	/// </summary>
	[EnumDescription(Name = "Windows XP")]
	WindowsXpOneColumn,
	[EnumDescription(Name = "Windows XP Two Columns")]
	WindowsXpTwoColumn,
	[EnumDescription(Name = "Windows 7")]
	Windows7,
}
