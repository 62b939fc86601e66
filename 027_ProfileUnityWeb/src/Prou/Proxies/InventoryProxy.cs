/*
 * Read-only view of an inventory setting: its action, an upload path and a server URL, each read
 * from the wrapped entity on access. Filtering comes from the base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class InventoryProxy : FilteredConfigurationSettingProxy
    {
        private readonly Inventory _inventory;

        public InventoryProxy(Inventory inventory) : base(inventory)
        {
            _inventory = inventory;
        }

        public InventoryActionType Action => _inventory.Action;

        public string UploadPath => _inventory.UploadPath;

        public string ServerUrl => _inventory.ServerUrl;
    }
}
