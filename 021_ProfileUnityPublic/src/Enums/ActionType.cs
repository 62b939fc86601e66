using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Actions available for custom Registry values stored in the Registry and SettingsLookups.json file
/// </summary>
public enum ActionType
{
	/// <summary>
	/// Description is empty on every member, so only the Name is shown.
	/// </summary>
	[EnumDescription(Name = "Create", Description = "")]
	Create,
	[EnumDescription(Name = "Delete", Description = "")]
	Delete,
	[EnumDescription(Name = "Delete All", Description = "")]
	DeleteAll,
	/// <summary>
	/// DeleteAllProU is the ProU-scoped variant of DeleteAll.
	/// </summary>
	[EnumDescription(Name = "Delete All (ProU)", Description = "")]
	DeleteAllProU
}
