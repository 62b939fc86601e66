/*
 * Queues entities like its base class, but each flush hands buckets of at most BufferSize items to
 * BulkUpdateAsync instead of inserting them. Failures are logged per bucket, and the remaining
 * buckets are still sent.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Mongo.Db
{
    public class BulkUpdaterQueue<T> : BulkInserterQueue<T> where T : MongoEntity
    {

        public BulkUpdaterQueue(IMongoDatabaseManager dbManager, ILogManager log) : base(dbManager, log)
        {

        }

        /// <summary>
        /// Unlike the base version, an empty list is not returned early; Buffer then yields no
        /// buckets, so no update call is made.
        /// </summary>
        protected override void Insert(IEnumerable<T> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            foreach (T[] bucket in Buffer(items))
            {
                try
                {
                    DbMongoDatabaseManager.BulkUpdateAsync(bucket);
                }
                catch (Exception ex)
                {
                    _log.Error($"BulkUpdaterQueue::Insert Exception on BulkUpdateAsync.");
                    _log.Error(ex);
                }
            }
        }
    }
}
