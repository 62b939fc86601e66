/*
 * Extends the generic entity manager for configurations. It adds lookups by filter, ruleset,
 * portability and package id, revision restore, deployment stamping, audit actions and FlexApp
 * updates. Every method except GetConfigurationMeta and GetPaginatedResults takes the acting
 * userId first.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Database;
using MongoDB.Driver;
using ProfileUnity.Public.Enums;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IConfigurationManager : IEntityManager<Configuration>
    {
        // Public Events

        event EventHandler<ConfigManagementArgs> OnAuditAction;

        // Public Methods

        Configuration GetByIdWithVersion(string userId, string id, bool includeRevisions = false);

        /// <summary>
        /// This overload pages with a query filter and returns the count through an out value; the
        /// one below takes only the ids.
        /// </summary>
        IList<Configuration> GetAllByFilterId(string userId, string filterId, IQueryFilter queryFilter, out long count);

        IList<Configuration> GetAllByFilterId(string userId, string filterId);

        IList<Configuration> GetAllByRulesetId(string userId, string rulesetId);

        IList<Configuration> GetAllByPortabilityId(string userId, string portabilityId, IQueryFilter queryFilter,
            out long count);

        IList<Configuration> GetAllByPackageId(string userId, string packageId, IQueryFilter queryFilter,
            out long count);

        IList<Configuration> GetAllIgnoreHidden(string userId, IQueryFilter queryFilter, FilterDefinition<Configuration> filter, IList<IMongoFieldSearch> fieldSearch, out long totalCount);

        Configuration GetById(string userId, string id, bool includeRevisions = false);

        IList<ConfigurationMeta> GetConfigurationMeta(params string[] ids);

        /// <summary>
        /// Works on an array already in hand rather than on a query; rows and page are nullable.
        /// </summary>
        T[] GetPaginatedResults<T>(T[] results, int? rows, int? page);

        /// <summary>
        /// revisionIndex picks which stored revision to restore.
        /// </summary>
        Configuration RestoreConfiguration(string userId, string id, int revisionIndex);

        void UpdateLastDeployed(string userId, string id);

        void AuditAction(string userId, string id, AuditEntryType actionType);

        /// <summary>
        /// Identifies the configuration, filter and package by name, with packageId given
        /// alongside.
        /// </summary>
        void UpdateWithFlexApp(string userId, string configurationName, string filterName, string description,
            string packageName,
            string packageId);
    }
}
