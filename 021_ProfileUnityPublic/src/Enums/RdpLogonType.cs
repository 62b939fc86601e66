/*
 * Logon modes Password 0, SmartCard 1 and AskLater 2. Password's label names NTLM, and AskLater's
 * label defers the choice.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpLogonType
    {
        [EnumDescription(Name = "Ask for password (NTLM)", Description = "")]
        Password,

        [EnumDescription(Name = "Smart Card", Description = "")]
        SmartCard,

        [EnumDescription(Name = "Allow me to select later", Description = "")]
        AskLater
    }
}
