/*
 * Selects how a schedule repeats, with implicit values from 0 for Everyday to 3 for SpecificDate,
 * so the enum's default value is Everyday.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ScheduleType
    {
       [EnumDescription(Name = "Everyday", Description = "")]
       Everyday,
       [EnumDescription(Name = "Weekly on", Description = "")]
       WeeklyOn,
       [EnumDescription(Name = "Monthly on Day", Description = "")]
       MonthlyOnDay,
       [EnumDescription(Name = "Specific Date", Description = "")]
       SpecificDate,
    }
}
