/*
 * Pairs a user name with that user's claims, held as plain strings.
 */
using System.Collections.Generic;

namespace ProfileUnity.AspNet.Model
{
    public class UserIdentity
    {
        public string UserName { get; set; }

        public IEnumerable<string> Claims { get; set; }
    }
}
