/*
 * Saveable display settings: hidden configuration module names, flags that hide several areas, and
 * banner texts with a flag to enable them.
 */
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IMiscellaneousSettings : IProuSettings, ISaveSettings
    {
        /// <summary>
        /// Because this is a HashSet, adding a module name that is already present leaves the set
        /// unchanged.
        /// </summary>
        HashSet<string> HiddenConfigurationModules { get; set; }
        bool HideLwAppCatalog { get; set; }
        bool HideFlexDiskManagement { get; set; }
        bool HideExternalWebLinks { get; set; }
        bool EnableSecureBannerText { get; set; }
        string GovModeBanner { get; set; }
        string GovModeLoginBanner { get; set; }
    }
}
