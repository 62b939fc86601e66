/*
 * Builds an ApplicationReport from ApplicationReportSearchParams and exposes a parameterless
 * Restart.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public interface IARManager
    {
        ApplicationReport BuildReport(ApplicationReportSearchParams searchParams);
        void Restart();
    }
}
