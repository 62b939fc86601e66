/*
 * Read-only view over one FilterRule, passing its condition type, match type and value straight
 * through from the wrapped rule on each read.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Filter
{
    internal class FilterRuleProxy
    {
        private readonly FilterRule _filterRule;

        public FilterRuleProxy(FilterRule filterRule)
        {
            _filterRule = filterRule;
        }

        public FilterConditionType ConditionType => _filterRule.ConditionType;
        public FilterMatchType MatchType => _filterRule.MatchType;
        public string Value => _filterRule.Value;
    }
}
