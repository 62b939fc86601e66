/*
 * Carries a search term, a sort field and order, and the page number and page size for a query.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Model
{
    public class QueryFilter
        : IQueryFilter
    {
        public string SearchTerm { get; set; }

        public string SortBy { get; set; }

        public string SortOrder { get; set; }

        public int CurrentPage { get; set; }

        public int ItemsPerPage { get; set; }
    }
}
