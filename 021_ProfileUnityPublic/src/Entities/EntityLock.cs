/*
 * Lock record tying an entity id to a user and the current machine, with a lock type that defaults
 * to Configuration.
 */
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities;

public class EntityLock : ProuEntity
{
    public enum EntityLockType
    {
        Configuration,
        Filter,
        PortabilityRuleset
    }

    public EntityLock(string identifier, string userId, EntityLockType lockType = EntityLockType.Configuration)
    {
        EntityId = identifier;
        UserId = userId;
        MachineName = EnvironmentUtility.Fqdn;
        // Built once here: user "u1", machine "pc1" and entity "42" give "u1_pc1_42"; later setter
        // calls do not rebuild it.
        LockId = $"{UserId}_{MachineName}_{EntityId}";
        LockType = lockType;
    }
    public string EntityId { get; set; }
    public string UserId { get; set; }
    public string MachineName { get; set; }
    public string LockId { get; set; }
    public EntityLockType LockType { get; set; }
}
