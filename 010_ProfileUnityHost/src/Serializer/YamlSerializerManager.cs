/*
 * Wraps YamlDotNet with one deserializer and one serializer, both built once in the constructor
 * with default settings and reused for every call.
 */
using ProfileUnity.Public.Interfaces.Serializer;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace ProfileUnity.Host.Serializer
{
    /// <summary>
    ///     Serializer and Deserializer.
    /// </summary>
    public class YamlSerializerManager : IYamlSerializerManager
    {
        private readonly IDeserializer _deserializer;
        private readonly YamlDotNet.Serialization.Serializer _serializer;

        public YamlSerializerManager()
        {
            // With a default deserializer, a YAML key that has no matching property throws during
            // deserialization.
            _deserializer = (new DeserializerBuilder()).Build();
            // The default serializer uses property names exactly as declared, with no naming
            // convention applied.
            _serializer = new YamlDotNet.Serialization.Serializer();
        }

        public TType Deserialize<TType>(string value)
        {
            return _deserializer.Deserialize<TType>(value);
        }
        
        public string Serialize(object value)
        {
            var o = _serializer.Serialize(value);
            return o;
        }
    }
}
