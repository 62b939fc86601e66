/*
 * Bundles server and environment details for an about view, with each value wrapped in a
 * PerformanceSpec so it carries its own display name next to it. The two start times are numbers
 * and every other value is text, so a client can render all fields as uniform name-value rows.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class AboutInformationProxy
    {
        public PerformanceSpec<string> Version { get; set; }
        public PerformanceSpec<string> ServerTime { get; set; }
        public PerformanceSpec<string> User { get; set; }
        public PerformanceSpec<string> Domain { get; set; }
        public PerformanceSpec<string> DomainControllerIpAddress { get; set; }
        public PerformanceSpec<string> OperatingSystemName { get; set; }
        public PerformanceSpec<string> OperatingSystemVersion { get; set; }
        public PerformanceSpec<string> OperatingSystemBitVersion { get; set; }
        public PerformanceSpec<string> MachineName { get; set; }
        public PerformanceSpec<double> ServiceStartTime { get; set; }
        public PerformanceSpec<double> ServerStartTime { get; set; }
        public PerformanceSpec<string> TempDirectory { get; set; }
        public PerformanceSpec<string> AppDataDirectory { get; set; }
    }
}
