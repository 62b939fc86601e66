/*
 * Lays out license details as PerformanceSpec<string> pairs, each a display name plus text value.
 * They cover mode, organization, contact details, license and product type, maximum and used
 * counts, and the valid-until date, with even the counts held as text.
 */
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.Server.License
{
    public class LicenseInfoProxy2
    {
        public PerformanceSpec<string> Mode { get; set; }
        public PerformanceSpec<string> Organization { get; set; }
        public PerformanceSpec<string> ContactName { get; set; }
        public PerformanceSpec<string> ContactEmail { get; set; }
        public PerformanceSpec<string> ContactNumber { get; set; }
        public PerformanceSpec<string> LicenseType { get; set; }
        public PerformanceSpec<string> ProductType { get; set; }
        public PerformanceSpec<string> MaxUsers { get; set; }
        public PerformanceSpec<string> UsedLicensed { get; set; }
        public PerformanceSpec<string> ValidUntil { get; set; }
    }
}
