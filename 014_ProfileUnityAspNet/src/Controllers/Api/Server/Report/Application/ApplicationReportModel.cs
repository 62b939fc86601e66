/*
 * Row shapes for an application report: summary and detail rows per rule, with the detail row
 * adding group, filter and configuration text. Each has a flat per-user variant that carries a
 * Username instead of a count. Properties marked JsonIgnore hold the in-memory Rule, Filter, Group
 * and User objects behind a row, and Newtonsoft.Json leaves them out when it serializes the row.
 */
using Newtonsoft.Json;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class ApplicationReportSummary
    {
        /// <summary>
        /// Every new row gets a fresh GUID string, so rows built without setting Id still get
        /// distinct ids.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Rule { get; set; }
        public string? RuleType { get; set; }
        public string? Description { get; set; }
        public string? UserCount { get; set; }
        [JsonIgnore] public List<User> Users { get; set; } = new List<User>();
        [JsonIgnore] public List<ApplicationReportDetail> Details { get; set; } = new List<ApplicationReportDetail>();
    }

    public class ApplicationReportSummaryUser
    {
        /// <summary>
        /// Unlike the summary and detail rows, Id here has no default and stays null unless
        /// assigned.
        /// </summary>
        public string? Id { get; set; }
        public string? Rule { get; set; }
        public string? RuleType { get; set; }
        public string? Description { get; set; }
        public string? Username { get; set; }
    }

    public class ApplicationReportDetail
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Rule { get; set; }
        public string? RuleType { get; set; }
        public string? Description { get; set; }
        public string? Group { get; set; }
        public string? Filter { get; set; }
        public string? Configuration { get; set; }
        public string? UserCount { get; set; }
        [JsonIgnore] public Rule? TheRule { get; set; }
        [JsonIgnore] public Filter? TheFilter { get; set; }
        [JsonIgnore] public List<Group> IsGroups { get; set; } = new();
        [JsonIgnore] public List<Group> IsNotGroups { get; set; } = new();
        [JsonIgnore] public List<User> Users { get; set; } = new();
    }

    public class ApplicationReportDetailUser
    {
        public string? Id { get; set; }
        public string? Rule { get; set; }
        public string? RuleType { get; set; }
        public string? Description { get; set; }
        public string? Group { get; set; }
        public string? Filter { get; set; }
        public string? Configuration { get; set; }
        public string? Username { get; set; }
    }
}
