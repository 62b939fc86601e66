/*
 * Serializable points around logon and logoff at which a user script runs, with explicit values 0
 * to 3. Each member's Name gives the long before-or-after phrase and its Description a short
 * label, such as Pre-Logon for PreLogon.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum UserDefinedScriptExecuteDuringType
    {
        [EnumDescription(
            Name = "Before ProfileUnity at Logon",
            Description = "Pre-Logon")]
        PreLogon = 0,
        
        [EnumDescription(
            Name = "After ProfileUnity at Logon",
            Description = "Post-Logon")]
        PostLogon = 1,

        [EnumDescription(
            Name = "Before ProfileUnity at Logoff",
            Description = "Pre-Logoff")]
        PreLogoff = 2,

        [EnumDescription(
            Name = "After ProfileUnity at Logoff",
            Description = "Post-Logoff")]
        PostLogoff = 3,
    }
}
