/*
 * Saveable inventory settings: an auto-purge flag, a uint day count and a validator that takes the
 * candidate value as object.
 */
using ProfileUnity.Public.Interfaces.Manager;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IInventoryProuSettings : IProuSettings, ISaveSettings
    {
        bool AutoPurge { get; set; }
        uint DaysToKeep { get; set; }
        void ValidateInventoryDaysToKeep(object value);
    }
}
