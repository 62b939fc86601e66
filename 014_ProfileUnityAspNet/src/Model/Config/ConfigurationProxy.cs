/*
 * Wraps a configuration entity for the web layer. Scalar settings pass straight through, and each
 * item collection becomes a list of per-item proxy objects. The scalar getters read the entity on
 * every call. Each list getter builds its list on first access, stores it in a private field and
 * returns that same instance afterwards. A collection that is null on the entity becomes an empty
 * list rather than null, so callers can enumerate any list property without a null check. The
 * lists are new List objects, so adding to or removing from them leaves the entity's own
 * collections unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Passes the same entity to EntityProxy, so whatever the base exposes and what this class
    /// exposes describe one object.
    /// </summary>
    internal class ConfigurationProxy : EntityProxy
    {
        #region Constructor

        /// <summary>
        /// Keeps a typed reference beside the one given to the base, because the getters here need
        /// members of Configuration. This constructor makes no null check of its own, and every
        /// getter dereferences the field.
        /// </summary>
        public ConfigurationProxy(Public.Entities.Configuration configuration) : base(configuration)
        {
            this._configuration = configuration;
        }

        #endregion
        #region Fields

        /// <summary>
        /// Readonly, so the wrapped entity cannot be replaced after construction, and every cached
        /// list below is always derived from this one object.
        /// </summary>
        private readonly Public.Entities.Configuration _configuration;
        /// <summary>
        /// Each list field starts as null and stays null until its property is first read. Null is
        /// the only signal to build, so an empty list, once built, is kept and never rebuilt.
        /// </summary>
        private List<AdministrativeTemplateProxy> _administrativeTemplateProxies;
        private List<ApplicationLauncherProxy> _applicationLauncherProxies;
        private List<ApplicationRestrictionProxy> _applicationRestrictionProxies;
        private List<AppstreamAppProxy> _appstreamAppProxies;
        private List<FlexAppOneProxy> _flexAppOneProxies;
        private List<MsixAppProxy> _msixAppProxies;
        private List<AppVAppProxy> _appvAppProxies;
        private List<DesktopStartMenuProxy> _desktopStartMenuProxies;
        private List<DriveMappingProxy> _driveMappingProxies;
        private List<EnvironmentVariableProxy> _environmentVariableProxies;
        private List<FileAssociationProxy> _fileAssociationProxies;
        private List<FlexAppDiaProxy> _flexAppDiaProxies;
        private List<FlexAppUiaProxy> _flexAppUiaProxies;
        private List<FolderRedirectionProxy> _folderRedirectionProxies;
        private List<IniFileProxy> _iniFileProxies;
        private List<InternetExplorerProxy> _internetExplorerProxies;
        private List<InternetProxyProxy> _internetProxyProxies;
        private List<InventoryProxy> _inventoryProxies;
        private List<MapiProfileProxy> _mapiProfileProxies;
        private List<MessageBoxProxy> _messageBoxProxies;
        private List<OfficeFileLocationProxy> _officeFileLocationProxies;
        private List<OfficeOptionProxy> _officeOptionProxies;
        private List<OutlookProxy> _outlookProxies;
        private List<PathProxy> _pathProxies;
        private List<PortabilitySettingProxy> _portabilitySettingProxies;
        private List<PrinterProxy> _printerProxies;
        private List<PrinterInstallProxy> _printerInstallProxies;
        private List<PrivilegeElevationProxy> _privilegeElevationProxies;
        private List<ProfileCleanupProxy> _profileCleanupProxies;
        private List<RdpClientProxy> _rdpClientProxies;
        private List<RegistryProxy> _registryProxies;
        private List<RegistryRedirectionProxy> _registryRedirectionProxies;
        private List<ShortcutProxy> _shortcutProxies;
        private List<ThinAppProxy> _thinAppProxies;
        private List<TimeSyncProxy> _timeSyncProxies;
        private List<TriggerPointProxy> _triggerPointProxies;
        private List<UserDefinedAliasProxy> _userDefinedAliasProxies;
        private List<UserDefinedScriptProxy> _userDefinedScriptProxies;
        private List<VirtualDiskProxy> _virtualDiskProxies;
        private List<WindowsOptionProxy> _windowsOptionProxies;
        #endregion

        #region Properties

        public List<AdministrativeTemplateProxy> AdministrativeTemplates
        {
            get
            {
                // Null means not built yet; once this block runs the field is never reset. For
                // example, if the first read sees 2 templates and the entity later gains a third,
                // this getter still returns the cached list of 2.
                if (_administrativeTemplateProxies == null)
                {
                    _administrativeTemplateProxies = new List<AdministrativeTemplateProxy>();
                    if (_configuration.AdministrativeTemplates != null)
                    {
                        // Select is deferred, so ToArray runs the constructor once per template in
                        // the source's enumeration order, and AddRange copies the results into the
                        // cached list. Two reads return the same proxy instances, not fresh ones.
                        _administrativeTemplateProxies.AddRange(_configuration.AdministrativeTemplates.Select(x => new AdministrativeTemplateProxy(x)).ToArray());
                    }
                }
                return _administrativeTemplateProxies;
            }
        }

        /// <summary>
        /// Same build-once pattern. With 3 launchers on the entity, the first read yields a list of
        /// Count 3, and every later read returns that same list.
        /// </summary>
        public List<ApplicationLauncherProxy> ApplicationLaunchers
        {
            get
            {
                if (_applicationLauncherProxies == null)
                {
                    _applicationLauncherProxies = new List<ApplicationLauncherProxy>();
                    // Only the collection itself is tested for null; each element is handed to the
                    // ApplicationLauncherProxy constructor as it is, with no per-item check in
                    // this getter.
                    if (_configuration.ApplicationLaunchers != null)
                    {
                        _applicationLauncherProxies.AddRange(_configuration.ApplicationLaunchers.Select(x => new ApplicationLauncherProxy(x)).ToArray());
                    }
                }
                return _applicationLauncherProxies;
            }
        }

        /// <summary>
        /// One ApplicationRestrictionProxy per restriction entry; the list is not filtered or
        /// sorted here, so its order follows the entity's collection.
        /// </summary>
        public List<ApplicationRestrictionProxy> ApplicationRestrictions
        {
            get
            {
                if (_applicationRestrictionProxies == null)
                {
                    _applicationRestrictionProxies = new List<ApplicationRestrictionProxy>();
                    if (_configuration.ApplicationRestrictions != null)
                    {
                        _applicationRestrictionProxies.AddRange(_configuration.ApplicationRestrictions.Select(x => new ApplicationRestrictionProxy(x)).ToArray());
                    }
                }
                return _applicationRestrictionProxies;
            }
        }

        /// <summary>
        /// The getter returns the cached field itself, so a caller that clears or edits this list
        /// changes what every later reader of this proxy sees.
        /// </summary>
        public List<AppstreamAppProxy> AppstreamApps
        {
            get
            {
                if (_appstreamAppProxies == null)
                {
                    _appstreamAppProxies = new List<AppstreamAppProxy>();
                    if (_configuration.AppstreamApps != null)
                    {
                        _appstreamAppProxies.AddRange(_configuration.AppstreamApps.Select(x => new AppstreamAppProxy(x)).ToArray());
                    }
                }
                return _appstreamAppProxies;
            }
        }

        public List<FlexAppOneProxy> FlexAppOnes
        {
            get
            {
                if (_flexAppOneProxies == null)
                {
                    _flexAppOneProxies = new List<FlexAppOneProxy>();
                    // A non-null but empty collection passes this check and leaves the list empty,
                    // which is the same result a null collection gives, so callers cannot tell the
                    // two apart.
                    if (_configuration.FlexAppOnes != null)
                    {
                        _flexAppOneProxies.AddRange(_configuration.FlexAppOnes.Select(x => new FlexAppOneProxy(x)).ToArray());
                    }
                }
                return _flexAppOneProxies;
            }
        }
        
        /// <summary>
        /// Entries map to MsixAppProxy objects one to one; if the same entry object appears twice
        /// in the source, the list holds two separate proxies for it.
        /// </summary>
        public List<MsixAppProxy> MsixApps
        {
            get
            {
                if (_msixAppProxies == null)
                {
                    _msixAppProxies = new List<MsixAppProxy>();
                    if (_configuration.MsixApps != null)
                    {
                        _msixAppProxies.AddRange(_configuration.MsixApps.Select(x => new MsixAppProxy(x)).ToArray());
                    }
                }
                return _msixAppProxies;
            }
        }

        public List<AppVAppProxy> AppVApps
        {
            get
            {
                if (_appvAppProxies == null)
                {
                    // The field is assigned before the null test, so even when the entity has no
                    // AppVApps the field becomes non-null and the entity is not consulted again
                    // through this getter.
                    _appvAppProxies = new List<AppVAppProxy>();
                    if (_configuration.AppVApps != null)
                    {
                        _appvAppProxies.AddRange(_configuration.AppVApps.Select(x => new AppVAppProxy(x)).ToArray());
                    }
                }
                return _appvAppProxies;
            }
        }

        /// <summary>
        /// Unlike the list properties, this getter caches nothing and re-reads the entity each
        /// time, so it reflects later changes; a null value is returned as null.
        /// </summary>
        public string Comments
        {
            get { return _configuration.Comments; }
        }

        /// <summary>
        /// The entity's enum value is returned unchanged; no mapping or default is applied here.
        /// </summary>
        public CompressionType CompressionType
        {
            get { return _configuration.CompressionType; }
        }

        public List<DesktopStartMenuProxy> DesktopStartMenus
        {
            get
            {
                if (_desktopStartMenuProxies == null)
                {
                    _desktopStartMenuProxies = new List<DesktopStartMenuProxy>();
                    if (_configuration.DesktopStartMenus != null)
                    {
                        // Example: an entity with three desktop or start menu entries gives a list
                        // of Count 3 whose order matches the entity's enumeration order.
                        _desktopStartMenuProxies.AddRange(_configuration.DesktopStartMenus.Select(x => new DesktopStartMenuProxy(x)).ToArray());
                    }
                }
                return _desktopStartMenuProxies;
            }
        }

        /// <summary>
        /// Proxies a caller adds to this list live only in the cached list and do not reach the
        /// entity's DriveMappings collection.
        /// </summary>
        public List<DriveMappingProxy> DriveMappings
        {
            get
            {
                if (_driveMappingProxies == null)
                {
                    _driveMappingProxies = new List<DriveMappingProxy>();
                    if (_configuration.DriveMappings != null)
                    {
                        _driveMappingProxies.AddRange(_configuration.DriveMappings.Select(x => new DriveMappingProxy(x)).ToArray());
                    }
                }
                return _driveMappingProxies;
            }
        }

        /// <summary>
        /// A read-through flag evaluated on every call; this class does not link it to FilterId,
        /// which is exposed separately below.
        /// </summary>
        public bool EnableFilter
        {
            get { return _configuration.EnableFilter; }
        }

        /// <summary>
        /// Evaluated fresh on each read, like EnableFilter; its relation to LogFilterId is not
        /// enforced by this class.
        /// </summary>
        public bool EnableLogFilter
        {
            get { return _configuration.EnableLogFilter; }
        }

        public List<EnvironmentVariableProxy> EnvironmentVariables
        {
            get
            {
                if (_environmentVariableProxies == null)
                {
                    // Creating the empty list first means a null source still ends with a usable,
                    // cached, empty list rather than a null property value.
                    _environmentVariableProxies = new List<EnvironmentVariableProxy>();
                    if (_configuration.EnvironmentVariables != null)
                    {
                        _environmentVariableProxies.AddRange(_configuration.EnvironmentVariables.Select(x => new EnvironmentVariableProxy(x)).ToArray());
                    }
                }
                return _environmentVariableProxies;
            }
        }

        public List<FileAssociationProxy> FileAssociations
        {
            get
            {
                if (_fileAssociationProxies == null)
                {
                    // Built once from the entity's FileAssociations; later additions to that
                    // collection on the entity are not seen after this first read.
                    _fileAssociationProxies = new List<FileAssociationProxy>();
                    if (_configuration.FileAssociations != null)
                    {
                        _fileAssociationProxies.AddRange(_configuration.FileAssociations.Select(x => new FileAssociationProxy(x)).ToArray());
                    }
                }
                return _fileAssociationProxies;
            }
        }

        public string FilterId
        {
            // Returned as stored, null included; no lookup or validation of the referenced filter
            // happens here.
            get { return _configuration.FilterId; }
        }

        /// <summary>
        /// FlexAppDias has its own backing field and is built independently; reading it does not
        /// build FlexAppUias, and the reverse holds too.
        /// </summary>
        public List<FlexAppDiaProxy> FlexAppDias
        {
            get
            {
                if (_flexAppDiaProxies == null)
                {
                    _flexAppDiaProxies = new List<FlexAppDiaProxy>();
                    if (_configuration.FlexAppDias != null)
                    {
                        _flexAppDiaProxies.AddRange(_configuration.FlexAppDias.Select(x => new FlexAppDiaProxy(x)).ToArray());
                    }
                }
                return _flexAppDiaProxies;
            }
        }

        public List<FlexAppUiaProxy> FlexAppUias
        {
            get
            {
                if (_flexAppUiaProxies == null)
                {
                    // Mirrors FlexAppDias with a different proxy type; each of the two lists is
                    // cached on its own.
                    _flexAppUiaProxies = new List<FlexAppUiaProxy>();
                    if (_configuration.FlexAppUias != null)
                    {
                        _flexAppUiaProxies.AddRange(_configuration.FlexAppUias.Select(x => new FlexAppUiaProxy(x)).ToArray());
                    }
                }
                return _flexAppUiaProxies;
            }
        }

        public List<FolderRedirectionProxy> FolderRedirections
        {
            get
            {
                // The per-item proxies are created inside ToArray, so any exception a
                // FolderRedirectionProxy constructor throws escapes after the field is already
                // set, leaving a cached empty list.
                if (_folderRedirectionProxies == null)
                {
                    _folderRedirectionProxies = new List<FolderRedirectionProxy>();
                    if (_configuration.FolderRedirections != null)
                    {
                        _folderRedirectionProxies.AddRange(_configuration.FolderRedirections.Select(x => new FolderRedirectionProxy(x)).ToArray());
                    }
                }
                return _folderRedirectionProxies;
            }
        }

        public string GroupName
        {
            // Pass-through string. This class does not combine it with RequireGroupMembership; any
            // rule joining the two lives elsewhere.
            get { return _configuration.GroupName; }
        }

        public List<IniFileProxy> IniFiles
        {
            get
            {
                if (_iniFileProxies == null)
                {
                    _iniFileProxies = new List<IniFileProxy>();
                    if (_configuration.IniFiles != null)
                    {
                        // One IniFileProxy per INI file entry, created only when this property is
                        // first read; proxies that are never read cost nothing.
                        _iniFileProxies.AddRange(_configuration.IniFiles.Select(x => new IniFileProxy(x)).ToArray());
                    }
                }
                return _iniFileProxies;
            }
        }

        public List<InternetExplorerProxy> InternetExplorers
        {
            get
            {
                if (_internetExplorerProxies == null)
                {
                    _internetExplorerProxies = new List<InternetExplorerProxy>();
                    if (_configuration.InternetExplorers != null)
                    {
                        // The projection is materialised with ToArray before AddRange, so the
                        // Select lambda runs exactly once per entry.
                        _internetExplorerProxies.AddRange(_configuration.InternetExplorers.Select(x => new InternetExplorerProxy(x)).ToArray());
                    }
                }
                return _internetExplorerProxies;
            }
        }

        /// <summary>
        /// Exposes the entity's InternetProxies entries wrapped as InternetProxyProxy objects, one
        /// wrapper per entry, cached after the first read.
        /// </summary>
        public List<InternetProxyProxy> InternetProxies
        {
            get
            {
                if (_internetProxyProxies == null)
                {
                    _internetProxyProxies = new List<InternetProxyProxy>();
                    if (_configuration.InternetProxies != null)
                    {
                        _internetProxyProxies.AddRange(_configuration.InternetProxies.Select(x => new InternetProxyProxy(x)).ToArray());
                    }
                }
                return _internetProxyProxies;
            }
        }

        public List<InventoryProxy> Inventories
        {
            get
            {
                if (_inventoryProxies == null)
                {
                    _inventoryProxies = new List<InventoryProxy>();
                    // A null Inventories collection yields Count 0, not an exception, because only
                    // the non-null branch enumerates the source.
                    if (_configuration.Inventories != null)
                    {
                        _inventoryProxies.AddRange(_configuration.Inventories.Select(x => new InventoryProxy(x)).ToArray());
                    }
                }
                return _inventoryProxies;
            }
        }

        public string LogFilterId
        {
            // Returned as stored; pairs by name with EnableLogFilter, but no check here ties the
            // two together.
            get { return _configuration.LogFilterId; }
        }

        public ConfigurationLogLevelType LogLevel
        {
            // The entity's log level enum value is passed through unchanged on every read.
            get { return _configuration.LogLevel; }
        }

        public string LogPath
        {
            // Raw path string from the entity; no normalisation, existence check or default is
            // applied here.
            get { return _configuration.LogPath; }
        }

        public List<MapiProfileProxy> MapiProfiles
        {
            get
            {
                if (_mapiProfileProxies == null)
                {
                    _mapiProfileProxies = new List<MapiProfileProxy>();
                    if (_configuration.MapiProfiles != null)
                    {
                        // Example: with two MAPI profiles on the entity, the first read creates
                        // two MapiProfileProxy objects, and later reads reuse them.
                        _mapiProfileProxies.AddRange(_configuration.MapiProfiles.Select(x => new MapiProfileProxy(x)).ToArray());
                    }
                }
                return _mapiProfileProxies;
            }
        }

        public List<MessageBoxProxy> MessageBoxes
        {
            get
            {
                if (_messageBoxProxies == null)
                {
                    _messageBoxProxies = new List<MessageBoxProxy>();
                    if (_configuration.MessageBoxes != null)
                    {
                        // Message box entries are wrapped in source order; the cached list is the
                        // one callers receive and may change.
                        _messageBoxProxies.AddRange(_configuration.MessageBoxes.Select(x => new MessageBoxProxy(x)).ToArray());
                    }
                }
                return _messageBoxProxies;
            }
        }

        public string Name
        {
            // Name is read live from the entity on each call, with no caching.
            get { return _configuration.Name; }
        }

        public string Notes
        {
            // Notes passes through untouched, null or empty included.
            get { return _configuration.Notes; }
        }

        public List<OfficeFileLocationProxy> OfficeFileLocations
        {
            get
            {
                if (_officeFileLocationProxies == null)
                {
                    _officeFileLocationProxies = new List<OfficeFileLocationProxy>();
                    if (_configuration.OfficeFileLocations != null)
                    {
                        // Each office file location is wrapped once on first access; the entity is
                        // not read again for this list afterwards.
                        _officeFileLocationProxies.AddRange(_configuration.OfficeFileLocations.Select(x => new OfficeFileLocationProxy(x)).ToArray());
                    }
                }
                return _officeFileLocationProxies;
            }
        }

        public List<OfficeOptionProxy> OfficeOptions
        {
            get
            {
                if (_officeOptionProxies == null)
                {
                    _officeOptionProxies = new List<OfficeOptionProxy>();
                    if (_configuration.OfficeOptions != null)
                    {
                        // Same lazy pattern; an empty OfficeOptions collection produces a cached
                        // empty list.
                        _officeOptionProxies.AddRange(_configuration.OfficeOptions.Select(x => new OfficeOptionProxy(x)).ToArray());
                    }
                }
                return _officeOptionProxies;
            }
        }

        public List<OutlookProxy> Outlooks
        {
            get
            {
                if (_outlookProxies == null)
                {
                    _outlookProxies = new List<OutlookProxy>();
                    if (_configuration.Outlooks != null)
                    {
                        // One OutlookProxy per Outlook entry, built on first read and then reused.
                        _outlookProxies.AddRange(_configuration.Outlooks.Select(x => new OutlookProxy(x)).ToArray());
                    }
                }
                return _outlookProxies;
            }
        }

        public string OverrideDeploymentPath
        {
            // Pass-through string; a null value reaches callers as null.
            get { return _configuration.OverrideDeploymentPath; }
        }

        public string OverrideCloudCreds
        {
        // Returned exactly as stored on the entity, with no transformation in this getter.
        get { return _configuration.OverrideCloudCreds; }
        }

        public List<PathProxy> Paths
        {
            get
            {
                if (_pathProxies == null)
                {
                    _pathProxies = new List<PathProxy>();
                    if (_configuration.Paths != null)
                    {
                        // Path entries are wrapped in enumeration order; duplicates in the source
                        // give duplicate proxies in the list.
                        _pathProxies.AddRange(_configuration.Paths.Select(x => new PathProxy(x)).ToArray());
                    }
                }
                return _pathProxies;
            }
        }

        public int PortabilityRetention
        {
            // Returned as is with no range check, so a zero or negative retention on the entity
            // reaches callers unchanged.
            get { return _configuration.PortabilityRetention; }
        }

        public bool EnableCacheThrottle
        {
            // Live read of the entity's flag; it is not cached like the lists.
            get { return _configuration.EnableCacheThrottle; }
        }

        public string FlexappCacheThrottleFilterId
        {
            // Raw filter identifier, null included; no lookup of the filter is done here.
            get { return _configuration.FlexappCacheThrottleFilterId; }
        }

        public decimal? FlexappCacheThrottleTarget
        {
            // Nullable and passed through, so an unset target arrives as null and callers must
            // check HasValue before using it.
            get { return _configuration.FlexappCacheThrottleTarget; }
        }

        public List<PortabilitySettingProxy> PortabilitySettings
        {
            get
            {
                if (_portabilitySettingProxies == null)
                {
                    _portabilitySettingProxies = new List<PortabilitySettingProxy>();
                    if (_configuration.PortabilitySettings != null)
                    {
                        // One PortabilitySettingProxy per setting, created once; editing this list
                        // does not edit the entity's PortabilitySettings.
                        _portabilitySettingProxies.AddRange(_configuration.PortabilitySettings.Select(x => new PortabilitySettingProxy(x)).ToArray());
                    }
                }
                return _portabilitySettingProxies;
            }
        }

        public List<PrinterProxy> Printers
        {
            get
            {
                if (_printerProxies == null)
                {
                    _printerProxies = new List<PrinterProxy>();
                    if (_configuration.Printers != null)
                    {
                        // Printers and PrinterInstalls are separate collections with separate
                        // caches; building one leaves the other untouched.
                        _printerProxies.AddRange(_configuration.Printers.Select(x => new PrinterProxy(x)).ToArray());
                    }
                }
                return _printerProxies;
            }
        }

        public List<PrinterInstallProxy> PrinterInstalls
        {
            get
            {
                if (_printerInstallProxies == null)
                {
                    _printerInstallProxies = new List<PrinterInstallProxy>();
                    if (_configuration.PrinterInstalls != null)
                    {
                        // Lazily wraps the entity's printer install entries, one proxy each, on
                        // first read.
                        _printerInstallProxies.AddRange(_configuration.PrinterInstalls.Select(x => new PrinterInstallProxy(x)).ToArray());
                    }
                }
                return _printerInstallProxies;
            }
        }

        public List<PrivilegeElevationProxy> PrivilegeElevations
        {
            get
            {
                if (_privilegeElevationProxies == null)
                {
                    _privilegeElevationProxies = new List<PrivilegeElevationProxy>();
                    if (_configuration.PrivilegeElevations != null)
                    {
                        // Privilege elevation entries are wrapped on first access only; items
                        // added to the entity later do not appear here.
                        _privilegeElevationProxies.AddRange(_configuration.PrivilegeElevations.Select(x => new PrivilegeElevationProxy(x)).ToArray());
                    }
                }
                return _privilegeElevationProxies;
            }
        }

        public List<ProfileCleanupProxy> ProfileCleanups
        {
            get
            {
                if (_profileCleanupProxies == null)
                {
                    _profileCleanupProxies = new List<ProfileCleanupProxy>();
                    if (_configuration.ProfileCleanups != null)
                    {
                        // A null ProfileCleanups collection leaves this list empty, and that empty
                        // list is what every later read returns.
                        _profileCleanupProxies.AddRange(_configuration.ProfileCleanups.Select(x => new ProfileCleanupProxy(x)).ToArray());
                    }
                }
                return _profileCleanupProxies;
            }
        }

        public List<RdpClientProxy> RdpClients
        {
            get
            {
                if (_rdpClientProxies == null)
                {
                    _rdpClientProxies = new List<RdpClientProxy>();
                    if (_configuration.RdpClients != null)
                    {
                        // Example: with one RDP client entry, the first read returns a list of
                        // Count 1 holding a single RdpClientProxy.
                        _rdpClientProxies.AddRange(_configuration.RdpClients.Select(x => new RdpClientProxy(x)).ToArray());
                    }
                }
                return _rdpClientProxies;
            }
        }

        public List<RegistryProxy> Registries
        {
            get
            {
                if (_registryProxies == null)
                {
                    _registryProxies = new List<RegistryProxy>();
                    if (_configuration.Registries != null)
                    {
                        // Registries and RegistryRedirections are distinct collections, each
                        // wrapped by its own proxy type and cached in its own field.
                        _registryProxies.AddRange(_configuration.Registries.Select(x => new RegistryProxy(x)).ToArray());
                    }
                }
                return _registryProxies;
            }
        }

        public List<RegistryRedirectionProxy> RegistryRedirections
        {
            get
            {
                if (_registryRedirectionProxies == null)
                {
                    _registryRedirectionProxies = new List<RegistryRedirectionProxy>();
                    if (_configuration.RegistryRedirections != null)
                    {
                        // Built once from RegistryRedirections, in source order.
                        _registryRedirectionProxies.AddRange(_configuration.RegistryRedirections.Select(x => new RegistryRedirectionProxy(x)).ToArray());
                    }
                }
                return _registryRedirectionProxies;
            }
        }

        public bool RequireGroupMembership
        {
            // Live read of the flag; nothing in this class checks it against GroupName.
            get { return _configuration.RequireGroupMembership; }
        }

        public List<ShortcutProxy> Shortcuts
        {
            get
            {
                if (_shortcutProxies == null)
                {
                    _shortcutProxies = new List<ShortcutProxy>();
                    if (_configuration.Shortcuts != null)
                    {
                        // Shortcut entries are wrapped one to one on first access and reused on
                        // later reads.
                        _shortcutProxies.AddRange(_configuration.Shortcuts.Select(x => new ShortcutProxy(x)).ToArray());
                    }
                }
                return _shortcutProxies;
            }
        }

        public List<ThinAppProxy> ThinApps
        {
            get
            {
                if (_thinAppProxies == null)
                {
                    _thinAppProxies = new List<ThinAppProxy>();
                    if (_configuration.ThinApps != null)
                    {
                        // ThinApps gets the same null-to-empty treatment as the other application
                        // lists.
                        _thinAppProxies.AddRange(_configuration.ThinApps.Select(x => new ThinAppProxy(x)).ToArray());
                    }
                }
                return _thinAppProxies;
            }
        }

        public List<TimeSyncProxy> TimeSyncs
        {
            get
            {
                if (_timeSyncProxies == null)
                {
                    _timeSyncProxies = new List<TimeSyncProxy>();
                    if (_configuration.TimeSyncs != null)
                    {
                        // One TimeSyncProxy per entry; the list is not filtered or sorted here.
                        _timeSyncProxies.AddRange(_configuration.TimeSyncs.Select(x => new TimeSyncProxy(x)).ToArray());
                    }
                }
                return _timeSyncProxies;
            }
        }

        public List<TriggerPointProxy> TriggerPoints
        {
            get
            {
                if (_triggerPointProxies == null)
                {
                    _triggerPointProxies = new List<TriggerPointProxy>();
                    if (_configuration.TriggerPoints != null)
                    {
                        // Trigger points keep the entity's enumeration order, since Select and
                        // ToArray preserve it.
                        _triggerPointProxies.AddRange(_configuration.TriggerPoints.Select(x => new TriggerPointProxy(x)).ToArray());
                    }
                }
                return _triggerPointProxies;
            }
        }

        public List<UserDefinedAliasProxy> UserDefinedAliases
        {
            get
            {
                if (_userDefinedAliasProxies == null)
                {
                    _userDefinedAliasProxies = new List<UserDefinedAliasProxy>();
                    if (_configuration.UserDefinedAliases != null)
                    {
                        // Aliases are wrapped once; because the cached list is returned directly,
                        // any caller edits persist for later readers of this proxy.
                        _userDefinedAliasProxies.AddRange(_configuration.UserDefinedAliases.Select(x => new UserDefinedAliasProxy(x)).ToArray());
                    }
                }
                return _userDefinedAliasProxies;
            }
        }

        public List<UserDefinedScriptProxy> UserDefinedScripts
        {
            get
            {
                if (_userDefinedScriptProxies == null)
                {
                    _userDefinedScriptProxies = new List<UserDefinedScriptProxy>();
                    if (_configuration.UserDefinedScripts != null)
                    {
                        // Lazily wraps each user-defined script entry, and an absent collection
                        // gives an empty list.
                        _userDefinedScriptProxies.AddRange(_configuration.UserDefinedScripts.Select(x => new UserDefinedScriptProxy(x)).ToArray());
                    }
                }
                return _userDefinedScriptProxies;
            }
        }

        public List<VirtualDiskProxy> VirtualDisks
        {
            get
            {
                if (_virtualDiskProxies == null)
                {
                    _virtualDiskProxies = new List<VirtualDiskProxy>();
                    if (_configuration.VirtualDisks != null)
                    {
                        // One VirtualDiskProxy per virtual disk entry, built on the first read
                        // only.
                        _virtualDiskProxies.AddRange(_configuration.VirtualDisks.Select(x => new VirtualDiskProxy(x)).ToArray());
                    }
                }
                return _virtualDiskProxies;
            }
        }

        public List<WindowsOptionProxy> WindowsOptions
        {
            get
            {
                if (_windowsOptionProxies == null)
                {
                    _windowsOptionProxies = new List<WindowsOptionProxy>();
                    if (_configuration.WindowsOptions != null)
                    {
                        // Same build-once, null-to-empty pattern; this getter runs the
                        // WindowsOptionProxy constructor only on the first read.
                        _windowsOptionProxies.AddRange(_configuration.WindowsOptions.Select(x => new WindowsOptionProxy(x)).ToArray());
                    }
                }
                return _windowsOptionProxies;
            }
        }
        #endregion
    }
}
