/*
 * Combines a rule's conditions either with And, value 0 and the default for an unset field, or
 * with Or, value 1.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FilterRuleAggregateType
    {
        [EnumDescription(Name = "And", Description = "All conditions must be met")]
        And = 0,
        [EnumDescription(Name = "Or", Description = "Any one condition must be met")]
        Or
    }
}
