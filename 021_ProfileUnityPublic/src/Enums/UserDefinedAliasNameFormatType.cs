/*
 * Name layouts for an alias, numbered implicitly 0 to 3 from FirstLast = 0. The two
 * last-name-first layouts put a comma after the last name in their display names.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum UserDefinedAliasNameFormatType
    {
        [EnumDescription(
             Name = "First Last",
             Description = "")]
        FirstLast = 0,

        [EnumDescription(
             Name = "First Middle Last",
             Description = "")]
        FirstMiddleLast,

        [EnumDescription(
             Name = "Last, First",
             Description = "")]
        LastFirst,

        [EnumDescription(
             Name = "Last, First Middle",
             Description = "")]
        LastFirstMiddle
    }
}
