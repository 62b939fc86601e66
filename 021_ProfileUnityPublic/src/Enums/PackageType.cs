/*
 * Package kinds numbered Vhd 0 through VhdxO 5, followed by alias names that reuse those values.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PackageType
    {
        [EnumDescription(Name = "VHDX", Description = "")]
        Vhd,

        [EnumDescription(Name = "Local Disk", Description = "")]
        LocalDisk,

        [EnumDescription(Name = "FlexDisk", Description = "")]
        FlexDisk,

        [EnumDescription(Name = "Cloud", Description = "")]
        Cloud,

        [EnumDescription(Name = "Renvetor App", Description = "")]
        LwCloud,

        [EnumDescription(Name = "VHDX Optimized", Description = "")]
        VhdxO,
        /// <summary>
        /// Aliases share values: Flex, Inventory and FlexDisk are all 2, and FlexApp equals Cloud
        /// at 3. Enum.ToString on a shared value may return any of the names that share it.
        /// </summary>
        Flex = FlexDisk, Inventory = FlexDisk,
        FlexApp = Cloud,
        /// <summary>
        /// CaldeRio and INSTALLFILE both equal LwCloud, which is 4.
        /// </summary>
        CaldeRio = LwCloud, INSTALLFILE = LwCloud
    }
}
