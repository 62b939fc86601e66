/*
 * Generic page of query results: the rows of the current page, plus the total page and record
 * counts.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Database;


namespace ProfileUnity.Web.Db
{
    public class DataResults<TType> : IDataResults<TType>
    {
        public IList<TType> Rows { get; set; }
        public long TotalPages { get; set; }
        public int CurrentPage { get; set; }
        public long TotalRecords { get; set; }
    }
}
