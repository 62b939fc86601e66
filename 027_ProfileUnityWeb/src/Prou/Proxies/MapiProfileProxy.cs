/*
 * Exposes a MAPI mail profile setting read-only. It covers the action and the profile, server and
 * mailbox names, then four pairs of an Enable flag and a path, and finally whether the profile
 * becomes the default. Values are read from the wrapped entity on each access.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class MapiProfileProxy : FilteredConfigurationSettingProxy
    {
        private readonly MapiProfile _mapiProfile;

        public MapiProfileProxy(MapiProfile mapiProfile) : base(mapiProfile)
        {
            _mapiProfile = mapiProfile;
        }

        public MapiProfileActionType Action => _mapiProfile.Action;

        public string MailProfileName => _mapiProfile.MailProfileName;

        public string ExchangeServer => _mapiProfile.ExchangeServer;

        public string MailboxName => _mapiProfile.MailboxName;

        /// <summary>
        /// Each Enable flag and its path are passed through independently. Nothing here clears a
        /// path when its flag is false.
        /// </summary>
        public bool EnablePersonalAddressBook => _mapiProfile.EnablePersonalAddressBook;

        public string PersonalAddressBookPath => _mapiProfile.PersonalAddressBookPath;

        public bool EnablePersonalFolders => _mapiProfile.EnablePersonalFolders;

        public string PersonalFolderPath => _mapiProfile.PersonalFolderPath;

        public bool EnableOfflineFolders => _mapiProfile.EnableOfflineFolders;

        public string OfflineFolderPath => _mapiProfile.OfflineFolderPath;

        public bool EnableOfflineAddressBook => _mapiProfile.EnableOfflineAddressBook;

        public string OfflineAddressBookPath => _mapiProfile.OfflineAddressBookPath;

        public bool SetAsDefaultProfile => _mapiProfile.SetAsDefaultProfile;
    }
}
