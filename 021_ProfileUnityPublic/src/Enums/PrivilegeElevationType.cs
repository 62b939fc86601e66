/*
 * Elevation targets Installer 0 and Application 1, so an unset field reads as Installer.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PrivilegeElevationType
    {
        [EnumDescription(Name = "Installer", Description = "")]
        Installer,

        [EnumDescription(Name = "Application", Description = "")]
        Application
    }
}
