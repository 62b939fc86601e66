/*
 * An inventory service manager with a state and restart-required behavior; PurgeRecords takes how
 * many days of records to keep, 30 by default.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.Inventory
{
    public interface IInventoryManager : IProuServiceManager<IInventoryProuSettings>
        , IManagerRestartRequired
    {
        ManagerState State { get; }
        void PurgeRecords(int recordsToKeepInDays = 30);
    }
}
