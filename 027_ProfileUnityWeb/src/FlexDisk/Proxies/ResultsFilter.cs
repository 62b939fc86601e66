/*
 * Carries paging, time-range, text and sort settings for a list query. Every shorter constructor
 * chains to the seven-argument one, filling in page 1, int.MaxValue items per page,
 * DateTime.MinValue for both times, an empty filter text and null sort settings for whatever it
 * does not take. The SortOrder setter normalises any input to either Ascending or Descending.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    internal class ResultsFilter : IResultsFilter
    {
        /// <summary>
        /// Holds only Ascending or Descending after any set, and every constructor performs one.
        /// </summary>
        private string _sortOrder;

        public ResultsFilter()
            : this(
                1,
                int.MaxValue,
                DateTime.MinValue,
                DateTime.MinValue,
                string.Empty,
                null,
                null)
        {
        }

        public ResultsFilter(
            string filterText)
            : this(
                1,
                int.MaxValue,
                DateTime.MinValue,
                DateTime.MinValue,
                filterText,
                null,
                null)
        {
        }

        public ResultsFilter(
            string filterText,
            string sortField,
            string sortOrder)
            : this(
                1,
                int.MaxValue,
                DateTime.MinValue,
                DateTime.MinValue,
                filterText,
                sortField,
                sortOrder)
        {
        }

        public ResultsFilter(
            int pageNumber,
            int numPerPage)
            : this(
                pageNumber,
                numPerPage,
                DateTime.MinValue,
                DateTime.MinValue,
                string.Empty,
                null,
                null)
        {
        }

        public ResultsFilter(
            int pageNumber,
            int numPerPage,
            string sortField,
            string sortOrder)
            : this(
                pageNumber,
                numPerPage,
                DateTime.MinValue,
                DateTime.MinValue,
                string.Empty,
                sortField,
                sortOrder)
        {
        }

        public ResultsFilter(
            int pageNumber,
            int numPerPage,
            string filterText)
            : this(
                pageNumber,
                numPerPage,
                DateTime.MinValue,
                DateTime.MinValue,
                filterText,
                null,
                null)
        {
        }

        public ResultsFilter(
            int pageNumber,
            int numPerPage,
            DateTime startTime,
            DateTime endTime,
            string filterText,
            string sortField,
            string sortOrder)
        {
            StartTime = startTime;
            EndTime = endTime;
            PageNumber = pageNumber;
            NumPerPage = numPerPage;
            FilterText = filterText;
            SortField = sortField;
            // Goes through the SortOrder setter, so the null sort order that shorter constructors
            // pass ends up as Ascending rather than null.
            SortOrder = sortOrder;
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int PageNumber { get; set; }
        public int NumPerPage { get; set; }
        public string FilterText { get; set; }
        /// <summary>
        /// Stored exactly as given, null included; only the sort order is normalised.
        /// </summary>
        public string SortField { get; set; }

        public string SortOrder
        {
            get
            {
                return _sortOrder;
            }
            // Null, or any text whose lower-cased form starts with a, becomes Ascending;
            // everything else, an empty string included, becomes Descending. For example asc and
            // ASCENDING give Ascending, while desc, d or up give Descending.
            set => _sortOrder = (value == null || value.ToLower().StartsWith("a"))
                ? "Ascending"
                : "Descending";
        }
    }
}
