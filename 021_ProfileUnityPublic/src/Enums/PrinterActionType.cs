/*
 * Printer actions numbered Connect 0, Disconnect 1 and DisconnectAll 2. Connect is the value an
 * unset field holds.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PrinterActionType
    {
        [EnumDescription(Name = "Connect", Description = "")]
        Connect,

        [EnumDescription(Name = "Disconnect", Description = "")]
        Disconnect,

        [EnumDescription(Name = "Disconnect All", Description = "")]
        DisconnectAll
    }
}
