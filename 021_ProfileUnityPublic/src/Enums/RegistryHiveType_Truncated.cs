/*
 * Two-hive subset whose explicit values, LocalMachine 0 and CurrentUser 4, match RegistryHiveType,
 * so a number means the same hive in both.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RegistryHiveType_Truncated
    {
        [EnumDescription(Name = "HKEY_LOCAL_MACHINE", Description = "")]
        LocalMachine,

        [EnumDescription(Name = "HKEY_CURRENT_USER", Description = "")]
        CurrentUser = 4
    }
}
