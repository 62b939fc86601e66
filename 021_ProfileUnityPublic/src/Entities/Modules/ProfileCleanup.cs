using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

// Ignore Spelling: Perfmon

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Profile Cleanup settings.
    /// </summary>
    public class ProfileCleanup : FilteredConfigurationSetting, ISameAs<ProfileCleanup>
    {
        /// <summary>
        ///     Gets or sets the type of day of the month for setting the schedule.
        /// </summary>
        /// <value>The type of the day of month.</value>
        public ScheduleDayOfMonthType DayOfMonth { get; set; }

        /// <summary>
        ///     Gets or sets the type of day of the week day for setting the schedule.
        /// </summary>
        /// <value>The type of the day of week.</value>
        public ScheduleDayOfWeekType DayOfWeek { get; set; }

        /// <summary>
        ///     Gets or sets the type of the schedule.
        /// </summary>
        /// <value>The type of the schedule.</value>
        public ProfileCleanupScheduleType Schedule { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(ProfileCleanup o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // DayOfWeek and DayOfMonth are compared even when the Schedule does not use them, so
            // leftover values make two otherwise equal schedules differ.
            return Schedule == o.Schedule &&
                   DayOfWeek == o.DayOfWeek &&
                   DayOfMonth == o.DayOfMonth &&
                   base.SameAs(o);
        }
    }
}
