/*
 * Paging, sorting, filter text and time window criteria passed to the FlexDisk list and search
 * calls.
 */
using System;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IResultsFilter object
    /// </summary>
    public interface IResultsFilter
    {
        DateTime StartTime { get; set; }

        DateTime EndTime { get; set; }

        /// <summary>
        /// Together with NumPerPage, this picks which page of results is returned.
        /// </summary>
        int PageNumber { get; set; }

        int NumPerPage { get; set; }

        string FilterText { get; set; }

        string SortField { get; set; }

        string SortOrder { get; set; }
    }
}
