/*
 * Builds in-memory Config lists through chained calls, each returning the same generator. It
 * remembers the config, rule and filter added last, and each later call attaches to them. Calls
 * must therefore run in the order AddConfig, AddRule, AddFilter, AddFilterRule; for example,
 * AddRule before any AddConfig hits a null _config and throws.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    internal class ConfigTestDataGenerator
    {
        /// <summary>
        /// Every config added so far, in call order; ToConfigs returns this same list rather than a
        /// copy.
        /// </summary>
        private List<Config> _configs = new List<Config>();

        private Config _config;

        public ConfigTestDataGenerator AddConfig(string name)
        {
            _config = new Config
            {
                Name = name,
                Rules = new List<Rule>(),
            };
            _configs.Add(_config);
            return this;
        }

        private Rule _rule;

        public ConfigTestDataGenerator AddRule(string name, RuleType type = RuleType.FlexApp)
        {
            _rule = new Rule
            {
                Name = name,
                Type = type,
            };
            _config.Rules.Add(_rule);
            return this;
        }

        /// <summary>
        /// The counter for automatic filter names is shared across all configs of one generator:
        /// the eight unnamed filters in ARTestData become "Filter 1" through "Filter 8" in the
        /// order they are added.
        /// </summary>
        private int _filterNumber = 1;

        private Filter _filter;

        public ConfigTestDataGenerator AddFilter(string value, string name = null, FilterAggregateType aggregate = FilterAggregateType.And, FilterRuleConditionType condition = FilterRuleConditionType.GroupMembership, FilterRuleMatchType match = FilterRuleMatchType.Is)
        {
            if (name == null)
                name = $"Filter {_filterNumber++}";
            _filter = new Filter
            {
                Name = name,
                Aggregate = aggregate,
            };
            // Replaces any filter the current rule already had, so a rule keeps only its last
            // filter.
            _rule.Filter = _filter;
            // A null value creates a filter with no rules.
            if (value != null)
                AddFilterRule(value, condition, match);
            return this;
        }

        public ConfigTestDataGenerator AddFilterRule(string value, FilterRuleConditionType condition = FilterRuleConditionType.GroupMembership, FilterRuleMatchType match = FilterRuleMatchType.Is)
        {
            // A null value adds nothing, and the generator is still returned so the chain
            // continues.
            if (value != null)
                _filter.FilterRules.Add(new FilterRule
                {
                    Condition = condition,
                    Match = match,
                    Value = value,
                });
            return this;
        }

        public List<Config> ToConfigs() => _configs;
    }
}
