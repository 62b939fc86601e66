/*
 * Flags Save 1, Restore 2 and Delayed 4, so Save | Restore is 3.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    [Flags()]
    public enum PortabilityActionFlag
    {
        [EnumDescription(Name = "Save", Description = "")]
        Save = 1,

        [EnumDescription(Name = "Restore", Description = "")]
        Restore = 2,
        /// <summary>
        /// Unlike Save and Restore, Delayed has no attribute.
        /// </summary>
        Delayed = 4
    }
}
