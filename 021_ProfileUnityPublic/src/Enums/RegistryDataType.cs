/*
 * Registry value types labeled with their REG_ names and numbered Binary 0 to Qword 5 in
 * declaration order.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RegistryDataType
    {
        [EnumDescription(Name = "REG_BINARY", Description = "")]
        Binary,

        [EnumDescription(Name = "REG_DWORD", Description = "")]
        Dword,

        [EnumDescription(Name = "REG_EXPAND_SZ", Description = "")]
        ExpandSz,

        [EnumDescription(Name = "REG_MULTI_SZ", Description = "")]
        MultiSz,

        [EnumDescription(Name = "REG_SZ", Description = "")]
        Sz,

        /// <summary>
        /// These values are list positions, not the Win32 REG_ type codes. For example, REG_SZ is 1
        /// in Win32 but Sz is 4 here.
        /// </summary>
        [EnumDescription(Name = "REG_QWORD", Description = "")]
        Qword,
    }
}
