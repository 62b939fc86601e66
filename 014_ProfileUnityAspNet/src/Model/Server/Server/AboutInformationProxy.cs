/*
 * Collects the server's about details as named PerformanceSpec pairs. They cover product version,
 * server time, current user and domain, domain controller address, operating system name, version
 * and bitness, machine name, and temp and app-data folders.
 */
using ProfileUnity.AspNet.Model.Server.License;

namespace ProfileUnity.AspNet.Model.Server.Server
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
        /// <summary>
        /// The two start times are the only double values in this class; everything else is carried
        /// as text.
        /// </summary>
        public PerformanceSpec<double> ServiceStartTime { get; set; }
        public PerformanceSpec<double> ServerStartTime { get; set; }
        public PerformanceSpec<string> TempDirectory { get; set; }
        public PerformanceSpec<string> AppDataDirectory { get; set; }
    }
}
