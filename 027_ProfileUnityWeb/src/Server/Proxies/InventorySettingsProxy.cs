/*
 * Inventory settings: whether to purge old records automatically and how many days to keep.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class InventorySettingsProxy
    {
        public bool AutoPurge { get; set; }
        public uint DaysToKeep { get; set; }
    }
}
