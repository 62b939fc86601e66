using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Each resource is its own bit, so selections combine; for example, OpenClipboard | OpenPrinters is 4
    /// + 16 = 20. No member is 0, so an empty selection is 0.
    /// </summary>
    [Serializable]
    [Flags()]
    public enum RdpResourceFlag
    {
        [EnumDescription(Name = "Disk Drives", Description = "")]
        OpenDrives = 1,

        [EnumDescription(Name = "Serial Ports", Description = "")]
        OpenPorts = 2,

        [EnumDescription(Name = "Clipboard", Description = "")]
        OpenClipboard = 4,

        [EnumDescription(Name = "WePOS Devices", Description = "")]
        OpenPointOfService = 8,

        [EnumDescription(Name = "Printers", Description = "")]
        OpenPrinters = 16,

        [EnumDescription(Name = "Smart Cards", Description = "")]
        OpenSmartCards = 32,

        [EnumDescription(Name = "Plug and Play Devices", Description = "")]
        OpenPlugAndPlay = 64
    }
}
