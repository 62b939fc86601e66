/*
 * Alias kinds with display names. Simple is explicitly 0 and so is the default, and Advanced
 * follows as 1.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	public enum UserDefinedAliasType
	{
        [EnumDescription(
             Name = "Simple Alias",
             Description = "")]
        Simple = 0,

        [EnumDescription(
             Name = "Advanced Alias",
             Description = "")]
        Advanced
	}
}
