/*
 * Collects console display switches and banner texts. Hidden configuration modules are held in a
 * set, so each module name appears once.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    using System.Collections.Generic;

    public class MiscellaneousSettingsProxy
    {
        public System.Collections.Generic.HashSet<string> HiddenConfigurationModules { get; set; }
        public bool HideLwAppCatalog { get; set; }
        public bool HideFlexDiskManagement { get; set; }
        public bool HideExternalWebLinks { get; set; }
        public bool EnableSecureBannerText { get; set; }
        public string GovModeBanner { get; set; }
        public string GovModeLoginBanner { get; set; }
    }
}
