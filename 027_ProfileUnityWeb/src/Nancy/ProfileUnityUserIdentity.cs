using System.Collections.Generic;
using Nancy.Security;

namespace ProfileUnity.Web.Nancy
{
    /// <summary>
    /// An implementation of Nancy's IUserIdentity. Derived from ProU's <see cref="Public.Entities.User"/>.
    /// </summary>
    public class ProfileUnityUserIdentity : IUserIdentity
    {
        /// <summary>
        /// Gets the username
        /// </summary>
        /// <value>The username.</value>
        public string UserName { get; set; }

        /// <summary>
        /// Gets any associated claims
        /// </summary>
        /// <value>An <see cref="IEnumerable{T}"/> with the claims.</value>
        public IEnumerable<string> Claims { get; set; }
    }
}
