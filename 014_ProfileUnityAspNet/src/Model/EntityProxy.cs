/*
 * Wraps an entity and exposes its id, disabled flag and dates, falling back to an empty id, false
 * and DateTime.MinValue when no entity is held, as after the parameterless constructor.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using System;

namespace ProfileUnity.AspNet.Model
{
    public class EntityProxy
    {
        private readonly ProuEntity _entity;

        public EntityProxy() { }

        public EntityProxy(ProuEntity entity)
        {
            _entity = entity;
        }

        public string Id => _entity == null ? "" : _entity.Id;

        public bool Disabled => _entity != null && _entity.Disabled;

        /// <summary>
        /// The creation time is not stored but derived from the entity Id by
        /// ToDateTimeFromObjectId.
        /// </summary>
        public DateTime DateCreated => _entity?.Id.ToDateTimeFromObjectId() ?? DateTime.MinValue;

        public DateTime DateLastModified => _entity?.DateLastModified ?? DateTime.MinValue;
    }
}
