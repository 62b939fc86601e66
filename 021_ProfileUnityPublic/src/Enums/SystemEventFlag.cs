/*
 * Bit-flag set of system event kinds: LogonLogoff is 1, TriggerPoints is 2, and both together are
 * 3.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [System.Flags]
    public enum SystemEventFlag
    {
        [EnumDescription(Name = "Logon / Logoff", Description = "")] LogonLogoff = 1 << 0,
        [EnumDescription(Name = "Trigger Points", Description = "")] TriggerPoints = 1 << 1
    }
}
