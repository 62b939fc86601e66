/*
 * Ways a filter value is matched against its condition's input, from exact match through substring
 * and prefix or suffix tests to Range; only Is is numbered explicitly, so the rest follow in order
 * and Range is 6.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum FilterMatchType
    {
        [EnumDescription(Name = "Is", Description = "Exactly")]
        Is = 0,
        [EnumDescription(Name = "Is Not", Description = "")]
        IsNot,
        [EnumDescription(Name = "Contains", Description = "")]
        Contains,
        [EnumDescription(Name = "Does Not Contain", Description = "")]
        DoesNotContain,
        [EnumDescription(Name = "Begins With", Description = "")]
        BeginsWith,
        [EnumDescription(Name = "Ends With", Description = "")]
        EndsWith,
        [EnumDescription(Name = "Range", Description = "")]
        Range
    }
}
