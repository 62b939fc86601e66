/*
 * A single storage format, MsVhdImage at 0, which is therefore the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	public enum VirtualDiskStorageType
	{
		[EnumDescription(
			Name = "Microsoft VHDX Image",
			Description = "")]
		MsVhdImage = 0
	}
}
