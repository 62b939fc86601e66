/*
 * The name parts a simple alias can use: FirstName 0, MiddleName 1 and LastName 2, each with a
 * display name and an empty Description.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum UserDefinedAliasSimpleFieldType
    {
        [EnumDescription(
            Name = "First Name",
            Description = "")]
        FirstName = 0,

        [EnumDescription(
            Name = "Middle Name",
            Description = "")]
        MiddleName,

        [EnumDescription(
            Name = "Last Name",
            Description = "")]
        LastName
    }
}
