/*
 * HardRedirect is 0 and SoftRedirect is 1, so an unset field holds HardRedirect.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RedirectionType
    {
        [EnumDescription(Name = "Hard Redirect", Description = "")]
        HardRedirect,

        [EnumDescription(Name = "Soft Redirect", Description = "")]
        SoftRedirect
    }
}
