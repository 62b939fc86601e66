/*
 * Wraps YamlDotNet with a deserializer and a serializer built once, with default options, in the
 * constructor and reused by every call.
 */
using ProfileUnity.Public.Interfaces.Serializer;
using YamlDotNet.Serialization;

namespace ProfileUnity.Public.Serializer
{
    public class YamlSerializerManager : IYamlSerializerManager
    {
        private readonly IDeserializer _deserializer;
        private readonly YamlDotNet.Serialization.Serializer _serializer;

        public YamlSerializerManager()
        {
            // Built without options, so YAML keys must match member names exactly, and YamlDotNet
            // throws on a key the target type lacks.
            _deserializer =
               new DeserializerBuilder()
                   .Build();
            _serializer = new YamlDotNet.Serialization.Serializer();
        }

        public TType Deserialize<TType>(string value)
        {
            return _deserializer.Deserialize<TType>(value);
        }

        public string Serialize(object value)
        {
            return _serializer.Serialize(value);
        }
    }
}
