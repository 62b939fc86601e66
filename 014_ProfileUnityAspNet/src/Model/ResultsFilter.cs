/*
 * Carries paging, a time range, filter text and sort settings for result queries. Every shorter
 * constructor chains to the seven-argument one. Unspecified values become page 1, int.MaxValue
 * items per page, DateTime.MinValue for both start and end time, an empty filter text, and a null
 * sort field and order. Because the assignments in the full constructor go through the SortOrder
 * setter, even a null order is stored as a normalized value.
 */
using System;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model
{
    public class ResultsFilter
        : IResultsFilter
    {
        public ResultsFilter()
            : this(1, int.MaxValue, DateTime.MinValue, DateTime.MinValue, string.Empty, null, null)
        { }
        public ResultsFilter(string filterText)
            : this(1, int.MaxValue, DateTime.MinValue, DateTime.MinValue, filterText, null, null)
        { }
        public ResultsFilter(string filterText, string sortField, string sortOrder)
            : this(1, int.MaxValue, DateTime.MinValue, DateTime.MinValue, filterText, sortField, sortOrder)
        { }
        public ResultsFilter(int pageNumber, int numPerPage)
            : this(pageNumber, numPerPage, DateTime.MinValue, DateTime.MinValue, string.Empty, null, null)
        { }
        public ResultsFilter(int pageNumber, int numPerPage, string sortField, string sortOrder)
            : this(pageNumber, numPerPage, DateTime.MinValue, DateTime.MinValue, string.Empty, sortField, sortOrder)
        { }
        public ResultsFilter(int pageNumber, int numPerPage, string filterText)
            : this(pageNumber, numPerPage, DateTime.MinValue, DateTime.MinValue, filterText, null, null)
        { }
        /// <summary>
        /// SortOrder is assigned through its property, so the value passed here is normalized by
        /// the setter below.
        /// </summary>
        public ResultsFilter(int pageNumber, int numPerPage, DateTime startTime, DateTime endTime, string filterText, string sortField, string sortOrder)
        {
            StartTime = startTime;
            EndTime = endTime;
            PageNumber = pageNumber;
            NumPerPage = numPerPage;
            FilterText = filterText;
            SortField = sortField;
            SortOrder = sortOrder;
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public int PageNumber { get; set; }

        public int NumPerPage { get; set; }

        public string FilterText { get; set; }

        public string SortField { get; set; }

        private string _sortOrder;
        public string SortOrder
        {
            get { return _sortOrder; }
            // Null or any value starting with "a" in either case becomes Ascending, while
            // everything else becomes Descending, including an empty string or "desc". For
            // example, "ASC" gives Ascending and "" gives Descending, so SortOrder never reads
            // back as null once set.
            set { _sortOrder = (value == null || value.ToLower().StartsWith("a")) ? "Ascending" : "Descending"; }
        }
    }
}
