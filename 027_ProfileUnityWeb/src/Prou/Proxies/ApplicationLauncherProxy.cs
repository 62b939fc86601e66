/*
 * Exposes the settings of an ApplicationLauncher module entity as read-only properties. Each
 * getter reads the wrapped entity when it is accessed, so later changes to the entity show
 * through. The same entity is handed to FilteredConfigurationSettingProxy's constructor, and the
 * private field keeps it typed as ApplicationLauncher for the getters below.
 */
using System;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class ApplicationLauncherProxy : FilteredConfigurationSettingProxy
    {
        /// <summary>
        /// Set once in the constructor. Every getter dereferences it without a null check, so a
        /// null launcher makes them throw NullReferenceException.
        /// </summary>
        private readonly ApplicationLauncher _applicationLauncher;
        public ApplicationLauncherProxy(ApplicationLauncher applicationLauncher) : base(applicationLauncher)
        {
            _applicationLauncher = applicationLauncher;
        }

        public string Filespec
        {
            get { return _applicationLauncher.Filespec; }
        }

        public string Arguments
        {
            get { return _applicationLauncher.Arguments; }
        }

        public AppLauncherTimingType Timing
        {
            get { return _applicationLauncher.Timing; }
        }

        public bool HideProgress
        {
            get { return _applicationLauncher.HideProgress; }
        }

        public bool RunAsync
        {
            get { return _applicationLauncher.RunAsync; }
        }

        public bool Deelevate
        {
            get { return _applicationLauncher.Deelevate; }
        }

        /// <summary>
        /// Schedule, DayOfWeek, DayOfMonth, SpecificDate and Frequency pass the entity's values
        /// through unchanged; no combination of them is checked or normalized, and SpecificDate
        /// stays null when the entity has none.
        /// </summary>
        public ScheduleType Schedule
        {
            get { return _applicationLauncher.Schedule; }
        }

        public ScheduleDayOfWeekType DayOfWeek
        {
            get { return _applicationLauncher.DayOfWeek; }
        }

        public ScheduleDayOfMonthType DayOfMonth
        {
            get { return _applicationLauncher.DayOfMonth; }
        }

        public DateTime? SpecificDate
        {
            get { return _applicationLauncher.SpecificDate; }
        }

        public RunTimeFrequencyType Frequency
        {
            get { return _applicationLauncher.Frequency; }
        }

        public string Uid
        {
            get { return _applicationLauncher.Uid; }
        }

        public string TrackingPath
        {
            get { return _applicationLauncher.TrackingPath; }
        }

    }
}
