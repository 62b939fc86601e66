/*
 * One page of query rows; CurrentPage is an int, while the page and record totals are long.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IDataResults<TType>
    {
        int CurrentPage { get; set; }
        IList<TType> Rows { get; set; }
        long TotalPages { get; set; }
        long TotalRecords { get; set; }
    }
}
