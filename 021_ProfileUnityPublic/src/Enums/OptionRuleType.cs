/*
 * Three-state option with implicit values NoChange 0, Disable 1 and Enable 2, so a field left at
 * its default reads as NoChange.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum OptionRuleType
    {
        [EnumDescription(Name = "No Change", Description = "")]
        NoChange,

        [EnumDescription(Name = "Disable", Description = "")]
        Disable,

        [EnumDescription(Name = "Enable", Description = "")]
        Enable
    }
}
