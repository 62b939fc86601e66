/*
 * JSON conversion in both directions, with an untyped and a generic overload for each. Deserialize
 * takes a strictMatch flag that defaults to false. Serialize indents by default and takes a
 * nullable date-format flag, dashed-name and writable-only flags, and params attribute types.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Serializer
{
    public interface IJsonSerializerManager
    {
        object Deserialize(string value, Type type, bool strictMatch = false);
        TType Deserialize<TType>(string value, bool strictMatch = false);
        string Serialize(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes);
        string Serialize<TInterface>(object value, bool indent = true, bool? iso8601DateFormat = null, bool dashedNames = false, bool onlyWritable = false, params Type[] attributes);
    }
}
