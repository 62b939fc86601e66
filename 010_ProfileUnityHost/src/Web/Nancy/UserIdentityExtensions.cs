/*
 * Returns the text after the 10-character "sessionId:" prefix of the first matching claim, so
 * "sessionId:abc" gives "abc". A null identity or no matching claim gives null.
 */
using Nancy.Security;
using System.Linq;

namespace ProfileUnity.Host.Web.Nancy
{
    public static class UserIdentityExtensions
    {
        public static string GetSessionId(this IUserIdentity identity)
        {
            string rawsessionid = identity?.Claims.FirstOrDefault(c => c.StartsWith("sessionId:"));
            return rawsessionid?.Substring(10);
        }
    }
}
