/*
 * Exposes a message box setting read-only: window title, text, style and timeout, plus schedule
 * fields and tracking identifiers. System is imported only for the nullable DateTime of
 * SpecificDate.
 */
using System;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class MessageBoxProxy : FilteredConfigurationSettingProxy
    {
        private readonly MessageBox _messageBox;

        public MessageBoxProxy(MessageBox messageBox) : base(messageBox)
        {
            _messageBox = messageBox;
        }

        public string WindowTitle => _messageBox.WindowTitle;

        public string Message => _messageBox.Message;

        public MessageBoxStyleType Style => _messageBox.Style;

        public int Timeout => _messageBox.Timeout;

        public ScheduleType Schedule => _messageBox.Schedule;

        public ScheduleDayOfWeekType DayOfWeek => _messageBox.DayOfWeek;

        public ScheduleDayOfMonthType DayOfMonth => _messageBox.DayOfMonth;

        /// <summary>
        /// Nullable, so a setting with no specific date passes null through to the caller instead
        /// of a default date.
        /// </summary>
        public DateTime? SpecificDate => _messageBox.SpecificDate;

        public RunTimeFrequencyType Frequency => _messageBox.Frequency;

        public string Uid => _messageBox.Uid;

        public string TrackingPath => _messageBox.TrackingPath;
    }
}
