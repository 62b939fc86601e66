/*
 * Carries license summary values as text. Every property is a settable string, even those named as
 * counts or flags, so any formatting or localization must happen before assignment; the class does
 * nothing itself.
 */
using ProfileUnity.Localization.Hydrator;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Proxies
{
    class LicenseInfoProxy
    {
        public string RegisteredTo { get; set; }
        public string LicenseMode { get; set; }
        public string LicenseProduct { get; set; }
        public string SupportEnds { get; set; }
        public string TotalLicenses { get; set; }
        public string UsedLicenses { get; set; }
        public string Evaluation { get; set; }
        public string ConsoleVersion { get; set; }
        public string IsTrialExpired { get; set; }
        public string IsTrial { get; set; }
        public string IsProUOnly { get; set; }
        public string IsFlexOnly { get; set; }
    }
}
