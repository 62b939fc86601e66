/*
 * Holds search text, sort field and direction, and paging values as a plain mutable IQueryFilter,
 * with no validation or defaults.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Web
{
    public class QueryFilter : IQueryFilter
    {
        public string SearchTerm { get; set; }
        public string SortBy { get; set; }
        public string SortOrder { get; set; }
        public int CurrentPage { get; set; }
        public int ItemsPerPage { get; set; }
    }
}
