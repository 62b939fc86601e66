/*
 * Kinds of logged session events, each with a display name and a matching description; explicit
 * values 0 to 2 fix each number whatever the member order.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum EventEntryType
    {
        [EnumDescription(Name = "Login Success", Description = "Login Success")]
        LoginSuccess = 0,
        [EnumDescription(Name = "Login Failure", Description = "Login Failure")]
        LoginFailure = 1,
        [EnumDescription(Name = "Logout", Description = "Logout")]
        Logout = 2
    }
}
