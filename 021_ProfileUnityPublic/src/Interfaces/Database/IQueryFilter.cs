/*
 * Paging, sort and search settings; the sort order is a string and the page numbers are ints.
 */
namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IQueryFilter
    {
        string SearchTerm { get; set; }

        string SortBy { get; set; }

        string SortOrder { get; set; }

        int CurrentPage { get; set; }

        int ItemsPerPage { get; set; }
    }
}
