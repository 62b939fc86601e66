/*
 * Outlook deletion rule choices with implicit values: NoChange 0, Always 1, Never 2, then one
 * member per weekday from OnSunday 3 to OnSaturday 9.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum OutlookDeleteRuleType
    {
        [EnumDescription(Name = "No Change", Description = "")]
        NoChange,

        [EnumDescription(Name = "Always", Description = "")]
        Always,

        [EnumDescription(Name = "Never", Description = "")]
        Never,

        /// <summary>
        /// The weekdays start with Sunday, so a day's value minus 3 equals the matching
        /// System.DayOfWeek value. For example, OnWednesday is 6 and DayOfWeek.Wednesday is 3.
        /// </summary>
        [EnumDescription(Name = "On Sunday", Description = "")]
        OnSunday,

        [EnumDescription(Name = "On Monday", Description = "")]
        OnMonday,

        [EnumDescription(Name = "On Tuesday", Description = "")]
        OnTuesday,

        [EnumDescription(Name = "On Wednesday", Description = "")]
        OnWednesday,

        [EnumDescription(Name = "On Thursday", Description = "")]
        OnThursday,

        [EnumDescription(Name = "On Friday", Description = "")]
        OnFriday,

        [EnumDescription(Name = "On Saturday", Description = "")]
        OnSaturday
    }
}
