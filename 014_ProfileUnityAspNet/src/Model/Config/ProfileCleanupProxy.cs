/*
 * Getter-only view over a profile cleanup entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base. The properties forward the schedule, day of week and day
 * of month enums unchanged.
 */
using System;
using ProfileUnity.Public.Enums;
using pc = ProfileUnity.Public.Entities.Modules.ProfileCleanup;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class ProfileCleanupProxy : FilteredConfigurationSettingProxy
    {
        public ProfileCleanupProxy(pc profileCleanup)
            : base(profileCleanup)
        {
            _profileCleanup = profileCleanup;
        }

        private readonly pc _profileCleanup;

        public ProfileCleanupScheduleType Schedule
        {
            get
            {
                return _profileCleanup.Schedule;
            }
        }

        public ScheduleDayOfWeekType DayOfWeek
        {
            get
            {
                return _profileCleanup.DayOfWeek;
            }
        }

        /// <summary>
        /// Returned even when Schedule may not use it; no check is made here.
        /// </summary>
        public ScheduleDayOfMonthType DayOfMonth
        {
            get
            {
                return _profileCleanup.DayOfMonth;
            }
        }
    }
}
