using MongoDB.Driver;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Database
{
    /// <summary>
    /// Mongo-specific manager with config file, log and search access.
    /// </summary>
    public interface IMongoDatabaseManager : IDatabaseManager
    {
        // Public Methods
        void SaveConfigFile(MongoConfigFile config, string mongoConfigFilePath);

        MongoConfigFile GetConfigFile(string mongoConfigFilePath);

        string GetConfigurationFilePath();

        string HostConnectedTo { get; }

        /// <summary>
        /// Has a setter, so outside code can mark or clear a lost connection.
        /// </summary>
        bool LostConnection { get; set; }

        // Public Methods

        void ValidateDatabaseVersion();

        /// <summary>
        /// Same as GetAll but without writing an audit entry.
        /// </summary>
        IList<TType> GetAllNoAudit<TType>(IQueryFilter queryFilter = null);

        /// <summary>
        /// Gets all of the documents with a given set of filters.
        /// Allows us to structure queries with AND and OR logic.
        /// </summary>
        /// <typeparam name="TType">The type of the type.</typeparam>
        /// <param name="filter">The filter.</param>
        /// <returns>IList&lt;TType&gt;.</returns>
        IList<TType> GetAll<TType>(FilterDefinition<TType> filter);

        /// <summary>
        /// Passing activateServiceIfDown false stops the call from trying to start the database.
        /// </summary>
        IList<TType> GetAll<TType>(out long totalCount, IQueryFilter queryFilter, FilterDefinition<TType> filter = null,
            IList<IMongoFieldSearch> fieldSearch = null,
            bool activateServiceIfDown = true);

        /// <summary>
        /// Updates the stored records of each user's SID with that user's login state.
        /// </summary>
        void BulkUpdateManyLicenseUsers(IEnumerable<LicenseUser> licenseUsers);

        string GetLogFilePath();

        void RotateLog();

        /// <summary>
        /// Text search using queryFilter.SearchTerm plus optional per-field searches.
        /// </summary>
        IList<TType> Search<TType>(IQueryFilter queryFilter = null, IList<IMongoFieldSearch> fieldSearch = null);

        IList<TType> Search<TType>(out long totalCount, IQueryFilter queryFilter = null,
            IList<IMongoFieldSearch> fieldSearch = null);
    }
}
