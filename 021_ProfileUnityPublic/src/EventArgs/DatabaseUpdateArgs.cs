/*
 * Event data for an updated entity, keeping the previous entity state beside the new one and the
 * user id.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.EventArgs
{
    public class DatabaseUpdateArgs<TType> : DatabaseEventArgs<TType>
        where TType : ProuEntity
    {
        public DatabaseUpdateArgs(TType entity, TType oldEntity, string userId) : base(entity, userId)
        {
            OldEntity = oldEntity;
        }

        public TType OldEntity { get; }
    }
}
