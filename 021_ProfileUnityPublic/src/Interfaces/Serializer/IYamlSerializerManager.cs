/*
 * YAML conversion: Serialize turns any object into a string, and Deserialize reads a string back
 * as TType.
 */
namespace ProfileUnity.Public.Interfaces.Serializer
{
    public interface IYamlSerializerManager
    {
        string Serialize(object value);
        TType Deserialize<TType>(string value);
    }
}
