/*
 * Reads the shared Id, Disabled flag and dates from a wrapped ProuEntity. When no entity is
 * wrapped, as after the parameterless constructor, it yields an empty Id, false and
 * DateTime.MinValue.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Web.Proxies
{
    class EntityProxy
    {
        private readonly ProuEntity _entity;

        public EntityProxy()
        {
        }
        public EntityProxy(ProuEntity entity)
        {
            _entity = entity;
        }

        public string Id => _entity == null ? "" : _entity.Id;
        public bool Disabled => _entity != null && _entity.Disabled;
        /// <summary>
        /// The creation time is decoded from the Id rather than read from a stored field.
        /// </summary>
        public DateTime DateCreated => _entity == null ? DateTime.MinValue : _entity.Id.ToDateTimeFromObjectId();
        public DateTime DateLastModified => _entity?.DateLastModified ?? DateTime.MinValue;
    }
}
