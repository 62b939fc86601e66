/*
 * Virtual disk allocation kinds: Fixed is 0 and the default, and Expandable follows as 1.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FlexAppDiaVirtualDiskType
    {
        [EnumDescription(Name = "Fixed", Description = "")]
        Fixed = 0,
        [EnumDescription(Name = "Expandable", Description = "")]
        Expandable
    }
}
