/*
 * Describes a mail profile setup: the action, Exchange server and mailbox, profile name, and
 * whether it becomes the default. It also holds four optional stores (offline and personal address
 * books and folders), each with an enable flag and a path. SameAs compares all of these plus the
 * inherited fields.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class MapiProfile : FilteredConfigurationSetting, ISameAs<MapiProfile>
    {
        public MapiProfileActionType Action { get; set; }
        public bool EnableOfflineAddressBook { get; set; }
        public bool EnableOfflineFolders { get; set; }
        public bool EnablePersonalAddressBook { get; set; }
        public bool EnablePersonalFolders { get; set; }
        public string ExchangeServer { get; set; }
        public string MailboxName { get; set; }
        public string MailProfileName { get; set; }
        /// <summary>
        /// Each path pairs with one of the Enable flags above. The path and its flag are stored and
        /// compared separately.
        /// </summary>
        public string OfflineAddressBookPath { get; set; }
        public string OfflineFolderPath { get; set; }
        public string PersonalAddressBookPath { get; set; }
        public string PersonalFolderPath { get; set; }
        public bool SetAsDefaultProfile { get; set; }

        public bool SameAs(MapiProfile o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            // All thirteen own fields must match. Names and paths compare case-sensitively, so the
            // same server written in different case counts as a different profile.
            return Action == o.Action &&
                   EnableOfflineAddressBook == o.EnableOfflineAddressBook &&
                   EnableOfflineFolders == o.EnableOfflineFolders &&
                   EnablePersonalAddressBook == o.EnablePersonalAddressBook &&
                   EnablePersonalFolders == o.EnablePersonalFolders &&
                   ExchangeServer == o.ExchangeServer &&
                   MailboxName == o.MailboxName &&
                   MailProfileName == o.MailProfileName &&
                   OfflineAddressBookPath == o.OfflineAddressBookPath &&
                   OfflineFolderPath == o.OfflineFolderPath &&
                   PersonalAddressBookPath == o.PersonalAddressBookPath &&
                   PersonalFolderPath == o.PersonalFolderPath &&
                   SetAsDefaultProfile == o.SetAsDefaultProfile &&
                   base.SameAs(o);
        }
    }
}
