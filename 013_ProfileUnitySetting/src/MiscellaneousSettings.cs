/*
 * Holds global UI visibility switches and the secure banner texts, and leaves storage to whoever
 * subscribes to its events. Save raises SaveRequested with the target key and then Saved. The two
 * banner properties fall back to resource text when unset, so a read always returns a banner even
 * before one is configured.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;

using ProfileUnity.Setting.Properties;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Setting
{
    public class MiscellaneousSettings : IMiscellaneousSettings
    {
        private string _govModeBanner;
        private string _govModeLoginBanner;

        /// <summary>
        /// Has no initializer, so it stays null until assigned, and readers must handle null.
        /// </summary>
        [GlobalSetting]
        public HashSet<string> HiddenConfigurationModules { get; set; }
        [GlobalSetting]
        public bool HideLwAppCatalog { get; set; }
        [GlobalSetting]
        public bool HideExternalWebLinks { get; set; }
        /// <summary>
        /// Defaults to true, unlike the other Hide flags, so flex disk management is hidden on a
        /// new instance.
        /// </summary>
        [GlobalSetting]
        public bool HideFlexDiskManagement { get; set; } = true;
        [GlobalSetting]
        public bool EnableSecureBannerText { get; set; }
        [GlobalSetting]
        public string GovModeBanner
        {
            get
            {
                // A null or empty value is replaced by the resource text and written back to the
                // field, so assigning "" brings the default banner back on the next read.
                if (string.IsNullOrEmpty(_govModeBanner)) _govModeBanner = Resources.GovModBanner;
                return _govModeBanner;
            }
            set => _govModeBanner = value;
        }

        [GlobalSetting]
        public string GovModeLoginBanner
        {
            get
            {
                if (string.IsNullOrEmpty(_govModeLoginBanner)) _govModeLoginBanner = Resources.GovModLoginBanner;
                return _govModeLoginBanner;
            }
            set => _govModeLoginBanner = value;
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // Handlers run on the calling thread in subscription order. Saved fires only after
            // every SaveRequested handler returns, and not at all if one throws. Saved passes null
            // event args.
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            Saved?.Invoke(this, null);
        }

        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;
    }
}
