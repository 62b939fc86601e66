/*
 * Three ThinApp actions, each with a display name and an empty description. The values are
 * explicit, 0 to 2, so Network is the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	public enum ThinAppActionType
	{
		[EnumDescription(
			Name = "Run from Network",
			Description = "")]
		Network = 0,

		[EnumDescription(
			Name = "Run from Local Cache",
			Description = "")]
		LocalCache = 1,

		[EnumDescription(
			Name = "Remove",
			Description = "")]
		Remove = 2,
	}
}
