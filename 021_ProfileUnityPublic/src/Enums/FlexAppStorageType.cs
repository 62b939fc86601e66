/*
 * Package storage backings: a VHDX image (0, the default) or a persistent disk (1), each with a
 * display name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FlexAppStorageType
    {
        [EnumDescription(Name = "Microsoft VHDX Image", Description = "")]
        MsVhdImage = 0,
        [EnumDescription(Name = "Persistent Disk", Description = "")]
        PersistentDisk = 1
    }
}
