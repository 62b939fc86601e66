/*
 * Machine kinds as combinable bit flags, each with a display name and an Order for listing.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Flags]
    public enum MachineClassFlag : int
    {
        /// <summary>
        /// DesktopLaptop (0x01) is marked Disabled, while Desktop and Laptop are separate bits,
        /// 0x10 and 0x20, that sort first by Order and together make 0x30.
        /// </summary>
        [EnumDescription(Name = "Desktop / Laptop", Description = "", Disabled = true)]
        DesktopLaptop = 0x01,
        [EnumDescription(Name = "Terminal Server", Description = "", Order = 3)]
        TerminalServer = 0x02,
        [EnumDescription(Name = "Member Server", Description = "", Order = 4)]
        MemberServer = 0x04,
        [EnumDescription(Name = "Domain Controller", Description = "", Order = 5)]
        DomainController = 0x08,
        [EnumDescription(Name = "Desktop", Description = "", Order = 1)]
        Desktop = 0x10,
        [EnumDescription(Name = "Laptop", Description = "", Order = 2)]
        Laptop = 0x20
    }
}
