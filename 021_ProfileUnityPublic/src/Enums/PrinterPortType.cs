/*
 * Printer port choices where None is 0 and each LPT member's value equals its port number, from
 * Lpt1 at 1 through Lpt9 at 9.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum PrinterPortType
    {
        /// <summary>
        /// No value is written out, so inserting a member before Lpt9 would shift every later value
        /// and break the match between value and port number.
        /// </summary>
        [EnumDescription(Name = "None", Description = "")]
        None,

        [EnumDescription(Name = "LPT1", Description = "")]
        Lpt1,

        [EnumDescription(Name = "LPT2", Description = "")]
        Lpt2,

        [EnumDescription(Name = "LPT3", Description = "")]
        Lpt3,

        [EnumDescription(Name = "LPT4", Description = "")]
        Lpt4,

        [EnumDescription(Name = "LPT5", Description = "")]
        Lpt5,

        [EnumDescription(Name = "LPT6", Description = "")]
        Lpt6,

        [EnumDescription(Name = "LPT7", Description = "")]
        Lpt7,

        [EnumDescription(Name = "LPT8", Description = "")]
        Lpt8,

        [EnumDescription(Name = "LPT9", Description = "")]
        Lpt9
    }
}
