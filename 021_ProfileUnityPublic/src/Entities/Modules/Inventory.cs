/*
 * Holds an inventory action with a server URL and an upload path.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class Inventory : FilteredConfigurationSetting, ISameAs<Inventory>
    {
        public InventoryActionType Action { get; set; }
        public string ServerUrl { get; set; }
        public string UploadPath { get; set; }

        /// <summary>
        /// URLs compare as exact strings, so a trailing slash makes two entries differ. The filter
        /// and shared fields are checked last.
        /// </summary>
        public bool SameAs(Inventory o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return Action == o.Action && 
                   ServerUrl == o.ServerUrl && 
                   UploadPath == o.UploadPath && 
                   base.SameAs(o);
        }
    }
}
