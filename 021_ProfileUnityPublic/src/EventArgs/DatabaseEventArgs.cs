/*
 * Shared immutable base for entity event data, holding the entity and acting user id.
 */
using ProfileUnity.Public.Entities;
using System;

namespace ProfileUnity.Public.EventArgs
{
    public abstract class DatabaseEventArgs<TType> : System.EventArgs
        where TType : ProuEntity
    {
        protected DatabaseEventArgs(TType entity, string userId)
        {
            UserId = userId;
            Entity = entity;
        }

        public TType Entity { get; }
        /// <summary>
        /// Walks up the entity's runtime type chain to the class deriving directly from ProuEntity,
        /// so for C : B : ProuEntity it returns B; a null Entity throws.
        /// </summary>
        public Type EntityType
        {
            get
            {
                var t = Entity.GetType();
                while (t?.BaseType != null && t.BaseType != typeof(ProuEntity))
                    t = t.BaseType;
                return t;
            }
        }
        public string UserId { get; }
    }
}
