using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Prou.Proxies
{
    /// <summary>
    /// Each read passes straight through to the wrapped FlexAppOne, so the proxy always shows its
    /// current values. The constructor does not check for null, and a null source fails on first
    /// read.
    /// </summary>
    class FlexAppOneProxy : FilteredConfigurationSettingProxy
    {
        private readonly FlexAppOne _flexAppOne;

        public FlexAppOneProxy(FlexAppOne flexAppOne) : base(flexAppOne)
        {
            _flexAppOne = flexAppOne;
        }

        public string Path => _flexAppOne.Path;

        public FlexAppOneActionType Action => _flexAppOne.Action;

        public bool ClickToLayer => _flexAppOne.ClickToLayer;

        public bool Debug => _flexAppOne.Debug;

        public string LocalCachePathOverride => _flexAppOne.LocalCachePathOverride;

        public string OtherCommandLineOptions => _flexAppOne.OtherCommandLineOptions;
    }

    class AppVAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly AppVApp _appvApp;

        public AppVAppProxy(AppVApp appvApp) : base(appvApp)
        {
            _appvApp = appvApp;
        }

        public AppVActionType Action => _appvApp.Action;

        public string Path => _appvApp.Path;

        public string LocalCacheOverridePath => _appvApp.LocalCacheOverridePath;

        public string DeploymentConfigurationFile => _appvApp.DeploymentConfigurationFile;

        public string UserConfigurationFile => _appvApp.UserConfigurationFile;
    }

    class MsixAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly MsixApp _msixApp;

        public MsixAppProxy(MsixApp msixApp) : base(msixApp)
        {
            _msixApp = msixApp;
        }

        public MsixActionType Action => _msixApp.Action;

        public string Path => _msixApp.Path;

        public string LocalCacheOverridePath => _msixApp.LocalCacheOverridePath;
    }

    /// <summary>
    /// Base read-only view of a setting inside a module. Its values are read from the wrapped
    /// setting on every access and are never copied.
    /// </summary>
    class ConfigurationSettingProxy
    {
        private readonly ConfigurationSetting _configurationSetting;

        public ConfigurationSettingProxy(ConfigurationSetting configurationSetting)
        {
            _configurationSetting = configurationSetting;
        }

        public string Description => _configurationSetting.Description;

        /// <summary>
        /// This is the order in which this setting will occur within a module
        /// </summary>
        public int Sequence => _configurationSetting.Sequence;

        /// <summary>
        /// All settings have a disabled state...this can be used by the front end
        /// to actively disable settings or leave them off for others reasons (wait till we are ready to use them kind of thing)
        /// </summary>
        public bool Disabled => _configurationSetting.Disabled;
    }

    /// <summary>
    /// This class contains properties that have the same name and type as those properties
    /// contained within the "AdministrativeTemplate" class. This makes it easy to map the data from 
    /// "AdministrativeTemplate" to this class. All properties are read-only.
    /// </summary>
    class AdministrativeTemplateProxy : FilteredConfigurationSettingProxy
    {
        // Field and constructor are necessary to make setting proxy properties to null easier to support
        private readonly AdministrativeTemplate _administrativeTemplate;

        /// <summary>
        /// The same instance goes to the base class and is kept here, so both layers read one
        /// object.
        /// </summary>
        public AdministrativeTemplateProxy(AdministrativeTemplate administrativeTemplate) : base(administrativeTemplate)
        {
            _administrativeTemplate = administrativeTemplate;
        }

        /// <summary>
        /// Every member here uses null-conditional access. A proxy built over null serializes with
        /// null or default values instead of throwing.
        /// </summary>
        public string AdmlFile => _administrativeTemplate?.AdmlFile;

        public string AdmlFileContent => _administrativeTemplate?.AdmlFileContent;

        public string AdmxFile => _administrativeTemplate?.AdmxFile;

        public string AdmxFileContent => _administrativeTemplate?.AdmxFileContent;

        public string GpoDisplayName => _administrativeTemplate?.GpoDisplayName;

        public string GpoId => _administrativeTemplate?.GpoId;

        /// <summary>
        /// A new list of new proxies is built on every read. It is null when the template or its
        /// list is null, and empty when the list is empty.
        /// </summary>
        public List<SettingControlStateProxy> SettingControlStates => _administrativeTemplate?.SettingControlStates?.Select(x => new SettingControlStateProxy(x)).ToList();

        /// <summary>
        /// This object contains the disabled states for all GPO UI controls. It is loaded into the UI and populated from the client.
        /// This is so we know which UI elements to disable on the admin site, and to insure the resulting applied GPO doesn't
        /// contain anything from the disabled controls.
        /// </summary>
        public List<TemplateSettingStateProxy> TemplateSettingStates => _administrativeTemplate?.TemplateSettingStates?.Select(x => new TemplateSettingStateProxy(x)).ToList();
    }

    class TemplateSettingStateProxy
    {
        private readonly TemplateSettingState _templateSettingState;

        /// <summary>
        /// A null state gives a null Id and a null State, so State can be true, false or null.
        /// </summary>
        public TemplateSettingStateProxy(TemplateSettingState templateSettingState)
        {
            _templateSettingState = templateSettingState;
        }
        public string Id => _templateSettingState?.Id;

        public bool? State => _templateSettingState?.State;
    }

    class SettingControlStateProxy
    {
        private readonly SettingControlState _settingControlState;

        /// <summary>
        /// A null state gives a null Id and a null UserInputValue. The value is passed on as an
        /// object, unchanged.
        /// </summary>
        public SettingControlStateProxy(SettingControlState settingControlState)
        {
            _settingControlState = settingControlState;
        }
        public string Id => _settingControlState?.Id;
        public object UserInputValue => _settingControlState?.UserInputValue;
    }

    class FileAssociationProxy : FilteredConfigurationSettingProxy
    {
        private readonly FileAssociation _fileAssociation;

        public FileAssociationProxy(FileAssociation fileAssociation) : base(fileAssociation)
        {
            _fileAssociation = fileAssociation;
        }

        /// <summary>
        /// This is the windows file extension (for example, ProfileUnity would be ".prou")
        /// </summary>
        public string Extension => _fileAssociation.Extension;

        /// <summary>
        /// This is the executable to be associated with this windows extension
        /// </summary>
        public string Executable => _fileAssociation.Executable;

        /// <summary>
        /// This is the command line option to the associated extension (i.e. "/s")
        /// </summary>
        public string CommandLineOptions => _fileAssociation.CommandLineOptions;
    }

    /// <summary>
    /// Bundle written on export and read back on import. All four lists start empty, so callers can
    /// add to them without null checks.
    /// </summary>
    class ExportObject
    {
        /// <summary>
        /// Stamps the export time in UTC and the assembly version. The entity goes into the list of
        /// the first type it matches, in the order checked. Any other entity type leaves all lists
        /// empty.
        /// </summary>
        public ExportObject(ProuEntity entity) : this()
        {
            DateExported = DateTime.UtcNow;
            ProuVersion = EnvironmentUtility.AssemblyVersion;           

            if (entity is Configuration) Configurations.Add(entity as Configuration);
            else if (entity is Filter) Filters.Add(entity as Filter);
            else if (entity is PortabilityRuleset) PortabilityRulesets.Add(entity as PortabilityRuleset);
            else if (entity is Template) Templates.Add(entity as Template);
        }

        /// <summary>
        /// Used alone, for example by a deserializer, this constructor leaves DateExported at its
        /// default and ProuVersion null.
        /// </summary>
        public ExportObject()
        {
            Configurations = new List<Configuration>();
            Filters = new List<Filter>();
            PortabilityRulesets = new List<PortabilityRuleset>();
            Templates = new List<Template>();
        }

        public DateTime DateExported { get; set; }

        public string ProuVersion { get; set;  }

        public List<Configuration> Configurations { get; set; }

        public List<Filter> Filters { get; set; }

        public List<PortabilityRuleset> PortabilityRulesets { get; set; }

        public List<Template> Templates { get; set; }

        /// <summary>
        /// These two settings collections are never set by either constructor, so they stay null
        /// unless assigned.
        /// </summary>
        public IDictionary GlobalVariableProuSettings { get; set; }

        public IList PathOverrideProuSettings { get; set; }
    }

    class GpoScriptProxy
    {
        /// <summary>
        /// Copies the values once, when built, so later changes to the script are not seen. A null
        /// script throws here.
        /// </summary>
        public GpoScriptProxy(GpoScript gpoScript)
        {
            CmdLine = gpoScript.CmdLine;
            Parameters = gpoScript.Parameters;
            Type = gpoScript.Type;
        }

        public string CmdLine { get; set; }
        public string Parameters { get; set; }
        public GpoScriptType Type { get; set; }
    }

    class PrinterInstallProxy : FilteredConfigurationSettingProxy
    {
        private readonly PrinterInstall _printerInstall;

        public PrinterInstallProxy(PrinterInstall printerInstall) : base(printerInstall)
        {
            _printerInstall = printerInstall;
        }

        public string PrinterName => _printerInstall.PrinterName;

        public string PortName => _printerInstall.PortName;

        public string PrinterDriver => _printerInstall.PrinterDriver;

        public string PrinterDriverInfPath => _printerInstall.PrinterDriverInfPath;
    }

    class RegistryRedirectionProxy : FilteredConfigurationSettingProxy
    {
        private readonly RegistryRedirection _registryRedirection;

        public RegistryRedirectionProxy(RegistryRedirection registryRedirection) : base(registryRedirection)
        {
            _registryRedirection = registryRedirection;
        }

        public RegistryHiveType SourceHive => _registryRedirection.SourceHive;

        public string SourceKey => _registryRedirection.SourceKey;

        public RegistryHiveType TargetHive => _registryRedirection.TargetHive;

        public string TargetKey => _registryRedirection.TargetKey;
    }

    class AppstreamAppProxy : FilteredConfigurationSettingProxy
    {
        private readonly AppstreamApp _appstreamApp;

        public AppstreamAppProxy(AppstreamApp appstreamApp) : base(appstreamApp)
        {
            _appstreamApp = appstreamApp;
        }

        public string Arguments => _appstreamApp.Arguments;

        public string Icon => _appstreamApp.Icon;

        public int IconIndex => _appstreamApp.IconIndex;

        public string Name => _appstreamApp.Name;

        public string StartIn => _appstreamApp.StartIn;

        public string Target => _appstreamApp.Target;
    }

    class ApplicationRestrictionProxy : FilteredConfigurationSettingProxy
    {
        private readonly ApplicationRestriction _applicationRestriction;

        public ApplicationRestrictionProxy(ApplicationRestriction applicationRestriction) : base(applicationRestriction)
        {
            _applicationRestriction = applicationRestriction;
        }

        /// <summary>
        /// This is the type of action to perform in relation to the value provided
        /// </summary>
        public PrivilegeElevationActionType Action => _applicationRestriction.Action;

        /// <summary>
        /// This represents the type of matching to perform against the application file path or window name/class
        /// </summary>
        public PrivilegeElevationMatchType Match => _applicationRestriction.Match;

        /// <summary>
        /// This is the value which can be a file name (full path allowed), or the window name/class
        /// </summary>
        public string Value => _applicationRestriction.Value;

        /// <summary>
        /// This setting modifies the registry to hide this application from the Programs and Features Control Panel applet
        /// </summary>
        public bool HideApplication => _applicationRestriction.HideApplication;

        /// <summary>
        /// This is the name given to the application in Programs and Features
        /// </summary>
        public string ProgramsAndFeaturesName => _applicationRestriction.ProgramsAndFeaturesName;
    }

    /// <summary>
    /// Export form of a configuration. The filter and ruleset lists start empty and are filled by
    /// whoever builds the export.
    /// </summary>
    class ConfigurationExportProxy : ConfigurationProxy, IExportable
    {
        private readonly List<FilterProxy> _filterProxies = new List<FilterProxy>();
        private readonly List<PortabilityRulesetProxy> _portabilityRulesetProxies = new List<PortabilityRulesetProxy>();

        public ConfigurationExportProxy(Configuration configuration) : base(configuration)
        {
        }

        public List<FilterProxy> Filters => _filterProxies;

        public List<PortabilityRulesetProxy> PortabilityRulesets => _portabilityRulesetProxies;

        //IExportable
        public DateTime Exported => DateTime.Now;

        /// <summary>
        /// Uses ProductVersion, while ExportObject stores AssemblyVersion, so the two export shapes
        /// may carry different version strings.
        /// </summary>
        public string ProfileUnityVersion => EnvironmentUtility.ProductVersion;
    }

    /// <summary>
    /// Import shape. It mirrors the property names of ConfigurationExportProxy so an exported file
    /// can be read back into a Configuration.
    /// </summary>
    class ConfigurationImportProxy : Configuration
    {
        public List<Filter> Filters { get; set; }

        public List<PortabilityRuleset> PortabilityRulesets { get; set; }

        public DateTime Exported { get; set; }

        public string ProfileUnityVersion { get; set; }
    }


    class DesktopStartMenuProxy : FilteredConfigurationSettingProxy
    {
        /// <summary>
        /// Desktop &amp; Start Menu UI
        /// </summary>
        private readonly DesktopStartMenu _desktopStartMenu;

        public DesktopStartMenuProxy(DesktopStartMenu desktopStartMenu) : base(desktopStartMenu)
        {
            _desktopStartMenu = desktopStartMenu;
        }

        public DesktopStartMenuState State => _desktopStartMenu.State;

        public DesktopStartMenuStyleType Style => _desktopStartMenu.Style;

        public DesktopStartMenuWinKeyBehaviorType WinKeyBehavior => _desktopStartMenu.WinKeyBehavior;
    }

    class FilesystemRuleProxy
    {
        private readonly FilesystemRule _filesystemRule;

        public FilesystemRuleProxy(FilesystemRule filesystemRule)
        {
            _filesystemRule = filesystemRule;
        }
        /// <summary>
        /// This is the operation type that will be performed against the path
        /// </summary>
        public RuleOperationType Operation => _filesystemRule.Operation;

        /// <summary>
        /// This is the folder type, which is an enumerated value of selectable folders to match against (not used if path is populated)
        /// </summary>
        public FilesystemFolderType Folder => _filesystemRule.Folder;

        /// <summary>
        /// This is the full path used if a custom folder is selected
        /// </summary>
        public string Path => _filesystemRule.Path;
    }

    class FilterExportProxy : FilterProxy, IExportable
    {
        public FilterExportProxy(Filter filter) : base(filter)
        {
        }

        /// <summary>
        /// Local time, taken each time it is read.
        /// </summary>
        public DateTime Exported => DateTime.Now;

        public string ProfileUnityVersion => EnvironmentUtility.ProductVersion;
    }

    class FlexAppDiaProxy : FilteredConfigurationSettingProxy
    {
        private readonly FlexAppDia _flexAppDia;
        private List<FlexAppDiasToFlexAppPackagesProxy> _flexAppDiasToFlexAppPackagesProxies;

        public FlexAppDiaProxy(FlexAppDia flexAppDia) : base(flexAppDia)
        {
            _flexAppDia = flexAppDia;
        }

        /// <summary>
        /// This is the list of FlexApp packages and their "attributes".
        /// For the actual FlexApp package properties, please see <see cref="FlexAppDiasToFlexAppPackagesProxy.FlexAppPackage"></see>.
        /// Each FlexAppPackage contains mount and link information.
        /// </summary>
        public IList<FlexAppDiasToFlexAppPackagesProxy> FlexAppPackages
        {
            get
            {
                // Built once, on first read, and cached after that. Later changes to the source
                // list are not seen by this proxy.
                if (_flexAppDiasToFlexAppPackagesProxies == null)
                {
                    _flexAppDiasToFlexAppPackagesProxies = new List<FlexAppDiasToFlexAppPackagesProxy>();
                    // A null source list yields an empty list, never null.
                    if (_flexAppDia.FlexAppPackages != null)
                    {
                        _flexAppDiasToFlexAppPackagesProxies.AddRange(_flexAppDia.FlexAppPackages.Select(x => new FlexAppDiasToFlexAppPackagesProxy(x)).ToArray());
                    }
                }
                return _flexAppDiasToFlexAppPackagesProxies;
            }
        }

        /// <summary>
        /// This sets the playback type.
        /// LinkNumbered means that all packages which are "link" mounted will have a number appended (allows two versions of a FlexApp Package).
        /// NoSubfolder means the "\flexapp\" subfolder will be omitted from the mounted link paths.
        /// This is useful if you link packages into FlexDisk outside of UIA
        /// </summary>
        public FlexAppPlaybackType Playback => _flexAppDia.Playback;

        /// <summary>
        /// When a new FlexApp package is mounted on top of another FlexApp package (or on top of a previous layer created by FlexApp itself)
        /// the precedence order of FlexApp package layers is altered. Check this option to reverse the playback order, with the first package mounted
        /// being on top, and each subsequent package being placed under the previous layers.
        /// </summary>
        public bool ReversePlay => _flexAppDia.ReversePlay;
    }

    class FlexAppDiasToFlexAppPackagesProxy
    {
        private readonly FlexAppDiasToFlexAppPackages _flexAppDiasToFlexAppPackages;

        public FlexAppDiasToFlexAppPackagesProxy(FlexAppDiasToFlexAppPackages flexAppDiasToFlexAppPackages)
        {
            _flexAppDiasToFlexAppPackages = flexAppDiasToFlexAppPackages;
        }

        /// <summary>
        /// This establishes the order of FlexApp packages to be mounted (and subsequently affects UIA attachment order as well, if UIA is embedded).
        /// Lower sequence numbers are mounted first, and therefore are subvertable by subsequent FlexApp packages with higher sequence numbers.
        /// Use the ReversePlay option in FlexDia if you want the package with the first sequence number to have precedence
        /// </summary>
        public int Sequence => _flexAppDiasToFlexAppPackages.Sequence;

        /// <summary>
        /// This is the path and filename of the FlexApp Packages's differencing disk (if any). If you are deploying a
        /// parent disk only, then leave this option null. It does not need to be configured for the actual run-time
        /// environment on the client because all necessary differencing disks will automatically be generated on the
        /// first mount of the primary FlexApp package and subsequent packages if necessary (just before UIA runs).
        /// However, if you have preconfigured all of the differencing disks and linked them into the VHD disk so you
        /// don't have to wait, then the name and path of the final differencing disk should go here. We'll honor and
        /// leave it alone as well as use that link directly instead of generating our own.
        /// </summary>
        public string DifferencingPath => _flexAppDiasToFlexAppPackages.DifferencingPath;

        /// <summary>
        /// Check this box to let us know whether we will use the COW (JIT) driver to mount this FlexApp package, or does the
        /// FlexApp package have to be linked into FlexDisk and use actual physical disk space to hold it (i.e. may not be cached local).
        /// FlexApp packages mounted locally using JIT have to be on the same volume as all
        /// user locations that you intent to redirect into FlexDisks...essentially all operations against a JIT disk need to operate
        /// on the same system volume, which is almost always the case because FlexApp packages should always be mounted to the "C:\" drive.
        /// If your FlexDisks are also mounted to the "C:\" drive, then we should have no problems. However you can set the size of
        /// the JIT cache, or disable local caching altogether and always just use JIT to mount these packages.
        /// </summary>
        public bool UseJit => _flexAppDiasToFlexAppPackages.UseJit;

        /// <summary>
        /// Check this option if you would like to cache any FlexApp package or FlexDisk locally physically if they have not already been cached.
        /// They are essentially links that we create into the specified local cache directory from the remote location.
        /// You must consider how you manage scenarios where the client is not able to accommodate the linking process. This could
        /// be because it is offline, or it doesn't have permission to access the specified VHD source path, etc.
        /// Be sure to configure PU to execute to User Directory Stealther and glob the entire FlexApp package (*).
        /// This will ensure that we correct any out of sync user directory links and keep them in synch with the most recently deployed packages
        /// </summary>
        public bool CacheLocal => _flexAppDiasToFlexAppPackages.CacheLocal;

        /// <summary>
        /// if enabled, then we will cache all FlexApp packages mounted
        /// as FlexDisks in this FlexDia local first if not already there. This can be time consuming, so you only want to use this after the initial rollout
        /// </summary>
        public bool CacheAllLocal => _flexAppDiasToFlexAppPackages.CacheAllLocal;

        public FlexAppPackageLiteProxy FlexAppPackage
        {
            get
            {
                // A null package gives null. Otherwise a new lite proxy is made on each read.
                if (_flexAppDiasToFlexAppPackages.FlexAppPackage == null) return null;
                return new FlexAppPackageLiteProxy(_flexAppDiasToFlexAppPackages.FlexAppPackage);
            }
        }
    }
}
