using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using System;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of configuration setting <see cref="ApplicationLauncher"/>
    /// </summary>
    internal class ApplicationLauncherProxy : FilteredConfigurationSettingProxy
    {
        private readonly ApplicationLauncher _applicationLauncher;

        /// <summary>
        /// Constructor
        /// </summary>
        public ApplicationLauncherProxy(ApplicationLauncher applicationLauncher) : base(applicationLauncher)
        {
            // Every property below reads through this field on each access, so changes to the
            // wrapped launcher show up in the proxy immediately.
            _applicationLauncher = applicationLauncher;
        }

        /// <summary>
        /// Filespec
        /// </summary>
        public string Filespec => _applicationLauncher.Filespec;

        /// <summary>
        /// Specifies argument(s) to be passed to an EXE that is to be launched during user logon. If Filespec does not use an EXE for its Value, this field does not appear on the page. Environment variables can be used in this field.
        /// </summary>
        public string Arguments => _applicationLauncher.Arguments;

        /// <summary>
        /// When to apply this configuration.
        /// </summary>
        public AppLauncherTimingType Timing => _applicationLauncher.Timing;

        /// <summary>
        /// Read-only value indicating whether or not the progress indicator is hidden.
        /// </summary>
        public bool HideProgress => _applicationLauncher.HideProgress;

        /// <summary>
        /// Run assigned application Asynchronously. If Logoff is selected, this item is read-only.
        /// Please note that if this setting is set to \"No\" and a specific application has this requirement set it will override this.
        /// This setting will act as the default value for any new applications added.
        /// </summary>
        public bool RunAsync => _applicationLauncher.RunAsync;

        /// <summary>
        /// Specifies whether to run the assigned application without elevation. If Logoff is selected, this item is read-only.
        /// </summary>
        public bool Deelevate => _applicationLauncher.Deelevate;

        /// <summary>
        /// Schedule, DayOfWeek, DayOfMonth, SpecificDate and Frequency are passed through
        /// unchanged; the proxy does not check that they agree with one another.
        /// </summary>
        public ScheduleType Schedule => _applicationLauncher.Schedule;
        public ScheduleDayOfWeekType DayOfWeek => _applicationLauncher.DayOfWeek;
        public ScheduleDayOfMonthType DayOfMonth => _applicationLauncher.DayOfMonth;
        /// <summary>
        /// Nullable because not every schedule uses a specific date.
        /// </summary>
        public DateTime? SpecificDate => _applicationLauncher.SpecificDate;
        public RunTimeFrequencyType Frequency => _applicationLauncher.Frequency;
        /// <summary>
        /// Unlike the state proxy, these reads do not guard against a null launcher; one would
        /// throw on first access.
        /// </summary>
        public string Uid => _applicationLauncher.Uid;
        public string TrackingPath => _applicationLauncher.TrackingPath;
    }
}
