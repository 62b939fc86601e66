/*
 * Read-only view of one filter rule: its condition type, match type and value, each read from the
 * wrapped rule on every access. Unlike the other proxies here, it has no base class.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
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
