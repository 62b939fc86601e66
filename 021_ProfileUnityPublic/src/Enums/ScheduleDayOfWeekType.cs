/*
 * Lists the seven weekdays with display names, numbered implicitly from Sunday = 0 to Saturday =
 * 6. This matches System.DayOfWeek's numbering, so casting between the two keeps the same day.
 */
using System.ComponentModel;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ScheduleDayOfWeekType
    {
        [EnumDescription(Name = "Sunday", Description = "")]
        Sunday,
        [EnumDescription(Name = "Monday", Description = "")]
        Monday,
        [EnumDescription(Name = "Tuesday", Description = "")]
        Tuesday,
        [EnumDescription(Name = "Wednesday", Description = "")]
        Wednesday,
        [EnumDescription(Name = "Thursday", Description = "")]
        Thursday,
        [EnumDescription(Name = "Friday", Description = "")]
        Friday,
        [EnumDescription(Name = "Saturday", Description = "")]
        Saturday
    }
}
