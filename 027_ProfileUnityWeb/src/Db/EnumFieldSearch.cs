/*
 * Filter that names a field and the integer enum values to match on it.
 */
using ProfileUnity.Public.Interfaces.Database;
using System.Collections.Generic;

namespace ProfileUnity.Web.Db
{
    public class EnumFieldSearch : IEnumFieldSearch
    {
        public IList<int> EnumValues { get; set; }
        public string FieldName { get; set; }
    }
}
