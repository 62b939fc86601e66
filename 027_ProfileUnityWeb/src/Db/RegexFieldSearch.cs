/*
 * Filter that names a field and gives a regex pattern and its options, both held as strings.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.Web.Db
{
    public class RegexFieldSearch : IRegexFieldSearch
    {
        public string FieldName { get; set; }
        public string RegexOptions { get; set; }
        public string RegexPattern { get; set; }
    }
}
