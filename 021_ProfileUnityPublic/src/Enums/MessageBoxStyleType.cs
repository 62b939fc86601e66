/*
 * Message box severity styles: Informational (0, the default), Warning (1) and Error (2), each
 * with a display name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum MessageBoxStyleType
    {
        [EnumDescription(Name = "Informational", Description = "")]
        Informational = 0,
        [EnumDescription(Name = "Warning", Description = "")]
        Warning = 1,
        [EnumDescription(Name = "Error", Description = "")]
        Error = 2
    }
}
