/*
 * Cleanup schedules numbered EveryLogoff 0, WeeklyOn 1 and MonthlyOnDay 2, so a field left at its
 * default holds EveryLogoff.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum ProfileCleanupScheduleType
    {
        [EnumDescription(Name = "Every Logoff", Description = "")]
        EveryLogoff,

        [EnumDescription(Name = "Weekly on", Description = "")]
        WeeklyOn,

        [EnumDescription(Name = "Monthly on Day", Description = "")]
        MonthlyOnDay
    }
}
