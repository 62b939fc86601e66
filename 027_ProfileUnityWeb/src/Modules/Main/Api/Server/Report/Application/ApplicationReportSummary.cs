/*
 * One summary row per rule: Id defaults to a new GUID string and UserCount serializes as text,
 * while the Users and Details lists feed the row but [JsonIgnore] keeps them out of the JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReportSummary
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Rule { get; set; }

        public string RuleType { get; set; }

        public string Description { get; set; }

        public string UserCount { get; set; }

        [JsonIgnore]
        public List<User> Users { get; set; } = new List<User>();

        [JsonIgnore]
        public List<ApplicationReportDetail> Details { get; set; } = new List<ApplicationReportDetail>();
    }
}
