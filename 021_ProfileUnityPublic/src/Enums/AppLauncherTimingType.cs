using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Types of AppLauncher timing events that can be selected during setting configurationn
/// </summary>
public enum AppLauncherTimingType
{
	/// <summary>
	/// The explicit values pin each member's number, so the stored values do not depend on
	/// declaration order.
	/// </summary>
	[EnumDescription(Name = "During Configuration Execution", Description = "")]
	During = 0,
	[EnumDescription(Name = "After Configuration Execution", Description = "")]
	After = 1
}
