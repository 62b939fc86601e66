/*
 * Runtime App-V actions with explicit values 0 to 3, so stored numbers stay stable if members are
 * reordered; the attribute Name is the displayed label.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// AppV runtime actions to select
/// </summary>
public enum AppVActionType
{
	[EnumDescription(Name = "Publish from Network", Description = "")]
	Network = 0,
	[EnumDescription(Name = "Publish from Local Cache", Description = "")]
	LocalCache = 1,
	[EnumDescription(Name = "Remove from Machine", Description = "")]
	RemoveApp = 2,
	[EnumDescription(Name = "Remove All", Description = "")]
	RemoveAllApps = 3
}
