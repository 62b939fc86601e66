/*
 * RDP color depths numbered D256Colors 0 through D32Bit 4, rising with bit depth.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpColorDepthType
    {
        /// <summary>
        /// D256Colors is marked Disabled but stays at 0, which is the value an unset field holds.
        /// </summary>
        [EnumDescription(Name = "256 Colors", Description = "", Disabled = true)]
        D256Colors,

        [EnumDescription(Name = "High Color (15 Bit)", Description = "")]
        D15Bit,

        [EnumDescription(Name = "High Color (16 Bit)", Description = "")]
        D16Bit,

        [EnumDescription(Name = "True Color (24 Bit)", Description = "")]
        D24Bit,

        [EnumDescription(Name = "Highest Color (32 Bit)", Description = "")]
        D32Bit
    }
}
