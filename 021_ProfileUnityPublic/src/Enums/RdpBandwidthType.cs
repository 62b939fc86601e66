/*
 * RDP connection speeds whose values follow declaration order (0 to 8), not speed. For example,
 * Lan is 3 yet LowSpeedBroadband is 4.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpBandwidthType
    {
        /// <summary>
        /// Modem28K and Broadband are marked Disabled and have no Order, yet they keep their values
        /// 0 and 2.
        /// </summary>
        [EnumDescription(Name = "Modem (28.8 Kbps)", Description = "", Disabled = true)]
        Modem28K,

        [EnumDescription(Name = "Modem (56 Kbps)", Description = "", Order = 1)]
        Modem56K,

        [EnumDescription(Name = "Broadband (128 Kbps - 1.5 Mbps)", Description = "", Disabled = true)]
        Broadband,

        /// <summary>
        /// The Order values run 1 to 7 from slowest to automatic detection. Lan, at value 3, gets
        /// Order 6, and DetectAutomatically gets 7.
        /// </summary>
        [EnumDescription(Name = "LAN (10 Mbps or higher)", Description = "", Order = 6)]
        Lan,

        [EnumDescription(Name = "Low-speed broadband (256 Kbps - 2 Mbps)", Description = "", Order = 2)]
        LowSpeedBroadband,

        [EnumDescription(Name = "Satellite (2 Mbps - 16 Mbps with high latency)", Description = "", Order = 3)]
        Satellite,

        [EnumDescription(Name = "High-speed broadband (2 Mbps - 10 Mbps)", Description = "", Order = 4)]
        HighSpeedBroadband,

        [EnumDescription(Name = "WAN (10 Mbps or higher with high latency)", Description = "", Order = 5)]
        Wan,

        [EnumDescription(Name = "Detect connection quality automatically", Description = "", Order = 7)]
        DetectAutomatically
    }
}
