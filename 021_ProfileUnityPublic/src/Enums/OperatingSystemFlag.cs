/*
 * Flags enum of Windows releases. Each primary member is a distinct power of two from 1 to 131072,
 * so any set of releases fits in one int. The lines after the last bit add alternate names that
 * reuse those bits rather than adding new ones.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    [Flags()]
    public enum OperatingSystemFlag
    {
        /// <summary>
        /// Every value is written out, so deleting or reordering a member does not shift the
        /// others. Win2000 through Win7, plus Win8 and Win81, carry Disabled = true.
        /// </summary>
        [EnumDescription(Name = "2000", Description = "", Order = 1, Disabled = true)]
        Win2000 = 1,

        [EnumDescription(Name = "XP", Description = "", Order = 2, Disabled = true)]
        WinXp = 2,

        [EnumDescription(Name = "2003", Description = "", Order = 3, Disabled = true)]
        Win2003 = 4,

        [EnumDescription(Name = "Vista", Description = "", Order = 4, Disabled = true)]
        WinVista = 8,

        [EnumDescription(Name = "2008", Description = "", Order = 5, Disabled = true)]
        Win2008 = 16,

        [EnumDescription(Name = "7", Description = "", Order = 6, Disabled = true)]
        Win7 = 32,

        /// <summary>
        /// Order does not follow the bit values. Win2012 is 64 yet has Order 9, after Win8 (128,
        /// Order 7) and Win81 (256, Order 8).
        /// </summary>
        [EnumDescription(Name = "2012", Description = "", Order = 9)]
        Win2012 = 64,

        [EnumDescription(Name = "8", Description = "", Order = 7, Disabled = true)]
        Win8 = 128,

        [EnumDescription(Name = "8.1", Description = "", Order = 8, Disabled = true)]
        Win81 = 256,

        [EnumDescription(Name = "2012 R2", Description = "", Order = 10)]
        Win2012R2 = 512,

        [EnumDescription(Name = "10", Description = "", Order = 11)]
        Win10 = 1024,

        [EnumDescription(Name = "2016", Description = "", Order = 15)]
        Win2016 = 2048,

        [EnumDescription(Name = "2019", Description = "", Order = 16)]
        Win2019 = 4096,

        [EnumDescription(Name = "11", Description = "", Order = 13)]
        Win11 = 8192,

        [EnumDescription(Name = "2022", Description = "", Order = 17)]
        Win2022 = 16384,
        
        /// <summary>
        /// Win10IoT and Win11IoT take the next free bits, 32768 and 65536, while their Order values
        /// 12 and 14 fall between other releases.
        /// </summary>
        [EnumDescription(Name = "10 (IoT)", Description = "", Order = 12)]
        Win10IoT = 32768,

        [EnumDescription(Name = "11 (IoT)", Description = "", Order = 14)]
        Win11IoT = 65536,

        [EnumDescription(Name = "2025", Description = "", Order = 18)]
        Win2025 = 131072,
        /// <summary>
        /// Aliases add no bits. Windows10 equals Win10, so Windows10 | WS2016 is 1024 + 2048 =
        /// 3072, the same as Win10 | Win2016.
        /// </summary>
        Windows7 = Win7, Windows8 = Win8, Windows81 = Win81, Windows10 = Win10, Windows11 = Win11,
        /// <summary>
        /// WindowsServer2008R2 shares the bit of Win2008 (16), so a stored value cannot tell the
        /// two apart.
        /// </summary>
        WindowsServer2008R2 = Win2008, WindowsServer2012 = Win2012, WindowsServer2012R2 = Win2012R2, WindowsServer2016 = Win2016,
        WindowsServer2019 = Win2019, WindowsServer2022 = Win2022, WindowsServer2025 = Win2025,
        WS2003 = Win2003, WS2008 = Win2008, WS2012 = Win2012, WS2012R2 = Win2012R2, WS2016 = Win2016, WS2019 = Win2019
    }
}
