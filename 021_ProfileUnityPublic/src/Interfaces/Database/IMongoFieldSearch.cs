/*
 * Base of the field searches; the subtypes add dates, enum values, a regex or plain values.
 */
namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IMongoFieldSearch
    {
        string FieldName { get; set; }
    }
}
