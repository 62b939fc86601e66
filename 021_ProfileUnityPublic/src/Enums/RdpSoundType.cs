/*
 * Remote sound choices: Local 0 brings it to this machine, DoNotPlay 1 does not play it, and
 * Remote 2 leaves it at the remote machine.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpSoundType
    {
        [EnumDescription(Name = "Bring to this Machine", Description = "")]
        Local,

        [EnumDescription(Name = "Do Not Play", Description = "")]
        DoNotPlay,

        [EnumDescription(Name = "Leave at Remote Machine", Description = "")]
        Remote
    }
}
