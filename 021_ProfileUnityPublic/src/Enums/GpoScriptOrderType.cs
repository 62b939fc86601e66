/*
 * Sets the run order of PowerShell scripts against other scripts in a group policy setting; NotSet
 * at 0 is both the default and the not-configured state.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum GpoScriptOrderType
    {
        [EnumDescription(Name = "Not Configured", Description = "")]
        NotSet = 0,
        [EnumDescription(Name = "Run Windows PowerShell scripts first", Description = "")]
        PowerShellFirst = 1,
        [EnumDescription(Name = "Run Windows PowerShell scripts last", Description = "")]
        PowerShellLast = 2
    }
}
