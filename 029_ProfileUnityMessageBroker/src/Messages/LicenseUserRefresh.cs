/*
 * Carries a licence user and its refresh status between nodes; the nested converter writes the
 * interface-typed user by its runtime type and reads it back as a LicenseUser, as System.Text.Json
 * cannot create an interface.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Messages;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.MessageBroker.Messages
{
    public class LicenseUserRefresh : ProfileUnityMessage
    {
        /// <summary>
        /// Travels as a LicenseUser, the type the receiving licence manager casts it to.
        /// </summary>
        [JsonConverter(typeof(LicenseUserConverter))]
        public ILicenseUser LicenseUser { get; set; }

        public RefreshStatus Status { get; set; }

        private class LicenseUserConverter : JsonConverter<ILicenseUser>
        {
            public override ILicenseUser Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                return JsonSerializer.Deserialize<LicenseUser>(ref reader, options);
            }

            public override void Write(Utf8JsonWriter writer, ILicenseUser value, JsonSerializerOptions options)
            {
                // Using the runtime type writes every property of the concrete object, not only
                // those ILicenseUser declares.
                JsonSerializer.Serialize(writer, value, value.GetType(), options);
            }
        }
    }
}
