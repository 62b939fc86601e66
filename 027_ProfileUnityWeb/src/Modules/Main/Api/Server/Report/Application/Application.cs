/*
 * Defines plain report data objects: a user with direct and all parent groups, and a config
 * holding rules, each with a filter whose rules pair a condition, a match type and a value under
 * an aggregate type. Ids default to fresh GUID strings and list properties start empty, not null.
 */
using System;
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class User
    {
        /// <summary>
        /// Each new instance gets a distinct GUID string unless a caller or deserializer overwrites
        /// it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<Group> ParentGroups { get; set; } = new List<Group>();
        public List<Group> AllParentGroups { get; set; } = new List<Group>();
    }

    public class Config
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    public class Rule
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public string Description { get; set; }
        public RuleType Type { get; set; }

        public Filter Filter { get; set; }
    }

    public class Filter
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public FilterAggregateType Aggregate { get; set; }
        public List<FilterRule> FilterRules { get; set; } = new List<FilterRule>();
    }

    public class FilterRule
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();

        public FilterRuleConditionType Condition { get; set; }

        public FilterRuleMatchType Match { get; set; }

        public string Value { get; set; }
    }
}
