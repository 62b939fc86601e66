/*
 * Turns comma-separated search text into lists of terms, and defines the report object that pairs
 * summaries with details and carries an Id and creation time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class ApplicationReportSearchParams
    {
        public string Application { get; set; }
        public string Group { get; set; }
        public string User { get; set; }
        public string Config { get; set; }
        /// <summary>
        /// Each read splits the text again and returns a new list, so changing the returned list
        /// does not change the search.
        /// </summary>
        public List<string> Applications => Split(Application);
        public List<string> Groups => Split(Group);
        public List<string> Users => Split(User);
        public List<string> Configs => Split(Config);

        /// <summary>
        /// Splits on commas, then trims and drops blank entries. For " Off, ,Word " this gives
        /// ["Off", "Word"]; null or "" gives an empty list.
        /// </summary>
        private static List<string> Split(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new List<string>();
            }

            var split = s.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return split.Select(x => x.Trim()).Where(x => !string.IsNullOrEmpty(x)).ToList();
        }
    }

    public class ApplicationReport
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Local creation time; ARCache removes a cached report once this is more than 24 hours
        /// old.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public List<ApplicationReportSummary> Summary { get; set; } = new List<ApplicationReportSummary>();
        public List<ApplicationReportDetail> Detail { get; set; } = new List<ApplicationReportDetail>();
    }
}
