/*
 * Allow is 0 and Deny is 1, so an unset field holds Allow.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PrivilegeElevationActionType
    {
        [EnumDescription(Name = "Allow", Description = "")]
        Allow,

        [EnumDescription(Name = "Deny", Description = "")]
        Deny
    }
}
