/*
 * Filter rule holding a condition type, a match type and a searchable value, built on
 * FilterSetting.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class FilterRule : FilterSetting, ISameAs<FilterRule>
{
    public FilterConditionType ConditionType { get; set; }
    public FilterMatchType MatchType { get; set; }
    [Searchable]
    public string Value { get; set; }
    public string ClientId { get; set; }

    public bool SameAs(FilterRule o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // ClientId and any inherited FilterSetting members are left out of the comparison.
        return ConditionType == o.ConditionType
               && MatchType == o.MatchType
               && Value == o.Value;
    }
}
