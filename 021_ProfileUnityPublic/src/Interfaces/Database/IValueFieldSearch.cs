/*
 * Field search carrying a string array of values for FieldName.
 */
namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IValueFieldSearch : IMongoFieldSearch
    {
        string[] Values { get; set; }
    }
}
