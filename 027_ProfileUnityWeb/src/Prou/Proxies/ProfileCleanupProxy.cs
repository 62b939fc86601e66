/*
 * Exposes the schedule settings of a ProfileCleanup module entity read-only, passing the entity to
 * FilteredConfigurationSettingProxy and keeping a typed reference for the getters.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class ProfileCleanupProxy : FilteredConfigurationSettingProxy
    {
        private readonly ProfileCleanup _profileCleanup;
        public ProfileCleanupProxy(ProfileCleanup profileCleanup) : base(profileCleanup)
        {
            _profileCleanup = profileCleanup;
        }

        /// <summary>
        /// Typed as ProfileCleanupScheduleType rather than the ScheduleType used by the application
        /// launcher proxy, though DayOfWeek and DayOfMonth use the same enum types.
        /// </summary>
        public ProfileCleanupScheduleType Schedule
        {
            get { return _profileCleanup.Schedule; }
        }

        public ScheduleDayOfWeekType DayOfWeek
        {
            get { return _profileCleanup.DayOfWeek; }
        }

        public ScheduleDayOfMonthType DayOfMonth
        {
            get { return _profileCleanup.DayOfMonth; }
        }
    }
}
