/*
 * A Newtonsoft serializer preset with indented output, skipped reference loops, and
 * Microsoft-format UTC dates, the same defaults as JsonSerializerManager.Serialize.
 */
using Newtonsoft.Json;

namespace ProfileUnity.Host.Serializer
{
    public class ProfileUnityJsonSerializer : JsonSerializer
    {
        public ProfileUnityJsonSerializer()
        {
            Formatting = Formatting.Indented;
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            DateFormatHandling = DateFormatHandling.MicrosoftDateFormat;
            DateTimeZoneHandling = DateTimeZoneHandling.Utc;
        }
    }
}
