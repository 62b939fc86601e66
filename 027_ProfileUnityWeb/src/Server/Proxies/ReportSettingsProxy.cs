/*
 * Report settings, a single flag for caching application reports.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class ReportSettingsProxy
    {
        public bool EnableApplicationReportCaching { get; set; }
    }
}
