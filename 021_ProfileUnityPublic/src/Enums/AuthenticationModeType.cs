/*
 * Two authentication modes, each carrying a display name and description read through
 * EnumDescription.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum AuthenticationModeType
    {
        [EnumDescription(Name = "LDAP", Description = "Smaller Archives")]
        Ldap,

        [EnumDescription(Name = "Basic", Description = "Faster Performance")]
        Basic
    }
}
