/*
 * Holds one page of typed query rows together with counts of total pages, total records and the
 * current page number.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Model
{
    public class DataResults<TType> : IDataResults<TType>
    {
        public IList<TType> Rows { get; set; }

        public long TotalPages { get; set; }

        public int CurrentPage { get; set; }

        public long TotalRecords { get; set; }
    }
}
