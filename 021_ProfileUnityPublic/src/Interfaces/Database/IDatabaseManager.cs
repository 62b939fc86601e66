/*
 * Gateway to a document store over the MongoDB driver. It provides typed get, save, clone, delete,
 * count and bulk operations, aggregation by query strings, backup and restore, and service start
 * and stop. It also carries the settings, heartbeat and restart-required contracts. State and
 * StateChange report the manager's lifecycle, while OnAdd, OnUpdate and OnDelete are events for
 * entity changes.
 */
using MongoDB.Driver;
using MongoDB.Driver.GridFS;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IDatabaseManager : IProuServiceManager<IDatabaseProuSettings>, IHeartBeat, IManagerRestartRequired
    {
        // Public Properties
        ManagerState State { get; }

        // Public Methods
        IList<TResults> AggregateQuery<TType, TResults>(params string[] queries);

        /// <summary>
        /// With only string arguments the overload above is chosen; this one applies when a filter
        /// comes first.
        /// </summary>
        IList<TResults> AggregateQuery<TType, TResults>(IQueryFilter queryFilter = null, params string[] queries);

        /// <summary>
        /// totalCount is an out value filled in alongside the returned list.
        /// </summary>
        IList<TResults> AggregateQuery<TType, TResults>(out long totalCount, IQueryFilter queryFilter = null, params string[] queries);

        /// <summary>
        /// outputDir is passed by reference, so the caller's variable may hold a different
        /// directory afterwards.
        /// </summary>
        void BackupDatabase(string connectionString, ref string outputDir);

        bool CanConnect(int timeoutInSeconds = 30);

        /// <summary>
        /// The id-based calls require MongoEntity types, whereas GetAll, GetByField, GetCount and
        /// DeleteAll accept any type.
        /// </summary>
        TType Clone<TType>(string id) where TType : MongoEntity;

        void Delete<TType>(string id, string userId = null) where TType : MongoEntity;

        void DeleteAll<TType>();

        IList<TType> GetAll<TType>(IQueryFilter queryFilter = null);

        IList<TType> GetAll<TType>(out long totalCount, IQueryFilter queryFilter = null);

        TType GetByField<TType>(FilterDefinition<TType> filter = null);

        TType GetById<TType>(string id) where TType : MongoEntity;

        void RestoreDatabase(string connectionString, string archiveFullPath, bool keepLatest = true);

        /// <summary>
        /// Returns the saved entity; userId defaults to null.
        /// </summary>
        TType Save<TType>(TType entity, string userId = null) where TType : MongoEntity;

        /// <summary>
        /// Returns a bool and reports the primary's name through primaryName.
        /// </summary>
        bool IsPrimaryDatabase(out string primaryName);

        void BulkInsertAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity;

        void BulkUpdateAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity;

        void BulkUpdate<TType>(IEnumerable<TType> entities) where TType : MongoEntity;

        void BulkDeleteAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity;

        /// <summary>
        /// Deletes by a list of ids instead of by entity objects.
        /// </summary>
        void BulkDeleteAsync<TType>(List<string> ids) where TType : MongoEntity;

        void BulkDelete<TType>(IEnumerable<TType> entities) where TType : MongoEntity;

        string GenerateNewId();

        long GetCount<TType>(FilterDefinition<TType> filter = null);

        // Public Events

        event EventHandler<ManagerState> StateChange;

        // Public Methods

        new void Stop(bool shuttingDown = false);

        void ServiceStop();

        void ServiceStart();

        // Events

        event EventHandler<DatabaseUpdateArgs<ProuEntity>> OnUpdate;

        event EventHandler<DatabaseDeleteArgs<ProuEntity>> OnDelete;

        event EventHandler<DatabaseAddArgs<ProuEntity>> OnAdd;
    }
}
