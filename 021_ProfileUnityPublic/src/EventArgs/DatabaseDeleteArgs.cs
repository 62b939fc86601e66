/*
 * Event data for a deleted entity; adds nothing beyond the shared entity and user id.
 */
using ProfileUnity.Public.Entities;
using System;

namespace ProfileUnity.Public.EventArgs
{
    public class DatabaseDeleteArgs<TType> : DatabaseEventArgs<TType>
        where TType : ProuEntity
    {
        public DatabaseDeleteArgs(TType entity, string userId) : base(entity, userId) { }
    }
}
