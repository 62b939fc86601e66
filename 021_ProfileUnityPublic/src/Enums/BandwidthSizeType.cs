using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Units of work for bandwidth management
/// </summary>
public enum BandwidthSizeType
{
	/// <summary>
	/// The unit that a bandwidth number is expressed in.
	/// </summary>
	[EnumDescription(Name = "Kbps", Description = "")]
	Kbps = 0,
	[EnumDescription(Name = "Mbps", Description = "")]
	Mbps = 1
}
