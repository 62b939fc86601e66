/*
 * Describes a message shown to users, with its title, text, style and timeout, when and how often
 * it appears, and where its display is tracked. SameAs compares two such messages by value.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class MessageBox : FilteredConfigurationSetting, ISameAs<MessageBox>
    {
        public ScheduleDayOfMonthType DayOfMonth { get; set; }
        public ScheduleDayOfWeekType DayOfWeek { get; set; }
        public RunTimeFrequencyType Frequency { get; set; }
        public string Message { get; set; }
        public ScheduleType Schedule { get; set; }
        public DateTime? SpecificDate { get; set; }
        public MessageBoxStyleType Style { get; set; }
        public int Timeout { get; set; }
        public string TrackingPath { get; set; }
        public string Uid { get; set; }
        public string WindowTitle { get; set; }

        #region Interface Implementations

        public bool SameAs(MessageBox o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            // Returns false at the first differing field among the eleven own ones. SpecificDate
            // is nullable, so two unset dates are equal, while an unset date and a set date are
            // not.
            if (DayOfMonth != o.DayOfMonth ||
                DayOfWeek != o.DayOfWeek ||
                Frequency != o.Frequency ||
                Message != o.Message ||
                Schedule != o.Schedule ||
                SpecificDate != o.SpecificDate ||
                Style != o.Style ||
                Timeout != o.Timeout ||
                TrackingPath != o.TrackingPath ||
                Uid != o.Uid ||
                WindowTitle != o.WindowTitle)
            {
                return false;
            }
            // The filter, FilterId, description, sequence and disabled checks run only after all
            // own fields agree.
            return base.SameAs(o);
        }
        #endregion
    }
}
