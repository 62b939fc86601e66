/*
 * Audit service contract over audit-specific settings that also implements the restart-required
 * manager contract. It records audit entries, fetches them all or by id, and reports its
 * ManagerState through State and the StateChange event.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.Audit
{
    public interface IAuditManager :
        IProuServiceManager<IAuditProuSettings>,        
        IManagerRestartRequired
    {
        ManagerState State { get; }

        /// <summary>
        /// totalCount is returned through the out parameter alongside the filtered list.
        /// </summary>
        IList<AuditRecord> GetAll(
            out long totalCount,
            IQueryFilter queryFilter,
            IList<IMongoFieldSearch> fieldSearch);

        AuditRecord GetById(string id);

        void Record(AuditRecord auditRecord);

        event EventHandler<ManagerState> StateChange;

        void Initialize();
    }
}
