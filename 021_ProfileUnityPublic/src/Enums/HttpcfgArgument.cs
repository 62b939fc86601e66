/*
 * Combinable bit flags for command arguments; Set | Ssl, for example, is 0x09.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Flags]
   public enum HttpcfgArgument
    {
        Set = 0x01,
        Delete = 0x02,
        Query = 0x04,
        Ssl = 0x08

        
    }
}
