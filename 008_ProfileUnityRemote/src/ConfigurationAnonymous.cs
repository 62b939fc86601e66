/*
 * Reduces a configuration to a flat snapshot: its Disabled flag plus one integer per item
 * collection, giving how many entries that collection holds, while none of the entries themselves
 * are copied. Every value is read once in the constructor and exposed through a property with a
 * private setter. The object therefore does not change after it is built and does not follow later
 * edits to the source configuration.
 */
namespace ProfileUnity.Remote
{
    internal class ConfigurationAnonymous
    {
        /// <summary>
        /// Reads each collection's Count directly with no null checks, so a null configuration or
        /// any null collection on it makes construction throw a NullReferenceException. Example: a
        /// configuration holding three drive mappings and no printers yields DriveMappingCount 3
        /// and PrinterCount 0.
        /// </summary>
        public ConfigurationAnonymous( Public.Entities.Configuration configuration )
        {
            // Copied as is; the counts below are recorded whether or not the configuration is
            // disabled.
            this.Disabled = configuration.Disabled;
            // Each line pairs one collection with its property. A new collection type needs both a
            // property and a line here, or its property silently stays at its initial value of 0.
            this.DesktopStartMenuCount = configuration.DesktopStartMenus.Count;
            this.ApplicationRestrictionCount = configuration.ApplicationRestrictions.Count;
            this.PrivilegeElevationCount = configuration.PrivilegeElevations.Count;
            this.AppstreamAppCount = configuration.AppstreamApps.Count;
            this.AppVAppCount = configuration.AppVApps.Count;
            this.FlexAppOneCount = configuration.FlexAppOnes.Count;
            this.MsixAppCount = configuration.MsixApps.Count;
            this.FlexAppUiaCount = configuration.FlexAppUias.Count;
            this.FlexAppDiaCount = configuration.FlexAppDias.Count;
            this.VirtualDiskCount = configuration.VirtualDisks.Count;
            this.PortabilitySettingCount = configuration.PortabilitySettings.Count;
            this.ProfileCleanupCount = configuration.ProfileCleanups.Count;
            this.UserDefinedAliasCount = configuration.UserDefinedAliases.Count;
            this.UserDefinedScriptCount = configuration.UserDefinedScripts.Count;
            this.ApplicationLauncherCount = configuration.ApplicationLaunchers.Count;
            this.DriveMappingCount = configuration.DriveMappings.Count;
            this.EnvironmentVariableCount = configuration.EnvironmentVariables.Count;
            this.FolderRedirectionCount = configuration.FolderRedirections.Count;
            this.IniFileCount = configuration.IniFiles.Count;
            this.InternetExplorerCount = configuration.InternetExplorers.Count;
            this.InternetProxyCount = configuration.InternetProxies.Count;
            this.InventoryCount = configuration.Inventories.Count;
            this.MapiProfileCount = configuration.MapiProfiles.Count;
            this.MessageBoxCount = configuration.MessageBoxes.Count;
            this.OfficeFileLocationCount = configuration.OfficeFileLocations.Count;
            this.OfficeOptionCount = configuration.OfficeOptions.Count;
            this.OutlookCount = configuration.Outlooks.Count;
            this.PathCount = configuration.Paths.Count;
            this.PrinterCount = configuration.Printers.Count;
            this.PrinterInstallCount = configuration.PrinterInstalls.Count;
            this.RdpClientCount = configuration.RdpClients.Count;
            this.RegistryCount = configuration.Registries.Count;
            this.RegistryRedirectionCount = configuration.RegistryRedirections.Count;
            this.ShortcutCount = configuration.Shortcuts.Count;
            this.ThinAppCount = configuration.ThinApps.Count;
            this.TimeSyncCount = configuration.TimeSyncs.Count;
            this.TriggerPointCount = configuration.TriggerPoints.Count;
            this.WindowsOptionCount = configuration.WindowsOptions.Count;
        }

        /// <summary>
        /// The only constructor assigns all of these properties, and initializers run before the
        /// constructor body, so these defaults are always overwritten and never seen by callers.
        /// </summary>
        public bool Disabled { get; private set; } = false;
        public int DesktopStartMenuCount { get; private set; } = 0;
        public int ApplicationRestrictionCount { get; private set; } = 0;
        public int PrivilegeElevationCount { get; private set; } = 0;
        public int AppstreamAppCount { get; private set; } = 0;
        /// <summary>
        /// This property is declared before AppVAppCount but assigned after it in the constructor;
        /// each assignment is independent, so the order has no effect.
        /// </summary>
        public int MsixAppCount { get; private set; } = 0;
        public int AppVAppCount { get; private set; } = 0;
        public int FlexAppOneCount { get; private set; } = 0;
        public int FlexAppUiaCount { get; private set; } = 0;
        public int FlexAppDiaCount { get; private set; } = 0;
        public int VirtualDiskCount { get; private set; } = 0;
        public int PortabilitySettingCount { get; private set; } = 0;
        public int ProfileCleanupCount { get; private set; } = 0;
        public int UserDefinedAliasCount { get; private set; } = 0;
        public int UserDefinedScriptCount { get; private set; } = 0;
        public int ApplicationLauncherCount { get; private set; } = 0;
        public int DriveMappingCount { get; private set; } = 0;
        public int EnvironmentVariableCount { get; private set; } = 0;
        public int FolderRedirectionCount { get; private set; } = 0;
        public int IniFileCount { get; private set; } = 0;
        public int InternetExplorerCount { get; private set; } = 0;
        public int InternetProxyCount { get; private set; } = 0;
        public int InventoryCount { get; private set; } = 0;
        public int MapiProfileCount { get; private set; } = 0;
        public int MessageBoxCount { get; private set; } = 0;
        public int OfficeFileLocationCount { get; private set; } = 0;
        public int OfficeOptionCount { get; private set; } = 0;
        public int OutlookCount { get; private set; } = 0;
        public int PathCount { get; private set; } = 0;
        public int PrinterCount { get; private set; } = 0;
        public int PrinterInstallCount { get; private set; } = 0;
        public int RdpClientCount { get; private set; } = 0;
        public int RegistryCount { get; private set; } = 0;
        public int RegistryRedirectionCount { get; private set; } = 0;
        public int ShortcutCount { get; private set; } = 0;
        public int ThinAppCount { get; private set; } = 0;
        public int TimeSyncCount { get; private set; } = 0;
        public int TriggerPointCount { get; private set; } = 0;
        public int WindowsOptionCount { get; private set; } = 0;
    }
}
