/*
 * Event data for an added entity, passing entity and acting user id to the base.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.EventArgs
{
    public class DatabaseAddArgs<TType> : DatabaseEventArgs<TType>
        where TType : ProuEntity
    {
        public DatabaseAddArgs(TType entity, string userId) : base(entity, userId) { }
    }
}
