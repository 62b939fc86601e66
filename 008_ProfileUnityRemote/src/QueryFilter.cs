/*
 * Plain holder of search, sort and paging values for IQueryFilter, with no validation; unset
 * strings stay null and numbers 0.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Remote
{
    internal class QueryFilter : IQueryFilter
    {
        public string SearchTerm { get; set; }
        public string SortBy { get; set; }
        public string SortOrder { get; set; }
        public int CurrentPage { get; set; }
        public int ItemsPerPage { get; set; }
    }
}
