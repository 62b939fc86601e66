using System;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Licensing
{
    /// <summary>
    /// Specializes the queue for LicenseUser records.
    /// </summary>
    internal class BulkLicenseUserUpdaterQueue : BulkUpdaterQueue<LicenseUser>
    {
        /// <inheritdoc />
        public BulkLicenseUserUpdaterQueue(IMongoDatabaseManager dbManager, ILogManager log) : base(dbManager, log)
        {

        }

        /// <inheritdoc />
        protected override void Insert(System.Collections.Generic.IEnumerable<LicenseUser> items)
        {
            // Enumerate the users in bulk and update the database
            // We want to catch all exceptions and log it, as this is a thread that is running, 
            // and we don't want the thread to die for a single failure

            if (items == null) {
                // A null sequence is a caller error and throws before any batch is attempted,
                // unlike database failures, which are only logged.
                throw new ArgumentNullException("items");
            }

            // Buffer the data sets to contain less than Max MongoDb Write Concern Batch size
            foreach (var g in Buffer(items))
            {
                try
                {
                    // A failing batch is logged and skipped, so later batches are still written;
                    // records in the failed batch are not retried here.
                    DbMongoDatabaseManager.BulkUpdateManyLicenseUsers(g);
                }
                catch (Exception ex)
                {
                    _log.Error(ex);
                }
            }
        }
    }
}
