/*
 * Bit flags for update-installer arguments; Silent | Norestart combines to 0x03.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Flags]
    public enum MsuArgument
    {
        Silent = 0x01,
        Norestart = 0x02,
        Quiet = 0x04
    }
}
