/*
 * Per-user data contract for ProuEntity types, where every method takes the acting userId first.
 * GetAll and Search come in overload ladders that add a query filter, a typed MongoDB filter,
 * field searches and an out total count.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Database;
using MongoDB.Driver;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IEntityManager<TEntity> where TEntity : ProuEntity
    {
        // Public Methods
        TEntity Clone(string userId, string id);

        void Delete(string userId, string id);

        IList<TEntity> GetAll(string userId);

        IList<TEntity> GetAll(string userId, IQueryFilter queryFilter);

        IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, out long totalCount);

        IList<TEntity> GetAll(string userId, FilterDefinition<TEntity> filter);

        IList<TEntity> GetAll(string userId, FilterDefinition<TEntity> filter, out long totalCount);

        IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, FilterDefinition<TEntity> filter,
            out long totalCount);

        /// <summary>
        /// This is the fullest GetAll overload; the shorter forms cover subsets of these
        /// parameters.
        /// </summary>
        IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, FilterDefinition<TEntity> filter,
            IList<IMongoFieldSearch> fieldSearch, out long totalCount);

        /// <summary>
        /// Takes a typed MongoDB filter and returns a single entity.
        /// </summary>
        TEntity GetByField(string userId, FilterDefinition<TEntity> filter);

        TEntity GetById(string userId, string id);

        IList<TEntity> Search(string userId, IQueryFilter queryFilter);

        IList<TEntity> Search(string userId, IQueryFilter queryFilter, out long totalCount);

        IList<TEntity> Search(string userId, IQueryFilter queryFilter, IList<IMongoFieldSearch> fieldSearch,
            out long totalCount);

        /// <summary>
        /// Returns the resulting entity rather than void.
        /// </summary>
        TEntity Update(string userId, TEntity entity);
    }
}
