/*
 * Holds the license summary shown at sign-in: holder, mode, product, support end, license counts
 * and trial flags. Every value is a string, including the counts and the yes/no flags.
 */
namespace ProfileUnity.AspNet.Model.Login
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
        /// <summary>
        /// The trial, expiry and product-only flags are text rather than bool, so whoever reads
        /// them must parse or compare them as strings.
        /// </summary>
        public string IsTrialExpired { get; set; }
        public string IsTrial { get; set; }
        public string IsProUOnly { get; set; }
        public string IsFlexOnly { get; set; }
    }
}
