/*
 * Holds the license fields returned by the license service. GetLicenseDataAsync fills it and
 * GetLicenseInfo reads it, comparing LicenseMode against "Trial" and parsing the SupportEnds text
 * as an en-US date. The counts and dates stay as raw strings, just as they arrive in the JSON.
 */
namespace ProfileUnity.NetFramework.CustomActions
{
    public partial class LicenseInfo
    {
        public string RegisteredTo { get; set; }
        public string LicenseMode { get; set; }
        public string LicenseProduct { get; set; }
        public string SupportEnds { get; set; }
        public string TotalLicenses { get; set; }
        public string UsedLicenses { get; set; }
        public string Evaluation { get; set; }
        public string Expires { get; set; }
        public bool IsTrial { get; set; }
        public bool IsTrialExpired { get; set; }
        public bool IsProUOnly { get; set; }
        public bool IsFlexOnly { get; set; }
        public bool IsLegacyLicense { get; set; }
        public string LegacyLicenseBanner { get; set; }
        public bool IsLicenseExpiring { get; set; }
        public string LicenseExpiringBanner { get; set; }
        public bool IsEphemeralExpired { get; set; }
    }
}
