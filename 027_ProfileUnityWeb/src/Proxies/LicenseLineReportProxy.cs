/*
 * Bundles two series of license data points, totals and averages, with peak and average usage
 * already rendered as strings.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Proxies
{
    public class LicenseLineReportProxy
    {
        public IList<LicenseLineDataPoint> Totals { get; set; }
        public IList<LicenseLineDataPoint> Averages { get; set; }
        public string PeakUsage { get; set; }
        public string AverageUsage { get; set; }
    }
}
