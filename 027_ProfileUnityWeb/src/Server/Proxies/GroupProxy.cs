/*
 * Wraps a Group entity and exposes its Name by reading the wrapped group on each access, not from
 * a copy.
 */
using System.Linq.Expressions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Server.Proxies
{
    internal class GroupProxy : EntityProxy
    {
        private readonly Group _group;

        public GroupProxy(Group group) : base(group)
        {
            _group = group;
        }

        public string Name => _group.Name;
    }
}
