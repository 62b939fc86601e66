/*
 * Registry hives labeled with full HKEY_ names and numbered LocalMachine 0 to CurrentUser 4.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RegistryHiveType
    {
        [EnumDescription(Name = "HKEY_LOCAL_MACHINE", Description = "")]
        LocalMachine,

        [EnumDescription(Name = "HKEY_USERS", Description = "")]
        Users,

        [EnumDescription(Name = "HKEY_CURRENT_CONFIG", Description = "")]
        CurrentConfig,

        [EnumDescription(Name = "HKEY_CLASSES_ROOT", Description = "")]
        ClassesRoot,

        /// <summary>
        /// CurrentUser is 4, the same value RegistryHiveType_Truncated gives it explicitly.
        /// </summary>
        [EnumDescription(Name = "HKEY_CURRENT_USER", Description = "")]
        CurrentUser
    }
}
