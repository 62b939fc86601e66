using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Each resource is its own bit, so selections combine; for example, Clipboard | Printers is 4
    /// + 16 = 20. No member is 0, so an empty selection is 0.
    /// </summary>
    [Serializable]
    [Flags()]
    public enum RdpResourceFlag
    {
        [EnumDescription(Name = "Disk Drives", Description = "")]
        DiskDrives = 1,

        [EnumDescription(Name = "Serial Ports", Description = "")]
        SerialPorts = 2,

        [EnumDescription(Name = "Clipboard", Description = "")]
        Clipboard = 4,

        [EnumDescription(Name = "WePOS Devices", Description = "")]
        WeposDevices = 8,

        [EnumDescription(Name = "Printers", Description = "")]
        Printers = 16,

        [EnumDescription(Name = "Smart Cards", Description = "")]
        SmartCards = 32,

        [EnumDescription(Name = "Plug and Play Devices", Description = "")]
        PlugAndPlayDevices = 64
    }
}
