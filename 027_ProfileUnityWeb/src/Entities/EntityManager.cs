/*
 * Supplies the shared lookup, search, save, delete and clone flow for one stored entity type, and
 * hands the database work to the injected database manager. Every GetAll overload funnels into the
 * virtual five-argument GetAll, filling omitted filters with null. Update runs a fixed pipeline:
 * write check, scrub, validate, PreUpdate, save, then PostUpdate. Clone copies a record, lets
 * CloneUpdates adjust it and then sends it through Update. Subclasses customize the pipeline by
 * overriding the protected hooks, whose defaults pass the entity through unchanged or report no
 * problems.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Web.Exceptions;

namespace ProfileUnity.Web.Entities
{
    public abstract class EntityManager<TEntity> : IEntityManager<TEntity> where TEntity : ProuEntity
    {
        protected EntityManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager)
        {
            LogManager = logManager;
            ProuDatabaseManager = prouDatabaseManager;
        }

        protected ILogManager LogManager { get; }

        protected IProuDatabaseManager ProuDatabaseManager { get; }

        /// <summary>
        /// Hook that GetById runs on the found entity; its result is what GetById returns, so an
        /// override may throw or hand back an adjusted entity.
        /// </summary>
        protected virtual TEntity CheckReadPermissions(string userId, TEntity entity)
        {
            return entity;
        }

        /// <summary>
        /// Hook that Update and Delete call before any change; their callers ignore its return
        /// value, so an override rejects a write only by throwing.
        /// </summary>
        protected virtual TEntity CheckWritePermissions(string userId, TEntity entity)
        {
            return entity;
        }

        /// <summary>
        /// Hook that Clone calls on the fresh copy before saving it, so an override can alter the
        /// copy in place, for example by renaming it.
        /// </summary>
        protected virtual TEntity CloneUpdates(string userId, ref TEntity entity)
        {
            return entity;
        }

        protected virtual string FriendlyName(TEntity entity)
        {
            return entity.Id;
        }

        /// <summary>
        /// Loads the caller's User record and turns a missing user into UserAccessDeniedException
        /// rather than a null result.
        /// </summary>
        protected User GetUserById(string userId)
        {
            var user = ProuDatabaseManager.GetById<User>(userId);

            if (user == null)
            {
                throw new UserAccessDeniedException("User not found.");
            }

            return user;
        }

        protected virtual TEntity PostUpdate(TEntity entity)
        {
            return entity;
        }

        protected virtual TEntity PreUpdate(TEntity entity)
        {
            return entity;
        }

        /// <summary>
        /// Runs inside Update before Validate, so normalized values such as trimmed names are what
        /// get checked and saved.
        /// </summary>
        protected virtual void ScrubEntity(TEntity entity)
        {
        }

        /// <summary>
        /// Returns one message for each rule the entity breaks; an empty list lets Update go on to
        /// save.
        /// </summary>
        protected virtual IList<string> Validate(TEntity entity)
        {
            return new List<string>();
        }

        public IList<TEntity> GetAll(string userId)
        {
            long totalCount;
            return GetAll(userId, null, null, out totalCount);
        }

        public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter)
        {
            long totalCount;
            return GetAll(userId, queryFilter, out totalCount);
        }

        public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter,
            out long totalCount)
        {
            return GetAll(userId, queryFilter, null, out totalCount);
        }

        public IList<TEntity> GetAll(string userId, Expression<Func<TEntity, bool>> expression)
        {
            long totalCount;
            return GetAll(userId, expression, out totalCount);
        }

        public IList<TEntity> GetAll(string userId, Expression<Func<TEntity, bool>> expression,
            out long totalCount)
        {
            return GetAll(userId, null, expression, out totalCount);
        }

        public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter,
            Expression<Func<TEntity, bool>> expression, out long totalCount)
        {

            return GetAll(userId, queryFilter, expression, null, out totalCount);
        }

        /// <summary>
        /// Every shorter GetAll overload ends here, so overriding this one method changes all of
        /// them.
        /// </summary>
        public virtual IList<TEntity> GetAll(string userId, IQueryFilter queryFilter,
            Expression<Func<TEntity, bool>> expression, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            return ProuDatabaseManager.GetAll<TEntity>(out totalCount, queryFilter, expression, fieldSearch, true);
        }

        public virtual TEntity GetById(string userId, string id)
        {
            var entity = ProuDatabaseManager.GetById<TEntity>(id);

            // A missing id throws ArgumentException instead of returning null, and read
            // permissions are checked only on a found entity.
            if (entity == null) throw new ArgumentException(Res.EntityNotFoundById.F(typeof(TEntity).Name, id));

            return CheckReadPermissions(userId, entity);
        }

        public IList<TEntity> Search(string userId, IQueryFilter queryFilter)
        {
            long totalCount;
            return Search(userId, queryFilter, out totalCount);
        }

        public IList<TEntity> Search(string userId, IQueryFilter queryFilter, out long totalCount)
        {
            return Search(userId, queryFilter, null, out totalCount);
        }

        /// <summary>
        /// Both shorter Search overloads end here; it passes the page filter and field searches
        /// straight to the database manager.
        /// </summary>
        public virtual IList<TEntity> Search(string userId, IQueryFilter queryFilter,
            IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            return ProuDatabaseManager.Search<TEntity>(out totalCount, queryFilter, fieldSearch);
        }

        public virtual TEntity GetByField(string userId, Expression< Func<TEntity, bool>> expression)
        {
            return ProuDatabaseManager.GetByField(expression);
        }

        public virtual TEntity Update(string userId, TEntity entity)
        {
            if (entity == null) throw new ArgumentNullException(Res.WmNoConfigurationProvided);
            CheckWritePermissions(userId, entity);

            ScrubEntity(entity);
            var exceptions = Validate(entity);
            // Each validation message is logged at Info level. The whole list then travels inside
            // one EntityValidationException, whose text uses the type name split at capitals.
            if (exceptions.Count > 0)
            {
                LogManager.Info("Entity failed to save: " + typeof(TEntity).Name);
                LogManager.Info("Exceptions: ");
                foreach (var exception in exceptions)
                {
                    LogManager.Info("# " + exception);
                }
            }

            if (exceptions.Count > 0) throw new EntityValidationException(Res.EntityInvalid.F(typeof(TEntity).Name.ToSplitCamelCase()), exceptions);

            // PreUpdate sees the validated entity and may replace it. PostUpdate receives what
            // Save returned, and its result is what callers get.
            entity = PreUpdate(entity);
            var updatedEntity = ProuDatabaseManager.Save(entity, userId);
            updatedEntity = PostUpdate(updatedEntity);

            return updatedEntity;
        }

        public virtual void Delete(string userId, string id)
        {
            var entity = ProuDatabaseManager.GetById<TEntity>(id);
            CheckWritePermissions(userId, entity);

            // An unknown id ends in ArgumentException, and no delete is issued.
            if (entity == null) throw new ArgumentException(Res.EntityNotFoundById.F(typeof(TEntity).Name, id));

            ProuDatabaseManager.Delete<TEntity>(entity.Id, userId);
        }

        public virtual TEntity Clone(string userId, string id)
        {
            // The copy goes through Update, so it gets the same write check, scrubbing and
            // validation as a normal save; CloneUpdates is what lets a copy pass name-uniqueness
            // rules in subclasses.
            var entity = ProuDatabaseManager.Clone<TEntity>(id);
            CloneUpdates(userId, ref entity);
            return Update(userId, entity);
        }
    }
}
