using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.AspNet.Model;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Extensions
{
    /// <summary>
    /// Grid paging for columns the database cannot sort by (values worked out per row): all
    /// matching rows are read, sorted in memory and then cut to the requested page.
    /// </summary>
    public static class PaginationHelper
    {
        public static bool IsCalculatedField(string sortField, params string[] calculatedFields) =>
            sortField != null && calculatedFields.Any(f => f.Equals(sortField, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Reads every matching row, unsorted: the page and sort are applied after the calculated
        /// values exist.
        /// </summary>
        public static QueryFilter CreateQueryFilterForCalculatedField(int? page, int? rows, string sortField, string sortOrder, string searchTerm) =>
            new QueryFilter { CurrentPage = 0, ItemsPerPage = 0, SearchTerm = searchTerm };

        /// <summary>
        /// Orders by the property named in SortBy (any letter case); "desc" sorts descending. With
        /// no such property the order is kept.
        /// </summary>
        public static List<T> ApplySorting<T>(this IEnumerable<T> items, IQueryFilter queryFilter)
        {
            var property = typeof(T).GetProperties().FirstOrDefault(p => p.Name.Equals(queryFilter.SortBy, StringComparison.OrdinalIgnoreCase));
            if (property == null) return items.ToList();
            return "desc".Equals(queryFilter.SortOrder, StringComparison.OrdinalIgnoreCase)
                ? items.OrderByDescending(x => property.GetValue(x)).ToList()
                : items.OrderBy(x => property.GetValue(x)).ToList();
        }

        /// <summary>
        /// The page (1 when not given) of rows rows out of the sorted list; no rows or 0 gives the
        /// whole list as one page.
        /// </summary>
        public static DataResults<T> ApplyPaginationToSortedResults<T>(this IEnumerable<T> sortedResults, int? rows, int? page, long totalCount)
        {
            var currentPage = Math.Max(page ?? 1, 1);
            var pageRows = (rows ?? 0) > 0 ? sortedResults.Skip((currentPage - 1) * rows.Value).Take(rows.Value) : sortedResults;
            return new DataResults<T>
            {
                CurrentPage = currentPage,
                Rows = pageRows.ToList(),
                TotalPages = (rows ?? 0) > 0 ? (long)Math.Ceiling((double)totalCount / rows.Value) : totalCount,
                TotalRecords = totalCount
            };
        }
    }
}
