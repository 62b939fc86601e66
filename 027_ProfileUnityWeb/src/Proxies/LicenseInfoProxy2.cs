/*
 * Groups license details as ten settable properties. Each holds a PerformanceSpec<string> instead
 * of a bare string, so every value arrives wrapped in that generic type and is read through it;
 * there is no logic here.
 */
using ProfileUnity.Web.Server.Proxies;

namespace ProfileUnity.Web.Proxies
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
