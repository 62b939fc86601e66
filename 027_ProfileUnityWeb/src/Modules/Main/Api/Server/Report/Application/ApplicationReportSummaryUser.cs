/*
 * A flat, all-string row naming one Username under a rule; Id has no default and stays null unless
 * set.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReportSummaryUser
    {
        public string Id { get; set; }

        public string Rule { get; set; }

        public string RuleType { get; set; }

        public string Description { get; set; }

        public string Username { get; set; }
    }
}
