/*
 * Serializes objects to strings and deserializes strings to a type. Options cover indentation,
 * date format, dashed names, writable-only members and attribute types.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Serializer
{
    public interface ISerializerManager
    {
        TType Deserialize<TType>(string value, bool strictMatch = false);

        string Serialize(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes);
        string Serialize<TInterface>(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes);
    }
}
