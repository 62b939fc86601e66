/*
 * Supplies lookup data: a lowercase-keyed map of the enums in the ProfileUnity.Public.Enums
 * namespace, and the list of configuration modules with their titles, names, abbreviations and
 * permission names. The enum map is filled once in the constructor. The module list is rebuilt on
 * every read of Modules, so a change to the hidden-module setting shows up on the next read.
 * Titles come from localized resources, while the name, list name, abbreviation and permission
 * strings are fixed literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Interfaces.Resouce;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.AspNet.Manager.Config
{
    public class ResourceManager : IConfigurationModuleResourceManager, IResourceManager
	{
		#region Constructor

		/// <summary>
		/// The settings are read again each time modules are built, not only at construction.
		/// </summary>
		private readonly IMiscellaneousSettings _miscellaneousSettings;

		/// <summary>
		/// Keys are enum type names in lowercase; for example, an enum named SomeKind is stored
		/// under "somekind".
		/// </summary>
		public IDictionary<string, Type> Enums { get; } = new Dictionary<string, Type>();

		public ResourceManager(IMiscellaneousSettings miscellaneousSettings)
		{
			_miscellaneousSettings = miscellaneousSettings;

			// PopulateEnums runs only here, so the Enums dictionary is complete once construction
			// finishes, and any assembly load or reflection failure surfaces from the constructor.
			PopulateEnums();
			PopulateModules();
		}

		#endregion

		#region Configuration Module Resources

		/// <summary>
		/// Each access builds fresh list and module objects, so callers can change the result
		/// without affecting later reads.
		/// </summary>
		public IList<ProfileUnityModule> Modules => PopulateModules().ToList();

		/// <summary>
		/// The type argument becomes the module's ShortName and the list argument becomes its
		/// ListName.
		/// </summary>
		private ProfileUnityModule AddMod(string title, string pluralTitle, string type, string list, string abbr, string permissionName)
		{
			return new ProfileUnityModule(title, pluralTitle, type, list, abbr, permissionName);
		}

		#endregion

		#region Generic Enums

		private void PopulateEnums()
		{
			// Only enums whose namespace equals ProfileUnity.Public.Enums exactly are taken; enums
			// in nested namespaces are skipped.
			var types = Assembly.Load("ProfileUnity.Public").GetTypes().Where(t => t.IsEnum && t.Namespace == "ProfileUnity.Public.Enums");
			types.ToList().ForEach(t =>
			{
				// Dictionary.Add throws ArgumentException if two enum names differ only in case,
				// because both lowercase to the same key.
				Enums.Add(t.Name.ToLower(), t);
			});
		}

		private IList<ProfileUnityModule> PopulateModules()
		{
			// Modules are appended in a fixed order and the returned list keeps it: 28 modules are
			// always present and up to 10 more can be hidden by their abbreviation.
			var modules = new List<ProfileUnityModule>();

			// Abbreviations are the values HiddenConfigurationModules is matched against, and
			// every permission name starts with update-configuration-.
			modules.Add(AddMod(Res.ModTitleEnvironmentVariable, Res.ModTitleEnvironmentVariablePlural, "EnvironmentVariable", "EnvironmentVariables", "ev", "update-configuration-environment-variable"));
			modules.Add(AddMod(Res.ModTitleUserDefinedScript, Res.ModTitleUserDefinedScriptPlural, "UserDefinedScript", "UserDefinedScripts", "uds", "update-configuration-user-defined-script"));
			modules.Add(AddMod(Res.ModTitlePrivilegeElevation, Res.ModTitlePrivilegeElevationPlural, "PrivilegeElevation", "PrivilegeElevations", "pe", "update-configuration-privilege-elevation"));
			modules.Add(AddMod(Res.ModTitleApplicationRestriction, Res.ModTitleApplicationRestrictionPlural, "ApplicationRestriction", "ApplicationRestrictions", "ar", "update-configuration-application-restriction"));
			modules.Add(AddMod(Res.ModTitleAppstreamApp, Res.ModTitleAppstreamAppPlural, "AppstreamApp", "AppstreamApps", "aa", "update-configuration-appstream-app"));
			modules.Add(AddMod(Res.ModTitleFlexAppDia, Res.ModTitleFlexAppDiaPlural, "FlexAppDia", "FlexAppDias", "fad", "update-configuration-flex-app-dia"));
			modules.Add(AddMod(Res.ModTitleFlexAppOne, Res.ModTitleFlexAppOnePlural, "FlexAppOne", "FlexAppOnes", "fo", "update-configuration-flexapp-one"));
			modules.Add(AddMod(Res.ModTitleMsixApp, Res.ModTitleMsixAppPlural, "MsixApp", "MsixApps", "mx", "update-configuration-msix-app"));
			modules.Add(AddMod(Res.ModTitleAppVApp, Res.ModTitleAppVAppPlural, "AppVApp", "AppVApps", "av", "update-configuration-appv-app"));
			modules.Add(AddMod(Res.ModTitleVirtualDisk, Res.ModTitleVirtualDiskPlural, "VirtualDisk", "VirtualDisks", "vd", "update-configuration-virtual-disk"));
			modules.Add(AddMod(Res.ModTitlePrinter, Res.ModTitlePrinterPlural, "Printer", "Printers", "pr", "update-configuration-printer"));
			modules.Add(AddMod(Res.ModTitlePrinterInstall, Res.ModTitlePrinterInstallPlural, "PrinterInstall", "PrinterInstalls", "pi", "update-configuration-printerinstall"));
			modules.Add(AddMod(Res.ModTitleDriveMapping, Res.ModTitleDriveMappingPlural, "DriveMapping", "DriveMappings", "dm", "update-configuration-drive-mapping"));
			modules.Add(AddMod(Res.ModTitlePortabilitySetting, Res.ModTitlePortabilitySettingPlural, "PortabilitySetting", "PortabilitySettings", "ps", "update-configuration-portability-setting"));
			modules.Add(AddMod(Res.ModTitleFileAssociation, Res.ModTitleFileAssociationPlural, "FileAssociation", "FileAssociations", "fa", "update-configuration-file-association"));

			// When HiddenConfigurationModules is null, the ?. yields null and null != true is
			// true, so the module is added; only a Contains result of true leaves it out. For
			// example, a setting containing "pc" drops the ProfileCleanup entry and keeps every
			// other module.
			if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("pc") != true)
			{
				modules.Add(AddMod(Res.ModTitleProfileCleanup, Res.ModTitleProfileCleanupPlural, "ProfileCleanup", "ProfileCleanups", "pc", "update-configuration-profile-cleanup"));
			}

			modules.Add(AddMod(Res.ModTitleUserDefinedAlias, Res.ModTitleUserDefinedAliasPlural, "UserDefinedAlias", "UserDefinedAliases", "uda", "update-configuration-user-defined-alias"));
			modules.Add(AddMod(Res.ModTitleApplicationLauncher, Res.ModTitleApplicationLauncherPlural, "ApplicationLauncher", "ApplicationLaunchers", "al", "update-configuration-application-launcher"));

            // This is the same null-tolerant check, keyed by the abbreviation dsm.
            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("dsm") != true)
            {
                modules.Add(AddMod(Res.ModTitleDesktopStartMenu, Res.ModTitleDesktopStartMenuPlural, "DesktopStartMenu", "DesktopStartMenus", "dsm", "update-configuration-desktop-start-menu"));
            }

            modules.Add(AddMod(Res.ModTitleRegistry, Res.ModTitleRegistryPlural, "Registry", "Registries", "r", "update-configuration-registry"));
			modules.Add(AddMod(Res.ModTitleRegistryRedirection, Res.ModTitleRegistryRedirectionPlural, "RegistryRedirection", "RegistryRedirections", "rr", "update-configuration-registry-redirection"));
			modules.Add(AddMod(Res.ModTitleAdministrativeTemplate, Res.ModTitleAdministrativeTemplatePlural, "AdministrativeTemplate", "AdministrativeTemplates", "at", "update-configuration-administrative-template"));
			modules.Add(AddMod(Res.ModTitleFolderRedirection, Res.ModTitleFolderRedirectionPlural, "FolderRedirection", "FolderRedirections", "fr", "update-configuration-folder-redirection"));

            // The ini, ie and ip entries can each be hidden on their own, and hiding one leaves
            // the order of the rest unchanged.
            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("ini") != true)
            {
                modules.Add(AddMod(Res.ModTitleIniFile, Res.ModTitleIniFilePlural, "IniFile", "IniFiles", "ini", "update-configuration-ini-file"));
            }

            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("ie") != true)
            {
                modules.Add(AddMod(Res.ModTitleInternetExplorer, Res.ModTitleInternetExplorerPlural, "InternetExplorer", "InternetExplorers", "ie", "update-configuration-internet-explorer"));
            }

            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("ip") != true)
            {
                modules.Add(AddMod(Res.ModTitleInternetProxy, Res.ModTitleInternetProxyPlural, "InternetProxy", "InternetProxies", "ip", "update-configuration-internet-proxy"));
            }

            // Inventory sits between hideable groups but is always added.
            modules.Add(AddMod(Res.ModTitleInventory, Res.ModTitleInventoryPlural, "Inventory", "Inventories", "i", "update-configuration-inventory"));

            // The mb, ofl, oo and o entries are checked separately; the string passed to Contains
            // matches the abbreviation the module itself carries.
            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("mb") != true)
            {
                modules.Add(AddMod(Res.ModTitleMessageBox, Res.ModTitleMessageBoxPlural, "MessageBox", "MessageBoxes", "mb", "update-configuration-message-box"));
            }

            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("ofl") != true)
            {
                modules.Add(AddMod(Res.ModTitleOfficeFileLocation, Res.ModTitleOfficeFileLocationPlural, "OfficeFileLocation", "OfficeFileLocations", "ofl", "update-configuration-office-file-location"));
            }

            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("oo") != true)
            {
                modules.Add(AddMod(Res.ModTitleOfficeOption, Res.ModTitleOfficeOptionPlural, "OfficeOption", "OfficeOptions", "oo", "update-configuration-office-option"));
            }

            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("o") != true)
            {
                modules.Add(AddMod(Res.ModTitleOutlook, Res.ModTitleOutlookPlural, "Outlook", "Outlooks", "o", "update-configuration-outlook"));
            }

            // Path, RdpClient, Shortcut and ThinApp cannot be hidden because no setting check
            // guards them.
            modules.Add(AddMod(Res.ModTitlePath, Res.ModTitlePathPlural, "Path", "Paths", "p", "update-configuration-path"));
			modules.Add(AddMod(Res.ModTitleRdpClient, Res.ModTitleRdpClientPlural, "RdpClient", "RdpClients", "rdp", "update-configuration-rdp-client"));
			modules.Add(AddMod(Res.ModTitleShortcut, Res.ModTitleShortcutPlural, "Shortcut", "Shortcuts", "s", "update-configuration-shortcut"));
			modules.Add(AddMod(Res.ModTitleThinApp, Res.ModTitleThinAppPlural, "ThinApp", "ThinApps", "ta", "update-configuration-thin-app"));

            // TimeSync is the last hideable module; the two entries after it are always added.
            if (_miscellaneousSettings.HiddenConfigurationModules?.Contains("ts") != true)
            {
                modules.Add(AddMod(Res.ModTitleTimeSync, Res.ModTitleTimeSyncPlural, "TimeSync", "TimeSyncs", "ts", "update-configuration-time-sync"));
            }

            modules.Add(AddMod(Res.ModTitleTriggerPoint, Res.ModTitleTriggerPointPlural, "TriggerPoint", "TriggerPoints", "tp", "update-configuration-trigger-point"));
			modules.Add(AddMod(Res.ModTitleWindowsOption, Res.ModTitleWindowsOptionPlural, "WindowsOption", "WindowsOptions", "wo", "update-configuration-windows-option"));

			return modules;
		}

		#endregion
	}
}
