/*
 * One sample in a license report series: a text timestamp and a long count.
 */
namespace ProfileUnity.Web.Proxies
{
    public class LicenseLineDataPoint
    {
        public string Timestamp { get; set; }
        public long LicensesAvailable { get; set; }
    }
}
