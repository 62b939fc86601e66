/*
 * Wraps one Configuration entity and exposes its settings through read-only properties, turning
 * each of its item collections into a list of matching proxy objects. Scalar values such as Name,
 * LogPath or CompressionType are read from the wrapped entity on every access, so each read
 * returns the entity's value at that moment. Each collection property builds its proxy list on
 * first read, keeps it in a private field and hands back that same list on every later read.
 * Changes made to the entity's collections after that first read are therefore not seen through
 * this proxy. A null source collection gives an empty list rather than null, so callers can
 * enumerate any collection property without a check.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    /// <summary>
    /// Gives EntityProxy the same Configuration it keeps for itself. Every list field below starts
    /// as null and is filled by its property on first read, so merely creating the proxy builds
    /// none of the lists.
    /// </summary>
    internal class ConfigurationProxy : EntityProxy
    {
        /// <summary>
        /// Assigned once in the constructor and never replaced. Every property in the class reads
        /// from this reference, including the scalar pass-throughs, which do no caching of their
        /// own.
        /// </summary>
        private readonly Configuration _configuration;
        /// <summary>
        /// Null means the list has not been built yet. AdministrativeTemplates sets this field on
        /// first read and never resets it, so the list lives as long as this proxy does.
        /// </summary>
        private List<AdministrativeTemplateProxy> _administrativeTemplateProxies;
        private List<ApplicationLauncherProxy> _applicationLauncherProxies;
        private List<ApplicationRestrictionProxy> _applicationRestrictionProxies;
        private List<AppstreamAppProxy> _appstreamAppProxies;
        /// <summary>
        /// Backing cache for FlexAppOnes. Like every list field here, it goes from null to a list
        /// only once and is never set back to null.
        /// </summary>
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
        /// <summary>
        /// Backing cache for Inventories. After the first read, its contents change only through
        /// callers that modify the returned list.
        /// </summary>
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
        /// <summary>
        /// Last of the lazily built caches. Each of these fields belongs to exactly one property
        /// and is not touched by any other member.
        /// </summary>
        private List<WindowsOptionProxy> _windowsOptionProxies;

        /// <summary>
        /// No list work happens here, so the cost of wrapping a configuration does not depend on
        /// how many items its collections hold. That cost is paid per collection, on the first read
        /// of each one.
        /// </summary>
        public ConfigurationProxy(Configuration configuration) : base(configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Shows the pattern every collection property in this class follows: test the cache for
        /// null, create an empty list, and copy in one proxy per source item if the source exists.
        /// The cached list is then returned on this read and every later one. Example: a source of
        /// 2 templates gives a list of 2 AdministrativeTemplateProxy objects, and the same list
        /// instance is returned on every read.
        /// </summary>
        public List<AdministrativeTemplateProxy> AdministrativeTemplates
        {
            get
            {
                // The test is for null, not for an empty list. A list built earlier with zero
                // items is returned as is, so an empty or null source is checked only once.
                if (_administrativeTemplateProxies == null)
                {
                    // The field is assigned before it is filled. Even when the source is null, the
                    // field ends up non-null and this branch is never entered again for the life
                    // of the proxy.
                    _administrativeTemplateProxies = new List<AdministrativeTemplateProxy>();
                    // A null source leaves the new list empty. The caller then sees Count 0 rather
                    // than a NullReferenceException.
                    if (_configuration.AdministrativeTemplates != null)
                        _administrativeTemplateProxies.AddRange(
                            _configuration.AdministrativeTemplates.Select(x => new AdministrativeTemplateProxy(x))
                                .ToArray());
                }

                // The returned list is the cached one. Items a caller adds to or removes from it
                // are still there on the next read of this property, but the entity's own
                // AdministrativeTemplates collection is a separate object and does not change.
                return _administrativeTemplateProxies;
            }
        }

        /// <summary>
        /// The proxies come out in source order, because Select keeps the order of the sequence it
        /// reads. With 3 launchers in the entity, indexes 0 to 2 of this list wrap launchers 0 to
        /// 2.
        /// </summary>
        public List<ApplicationLauncherProxy> ApplicationLaunchers
        {
            get
            {
                if (_applicationLauncherProxies == null)
                {
                    _applicationLauncherProxies = new List<ApplicationLauncherProxy>();
                    // ToArray runs the Select once, so each source launcher gets exactly one new
                    // proxy per build. AddRange then copies the resulting array into the list.
                    if (_configuration.ApplicationLaunchers != null)
                        _applicationLauncherProxies.AddRange(
                            _configuration.ApplicationLaunchers.Select(x => new ApplicationLauncherProxy(x))
                                .ToArray());
                }

                // The same instance comes back on every read. Two callers reading
                // ApplicationLaunchers share one list and see each other's changes to it.
                return _applicationLauncherProxies;
            }
        }

        public List<ApplicationRestrictionProxy> ApplicationRestrictions
        {
            get
            {
                // Only the first read builds the list. If the entity's ApplicationRestrictions
                // collection is later replaced, this property keeps returning the old proxies.
                if (_applicationRestrictionProxies == null)
                {
                    _applicationRestrictionProxies = new List<ApplicationRestrictionProxy>();
                    if (_configuration.ApplicationRestrictions != null)
                        _applicationRestrictionProxies.AddRange(
                            _configuration.ApplicationRestrictions.Select(x => new ApplicationRestrictionProxy(x))
                                .ToArray());
                }

                return _applicationRestrictionProxies;
            }
        }

        /// <summary>
        /// Follows the same first-read build as the properties above. A null AppstreamApps on the
        /// entity yields an empty list that stays empty even if the entity's collection is filled
        /// later.
        /// </summary>
        public List<AppstreamAppProxy> AppstreamApps
        {
            get
            {
                if (_appstreamAppProxies == null)
                {
                    _appstreamAppProxies = new List<AppstreamAppProxy>();
                    // When this test fails, the list created just above is kept anyway. That is
                    // what makes a null source read as empty rather than as null.
                    if (_configuration.AppstreamApps != null)
                        _appstreamAppProxies.AddRange(
                            _configuration.AppstreamApps.Select(x => new AppstreamAppProxy(x))
                                .ToArray());
                }

                return _appstreamAppProxies;
            }
        }

        /// <summary>
        /// Builds FlexAppOneProxy objects from the entity's FlexAppOnes on first read. The
        /// resulting list is cached in _flexAppOneProxies.
        /// </summary>
        public List<FlexAppOneProxy> FlexAppOnes
        {
            get
            {
                if (_flexAppOneProxies == null)
                {
                    _flexAppOneProxies = new List<FlexAppOneProxy>();
                    if (_configuration.FlexAppOnes != null)
                        _flexAppOneProxies.AddRange(
                            _configuration.FlexAppOnes.Select(x => new FlexAppOneProxy(x))
                                .ToArray());
                }

                return _flexAppOneProxies;
            }
        }

        /// <summary>
        /// Builds MsixAppProxy objects on first read, one per source item. If the source holds 0
        /// items the list is empty but still cached, so the source is not read again.
        /// </summary>
        public List<MsixAppProxy> MsixApps
        {
            get
            {
                if (_msixAppProxies == null)
                {
                    _msixAppProxies = new List<MsixAppProxy>();
                    if (_configuration.MsixApps != null)
                        _msixAppProxies.AddRange(
                            _configuration.MsixApps.Select(x => new MsixAppProxy(x))
                                .ToArray());
                }

                return _msixAppProxies;
            }
        }

        /// <summary>
        /// The cache for this property is _appvAppProxies. That field is read and written only
        /// here.
        /// </summary>
        public List<AppVAppProxy> AppVApps
        {
            get
            {
                if (_appvAppProxies == null)
                {
                    _appvAppProxies = new List<AppVAppProxy>();
                    if (_configuration.AppVApps != null)
                        _appvAppProxies.AddRange(
                            _configuration.AppVApps.Select(x => new AppVAppProxy(x))
                                .ToArray());
                }

                return _appvAppProxies;
            }
        }

        /// <summary>
        /// Reads through to the entity on each access with no caching. An update to the entity's
        /// Comments shows up on the next read, unlike the collection properties.
        /// </summary>
        public string Comments => _configuration.Comments;

        /// <summary>
        /// Returned exactly as the entity holds it. No mapping is applied to the enum value.
        /// </summary>
        public CompressionType CompressionType => _configuration.CompressionType;

        /// <summary>
        /// A lazily built list of DesktopStartMenuProxy objects. On first read it is taken from the
        /// entity's DesktopStartMenus, and that same list is returned afterwards.
        /// </summary>
        public List<DesktopStartMenuProxy> DesktopStartMenus
        {
            get
            {
                if (_desktopStartMenuProxies == null)
                {
                    _desktopStartMenuProxies = new List<DesktopStartMenuProxy>();
                    if (_configuration.DesktopStartMenus != null)
                        _desktopStartMenuProxies.AddRange(
                            _configuration.DesktopStartMenus.Select(x => new DesktopStartMenuProxy(x))
                                .ToArray());
                }

                return _desktopStartMenuProxies;
            }
        }

        /// <summary>
        /// Example: with 4 drive mappings, the first read builds 4 proxies. If a caller then adds
        /// one to the returned list, every later read returns 5, while the entity's own collection
        /// still holds 4.
        /// </summary>
        public List<DriveMappingProxy> DriveMappings
        {
            get
            {
                if (_driveMappingProxies == null)
                {
                    _driveMappingProxies = new List<DriveMappingProxy>();
                    if (_configuration.DriveMappings != null)
                        _driveMappingProxies.AddRange(
                            _configuration.DriveMappings.Select(x => new DriveMappingProxy(x))
                                .ToArray());
                }

                return _driveMappingProxies;
            }
        }

        /// <summary>
        /// A direct pass-through of the entity's flag. It is read fresh on each access.
        /// </summary>
        public bool EnableFilter => _configuration.EnableFilter;

        /// <summary>
        /// A separate flag from EnableFilter, passed through unchanged from the entity.
        /// </summary>
        public bool EnableLogFilter => _configuration.EnableLogFilter;

        /// <summary>
        /// Each element of the returned list is a new EnvironmentVariableProxy built from the
        /// matching source item during the single build on first read.
        /// </summary>
        public List<EnvironmentVariableProxy> EnvironmentVariables
        {
            get
            {
                if (_environmentVariableProxies == null)
                {
                    _environmentVariableProxies = new List<EnvironmentVariableProxy>();
                    if (_configuration.EnvironmentVariables != null)
                        _environmentVariableProxies.AddRange(
                            _configuration.EnvironmentVariables.Select(x => new EnvironmentVariableProxy(x))
                                .ToArray());
                }

                return _environmentVariableProxies;
            }
        }

        /// <summary>
        /// The null check on the entity's FileAssociations below keeps a missing collection from
        /// throwing inside Select.
        /// </summary>
        public List<FileAssociationProxy> FileAssociations
        {
            get
            {
                if (_fileAssociationProxies == null)
                {
                    _fileAssociationProxies = new List<FileAssociationProxy>();
                    if (_configuration.FileAssociations != null)
                        _fileAssociationProxies.AddRange(
                            _configuration.FileAssociations.Select(x => new FileAssociationProxy(x))
                                .ToArray());
                }

                return _fileAssociationProxies;
            }
        }

        /// <summary>
        /// A pass-through string that may be null if the entity's value is null. No default is
        /// substituted here.
        /// </summary>
        public string FilterId => _configuration.FilterId;

        /// <summary>
        /// Cached in _flexAppDiaProxies. Reading FlexAppUias does not build this list, and reading
        /// this property does not build that one.
        /// </summary>
        public List<FlexAppDiaProxy> FlexAppDias
        {
            get
            {
                if (_flexAppDiaProxies == null)
                {
                    _flexAppDiaProxies = new List<FlexAppDiaProxy>();
                    if (_configuration.FlexAppDias != null)
                        _flexAppDiaProxies.AddRange(
                            _configuration.FlexAppDias.Select(x => new FlexAppDiaProxy(x))
                                .ToArray());
                }

                return _flexAppDiaProxies;
            }
        }

        /// <summary>
        /// Builds and caches its own list. As with the others, it is independent of every other
        /// collection property.
        /// </summary>
        public List<FlexAppUiaProxy> FlexAppUias
        {
            get
            {
                if (_flexAppUiaProxies == null)
                {
                    _flexAppUiaProxies = new List<FlexAppUiaProxy>();
                    if (_configuration.FlexAppUias != null)
                        _flexAppUiaProxies.AddRange(
                            _configuration.FlexAppUias.Select(x => new FlexAppUiaProxy(x))
                                .ToArray());
                }

                return _flexAppUiaProxies;
            }
        }

        /// <summary>
        /// Once built, the list does not follow later edits to the entity's FolderRedirections
        /// collection. Callers that need fresh data must use a new ConfigurationProxy.
        /// </summary>
        public List<FolderRedirectionProxy> FolderRedirections
        {
            get
            {
                if (_folderRedirectionProxies == null)
                {
                    _folderRedirectionProxies = new List<FolderRedirectionProxy>();
                    if (_configuration.FolderRedirections != null)
                        _folderRedirectionProxies.AddRange(
                            _configuration.FolderRedirections.Select(x => new FolderRedirectionProxy(x))
                                .ToArray());
                }

                return _folderRedirectionProxies;
            }
        }

        /// <summary>
        /// Read through from the entity on every access.
        /// </summary>
        public string GroupName => _configuration.GroupName;

        /// <summary>
        /// The proxies are created in the same order as the entity's IniFiles. Index positions in
        /// the returned list match those in the source.
        /// </summary>
        public List<IniFileProxy> IniFiles
        {
            get
            {
                if (_iniFileProxies == null)
                {
                    _iniFileProxies = new List<IniFileProxy>();
                    if (_configuration.IniFiles != null)
                        _iniFileProxies.AddRange(
                            _configuration.IniFiles.Select(x => new IniFileProxy(x))
                                .ToArray());
                }

                return _iniFileProxies;
            }
        }

        /// <summary>
        /// A null InternetExplorers collection on the entity gives an empty list here.
        /// </summary>
        public List<InternetExplorerProxy> InternetExplorers
        {
            get
            {
                if (_internetExplorerProxies == null)
                {
                    _internetExplorerProxies = new List<InternetExplorerProxy>();
                    if (_configuration.InternetExplorers != null)
                        _internetExplorerProxies.AddRange(
                            _configuration.InternetExplorers.Select(x => new InternetExplorerProxy(x))
                                .ToArray());
                }

                return _internetExplorerProxies;
            }
        }

        /// <summary>
        /// Wraps the entity's InternetProxies, one InternetProxyProxy per item. The list is built
        /// on first read.
        /// </summary>
        public List<InternetProxyProxy> InternetProxies
        {
            get
            {
                if (_internetProxyProxies == null)
                {
                    _internetProxyProxies = new List<InternetProxyProxy>();
                    if (_configuration.InternetProxies != null)
                        _internetProxyProxies.AddRange(
                            _configuration.InternetProxies.Select(x => new InternetProxyProxy(x))
                                .ToArray());
                }

                return _internetProxyProxies;
            }
        }

        /// <summary>
        /// Inventories follows the same build-once rule. A second read performs no allocation and
        /// no enumeration of the source.
        /// </summary>
        public List<InventoryProxy> Inventories
        {
            get
            {
                if (_inventoryProxies == null)
                {
                    _inventoryProxies = new List<InventoryProxy>();
                    if (_configuration.Inventories != null)
                        _inventoryProxies.AddRange(
                            _configuration.Inventories.Select(x => new InventoryProxy(x))
                                .ToArray());
                }

                return _inventoryProxies;
            }
        }

        /// <summary>
        /// Passes the entity's LogFilterId through as is. It pairs by name with EnableLogFilter,
        /// but nothing in this class links the two.
        /// </summary>
        public string LogFilterId => _configuration.LogFilterId;

        /// <summary>
        /// The log level enum is returned straight from the entity, with no mapping.
        /// </summary>
        public ConfigurationLogLevelType LogLevel => _configuration.LogLevel;

        /// <summary>
        /// No path checks or normalisation here. The string is returned exactly as stored.
        /// </summary>
        public string LogPath => _configuration.LogPath;

        /// <summary>
        /// Builds MapiProfileProxy items on first read. It returns an empty list when the entity's
        /// MapiProfiles is null.
        /// </summary>
        public List<MapiProfileProxy> MapiProfiles
        {
            get
            {
                if (_mapiProfileProxies == null)
                {
                    _mapiProfileProxies = new List<MapiProfileProxy>();
                    if (_configuration.MapiProfiles != null)
                        _mapiProfileProxies.AddRange(
                            _configuration.MapiProfiles.Select(x => new MapiProfileProxy(x))
                                .ToArray());
                }

                return _mapiProfileProxies;
            }
        }

        /// <summary>
        /// MessageBoxes is cached after the first read, like every list property here.
        /// </summary>
        public List<MessageBoxProxy> MessageBoxes
        {
            get
            {
                if (_messageBoxProxies == null)
                {
                    _messageBoxProxies = new List<MessageBoxProxy>();
                    if (_configuration.MessageBoxes != null)
                        _messageBoxProxies.AddRange(
                            _configuration.MessageBoxes.Select(x => new MessageBoxProxy(x))
                                .ToArray());
                }

                return _messageBoxProxies;
            }
        }

        /// <summary>
        /// Name and Notes are both read from the entity on each access.
        /// </summary>
        public string Name => _configuration.Name;

        public string Notes => _configuration.Notes;

        /// <summary>
        /// The list for OfficeFileLocations is separate from the one for OfficeOptions below. Each
        /// has its own cache field.
        /// </summary>
        public List<OfficeFileLocationProxy> OfficeFileLocations
        {
            get
            {
                if (_officeFileLocationProxies == null)
                {
                    _officeFileLocationProxies = new List<OfficeFileLocationProxy>();
                    if (_configuration.OfficeFileLocations != null)
                        _officeFileLocationProxies.AddRange(
                            _configuration.OfficeFileLocations.Select(x => new OfficeFileLocationProxy(x))
                                .ToArray());
                }

                return _officeFileLocationProxies;
            }
        }

        /// <summary>
        /// Builds OfficeOptionProxy objects from the entity's OfficeOptions once, then returns the
        /// cached list.
        /// </summary>
        public List<OfficeOptionProxy> OfficeOptions
        {
            get
            {
                if (_officeOptionProxies == null)
                {
                    _officeOptionProxies = new List<OfficeOptionProxy>();
                    if (_configuration.OfficeOptions != null)
                        _officeOptionProxies.AddRange(
                            _configuration.OfficeOptions.Select(x => new OfficeOptionProxy(x))
                                .ToArray());
                }

                return _officeOptionProxies;
            }
        }

        /// <summary>
        /// Example: if the entity's Outlooks is null, the first read returns an empty list. A later
        /// read still returns that empty list even after the entity gains entries.
        /// </summary>
        public List<OutlookProxy> Outlooks
        {
            get
            {
                if (_outlookProxies == null)
                {
                    _outlookProxies = new List<OutlookProxy>();
                    if (_configuration.Outlooks != null)
                        _outlookProxies.AddRange(
                            _configuration.Outlooks.Select(x => new OutlookProxy(x))
                                .ToArray());
                }

                return _outlookProxies;
            }
        }

        /// <summary>
        /// Both override strings below are passed through from the entity unchanged, including a
        /// null value.
        /// </summary>
        public string OverrideDeploymentPath => _configuration.OverrideDeploymentPath;

        public string OverrideCloudCreds => _configuration.OverrideCloudCreds;

        /// <summary>
        /// One PathProxy per entry in the entity's Paths, built on first read.
        /// </summary>
        public List<PathProxy> Paths
        {
            get
            {
                if (_pathProxies == null)
                {
                    _pathProxies = new List<PathProxy>();
                    if (_configuration.Paths != null)
                        _pathProxies.AddRange(
                            _configuration.Paths.Select(x => new PathProxy(x))
                                .ToArray());
                }

                return _pathProxies;
            }
        }

        /// <summary>
        /// The integer is returned as stored. No range check is applied here, so 0 or a negative
        /// value passes through unchanged.
        /// </summary>
        public int PortabilityRetention => _configuration.PortabilityRetention;

        /// <summary>
        /// A flag read directly from the entity. It is not cached.
        /// </summary>
        public bool EnableCacheThrottle => _configuration.EnableCacheThrottle;

        /// <summary>
        /// Passed through unchanged. This class does not tie it to EnableCacheThrottle.
        /// </summary>
        public string FlexappCacheThrottleFilterId => _configuration.FlexappCacheThrottleFilterId;

        /// <summary>
        /// Nullable, and the null case is kept. A missing target reads as null rather than 0.
        /// </summary>
        public decimal? FlexappCacheThrottleTarget => _configuration.FlexappCacheThrottleTarget;

        /// <summary>
        /// PortabilitySettings is built once from the entity. Callers share the returned list.
        /// </summary>
        public List<PortabilitySettingProxy> PortabilitySettings
        {
            get
            {
                if (_portabilitySettingProxies == null)
                {
                    _portabilitySettingProxies = new List<PortabilitySettingProxy>();
                    if (_configuration.PortabilitySettings != null)
                        _portabilitySettingProxies.AddRange(
                            _configuration.PortabilitySettings.Select(x => new PortabilitySettingProxy(x))
                                .ToArray());
                }

                return _portabilitySettingProxies;
            }
        }

        /// <summary>
        /// Printers and PrinterInstalls are two distinct lists, each built from its own source
        /// collection.
        /// </summary>
        public List<PrinterProxy> Printers
        {
            get
            {
                if (_printerProxies == null)
                {
                    _printerProxies = new List<PrinterProxy>();
                    if (_configuration.Printers != null)
                        _printerProxies.AddRange(
                            _configuration.Printers.Select(x => new PrinterProxy(x))
                                .ToArray());
                }

                return _printerProxies;
            }
        }

        /// <summary>
        /// Built from the entity's PrinterInstalls on first read.
        /// </summary>
        public List<PrinterInstallProxy> PrinterInstalls
        {
            get
            {
                if (_printerInstallProxies == null)
                {
                    _printerInstallProxies = new List<PrinterInstallProxy>();
                    if (_configuration.PrinterInstalls != null)
                        _printerInstallProxies.AddRange(
                            _configuration.PrinterInstalls.Select(x => new PrinterInstallProxy(x))
                                .ToArray());
                }

                return _printerInstallProxies;
            }
        }

        /// <summary>
        /// One PrivilegeElevationProxy per source item, in source order.
        /// </summary>
        public List<PrivilegeElevationProxy> PrivilegeElevations
        {
            get
            {
                if (_privilegeElevationProxies == null)
                {
                    _privilegeElevationProxies = new List<PrivilegeElevationProxy>();
                    if (_configuration.PrivilegeElevations != null)
                        _privilegeElevationProxies.AddRange(
                            _configuration.PrivilegeElevations.Select(x => new PrivilegeElevationProxy(x))
                                .ToArray());
                }

                return _privilegeElevationProxies;
            }
        }

        /// <summary>
        /// ProfileCleanups is built once, on first read, and empty if the source is null.
        /// </summary>
        public List<ProfileCleanupProxy> ProfileCleanups
        {
            get
            {
                if (_profileCleanupProxies == null)
                {
                    _profileCleanupProxies = new List<ProfileCleanupProxy>();
                    if (_configuration.ProfileCleanups != null)
                        _profileCleanupProxies.AddRange(
                            _configuration.ProfileCleanups.Select(x => new ProfileCleanupProxy(x))
                                .ToArray());
                }

                return _profileCleanupProxies;
            }
        }

        /// <summary>
        /// Builds RdpClientProxy objects, one per source item, and caches the list in
        /// _rdpClientProxies.
        /// </summary>
        public List<RdpClientProxy> RdpClients
        {
            get
            {
                if (_rdpClientProxies == null)
                {
                    _rdpClientProxies = new List<RdpClientProxy>();
                    if (_configuration.RdpClients != null)
                        _rdpClientProxies.AddRange(
                            _configuration.RdpClients.Select(x => new RdpClientProxy(x))
                                .ToArray());
                }

                return _rdpClientProxies;
            }
        }

        /// <summary>
        /// Registries and RegistryRedirections are built independently of each other.
        /// </summary>
        public List<RegistryProxy> Registries
        {
            get
            {
                if (_registryProxies == null)
                {
                    _registryProxies = new List<RegistryProxy>();
                    if (_configuration.Registries != null)
                        _registryProxies.AddRange(
                            _configuration.Registries.Select(x => new RegistryProxy(x))
                                .ToArray());
                }

                return _registryProxies;
            }
        }

        /// <summary>
        /// Built from the entity's RegistryRedirections on first read.
        /// </summary>
        public List<RegistryRedirectionProxy> RegistryRedirections
        {
            get
            {
                if (_registryRedirectionProxies == null)
                {
                    _registryRedirectionProxies = new List<RegistryRedirectionProxy>();
                    if (_configuration.RegistryRedirections != null)
                        _registryRedirectionProxies.AddRange(
                            _configuration.RegistryRedirections.Select(x => new RegistryRedirectionProxy(x))
                                .ToArray());
                }

                return _registryRedirectionProxies;
            }
        }

        /// <summary>
        /// A direct pass-through of the entity's flag.
        /// </summary>
        public bool RequireGroupMembership => _configuration.RequireGroupMembership;

        /// <summary>
        /// Builds ShortcutProxy items on first read. With 0 source items it caches an empty list.
        /// </summary>
        public List<ShortcutProxy> Shortcuts
        {
            get
            {
                if (_shortcutProxies == null)
                {
                    _shortcutProxies = new List<ShortcutProxy>();
                    if (_configuration.Shortcuts != null)
                        _shortcutProxies.AddRange(
                            _configuration.Shortcuts.Select(x => new ShortcutProxy(x))
                                .ToArray());
                }

                return _shortcutProxies;
            }
        }

        /// <summary>
        /// ThinApps follows the same build-once rule as the other collection properties.
        /// </summary>
        public List<ThinAppProxy> ThinApps
        {
            get
            {
                if (_thinAppProxies == null)
                {
                    _thinAppProxies = new List<ThinAppProxy>();
                    if (_configuration.ThinApps != null)
                        _thinAppProxies.AddRange(
                            _configuration.ThinApps.Select(x => new ThinAppProxy(x))
                                .ToArray());
                }

                return _thinAppProxies;
            }
        }

        /// <summary>
        /// One TimeSyncProxy per entry in the entity's TimeSyncs.
        /// </summary>
        public List<TimeSyncProxy> TimeSyncs
        {
            get
            {
                if (_timeSyncProxies == null)
                {
                    _timeSyncProxies = new List<TimeSyncProxy>();
                    if (_configuration.TimeSyncs != null)
                        _timeSyncProxies.AddRange(
                            _configuration.TimeSyncs.Select(x => new TimeSyncProxy(x))
                                .ToArray());
                }

                return _timeSyncProxies;
            }
        }

        /// <summary>
        /// TriggerPoints is built on first read and then shared by all callers.
        /// </summary>
        public List<TriggerPointProxy> TriggerPoints
        {
            get
            {
                if (_triggerPointProxies == null)
                {
                    _triggerPointProxies = new List<TriggerPointProxy>();
                    if (_configuration.TriggerPoints != null)
                        _triggerPointProxies.AddRange(
                            _configuration.TriggerPoints.Select(x => new TriggerPointProxy(x))
                                .ToArray());
                }

                return _triggerPointProxies;
            }
        }

        /// <summary>
        /// UserDefinedAliases and UserDefinedScripts each keep their own cache.
        /// </summary>
        public List<UserDefinedAliasProxy> UserDefinedAliases
        {
            get
            {
                if (_userDefinedAliasProxies == null)
                {
                    _userDefinedAliasProxies = new List<UserDefinedAliasProxy>();
                    if (_configuration.UserDefinedAliases != null)
                        _userDefinedAliasProxies.AddRange(
                            _configuration.UserDefinedAliases.Select(x => new UserDefinedAliasProxy(x))
                                .ToArray());
                }

                return _userDefinedAliasProxies;
            }
        }

        /// <summary>
        /// Built from the entity's UserDefinedScripts once.
        /// </summary>
        public List<UserDefinedScriptProxy> UserDefinedScripts
        {
            get
            {
                if (_userDefinedScriptProxies == null)
                {
                    _userDefinedScriptProxies = new List<UserDefinedScriptProxy>();
                    if (_configuration.UserDefinedScripts != null)
                        _userDefinedScriptProxies.AddRange(
                            _configuration.UserDefinedScripts.Select(x => new UserDefinedScriptProxy(x))
                                .ToArray());
                }

                return _userDefinedScriptProxies;
            }
        }

        /// <summary>
        /// A null VirtualDisks collection on the entity gives an empty, cached list.
        /// </summary>
        public List<VirtualDiskProxy> VirtualDisks
        {
            get
            {
                if (_virtualDiskProxies == null)
                {
                    _virtualDiskProxies = new List<VirtualDiskProxy>();
                    if (_configuration.VirtualDisks != null)
                        _virtualDiskProxies.AddRange(
                            _configuration.VirtualDisks.Select(x => new VirtualDiskProxy(x))
                                .ToArray());
                }

                return _virtualDiskProxies;
            }
        }

        /// <summary>
        /// The last collection property, built the same way as all the others: on first read, empty
        /// on a null source, and the same instance on every later read.
        /// </summary>
        public List<WindowsOptionProxy> WindowsOptions
        {
            get
            {
                if (_windowsOptionProxies == null)
                {
                    _windowsOptionProxies = new List<WindowsOptionProxy>();
                    if (_configuration.WindowsOptions != null)
                        _windowsOptionProxies.AddRange(
                            _configuration.WindowsOptions.Select(x => new WindowsOptionProxy(x))
                                .ToArray());
                }

                // Returns the cached list. Any changes a caller made to it earlier are still in
                // it.
                return _windowsOptionProxies;
            }
        }
    }
}
