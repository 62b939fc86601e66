/*
 * Reads a bool from either a JSON boolean or a string, and always writes a plain JSON boolean.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProfileUnity.AspNet.AspNetCustomization.Converter
{
    public class StringToBoolJsonConverter : JsonConverter<bool>
    {
        public override bool Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                // Only "true" in any casing gives true; "yes", "1" or an empty string give false.
                return reader.GetString()?.Equals("true", StringComparison.OrdinalIgnoreCase) ?? false;
            }
            // Non-string tokens go to GetBoolean, which throws for anything other than true or
            // false, such as a number.
            return reader.GetBoolean();
        }

        public override void Write(Utf8JsonWriter writer, bool value, JsonSerializerOptions options)
        {
            writer.WriteBooleanValue(value);
        }
    }
}
