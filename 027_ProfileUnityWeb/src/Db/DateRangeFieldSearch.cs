/*
 * Date-range filter on a named field; a bound left unset defaults to DateTime.MinValue or
 * DateTime.MaxValue.
 */
using ProfileUnity.Public.Interfaces.Database;
using System;

namespace ProfileUnity.Web.Db
{
    public class DateRangeFieldSearch : IDateRangeFieldSearch
    {
        public string FieldName { get; set; }
        public DateTime BeginDate { get; set; } = DateTime.MinValue;
        public DateTime EndDate { get; set; } = DateTime.MaxValue;
    }
}
