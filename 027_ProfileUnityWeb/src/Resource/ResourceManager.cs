/*
 * Builds two lookup tables for the web layer: enum types from the ProfileUnity.Public assembly,
 * and the list of configuration modules with their titles, type and list names, short codes and
 * permission names. The constructor stores the web service manager, then fills Enums once through
 * reflection, so enum lookups never reload the assembly. Modules, by contrast, runs
 * PopulateModules on every read, so a change to the hidden-module settings shows up on the next
 * read without recreating this object. Module order in the result is the fixed order of the Add
 * calls, and the Profile Cleanup and Desktop Start Menu entries are the only ones that settings
 * can drop.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Web.Prou.Wrappers;

#endregion

namespace ProfileUnity.Web.Resource
{
    public class ResourceManager : IConfigurationModuleResourceManager, IResourceManager
    {
        private readonly IWebServiceManager _webServiceManager;
        /// <summary>
        /// Keys are lower-cased enum type names, such as "somekind" for an enum SomeKind.
        /// Dictionary.Add throws ArgumentException on a repeated key, so two enums in that
        /// namespace whose names differ only in case would make the constructor throw.
        /// </summary>
        public IDictionary<string, Type> Enums { get; } = new Dictionary<string, Type>();

        public ResourceManager(IWebServiceManager webServiceManager)
        {
            // Must be assigned before any module list is built, because PopulateModules reads the
            // hidden-module settings through this manager.
            _webServiceManager = webServiceManager;
            PopulateEnums();

            PopulateModules();
        }

        /// <summary>
        /// Each read builds fresh module objects and a new list, so a caller that edits the
        /// returned list changes nothing for other callers.
        /// </summary>
        public IList<ProfileUnityModule> Modules => PopulateModules().ToList();


        #region Private Methods

        /// <summary>
        /// Argument order is display title, plural display title, type name, list name, short code,
        /// permission name; swapping two adjacent strings still compiles, so new entries must keep
        /// this order.
        /// </summary>
        private ProfileUnityModule AddMod(string title, string pluralTitle, string type, string list, string abbr,
            string permissionName)
        {
            return new ProfileUnityModule(title, pluralTitle, type, list, abbr, permissionName);
        }

        private void PopulateEnums()
        {
            // Assembly.Load by name throws if the assembly cannot be resolved, which fails
            // construction. The namespace test is an exact string match, so enums in nested
            // namespaces such as ProfileUnity.Public.Enums.Sub are not picked up.
            var enums = Assembly.Load("ProfileUnity.Public").GetTypes()
                .Where(t => t.IsEnum && t.Namespace == "ProfileUnity.Public.Enums");
            // ToList materialises the query so that Enums.Add runs once per matching type.
            enums.ToList().ForEach(t => Enums.Add(t.Name.ToLower(), t));
        }

        /// <summary>
        /// Produces 38 entries when neither "pc" nor "dsm" is hidden, 37 when one is hidden and 36
        /// when both are. Every short code in the list is distinct, and the hidden-module check
        /// matches on these codes.
        /// </summary>
        private IList<ProfileUnityModule> PopulateModules()
        {
            IList<ProfileUnityModule> resMods = new List<ProfileUnityModule>();

            resMods.Add(AddMod(Res.ModTitleEnvironmentVariable, Res.ModTitleEnvironmentVariablePlural,
                "EnvironmentVariable", "EnvironmentVariables", "ev", "update-configuration-environment-variable"));
            resMods.Add(AddMod(Res.ModTitleUserDefinedScript, Res.ModTitleUserDefinedScriptPlural, "UserDefinedScript",
                "UserDefinedScripts", "uds", "update-configuration-user-defined-script"));
            resMods.Add(AddMod(Res.ModTitlePrivilegeElevation, Res.ModTitlePrivilegeElevationPlural,
                "PrivilegeElevation", "PrivilegeElevations", "pe", "update-configuration-privilege-elevation"));
            resMods.Add(
                AddMod(Res.ModTitleApplicationRestriction, Res.ModTitleApplicationRestrictionPlural,
                    "ApplicationRestriction", "ApplicationRestrictions", "ar",
                    "update-configuration-application-restriction"));
            resMods.Add(AddMod(Res.ModTitleAppstreamApp, Res.ModTitleAppstreamAppPlural, "AppstreamApp",
                "AppstreamApps", "aa", "update-configuration-appstream-app"));
            resMods.Add(AddMod(Res.ModTitleFlexAppDia, Res.ModTitleFlexAppDiaPlural, "FlexAppDia", "FlexAppDias", "fad",
                "update-configuration-flex-app-dia"));
            // Short codes and permission names are literal strings that don't follow a single
            // rule, for example "fo" with "flexapp-one" here and "printerinstall" below, so they
            // cannot be derived from the type name.
            resMods.Add(AddMod(Res.ModTitleFlexAppOne, Res.ModTitleFlexAppOnePlural, "FlexAppOne", "FlexAppOnes", "fo",
                "update-configuration-flexapp-one"));
            resMods.Add(AddMod(Res.ModTitleMsixApp, Res.ModTitleMsixAppPlural, "MsixApp", "MsixApps", "mx",
                "update-configuration-msix-app"));
            resMods.Add(AddMod(Res.ModTitleAppVApp, Res.ModTitleAppVAppPlural, "AppVApp", "AppVApps", "av",
                "update-configuration-appv-app"));
            resMods.Add(AddMod(Res.ModTitleVirtualDisk, Res.ModTitleVirtualDiskPlural, "VirtualDisk", "VirtualDisks",
                "vd", "update-configuration-virtual-disk"));
            resMods.Add(AddMod(Res.ModTitlePrinter, Res.ModTitlePrinterPlural, "Printer", "Printers", "pr",
                "update-configuration-printer"));
            resMods.Add(AddMod(Res.ModTitlePrinterInstall, Res.ModTitlePrinterInstallPlural, "PrinterInstall",
                "PrinterInstalls", "pi", "update-configuration-printerinstall"));
            resMods.Add(AddMod(Res.ModTitleDriveMapping, Res.ModTitleDriveMappingPlural, "DriveMapping", "DriveMappings",
                "dm", "update-configuration-drive-mapping"));
            resMods.Add(AddMod(Res.ModTitlePortabilitySetting, Res.ModTitlePortabilitySettingPlural,
                "PortabilitySetting", "PortabilitySettings", "ps",
                "update-configuration-portability-setting"));
            resMods.Add(AddMod(Res.ModTitleFileAssociation, Res.ModTitleFileAssociationPlural, "FileAssociation",
                "FileAssociations", "fa", "update-configuration-file-association"));
            // Only the codes "pc" and "dsm" are tested against the hidden set; putting any other
            // code in that set does not remove its module from this list.
            if (!_webServiceManager.Settings.HiddenConfigurationModules.Contains("pc"))
            {
                resMods.Add(AddMod(Res.ModTitleProfileCleanup, Res.ModTitleProfileCleanupPlural, "ProfileCleanup",
                    "ProfileCleanups", "pc", "update-configuration-profile-cleanup"));
            }

            resMods.Add(AddMod(Res.ModTitleUserDefinedAlias, Res.ModTitleUserDefinedAliasPlural, "UserDefinedAlias",
                "UserDefinedAliases", "uda", "update-configuration-user-defined-alias"));
            resMods.Add(AddMod(Res.ModTitleApplicationLauncher, Res.ModTitleApplicationLauncherPlural,
                "ApplicationLauncher",
                "ApplicationLaunchers", "al", "update-configuration-application-launcher"));
            // When "dsm" is hidden, Registry moves up directly behind Application Launcher, so any
            // code that relies on positions in this list sees the shift.
            if (!_webServiceManager.Settings.HiddenConfigurationModules.Contains("dsm"))
            {
                resMods.Add(AddMod(Res.ModTitleDesktopStartMenu, Res.ModTitleDesktopStartMenuPlural,
                    "DesktopStartMenu", "DesktopStartMenus", "dsm",
                    "update-configuration-desktop-start-menu"));
            }

            resMods.Add(AddMod(Res.ModTitleRegistry, Res.ModTitleRegistryPlural, "Registry", "Registries", "r",
                "update-configuration-registry"));
            resMods.Add(AddMod(Res.ModTitleRegistryRedirection, Res.ModTitleRegistryRedirectionPlural,
                "RegistryRedirection", "RegistryRedirections", "rr", "update-configuration-registry-redirection"));
            resMods.Add(AddMod(Res.ModTitleAdministrativeTemplate, Res.ModTitleAdministrativeTemplatePlural,
                "AdministrativeTemplate", "AdministrativeTemplates", "at",
                "update-configuration-administrative-template"));
            resMods.Add(AddMod(Res.ModTitleFolderRedirection, Res.ModTitleFolderRedirectionPlural, "FolderRedirection",
                "FolderRedirections", "fr", "update-configuration-folder-redirection"));
            resMods.Add(AddMod(Res.ModTitleIniFile, Res.ModTitleIniFilePlural, "IniFile", "IniFiles", "ini",
                "update-configuration-ini-file"));
            resMods.Add(AddMod(Res.ModTitleInternetExplorer, Res.ModTitleInternetExplorerPlural, "InternetExplorer",
                "InternetExplorers", "ie", "update-configuration-internet-explorer"));
            resMods.Add(AddMod(Res.ModTitleInternetProxy, Res.ModTitleInternetProxyPlural, "InternetProxy",
                "InternetProxies", "ip", "update-configuration-internet-proxy"));
            resMods.Add(AddMod(Res.ModTitleInventory, Res.ModTitleInventoryPlural, "Inventory", "Inventories", "i",
                "update-configuration-inventory"));
            resMods.Add(AddMod(Res.ModTitleMessageBox, Res.ModTitleMessageBoxPlural, "MessageBox", "MessageBoxes", "mb",
                "update-configuration-message-box"));
            resMods.Add(AddMod(Res.ModTitleOfficeFileLocation, Res.ModTitleOfficeFileLocationPlural,
                "OfficeFileLocation", "OfficeFileLocations", "ofl", "update-configuration-office-file-location"));
            resMods.Add(AddMod(Res.ModTitleOfficeOption, Res.ModTitleOfficeOptionPlural, "OfficeOption",
                "OfficeOptions", "oo", "update-configuration-office-option"));
            resMods.Add(AddMod(Res.ModTitleOutlook, Res.ModTitleOutlookPlural, "Outlook", "Outlooks", "o",
                "update-configuration-outlook"));
            resMods.Add(AddMod(Res.ModTitlePath, Res.ModTitlePathPlural, "Path", "Paths", "p",
                "update-configuration-path"));
            resMods.Add(AddMod(Res.ModTitleRdpClient, Res.ModTitleRdpClientPlural, "RdpClient", "RdpClients", "rdp",
                "update-configuration-rdp-client"));
            resMods.Add(AddMod(Res.ModTitleShortcut, Res.ModTitleShortcutPlural, "Shortcut", "Shortcuts", "s",
                "update-configuration-shortcut"));
            resMods.Add(AddMod(Res.ModTitleThinApp, Res.ModTitleThinAppPlural, "ThinApp", "ThinApps", "ta",
                "update-configuration-thin-app"));
            resMods.Add(AddMod(Res.ModTitleTimeSync, Res.ModTitleTimeSyncPlural, "TimeSync", "TimeSyncs", "ts",
                "update-configuration-time-sync"));
            resMods.Add(AddMod(Res.ModTitleTriggerPoint, Res.ModTitleTriggerPointPlural, "TriggerPoint", "TriggerPoints",
                "tp", "update-configuration-trigger-point"));

            resMods.Add(AddMod(Res.ModTitleWindowsOption, Res.ModTitleWindowsOptionPlural, "WindowsOption",
                "WindowsOptions", "wo", "update-configuration-windows-option"));

            // Returned as a new list, which the Modules property copies again with ToList.
            return resMods;
        }

        #endregion
    }
}
