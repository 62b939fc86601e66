/*
 * A flat, all-string row tying one Username to a rule, group, filter and configuration; unlike
 * ApplicationReportDetail, Id has no generated default and stays null unless set.
 */
namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReportDetailUser
    {
        public string Id { get; set; }

        public string Rule { get; set; }

        public string RuleType { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public string Filter { get; set; }

        public string Configuration { get; set; }

        public string Username { get; set; }
    }
}
