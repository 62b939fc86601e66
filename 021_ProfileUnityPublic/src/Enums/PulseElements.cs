/*
 * Monitored components numbered FlexDisk 0 through LicenseServer 3, plus aliases.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PulseElements
    {
        [EnumDescription(Name = "FlexDisk")]
        FlexDisk,

        [EnumDescription(Name = "Fabric")]
        MessageQueuing,

        [EnumDescription(Name = "Database")]
        Database,

        [EnumDescription(Name = "License Server")]
        LicenseServer,
        RabbitMQ = MessageQueuing, License = LicenseServer,
        /// <summary>
        /// Assignments is set to 4 explicitly, the next value after LicenseServer. RabbitMQ and
        /// License only reuse 1 and 3.
        /// </summary>
        Assignments = 4
    }
}
