/*
 * Queues entities like its base class, but each flush hands buckets of at most BufferSize items to
 * BulkDeleteAsync instead of inserting them. Failures are logged per bucket, and the remaining
 * buckets are still sent.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Mongo.Db
{
    public class BulkDeleterQueue<T> : BulkInserterQueue<T> where T : MongoEntity
    {
        public BulkDeleterQueue(IMongoDatabaseManager dbManager, ILogManager log) : base(dbManager, log)
        {

        }

        /// <summary>
        /// Unlike the base version, an empty list is not returned early; Buffer then yields no
        /// buckets, so no delete call is made.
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
                    DbMongoDatabaseManager.BulkDeleteAsync(bucket);
                }
                catch (Exception ex)
                {
                    _log.Error($"BulkDeleteAsync::Insert Exception on BulkDeleteAsync.");
                    _log.Error(ex);
                }
            }
        }
    }
}
