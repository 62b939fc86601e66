/*
 * Wraps a Group entity, hands it to EntityProxy, and reads its Name from the entity on every
 * access.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Server.Group
{
    class GroupProxy : EntityProxy
    {
        readonly Public.Entities.Group _group;

        public GroupProxy(Public.Entities.Group group) : base(group)
        {
            _group = group;
        }

        public string Name => _group.Name;
    }
}
