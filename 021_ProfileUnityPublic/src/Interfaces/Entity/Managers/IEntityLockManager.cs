/*
 * Manages configuration locks: create, look up, extend and remove them. It also has local-only
 * variants and an audit event.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.EventArgs;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IEntityLockManager : IEntityManager<EntityLock>
    {
        // Public Events

        event EventHandler<EntityLockChangeEventArg> OnAuditAction;

        // Public Methods

        EntityLock GetByConfigurationId(string userId, string configId);

        /// <summary>
        /// The GetByLockId overloads differ only by whether the current user's id is passed.
        /// </summary>
        EntityLock GetByLockId(string currentUserId, string configId);

        EntityLock GetByLockId(string lockId);

        List<EntityLock> GetAllLocalLocks();

        List<EntityLock> GetAllLocalLocksByUser(string userId);

        void Create(string userId, string id);

        void ExtendConfigLockByLockId(string userId, string lockId);

        void Remove(string currentUserId, string id);

        void RemoveAllLocal();

        void RemoveAllLocalByUser(string userId);

        /// <summary>
        /// RemoveAll takes a user id, unlike the parameterless RemoveAllLocal.
        /// </summary>
        void RemoveAll(string userId);
    }
}
