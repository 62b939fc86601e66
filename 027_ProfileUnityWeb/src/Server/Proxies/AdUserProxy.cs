/*
 * Extends UserProxy with directory account fields. The constructor only passes the User to the
 * base proxy, so every Ad property starts null and must be filled in by whoever creates the proxy.
 */
using System.Linq.Expressions;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Web.Server.Proxies
{
    internal class AdUserProxy : UserProxy
    {
        public AdUserProxy(User user) : base(user) {}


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
