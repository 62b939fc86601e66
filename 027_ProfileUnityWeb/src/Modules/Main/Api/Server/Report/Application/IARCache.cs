/*
 * Stores ApplicationReport objects and fetches one back by a string id.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public interface IARCache
    {
        void AddReport(ApplicationReport report);
        ApplicationReport GetReport(string id);
    }
}
