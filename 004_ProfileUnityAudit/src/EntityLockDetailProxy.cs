/*
 * Flattens an EntityLock into string properties, taking the entity's name separately from the
 * caller rather than from the lock.
 */
using ProfileUnity.Public.Entities;
using System;

namespace ProfileUnity.Audit
{
    internal class EntityLockDetailProxy
    {
        public string CreatedBy { get; set; }
        public string EntityType { get; set; }
        public string EntityName { get; set; }
        public string EntityId { get; set; }
        public string MachineName { get; set; }

        public EntityLockDetailProxy(EntityLock lockInfo, string entityName)
        {
            CreatedBy = lockInfo.CreatedBy;
            // Stores the lock type's enum member name, not its number; Enum.GetName returns null
            // for a value that matches no defined member.
            EntityType = Enum.GetName(typeof(EntityLock.EntityLockType), lockInfo.LockType);
            EntityName = entityName;
            EntityId = lockInfo.EntityId;
            MachineName = lockInfo.MachineName;
        }
    }
}
