/*
 * Pairs a field name with a regular expression pattern and its options, both held as plain
 * strings.
 */
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Model
{
    public class RegexFieldSearch
        : IRegexFieldSearch
    {
        public string FieldName { get; set; }

        public string RegexOptions { get; set; }

        public string RegexPattern { get; set; }
    }
}
