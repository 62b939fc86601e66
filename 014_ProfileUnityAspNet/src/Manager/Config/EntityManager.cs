/*
 * Provides generic read, search, save, delete and clone operations for one entity type by
 * delegating to the database manager, with virtual hooks that subclasses override. Reads and
 * queries go straight to IProuDatabaseManager, and only GetById also passes its result through
 * CheckReadPermissions. Saving runs a fixed pipeline in Update: write-permission check, scrub,
 * validate, PreUpdate, save and PostUpdate. Clone copies an entity, lets CloneUpdates adjust it,
 * then reuses Update so the copy is validated and saved like any other edit.
 */
using System;
using System.Collections.Generic;
using MongoDB.Driver;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Manager.Config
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
		/// The default hooks return the entity unchanged; overrides may throw to deny access or
		/// return a different instance.
		/// </summary>
		protected virtual TEntity CheckReadPermissions(string userId, TEntity entity) => entity;

		protected virtual TEntity CheckWritePermissions(string userId, TEntity entity) => entity;

		protected virtual TEntity CloneUpdates(string userId, ref TEntity entity) => entity;

		protected virtual string FriendlyName(TEntity entity) => entity.Id;

		/// <summary>
		/// Throws UserAccessDeniedException instead of returning null when the id matches no user.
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

		protected virtual TEntity PostUpdate(TEntity entity) => entity;

		protected virtual TEntity PreUpdate(TEntity entity) => entity;

		protected virtual void ScrubEntity(TEntity entity)
		{
		}

		protected virtual IList<string> Validate(TEntity entity) => new List<string>();

		/// <summary>
		/// Each shorter overload fills the missing arguments with null and discards the count, so
		/// every GetAll call ends in the virtual five-argument overload.
		/// </summary>
		public IList<TEntity> GetAll(string userId) => GetAll(userId, null, null, out _);

		public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter) => GetAll(userId, queryFilter, out _);

		public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, out long totalCount) => GetAll(userId, queryFilter, null, out totalCount);

		public IList<TEntity> GetAll(string userId, FilterDefinition<TEntity> filter) => GetAll(userId, filter, out _);

		public IList<TEntity> GetAll(string userId, FilterDefinition<TEntity> filter, out long totalCount) => GetAll(userId, null, filter, out totalCount);

		public IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, FilterDefinition<TEntity> filter, out long totalCount) => GetAll(userId, queryFilter, filter, null, out totalCount);

		/// <summary>
		/// Results pass straight from the database manager without CheckReadPermissions.
		/// </summary>
		public virtual IList<TEntity> GetAll(string userId, IQueryFilter queryFilter, FilterDefinition<TEntity> filter, IList<IMongoFieldSearch> fieldSearch, out long totalCount) => ProuDatabaseManager.GetAll<TEntity>(out totalCount, queryFilter, filter, fieldSearch, true);

		public virtual TEntity GetById(string userId, string id)
		{
			var entity = ProuDatabaseManager.GetById<TEntity>(id);

			if (entity == null)
			{
				throw new ArgumentException(Res.EntityNotFoundById.F(typeof(TEntity).Name, id));
			}

			// Callers receive the hook's return value, not necessarily the entity that was loaded.
			return CheckReadPermissions(userId, entity);
		}

		public IList<TEntity> Search(string userId, IQueryFilter queryFilter) => Search(userId, queryFilter, out _);

		public IList<TEntity> Search(string userId, IQueryFilter queryFilter, out long totalCount) => Search(userId, queryFilter, null, out totalCount);

		public virtual IList<TEntity> Search(string userId, IQueryFilter queryFilter, IList<IMongoFieldSearch> fieldSearch, out long totalCount) => ProuDatabaseManager.Search<TEntity>(out totalCount, queryFilter, fieldSearch);

		public virtual TEntity GetByField(string userId, FilterDefinition<TEntity> filter) => ProuDatabaseManager.GetByField<TEntity>(filter);

		public virtual TEntity Update(string userId, TEntity entity)
		{
			if (entity == null)
			{
				throw new ArgumentNullException(Res.WmNoConfigurationProvided);
			}

			// The return value is not used, so only an exception thrown by an override stops the
			// save.
			CheckWritePermissions(userId, entity);
			ScrubEntity(entity);

			// Validate returns messages rather than throwing; an empty list lets the save go
			// ahead.
			var exceptions = Validate(entity);

			//If there were any exceptions, log them.
			if (exceptions.Count > 0)
			{
				LogManager.Info("Entity failed to save: " + typeof(TEntity).Name);
				LogManager.Info($"Exceptions: ");
				foreach (var exception in exceptions)
				{
					LogManager.Info($"# {exception}");
				}
			}

			// Logging happens first, so a failure with one message writes three Info lines and
			// then raises EntityValidationException carrying the same list.
			if (exceptions.Count > 0)
			{
				throw new EntityValidationException(Res.EntityInvalid.F(typeof(TEntity).Name.ToSplitCamelCase()), exceptions);
			}

			entity = PreUpdate(entity);

			// The entity returned by Save, not the input, flows to PostUpdate and back to the
			// caller.
			var result = ProuDatabaseManager.Save(entity, userId);

			result = PostUpdate(result);

			return result;
		}

		public virtual void Delete(string userId, string id)
		{
			var existing = ProuDatabaseManager.GetById<TEntity>(id);
			CheckWritePermissions(userId, existing);

			if (existing == null)
			{
				throw new ArgumentException(Res.EntityNotFoundById.F(typeof(TEntity).Name, id));
			}

			ProuDatabaseManager.Delete<TEntity>(existing.Id, userId);
		}

		public virtual TEntity Clone(string userId, string id)
		{
			var updated = ProuDatabaseManager.Clone<TEntity>(id);
			// CloneUpdates receives the copy by ref, so an override can replace it; the method's
			// return value is not used.
			CloneUpdates(userId, ref updated);
			// Routing through Update applies the same permission, validation and hook steps as an
			// ordinary save.
			return Update(userId, updated);
		}
	}
}
