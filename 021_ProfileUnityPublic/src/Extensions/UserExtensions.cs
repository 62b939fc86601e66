using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Extensions
{
    public static class UserExtensions
    {
        /// <summary>
        /// Administrator status depends only on membership of one fixed group id.
        /// </summary>
        public static bool IsAdmin(this User user)
        {
            return user.GroupId == "5411dfb9602f1d1ef873917e";
        }
    }
}
