/*
 * RDP responses to failed server authentication: AlwaysConnect 0, DisconnectOnAuthenticationFail 1
 * and WarnOnAuthenticationFail 2. An unset field therefore means connect even if authentication
 * fails.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpAuthenticationType
    {
        [EnumDescription(Name = "Always Connect, even if authentication fails", Description = "")]
        AlwaysConnect,

        [EnumDescription(Name = "Do not connect if authentication fails", Description = "")]
        DisconnectOnAuthenticationFail,

        [EnumDescription(Name = "Warn me if authentication fails", Description = "")]
        WarnOnAuthenticationFail
    }
}
