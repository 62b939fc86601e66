/*
 * Keyboard handling choices Local 0, Remote 1 and FullScreenOnly 2. Their labels name this
 * machine, the remote machine, or full screen mode only.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpKeyboardType
    {
        [EnumDescription(Name = "On this Machine", Description = "")]
        Local,

        [EnumDescription(Name = "On Remote Machine", Description = "")]
        Remote,

        [EnumDescription(Name = "Only In Full Screen Mode", Description = "")]
        FullScreenOnly
    }
}
