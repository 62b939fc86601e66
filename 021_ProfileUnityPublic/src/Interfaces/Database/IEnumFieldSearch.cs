/*
 * Field search carrying enum values as integers for FieldName.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IEnumFieldSearch : IMongoFieldSearch
    {
        IList<int> EnumValues { get; set; }
    }
}
