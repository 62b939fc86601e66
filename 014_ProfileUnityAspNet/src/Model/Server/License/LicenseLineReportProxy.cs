/*
 * Carries two series of timestamped license-availability points, totals and averages, with peak
 * and average usage as text.
 */
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model.Server.License
{
    public class LicenseLineDataPoint
    {
        /// <summary>
        /// A string, so the timestamp's format is whatever the code that fills it chooses.
        /// </summary>
        public string Timestamp { get; set; }
        public long LicensesAvailable { get; set; }
    }

    public class LicenseLineReportProxy
    {
        public IList<LicenseLineDataPoint> Totals { get; set; }
        public IList<LicenseLineDataPoint> Averages { get; set; }
        public string PeakUsage { get; set; }
        public string AverageUsage { get; set; }
    }
}
