/*
 * Archive compression choices; None is 2 rather than 0, so an unset value means Lzma, the
 * smaller-archive option.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Compression options for ProfileDisk
/// </summary>
public enum CompressionType
{
	[EnumDescription(Name = "Smaller Archives", Description = "")]
	Lzma = 0,
	[EnumDescription(Name = "Faster Archives", Description = "")]
	Lzo = 1,
	[EnumDescription(Name = "No Compression", Description = "")]
	None = 2
}
