/*
 * Sets where a package registers from: Network is 0 and the default, and LocalCache is 1, each
 * with a display name.
 */
using ProfileUnity.Public.Attributes;
using System.Linq;

namespace ProfileUnity.Public.Enums
{
    public enum FlexAppOneActionType
    {
        [EnumDescription(Name = "Register from Network", Description = "")]
        Network = 0,
        [EnumDescription(Name = "Register from Local Cache", Description = "")]
        LocalCache = 1
    }
}
