/*
 * Describes a date range search on one named field; unset bounds default to DateTime.MinValue and
 * DateTime.MaxValue, so an omitted bound does not narrow the range.
 */
using System;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Model
{
    public class DateRangeFieldSearch
        : IDateRangeFieldSearch
    {
        public string FieldName { get; set; }

        public DateTime BeginDate { get; set; } = DateTime.MinValue;

        public DateTime EndDate { get; set; } = DateTime.MaxValue;
    }
}
