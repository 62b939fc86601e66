/*
 * Describes a program launch setting: what to run with which arguments, when and how often it
 * runs, and how it is tracked. SameAs reports whether two launch settings match field for field,
 * including the inherited filter and shared fields.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class ApplicationLauncher : FilteredConfigurationSetting, ISameAs<ApplicationLauncher>
    {
        public string Arguments { get; set; }
        public ScheduleDayOfMonthType DayOfMonth { get; set; }
        public ScheduleDayOfWeekType DayOfWeek { get; set; }
        public string Filespec { get; set; }
        public RunTimeFrequencyType Frequency { get; set; }
        public bool HideProgress { get; set; }
        public bool RunAsync { get; set; }
        public ScheduleType Schedule { get; set; }
        /// <summary>
        /// This date is nullable, so in SameAs an unset date equals only another unset date.
        /// </summary>
        public DateTime? SpecificDate { get; set; }
        public AppLauncherTimingType Timing { get; set; }
        public string TrackingPath { get; set; }
        public string Uid { get; set; }
        public bool Deelevate { get; set; }
        public bool SameAs(ApplicationLauncher o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            // The first differing field returns false at once. Strings compare ordinally and
            // case-sensitively, so paths that differ only in letter case count as different.
            if (Filespec != o.Filespec ||
                Arguments != o.Arguments ||
                Timing != o.Timing ||
                HideProgress != o.HideProgress ||
                RunAsync != o.RunAsync ||
                Schedule != o.Schedule ||
                DayOfWeek != o.DayOfWeek ||
                DayOfMonth != o.DayOfMonth ||
                SpecificDate != o.SpecificDate ||
                Frequency != o.Frequency ||
                Uid != o.Uid ||
                TrackingPath != o.TrackingPath ||
                Deelevate != o.Deelevate)
            {
                return false;
            }
            // This line is reached only when all thirteen own fields match; the base chain then
            // checks the filter, FilterId, description, sequence and disabled flag.
            return base.SameAs(o);
        }
    }
}
