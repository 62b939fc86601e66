/*
 * Lets System.Text.Json read an interface-typed IPulseSummary by deserializing into the concrete
 * PulseSummary, and write one by serializing its runtime type. Both directions copy the caller's
 * options and drop this converter from the copy, so the inner call uses default handling instead
 * of coming back here.
 */
using ProfileUnity.HeartBeat;
using ProfileUnity.Public.Interfaces.HeartBeat;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProfileUnity.AspNet.AspNetCustomization.Converter
{
    public class PulseSummaryJsonConverter : JsonConverter<IPulseSummary>
    {
        public override IPulseSummary Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
            {
                var root = doc.RootElement;

                // Copying leaves the caller's options unchanged; only the first converter of
                // exactly this type is removed.
                var newOptions = new JsonSerializerOptions(options);
                var existing = newOptions.Converters.FirstOrDefault(c => c.GetType() == typeof(PulseSummaryJsonConverter));
                if (existing != null) newOptions.Converters.Remove(existing);

                var result = JsonSerializer.Deserialize<PulseSummary>(root.GetRawText(), newOptions);

                return result;
            }
        }

        public override void Write(Utf8JsonWriter writer, IPulseSummary value, JsonSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            var newOptions = new JsonSerializerOptions(options);
            var existing = newOptions.Converters.FirstOrDefault(c => c.GetType() == typeof(PulseSummaryJsonConverter));
            if (existing != null) newOptions.Converters.Remove(existing);

            // Other implementations are written by their runtime type so their own properties
            // appear; null has already been written as JSON null above.
            if (value is PulseSummary summary)
            {
                JsonSerializer.Serialize(writer, summary, typeof(PulseSummary), newOptions);
            }
            else
            {
                JsonSerializer.Serialize(writer, (object)value, value.GetType(), newOptions);
            }
        }
    }
}
