/*
 * Sets where an MSIX package registers from: Network (0, the default) or LocalCache (1), each with
 * a display name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum MsixActionType
    {
        [EnumDescription(Name = "Register from Network (AppAttach)", Description = "")]
        Network = 0,
        [EnumDescription(Name = "Register from Local Cache", Description = "")]
        LocalCache = 1
    }
}
