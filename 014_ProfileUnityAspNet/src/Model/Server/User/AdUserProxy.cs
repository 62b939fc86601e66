/*
 * Extends UserProxy with eight settable Ad-prefixed string properties; the constructor passes only
 * the user to the base, so those eight properties start null.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Server.User
{
    class AdUserProxy : UserProxy
    {
        public AdUserProxy(global::ProfileUnity.Public.Entities.User user) : base(user)
        {
        }

        public string AdAccountName { get; set; }

        public string AdCommonName { get; set; }

        public string AdEmail { get; set; }

        public string AdGivenName { get; set; }

        public string AdId { get; set; }

        public string AdName { get; set; }

        public string AdPath { get; set; }

        public string AdSurName { get; set; }
    }
}
