/*
 * A Newtonsoft JsonSerializer preset to indented output, skipped reference loops and
 * Microsoft-style UTC dates, matching JsonSerializerManager.Serialize's defaults.
 */
using Newtonsoft.Json;
namespace ProfileUnity.Public.Serializer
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
