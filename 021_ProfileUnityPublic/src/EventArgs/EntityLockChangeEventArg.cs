/*
 * Immutable event data for a change to an entity lock: the acting user, the entity name, the lock
 * data and the audit action type describing the change.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.EventArgs
{
    public class EntityLockChangeEventArg : System.EventArgs
    {
        public EntityLockChangeEventArg(string username, string entityName, EntityLock entityLock, AuditEntryType actionType)
        {
            UserName = username;
            EntityName = entityName;
            ActionType = actionType;
            LockData = entityLock;
        }

        public string UserName { get; }
        public string EntityName { get; }
        public AuditEntryType ActionType { get; }
        public EntityLock LockData { get; }
    }
}
