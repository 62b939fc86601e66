using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ProfileUnity.AspNet.AspNetCustomization.Converter
{
    /// <summary>
    /// Writes dates in the Microsoft JSON form the rest of the product uses, "/Date(ms)/" with the
    /// milliseconds since 1970-01-01 UTC. Reads that form (an offset such as +0100 is allowed and
    /// ignored, as the milliseconds are UTC) and any string DateTime.Parse accepts.
    /// </summary>
    public class MicrosoftJsonDateFormatConverter : JsonConverter<DateTime>
    {
        private static readonly Regex MicrosoftDate = new Regex(@"^/Date\((-?\d+)([+-]\d{4})?\)/$");

        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.GetString();
            var match = MicrosoftDate.Match(text ?? "");
            if (match.Success)
                return DateTime.UnixEpoch.AddMilliseconds(long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));

            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
            var milliseconds = (long)(utc - DateTime.UnixEpoch).TotalMilliseconds;
            writer.WriteStringValue($"/Date({milliseconds})/");
        }
    }
}
