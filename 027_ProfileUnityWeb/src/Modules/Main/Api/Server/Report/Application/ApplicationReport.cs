/*
 * Holds one report: each instance gets a new GUID string as Id, its local construction time as
 * Timestamp, and empty Summary and Detail lists to fill.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReport
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public List<ApplicationReportSummary> Summary { get; set; } = new List<ApplicationReportSummary>();

        public List<ApplicationReportDetail> Detail { get; set; } = new List<ApplicationReportDetail>();
    }
}
