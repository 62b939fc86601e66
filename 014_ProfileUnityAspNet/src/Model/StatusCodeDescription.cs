/*
 * Describes an HTTP status as a friendly name, a numeric code string and a reason. The reason
 * starts as the localized default in both constructors, and the parameterless one leaves name and
 * code empty.
 */
using System.Net;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model
{
    public class StatusCodeDescription
    {
        private string _reason = Res.DefaultStatusCodeReason;

        public StatusCodeDescription()
        {
            Name = "";
            Code = "";
            Reason = Res.DefaultStatusCodeReason;
        }

        public StatusCodeDescription(HttpStatusCode httpStatusCode)
        {
            Name = httpStatusCode.ToFriendlyString();
            // The numeric value is used, so HttpStatusCode.NotFound gives the code "404".
            Code = ((int)httpStatusCode).ToString();
            Reason = Res.DefaultStatusCodeReason;
        }
        public string Name { get; set; }

        public string Code { get; set; }

        public string Reason { get; set; }
    }
}
