/*
 * Pairs a field name with a list of integer enum values for a search on that field.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Model
{
    public class EnumFieldSearch
        : IEnumFieldSearch
    {
        public IList<int> EnumValues { get; set; }

        public string FieldName { get; set; }
    }
}
