/*
 * Sets an environment variable's scope: User is 0 and the default, and System is 1.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum EnvironmentVariableType
    {
        [EnumDescription(Name = "User", Description = "")]
        User = 0,
        [EnumDescription(Name = "System", Description = "")]
        System = 1
    }
}
