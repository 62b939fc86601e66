/*
 * One detail row of the report. Newtonsoft.Json serializes the string properties, while the
 * [JsonIgnore] members are left out of the JSON: the source rule and filter, the IsGroups and
 * IsNotGroups lists, and the matched users used to build the row.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ApplicationReportDetail
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public string Rule { get; set; }

        public string RuleType { get; set; }

        public string Description { get; set; }

        public string Group { get; set; }

        public string Filter { get; set; }

        public string Configuration { get; set; }

        /// <summary>
        /// UserCount is typed as text, so it serializes as a JSON string rather than a number.
        /// </summary>
        public string UserCount { get; set; }

        [JsonIgnore]
        public Rule TheRule { get; set; }

        [JsonIgnore]
        public List<Group> IsGroups { get; set; } = new List<Group>();

        [JsonIgnore]
        public List<Group> IsNotGroups { get; set; } = new List<Group>();

        [JsonIgnore]
        public Filter TheFilter { get; set; }

        [JsonIgnore]
        public List<User> Users { get; set; } = new List<User>();
    }
}
