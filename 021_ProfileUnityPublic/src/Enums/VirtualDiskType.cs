using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	/// <summary>
	/// Explicit 0 and 1, so Dynamic (expandable) is the default.
	/// </summary>
	public enum VirtualDiskType
	{
		[EnumDescription(
			Name = "Expandable",
			Description = "")]
		Dynamic = 0,

		[EnumDescription(
			Name = "Fixed",
			Description = "")]
		Fixed = 1
	}
}
