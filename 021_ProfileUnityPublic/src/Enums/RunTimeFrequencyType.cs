/*
 * Run frequencies numbered EveryLogon 0 through UserOneTime 4. Once-per-day and one-time are each
 * split into computer and user variants.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum RunTimeFrequencyType
    {
        [EnumDescription(Name = "Every Logon", Description = "")]
        EveryLogon,

        /// <summary>
        /// Computer and user variants alternate, so the computer variants hold the odd values 1 and
        /// 3 and the user variants the even values 2 and 4.
        /// </summary>
        [EnumDescription(Name = "Once Per Day (Computer)", Description = "")]
        ComputerOncePerDay,

        [EnumDescription(Name = "Once Per Day (User)", Description = "")]
        UserOncePerDay,

        [EnumDescription(Name = "One Time (Computer)", Description = "")]
        ComputerOneTime,

        [EnumDescription(Name = "One Time (User)", Description = "")]
        UserOneTime
    }
}
