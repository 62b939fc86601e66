/*
 * Two hives labeled HKCU and HKLM by their attributes; CurrentUser is 0 and Local is 1.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PortabilityRegistryHiveType
    {
        [EnumDescription(Name = "HKCU", Description = "")]
        CurrentUser,

        [EnumDescription(Name = "HKLM", Description = "")]
        Local
    }
}
