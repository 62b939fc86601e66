/*
 * Bit flags for netsh command arguments, one bit per member from Http (0x01) to Firewall (0x40),
 * combined with the | operator.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Flags]
    public enum NetshArgument
    {
        Http = 0x01,
        Add = 0x02,
        Delete = 0x04,
        Show = 0x8,
        Sslcert = 0x10,
        AdvFirewall = 0x20,
        Firewall = 0x40,
        Rule = 0x41
    }
}
