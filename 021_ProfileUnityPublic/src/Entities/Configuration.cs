/*
 * Holds one configuration: scalar settings such as name, notes, logging, filters and FlexApp cache
 * options, plus one list per module type, and decides whether two configurations hold the same
 * content. Each module list is created empty on first read, so SameAs and other callers can walk
 * any list without a null check, while a setter may still store null, which the next read replaces
 * with a fresh empty list. SameAs compares scalars with == and every module list and the two
 * filter objects through SameAs helpers, stopping at the first mismatch. FilterId and LogFilterId
 * stay in step with their Filter objects: a read fills an empty id from the attached filter, and
 * setting the id to null detaches the filter.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using System.Collections.Generic;
namespace ProfileUnity.Public.Entities
{
    /// <summary>
    /// A ProuEntity whose content comparison and text form are supplied by the two overrides below;
    /// everything else is property state.
    /// </summary>
    public class Configuration : ProuEntity
    {
        #region Constructor
        /// <summary>
        /// Sets nothing, so every backing list field starts null and each list comes into being on
        /// its first property read.
        /// </summary>
        public Configuration()
        {
        }
        #endregion

        /// <summary>
        /// Gives content equality rather than reference equality: a type check, then an identity
        /// shortcut, then a field-by-field chain joined by &amp;&amp;, so the first differing
        /// member ends the walk and later lists are never read.
        /// </summary>
        public override bool SameAs(ProuEntity o)
        {
            // A null argument or any ProuEntity that is not a Configuration fails this pattern
            // match, so the method returns false instead of throwing.
            if (!(o is Configuration other))
            {
                return false;
            }

            // Comparing an instance with itself returns true at once and skips the long chain
            // below, which would otherwise touch every list getter.
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Reading each list property through its getter allocates an empty list on both this
            // and other when the field is null, so a comparison can change both objects' state;
            // two configurations with no modules therefore compare empty list against empty list.
            // Strings use ==, an ordinal, case-sensitive match in which null and "" differ: a new
            // Configuration has LogPath "" and so does not match one whose LogPath was set to
            // null. Filter and LogFilter go through the static ProuEntity.SameAs, since either
            // side may be null.
            return (AdministrativeTemplates.SameAs(other.AdministrativeTemplates) &&
            ApplicationLaunchers.SameAs(other.ApplicationLaunchers) &&
            ApplicationRestrictions.SameAs(other.ApplicationRestrictions) &&
            AppstreamApps.SameAs(other.AppstreamApps) &&
            FlexAppOnes.SameAs(other.FlexAppOnes) &&
            MsixApps.SameAs(other.MsixApps) &&
            AppVApps.SameAs(other.AppVApps) &&
            Comments == other.Comments &&
            CompressionType == other.CompressionType &&
            DesktopStartMenus.SameAs(other.DesktopStartMenus) &&
            DriveMappings.SameAs(other.DriveMappings) &&
            EnableFilter == other.EnableFilter &&
            EnableLogFilter == other.EnableLogFilter &&
            EnvironmentVariables.SameAs(other.EnvironmentVariables) &&
            FileAssociations.SameAs(other.FileAssociations) &&
            ProuEntity.SameAs(Filter, other.Filter) &&
            FlexAppDias.SameAs(other.FlexAppDias) &&
            FlexAppUias.SameAs(other.FlexAppUias) &&
            FolderRedirections.SameAs(other.FolderRedirections) &&
            GroupName == other.GroupName &&
            IniFiles.SameAs(other.IniFiles) &&
            InternetExplorers.SameAs(other.InternetExplorers) &&
            InternetProxies.SameAs(other.InternetProxies) &&
            Inventories.SameAs(other.Inventories) &&
            ProuEntity.SameAs(LogFilter, other.LogFilter) &&
            LogLevel == other.LogLevel &&
            LogPath == other.LogPath &&
            MapiProfiles.SameAs(other.MapiProfiles) &&
            MessageBoxes.SameAs(other.MessageBoxes) &&
            Name == other.Name &&
            Notes == other.Notes &&
            OfficeFileLocations.SameAs(other.OfficeFileLocations) &&
            OfficeOptions.SameAs(other.OfficeOptions) &&
            Outlooks.SameAs(other.Outlooks) &&
            OverrideDeploymentPath == other.OverrideDeploymentPath &&
            OverrideCloudCreds == other.OverrideCloudCreds &&
            Paths.SameAs(other.Paths) &&
            PortabilityRetention == other.PortabilityRetention &&
            FlexAppDiaAndPortabilitySecondaryPaths == other.FlexAppDiaAndPortabilitySecondaryPaths &&
            EnableCloaking == other.EnableCloaking &&
            ApplicationPreservationMode == other.ApplicationPreservationMode &&
            EnableFlexAppSystrayUtility == other.EnableFlexAppSystrayUtility &&
            EnableCacheThrottle == other.EnableCacheThrottle &&
            FlexappCacheThrottleFilterId == other.FlexappCacheThrottleFilterId &&
            FlexappCacheThrottleTarget == other.FlexappCacheThrottleTarget &&
            PortabilitySettings.SameAs(other.PortabilitySettings) &&
            PrinterInstalls.SameAs(other.PrinterInstalls) &&
            Printers.SameAs(other.Printers) &&
            PrivilegeElevations.SameAs(other.PrivilegeElevations) &&
            ProfileCleanups.SameAs(other.ProfileCleanups) &&
            RdpClients.SameAs(other.RdpClients) &&
            Registries.SameAs(other.Registries) &&
            RegistryRedirections.SameAs(other.RegistryRedirections) &&
            RequireGroupMembership == other.RequireGroupMembership &&
            Shortcuts.SameAs(other.Shortcuts) &&
            ThinApps.SameAs(other.ThinApps) &&
            TimeSyncs.SameAs(other.TimeSyncs) &&
            TriggerPoints.SameAs(other.TriggerPoints) &&
            UserDefinedAliases.SameAs(other.UserDefinedAliases) &&
            UserDefinedScripts.SameAs(other.UserDefinedScripts) &&
            VirtualDisks.SameAs(other.VirtualDisks) &&
            WindowsOptions.SameAs(other.WindowsOptions));
        }

        /// <summary>
        /// Appends the type name and Name to whatever the base returns; for Name "Sales" the tail
        /// is "Configuration:Sales", and a null Name leaves the tail as "Configuration:" because
        /// string concatenation treats null as empty.
        /// </summary>
        public override string ToString()
        {
            return base.ToString() + GetType().Name + ":" + Name;
        }

        /// <summary>
        /// Backing field for the lazily created list; it stays null until the getter first runs or
        /// a caller assigns a list.
        /// </summary>
        private IList<AdministrativeTemplate> _administrativeTemplates;
        public IList<AdministrativeTemplate> AdministrativeTemplates
        {
            get
            {
                // The ?? assignment creates the list only when the field is null and stores it, so
                // later reads return that same instance and items added through the property are
                // kept.
                return _administrativeTemplates ?? (_administrativeTemplates = new List<AdministrativeTemplate>());
            }
            set
            {
                // Stores the caller's list as given, null included; after a null assignment the
                // next read yields a new empty list, not the old contents.
                _administrativeTemplates = value;
            }
        }

        private IList<ApplicationLauncher> _applicationLaunchers;
        public IList<ApplicationLauncher> ApplicationLaunchers
        {
            // Same lazy pattern as AdministrativeTemplates: never returns null, and creates and
            // keeps an empty list on first read.
            get { return _applicationLaunchers ?? (_applicationLaunchers = new List<ApplicationLauncher>()); }
            set { _applicationLaunchers = value; }
        }

        private IList<ApplicationRestriction> _applicationRestrictions;
        public IList<ApplicationRestriction> ApplicationRestrictions
        {
            get { return _applicationRestrictions ?? (_applicationRestrictions = new List<ApplicationRestriction>()); }
            set { _applicationRestrictions = value; }
        }

        private IList<AppstreamApp> _appstreamApps;
        public IList<AppstreamApp> AppstreamApps
        {
            get { return _appstreamApps ?? (_appstreamApps = new List<AppstreamApp>()); }
            set { _appstreamApps = value; }
        }

        private IList<FlexAppOne> _flexAppOnes;
        public IList<FlexAppOne> FlexAppOnes
        {
            get { return _flexAppOnes ?? (_flexAppOnes = new List<FlexAppOne>()); }
            set { _flexAppOnes = value; }
        }


        private IList<AppVApp> _appvApps;
        public IList<AppVApp> AppVApps
        {
            get { return _appvApps ?? (_appvApps = new List<AppVApp>()); }
            set { _appvApps = value; }
        }

        /// <summary>
        /// Free text compared with == in SameAs, so a change in case or whitespace makes two
        /// configurations differ.
        /// </summary>
        [Searchable]
        public string Comments { get; set; }

        /// <summary>
        /// An enum compared by value in SameAs; a new instance holds the enum's default value,
        /// since nothing here assigns it.
        /// </summary>
        public CompressionType CompressionType { get; set; }

        private IList<DesktopStartMenu> _desktopStartMenus;
        public IList<DesktopStartMenu> DesktopStartMenus
        {
            get { return _desktopStartMenus ?? (_desktopStartMenus = new List<DesktopStartMenu>()); }
            set { _desktopStartMenus = value; }
        }

        private IList<DriveMapping> _driveMappings;
        public IList<DriveMapping> DriveMappings
        {
            get { return _driveMappings ?? (_driveMappings = new List<DriveMapping>()); }
            set { _driveMappings = value; }
        }

        /// <summary>
        /// Flags compared as plain booleans; nothing in this class ties EnableFilter to whether
        /// Filter or FilterId is set.
        /// </summary>
        public bool EnableFilter { get; set; }
        public bool EnableLogFilter { get; set; }

        private IList<EnvironmentVariable> _environmentVariables;
        public IList<EnvironmentVariable> EnvironmentVariables
        {
            get { return _environmentVariables ?? (_environmentVariables = new List<EnvironmentVariable>()); }
            set { _environmentVariables = value; }
        }

        private IList<FileAssociation> _fileAssociations;
        public IList<FileAssociation> FileAssociations
        {
            get { return _fileAssociations ?? (_fileAssociations = new List<FileAssociation>()); }
            set { _fileAssociations = value; }
        }

        /// <summary>
        /// The filter object itself; SameAs compares this object through ProuEntity.SameAs, and
        /// FilterId below mirrors its Id.
        /// </summary>
        public Filter Filter { get; set; }
        private string _filterId;
        public string FilterId
        {
            // When the cached id is empty by IsEmpty and a Filter is attached, the getter copies
            // Filter.Id into the cache and returns it. Example: Filter.Id "abc" and _filterId null
            // gives "abc" and stores it; if Filter is later replaced by one with Id "xyz", the
            // cached "abc" is still returned because the cache is no longer empty.
            get { return _filterId.IsEmpty() && Filter != null ? _filterId = Filter.Id : _filterId; }
            set
            {
                // Only null detaches the Filter; assigning "" keeps the Filter attached, and since
                // the cache is then empty, the next read refills it from Filter.Id.
                if (value == null)
                {
                    Filter = null;
                }
                _filterId = value;
            }
        }

        /// <summary>
        /// Lazy list like the others; SameAs compares it through the list SameAs helper.
        /// </summary>
        private IList<FlexAppDia> _flexAppDias;
        public IList<FlexAppDia> FlexAppDias
        {
            get { return _flexAppDias ?? (_flexAppDias = new List<FlexAppDia>()); }
            set { _flexAppDias = value; }
        }

        private IList<FlexAppUia> _flexAppUias;
        public IList<FlexAppUia> FlexAppUias
        {
            get { return _flexAppUias ?? (_flexAppUias = new List<FlexAppUia>()); }
            set { _flexAppUias = value; }
        }

        private IList<FolderRedirection> _folderRedirections;
        public IList<FolderRedirection> FolderRedirections
        {
            get { return _folderRedirections ?? (_folderRedirections = new List<FolderRedirection>()); }
            set { _folderRedirections = value; }
        }

        /// <summary>
        /// Plain string compared with == in SameAs; this class sets no link between it and
        /// RequireGroupMembership.
        /// </summary>
        public string GroupName { get; set; }

        private IList<IniFile> _iniFiles;
        public IList<IniFile> IniFiles
        {
            get { return _iniFiles ?? (_iniFiles = new List<IniFile>()); }
            set { _iniFiles = value; }
        }

        private IList<InternetExplorer> _internetExplorers;
        public IList<InternetExplorer> InternetExplorers
        {
            get { return _internetExplorers ?? (_internetExplorers = new List<InternetExplorer>()); }
            set { _internetExplorers = value; }
        }

        private IList<InternetProxy> _internetProxies;
        public IList<InternetProxy> InternetProxies
        {
            get { return _internetProxies ?? (_internetProxies = new List<InternetProxy>()); }
            set { _internetProxies = value; }
        }

        private IList<Inventory> _inventories;
        public IList<Inventory> Inventories
        {
            get { return _inventories ?? (_inventories = new List<Inventory>()); }
            set { _inventories = value; }
        }

        /// <summary>
        /// Second filter slot with the same id pairing as Filter; SameAs compares this object, not
        /// LogFilterId.
        /// </summary>
        public Filter LogFilter { get; set; }
        private string _logFilterId;
        public string LogFilterId
        {
            // Same rule as FilterId: an empty cached id is filled from LogFilter.Id, and a
            // non-empty one is returned unchanged even if LogFilter has since been replaced.
            get { return _logFilterId.IsEmpty() && LogFilter != null ? _logFilterId = LogFilter.Id : _logFilterId; }
            set
            {
                // Setting null clears both the id and LogFilter; any other value, "" included,
                // leaves LogFilter in place.
                if (value == null)
                {
                    LogFilter = null;
                }
                _logFilterId = value;
            }
        }

        /// <summary>
        /// Initialised to FATAL, so a configuration that never sets a level still carries one, and
        /// SameAs compares it by enum value.
        /// </summary>
        public ConfigurationLogLevelType LogLevel { get; set; } = ConfigurationLogLevelType.FATAL;

        /// <summary>
        /// Starts as "" rather than null, which matters to the == comparison in SameAs against
        /// instances whose path was set to null.
        /// </summary>
        public string LogPath { get; set; } = "";

        private IList<MapiProfile> _mapiProfiles;
        public IList<MapiProfile> MapiProfiles
        {
            get { return _mapiProfiles ?? (_mapiProfiles = new List<MapiProfile>()); }
            set { _mapiProfiles = value; }
        }

        private IList<MessageBox> _messageBoxes;
        public IList<MessageBox> MessageBoxes
        {
            get { return _messageBoxes ?? (_messageBoxes = new List<MessageBox>()); }
            set { _messageBoxes = value; }
        }

        private IList<MsixApp> _msixApps;
        public IList<MsixApp> MsixApps
        {
            get { return _msixApps ?? (_msixApps = new List<MsixApp>()); }
            set { _msixApps = value; }
        }

        [Searchable]
        public string Name { get; set; }

        [Searchable]
        public string Notes { get; set; }

        private IList<OfficeFileLocation> _officeFileLocations;
        public IList<OfficeFileLocation> OfficeFileLocations
        {
            get { return _officeFileLocations ?? (_officeFileLocations = new List<OfficeFileLocation>()); }
            set { _officeFileLocations = value; }
        }

        private IList<OfficeOption> _officeOptions;
        public IList<OfficeOption> OfficeOptions
        {
            get { return _officeOptions ?? (_officeOptions = new List<OfficeOption>()); }
            set { _officeOptions = value; }
        }

        private IList<Outlook> _outlooks;
        public IList<Outlook> Outlooks
        {
            get { return _outlooks ?? (_outlooks = new List<Outlook>()); }
            set { _outlooks = value; }
        }

        /// <summary>
        /// Compared as a plain string in SameAs; null and "" count as different values.
        /// </summary>
        public string OverrideDeploymentPath { get; set; }

        public string OverrideCloudCreds { get; set; }

        /// <summary>
        /// Element type is written with its Modules prefix; the list follows the same lazy pattern
        /// as the others.
        /// </summary>
        private IList<Modules.Path> _paths;
        public IList<Modules.Path> Paths
        {
            get { return _paths ?? (_paths = new List<Modules.Path>()); }
            set { _paths = value; }
        }

        /// <summary>
        /// Integer compared by value in SameAs; its default is 0 when never set.
        /// </summary>
        public int PortabilityRetention { get; set; }

        public string FlexAppDiaAndPortabilitySecondaryPaths { get; set; }

        public bool EnableCloaking { get; set; }
        public bool ApplicationPreservationMode { get; set; }
        public bool EnableFlexAppSystrayUtility { get; set; }

        public bool EnableCacheThrottle { get; set; }

        /// <summary>
        /// Plain auto-property with no syncing: unlike FilterId it is not filled from
        /// FlexappCacheThrottleFilter, and SameAs compares this id string rather than the filter
        /// object.
        /// </summary>
        public string FlexappCacheThrottleFilterId { get; set; }

        /// <summary>
        /// Stored independently of FlexappCacheThrottleFilterId; SameAs does not read this
        /// property.
        /// </summary>
        public Filter FlexappCacheThrottleFilter { get; set; }

        /// <summary>
        /// Nullable, so == in SameAs treats two nulls as equal and null against any number, 0
        /// included, as unequal.
        /// </summary>
        public decimal? FlexappCacheThrottleTarget { get; set; }

        private IList<PortabilitySetting> _portabilitySettings;
        public IList<PortabilitySetting> PortabilitySettings
        {
            get { return _portabilitySettings ?? (_portabilitySettings = new List<PortabilitySetting>()); }
            set { _portabilitySettings = value; }
        }

        /// <summary>
        /// Printers and PrinterInstalls are separate lists, each created lazily and compared on its
        /// own in SameAs.
        /// </summary>
        private IList<Printer> _printers;
        public IList<Printer> Printers
        {
            get { return _printers ?? (_printers = new List<Printer>()); }
            set { _printers = value; }
        }

        private IList<PrinterInstall> _printerInstalls;
        public IList<PrinterInstall> PrinterInstalls
        {
            get { return _printerInstalls ?? (_printerInstalls = new List<PrinterInstall>()); }
            set { _printerInstalls = value; }
        }

        private IList<PrivilegeElevation> _privilegeElevations;
        public IList<PrivilegeElevation> PrivilegeElevations
        {
            get { return _privilegeElevations ?? (_privilegeElevations = new List<PrivilegeElevation>()); }
            set { _privilegeElevations = value; }
        }

        private IList<ProfileCleanup> _profileCleanups;
        public IList<ProfileCleanup> ProfileCleanups
        {
            get { return _profileCleanups ?? (_profileCleanups = new List<ProfileCleanup>()); }
            set { _profileCleanups = value; }
        }

        private IList<RdpClient> _rdpClients;
        public IList<RdpClient> RdpClients
        {
            get { return _rdpClients ?? (_rdpClients = new List<RdpClient>()); }
            set { _rdpClients = value; }
        }

        private IList<Registry> _registries;
        public IList<Registry> Registries
        {
            get { return _registries ?? (_registries = new List<Registry>()); }
            set { _registries = value; }
        }


        private IList<RegistryRedirection> _registryRedirections;
        public IList<RegistryRedirection> RegistryRedirections
        {
            get { return _registryRedirections ?? (_registryRedirections = new List<RegistryRedirection>()); }
            set { _registryRedirections = value; }
        }


        /// <summary>
        /// Boolean compared by value in SameAs, independent of GroupName here.
        /// </summary>
        public bool RequireGroupMembership { get; set; }

        private IList<Shortcut> _shortcuts;
        public IList<Shortcut> Shortcuts
        {
            get { return _shortcuts ?? (_shortcuts = new List<Shortcut>()); }
            set { _shortcuts = value; }
        }

        /// <summary>
        /// Backing field for ThinApps; same lazy creation rule as every other module list.
        /// </summary>
        private IList<ThinApp> _thinApps;

        public IList<ThinApp> ThinApps
        {
            get { return _thinApps ?? (_thinApps = new List<ThinApp>()); }
            set { _thinApps = value; }
        }

        private IList<TimeSync> _timeSyncs;
        public IList<TimeSync> TimeSyncs
        {
            get { return _timeSyncs ?? (_timeSyncs = new List<TimeSync>()); }
            set { _timeSyncs = value; }
        }

        /// <summary>
        /// Lazy list compared in SameAs like the rest; its element type is not inspected in this
        /// class.
        /// </summary>
        private IList<TriggerPoint> _triggerPoints;
        public IList<TriggerPoint> TriggerPoints
        {
            get { return _triggerPoints ?? (_triggerPoints = new List<TriggerPoint>()); }
            set { _triggerPoints = value; }
        }

        private IList<UserDefinedAlias> _userDefinedAliases;
        public IList<UserDefinedAlias> UserDefinedAliases
        {
            get { return _userDefinedAliases ?? (_userDefinedAliases = new List<UserDefinedAlias>()); }
            set { _userDefinedAliases = value; }
        }

        private IList<UserDefinedScript> _userDefinedScripts;
        public IList<UserDefinedScript> UserDefinedScripts
        {
            get { return _userDefinedScripts ?? (_userDefinedScripts = new List<UserDefinedScript>()); }
            set { _userDefinedScripts = value; }
        }

        private IList<VirtualDisk> _virtualDisks;
        public IList<VirtualDisk> VirtualDisks
        {
            get { return _virtualDisks ?? (_virtualDisks = new List<VirtualDisk>()); }
            set { _virtualDisks = value; }
        }

        /// <summary>
        /// Final module list and the last member compared in the SameAs chain, so it is read only
        /// when every earlier member matched.
        /// </summary>
        private IList<WindowsOption> _windowsOptions;
        public IList<WindowsOption> WindowsOptions
        {
            // Same ?? pattern: the first read creates and stores an empty list, and later reads
            // return that instance.
            get { return _windowsOptions ?? (_windowsOptions = new List<WindowsOption>()); }
            set { _windowsOptions = value; }
        }

    }
}
