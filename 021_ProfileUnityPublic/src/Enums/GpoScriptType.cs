/*
 * Kind of group policy script: a plain Script (0, the default) or a PowerShell script (1).
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum GpoScriptType
    {
        [EnumDescription(Name = "Script", Description = "")]
        Script = 0, 
        [EnumDescription(Name = "PowerShell Script", Description = "")]
        PowerShell = 1
    }
}
