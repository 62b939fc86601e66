/*
 * Inventory auto-purge switch and non-negative retention days as uint.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class InventorySettingsProxy
    {
        public bool AutoPurge { get; set; }
        public uint DaysToKeep { get; set; }
    }
}
