/*
 * Filter that names a field and a set of string values to match.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Web.Db
{
    public class ValueFieldSearch : IValueFieldSearch
    {
        public string FieldName { get; set; }
        public string[] Values { get; set; }
    }
}
