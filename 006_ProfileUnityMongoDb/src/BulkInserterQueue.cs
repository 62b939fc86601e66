/*
 * Collects entities in a locked list and writes them to MongoDB in buckets through the database
 * manager. Items added with Insert(T) are flushed when the list reaches BufferSize, and also by a
 * timer every three seconds. Flush takes the list out under the lock, and the protected Insert
 * splits it into arrays sent one by one; subclasses override that step to delete or update.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ProfileUnity.Mongo.Db
{
    public class BulkInserterQueue<T> where T : MongoEntity
    {
        private readonly List<T> _queue = new List<T>();
        private readonly object _locker = new object();
        private const int DefaultBufferSize = 200;
        /// <summary>
        /// Created in the constructor with a 3000 ms first delay and period; it calls CheckStatus
        /// on a thread-pool thread.
        /// </summary>
        private readonly Timer _updateTimer;


        protected internal ILogManager _log;

        protected internal int BufferSize { get; set; }

        protected internal IMongoDatabaseManager DbMongoDatabaseManager { get; }

        public BulkInserterQueue(IMongoDatabaseManager dbManager, ILogManager log)
        {
            _log = log;
            DbMongoDatabaseManager = dbManager;
            BufferSize = DefaultBufferSize;

            _updateTimer = new Timer(CheckStatus, null, 3000, 3000);
        }

        public void CheckStatus(object stateInfo)
        {
            if (_queue.Count > 0)
            {
                Flush();
            }
        }

        /// <summary>
        /// Splits a sequence lazily into arrays: with BufferSize 200 and 450 items it yields 200,
        /// 200, then 50; an empty input yields nothing.
        /// </summary>
        protected IEnumerable<T[]> Buffer(IEnumerable<T> enumerable)
        {
            List<T> buffer = new List<T>();
            foreach (T item in enumerable)
            {
                buffer.Add(item);
                if (buffer.Count >= BufferSize)
                {
                    yield return buffer.ToArray();
                    // ToArray copies the items, so clearing the list for reuse does not change the
                    // array already yielded.
                    buffer.Clear();
                }
            }

            if (buffer.Count > 0)
            {
                yield return buffer.ToArray();
            }
        }

        protected virtual void Insert(IEnumerable<T> items)
        {
            if (items == null)
            {
                throw new ArgumentNullException(nameof(items));
            }

            if (items.Count() == 0)
            {
                return;
            }

            foreach (T[] bucket in Buffer(items))
            {
                try
                {
                    DbMongoDatabaseManager.BulkInsertAsync(bucket);
                }
                catch (Exception ex)
                {
                    _log.Error($"BulkInserterQueue::Insert Exception on BulkInsertAsync.");
                    _log.Error(ex);
                }
            }
        }

        public void Insert(T item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            int count = 0;
            lock (_locker)
            {
                _queue.Add(item);
                count = _queue.Count;
            }

            // Exact equality means only the add that brings the count to BufferSize triggers a
            // flush here; later adds wait for the timer.
            if (count == BufferSize)
            {
                Flush();
            }
        }

        public void Flush()
        {
            List<T> localQueue;
            // Copying and clearing under the lock lets other threads keep adding while the copy is
            // written outside it.
            lock (_locker)
            {
                localQueue = _queue.ToList();
                _queue.Clear();
            }

            Insert(localQueue);
        }
    }
}
