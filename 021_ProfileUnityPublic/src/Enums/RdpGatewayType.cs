/*
 * Gateway modes Automatic 0, UseTsGateway 1 and DoNotUseTsGateway 2. Only UseTsGateway's label
 * points to specific server settings.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RdpGatewayType
    {
        [EnumDescription(Name = "Automatically detect TS Gateway server settings", Description = "")]
        Automatic,

        [EnumDescription(Name = "Use these TS Gateway server settings", Description = "")]
        UseTsGateway,

        [EnumDescription(Name = "Do not use a TS Gateway server", Description = "")]
        DoNotUseTsGateway
    }
}
