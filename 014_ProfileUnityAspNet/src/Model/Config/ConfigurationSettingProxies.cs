/*
 * Wraps configuration module entities in read-only proxies that expose their fields as get-only
 * properties. Each property reads the wrapped entity at the moment it is accessed, so later
 * changes to the entity show through and no values are copied. ConfigurationSettingProxy supplies
 * Description, Sequence and Disabled, and FilteredConfigurationSettingProxy adds a lazily built
 * Filter. Most module proxies here derive from the filtered proxy: they pass their entity to the
 * base constructor and also keep a typed reference for their own fields. FilterLiteProxy and
 * FilesystemRuleProxy stand apart, one building on EntityProxy and the other with no base class.
 */
using System;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using Path = ProfileUnity.Public.Entities.Modules.Path;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
	/// <summary>
	/// Root of the setting proxies: it keeps the setting it was built with and reads the shared
	/// fields from it. The constructor does not check for null, so a proxy over null is created
	/// without error and throws NullReferenceException on its first property read.
	/// </summary>
	internal class ConfigurationSettingProxy
    {
		private readonly ConfigurationSetting _configurationSetting;

		public ConfigurationSettingProxy(ConfigurationSetting configurationSetting)
		{
			_configurationSetting = configurationSetting;
		}

		public string Description => _configurationSetting.Description;

		public int Sequence => _configurationSetting.Sequence;

		public bool Disabled => _configurationSetting.Disabled;
	}

    /// <summary>
    /// Like every module proxy below it, this passes its entity to the base constructor and keeps
    /// it under its own type. The common fields and the module fields therefore always come from
    /// one object.
    /// </summary>
    internal class DesktopStartMenuProxy : FilteredConfigurationSettingProxy
    {
        private readonly DesktopStartMenu _desktopStartMenu;

        public DesktopStartMenuProxy(DesktopStartMenu desktopStartMenu) : base(desktopStartMenu)
        {
            _desktopStartMenu = desktopStartMenu;
        }

        /// <summary>
        /// State, Style and WinKeyBehavior are enum values passed through as stored, with no
        /// conversion or check between them.
        /// </summary>
        public DesktopStartMenuState State => _desktopStartMenu.State;

        public DesktopStartMenuStyleType Style => _desktopStartMenu.Style;

        public DesktopStartMenuWinKeyBehaviorType WinKeyBehavior => _desktopStartMenu.WinKeyBehavior;
    }

    /// <summary>
    /// Exposes a drive mapping, credentials included, exactly as the entity holds it.
    /// </summary>
    internal class DriveMappingProxy : FilteredConfigurationSettingProxy
    {
        private readonly DriveMapping _driveMapping;

        public DriveMappingProxy(DriveMapping driveMapping) : base(driveMapping)
        {
            _driveMapping = driveMapping;
        }

        public DriveMappingActionType Action => _driveMapping.Action;

        /// <summary>
        /// Each flag is read from the entity on access; the proxy does not combine or validate them
        /// against Action.
        /// </summary>
        public bool ProcessActionPostLogin => _driveMapping.ProcessActionPostLogin;

        public bool DisconnectBeforeMapping => _driveMapping.DisconnectBeforeMapping;

        public bool HideDrive => _driveMapping.HideDrive;

        public string DriveLetter => _driveMapping.DriveLetter;

        public bool MapPersistent => _driveMapping.MapPersistent;

        public string UncPath => _driveMapping.UncPath;

        public string ExplorerLabel => _driveMapping.ExplorerLabel;

        public string DriveUsername => _driveMapping.DriveUsername;

        /// <summary>
        /// The password is passed through as stored, and this proxy neither encrypts nor decrypts
        /// it. IsPasswordEncrypted is read from the same entity, so the two always describe one
        /// object.
        /// </summary>
        public string DrivePassword => _driveMapping.DrivePassword;

        public bool IsPasswordEncrypted => _driveMapping.IsPasswordEncrypted;
    }

    /// <summary>
    /// Exposes the variable name, its value and its type as stored; no expansion or validation
    /// happens here.
    /// </summary>
    internal class EnvironmentVariableProxy : FilteredConfigurationSettingProxy
    {
        private readonly EnvironmentVariable _environmentVariable;

        public EnvironmentVariableProxy(EnvironmentVariable environmentVariable) : base(environmentVariable)
        {
            _environmentVariable = environmentVariable;
        }

        public EnvironmentVariableType VariableType => _environmentVariable.VariableType;

        public string Variable => _environmentVariable.Variable;

        public string Value => _environmentVariable.Value;
    }

    /// <summary>
    /// Extension, Executable and CommandLineOptions are raw strings from the entity, unparsed.
    /// </summary>
    internal class FileAssociationProxy : FilteredConfigurationSettingProxy
    {
        private readonly FileAssociation _fileAssociation;

        public FileAssociationProxy(FileAssociation fileAssociation) : base(fileAssociation)
        {
            _fileAssociation = fileAssociation;
        }

		public string Extension => _fileAssociation.Extension;

        public string Executable => _fileAssociation.Executable;

        public string CommandLineOptions => _fileAssociation.CommandLineOptions;
    }

    /// <summary>
    /// Summarises a filter for display and, unlike the setting proxies, can be built over a null
    /// filter: Name and Comments then fall back to fixed text.
    /// </summary>
    internal class FilterLiteProxy : EntityProxy
    {
        private readonly Public.Entities.Filter _filter;

        public FilterLiteProxy(Public.Entities.Filter filter) : base(filter)
        {
            _filter = filter;
        }

        /// <summary>
        /// With no filter, Name is the localized no-filter text rather than null, so it can be
        /// shown directly.
        /// </summary>
        public string Name => _filter != null ? _filter.Name : Localization.Properties.Res.NoFilterDescription;

        /// <summary>
        /// Empty string, not null, when no filter is wrapped.
        /// </summary>
        public string Comments => _filter != null ? _filter.Comments : "";

        /// <summary>
        /// The only member not read from the filter. Nothing here sets it, so it stays 0 until a
        /// caller assigns it.
        /// </summary>
        public long UsedIn { get; set; }

        /// <summary>
        /// Scans the rules in order and returns the ClientId of the first rule whose ClientId is
        /// non-empty, or an empty string when none has one. For ClientIds null, "" and "a1", the
        /// result is "a1". The Disabled test reads this proxy, so it has the same result for every
        /// rule: when it is true, no rule matches and the result is empty.
        /// </summary>
        public string TenantId => _filter.FilterRules.FirstOrDefault(x => !string.IsNullOrEmpty(x.ClientId) && !Disabled)?.ClientId ?? string.Empty;

    }

    /// <summary>
    /// Has no base class, so unlike the proxies around it, it carries no Description, Sequence,
    /// Disabled or Filter. It exposes only the rule's operation, folder type and path.
    /// </summary>
    internal class FilesystemRuleProxy
    {
        private readonly Public.Entities.FilesystemRule _filesystemRule;

        public FilesystemRuleProxy(Public.Entities.FilesystemRule filesystemRule)
        {
            _filesystemRule = filesystemRule;
        }

        public RuleOperationType Operation => _filesystemRule.Operation;

        public FilesystemFolderType Folder => _filesystemRule.Folder;

        public string Path => _filesystemRule.Path;
    }

    /// <summary>
    /// The largest proxy here; its options are exposed one by one, with no check that they agree
    /// with each other or with Redirection.
    /// </summary>
    internal class FolderRedirectionProxy : FilteredConfigurationSettingProxy
    {
        private readonly FolderRedirection _folderRedirection;

        public FolderRedirectionProxy(FolderRedirection folderRedirection) : base(folderRedirection)
        {
            _folderRedirection = folderRedirection;
        }

        public ShellFolderType ShellFolder => _folderRedirection.ShellFolder;

        public string CustomPath => _folderRedirection.CustomPath;

        public bool SessionIsolation => _folderRedirection.SessionIsolation;

        public RedirectionType Redirection => _folderRedirection.Redirection;

        public bool ResetToDefault => _folderRedirection.ResetToDefault;

        public string RedirectToFolder => _folderRedirection.RedirectToFolder;

        public bool HidePreviousPathAfterRedirect => _folderRedirection.HidePreviousPathAfterRedirect;

        /// <summary>
        /// FileTransferRule and the sync flags below it are passed through independently; nothing
        /// here decides which of them apply.
        /// </summary>
        public FolderRedirectFileTransferRuleType FileTransferRule => _folderRedirection.FileTransferRule;

        public bool OnlyMigrateExistingFiles => _folderRedirection.OnlyMigrateExistingFiles;

        public bool RemoveExtraneousFiles => _folderRedirection.RemoveExtraneousFiles;

        public bool OnlySyncNewFiles => _folderRedirection.OnlySyncNewFiles;

        public bool OnlySyncLocalShellFolders => _folderRedirection.OnlySyncLocalShellFolders;

        public bool LimitBandwidth => _folderRedirection.LimitBandwidth;

        /// <summary>
        /// BandwidthLimit and BandwidthSize are exposed separately; neither is combined with the
        /// other or checked against LimitBandwidth.
        /// </summary>
        public int BandwidthLimit => _folderRedirection.BandwidthLimit;

        public BandwidthSizeType BandwidthSize => _folderRedirection.BandwidthSize;

        public string Exclude => _folderRedirection.Exclude;
    }

    /// <summary>
    /// Filespec, Section, Value and Data are raw strings; this proxy does not parse them or check
    /// them against Action.
    /// </summary>
    internal class IniFileProxy : FilteredConfigurationSettingProxy
    {
        private readonly IniFile _iniFile;

        public IniFileProxy(IniFile iniFile) : base(iniFile)
        {
            _iniFile = iniFile;
        }

        public IniFileActionType Action => _iniFile.Action;

        public string Filespec => _iniFile.Filespec;

        public string Section => _iniFile.Section;

        public string Value => _iniFile.Value;

        public string Data => _iniFile.Data;
    }

    /// <summary>
    /// Exposes browser options as stored; PersonalizedFavMenu keeps its OptionRuleType value
    /// unconverted.
    /// </summary>
    internal class InternetExplorerProxy : FilteredConfigurationSettingProxy
    {
        private readonly InternetExplorer _internetExplorer;

        public InternetExplorerProxy(InternetExplorer internetExplorer) : base(internetExplorer)
        {
            _internetExplorer = internetExplorer;
        }

        public string StartPage => _internetExplorer.StartPage;

        public string DownloadDirectory => _internetExplorer.DownloadDirectory;

        public OptionRuleType PersonalizedFavMenu => _internetExplorer.PersonalizedFavMenu;

        public bool SortFavorites => _internetExplorer.SortFavorites;
        
        public bool RemoveInternetConnectionWizard => _internetExplorer.RemoveInternetConnectionWizard;
    }

    /// <summary>
    /// Wraps the InternetProxy entity. ProxyPort is an int passed through with no range check, and
    /// ScriptAddress and ProxyAddress are not validated.
    /// </summary>
    internal class InternetProxyProxy : FilteredConfigurationSettingProxy
    {
        private readonly InternetProxy _internetProxy;

        public InternetProxyProxy(InternetProxy internetProxy) : base(internetProxy)
        {
            _internetProxy = internetProxy;
        }

        public bool DetectSettings => _internetProxy.DetectSettings;

        public bool UseScript => _internetProxy.UseScript;

        public string ScriptAddress => _internetProxy.ScriptAddress;

        public bool UseProxyServer => _internetProxy.UseProxyServer;

        public string ProxyAddress => _internetProxy.ProxyAddress;

        public int ProxyPort => _internetProxy.ProxyPort;

        public bool BypassProxyForLocal => _internetProxy.BypassProxyForLocal;

        public string Exclude => _internetProxy.Exclude;
    }

    /// <summary>
    /// Action, UploadPath and ServerUrl come straight from the entity, with no URL or path checks.
    /// </summary>
    internal class InventoryProxy : FilteredConfigurationSettingProxy
    {
        private readonly Inventory _inventory;

        public InventoryProxy(Inventory inventory) : base(inventory)
        {
            _inventory = inventory;
        }

        public InventoryActionType Action => _inventory.Action;

        public string UploadPath => _inventory.UploadPath;

        public string ServerUrl => _inventory.ServerUrl;
    }

    /// <summary>
    /// Each optional store is an Enable flag with a path beside it, and the path is exposed
    /// whatever the flag says.
    /// </summary>
    internal class MapiProfileProxy : FilteredConfigurationSettingProxy
    {
        private readonly MapiProfile _mapiProfile;

        public MapiProfileProxy(MapiProfile mapiProfile) : base(mapiProfile)
        {
            _mapiProfile = mapiProfile;
        }

        public MapiProfileActionType Action => _mapiProfile.Action;

        public string MailProfileName => _mapiProfile.MailProfileName;

        public string ExchangeServer => _mapiProfile.ExchangeServer;

        public string MailboxName => _mapiProfile.MailboxName;

        public bool EnablePersonalAddressBook => _mapiProfile.EnablePersonalAddressBook;

        public string PersonalAddressBookPath => _mapiProfile.PersonalAddressBookPath;

        public bool EnablePersonalFolders => _mapiProfile.EnablePersonalFolders;

        public string PersonalFolderPath => _mapiProfile.PersonalFolderPath;

        public bool EnableOfflineFolders => _mapiProfile.EnableOfflineFolders;

        public string OfflineFolderPath => _mapiProfile.OfflineFolderPath;

        public bool EnableOfflineAddressBook => _mapiProfile.EnableOfflineAddressBook;

        public string OfflineAddressBookPath => _mapiProfile.OfflineAddressBookPath;

        public bool SetAsDefaultProfile => _mapiProfile.SetAsDefaultProfile;
    }

    /// <summary>
    /// Carries schedule and tracking fields as well as the message itself. SpecificDate is
    /// nullable, so readers must handle a setting with no date.
    /// </summary>
    internal class MessageBoxProxy : FilteredConfigurationSettingProxy
    {
        private readonly MessageBox _messageBox;

        public MessageBoxProxy(MessageBox messageBox) : base(messageBox)
        {
            _messageBox = messageBox;
        }

        public string WindowTitle => _messageBox.WindowTitle;

        public string Message => _messageBox.Message;

        public MessageBoxStyleType Style => _messageBox.Style;

        /// <summary>
        /// Timeout is the entity's int, passed through with no bounds check.
        /// </summary>
        public int Timeout => _messageBox.Timeout;

        public ScheduleType Schedule => _messageBox.Schedule;

        public ScheduleDayOfWeekType DayOfWeek => _messageBox.DayOfWeek;

        public ScheduleDayOfMonthType DayOfMonth => _messageBox.DayOfMonth;

        public DateTime? SpecificDate => _messageBox.SpecificDate;

        public RunTimeFrequencyType Frequency => _messageBox.Frequency;
        
        public string Uid => _messageBox.Uid;
        
        public string TrackingPath => _messageBox.TrackingPath;
    }

	/// <summary>
	/// Action, Path and LocalCacheOverridePath are read through from the entity; the override path
	/// may be whatever the entity stores.
	/// </summary>
	internal class MsixAppProxy : FilteredConfigurationSettingProxy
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
	/// Version and Folder are enum values and Path is a raw string, all passed through unchanged.
	/// </summary>
	internal class OfficeFileLocationProxy : FilteredConfigurationSettingProxy
    {
        private readonly OfficeFileLocation _officeFileLocation;

        public OfficeFileLocationProxy(OfficeFileLocation officeFileLocation) : base(officeFileLocation)
        {
            _officeFileLocation = officeFileLocation;
        }

        public OfficeVersionType Version => _officeFileLocation.Version;

        public OfficeFolderType Folder => _officeFileLocation.Folder;

        public string Path => _officeFileLocation.Path;
    }

    /// <summary>
    /// Every option except UserName and Initials is an OptionRuleType passed through unconverted.
    /// </summary>
    internal class OfficeOptionProxy : FilteredConfigurationSettingProxy
    {
        private readonly OfficeOption _officeOption;

        public OfficeOptionProxy(OfficeOption officeOption) : base(officeOption)
        {
            _officeOption = officeOption;
        }

        public string UserName => _officeOption.UserName;

        public string Initials => _officeOption.Initials;

        public OptionRuleType PersonalizedMenus => _officeOption.PersonalizedMenus;

        public OptionRuleType StartupDialogs => _officeOption.StartupDialogs;

        public OptionRuleType CustomerFeedback => _officeOption.CustomerFeedback;

        public OptionRuleType LanguageBar => _officeOption.LanguageBar;

        public OptionRuleType ShowOfficeClipboard => _officeOption.ShowOfficeClipboard;

        public OptionRuleType CollectWithoutShowingOfficeClipboard => _officeOption.CollectWithoutShowingOfficeClipboard;

        public OptionRuleType ShowOfficeClipboardIcon => _officeOption.ShowOfficeClipboardIcon;

        public OptionRuleType ShowStatusWhenCopying => _officeOption.ShowStatusWhenCopying;
    }

    /// <summary>
    /// The interval values are plain ints exposed beside their option fields. CleanOutInterval is
    /// exposed apart from CleanOutIntervalType, and the two are not combined here.
    /// </summary>
    internal class OutlookProxy : FilteredConfigurationSettingProxy
    {
        private readonly Outlook _outlook;

        public OutlookProxy(Outlook outlook) : base(outlook)
        {
            _outlook = outlook;
        }

        public OptionRuleType WarnBeforePermDelete => _outlook.WarnBeforePermDelete;

        public OutlookDeleteRuleType EmptyDeleted => _outlook.EmptyDeleted;

        public OptionRuleType RemoveExtraLinesInPlain => _outlook.RemoveExtraLinesInPlain;

        public OptionRuleType SaveCopyToSentItems => _outlook.SaveCopyToSentItems;

        public OptionRuleType AutoSaveUnsent => _outlook.AutoSaveUnsent;

        /// <summary>
        /// The interval is read even when AutoSaveUnsent would not use it; no consistency check is
        /// made.
        /// </summary>
        public int AutoSaveUnsentIntervalInMinutes => _outlook.AutoSaveUnsentIntervalInMinutes;

        public OutlookMessageFormatType MessageFormat => _outlook.MessageFormat;

        public OptionRuleType UseWordAsEditor => _outlook.UseWordAsEditor;

        public OptionRuleType PromptForProfile => _outlook.PromptForProfile;

        public OptionRuleType AutoArchive => _outlook.AutoArchive;

        public int AutoArchiveIntervalInDays => _outlook.AutoArchiveIntervalInDays;

        public bool PromptBeforeAutoArchive => _outlook.PromptBeforeAutoArchive;

        public bool DeleteExpiredItems => _outlook.DeleteExpiredItems;

        public bool ShowArchiveFolder => _outlook.ShowArchiveFolder;

        public int CleanOutInterval => _outlook.CleanOutInterval;

        public CalendarIntervalType CleanOutIntervalType => _outlook.CleanOutIntervalType;

        public string AutoArchiveFullPath => _outlook.AutoArchiveFullPath;
    }

    /// <summary>
    /// Here Path is the module entity, through the alias at the top, not a string.
    /// </summary>
    internal class PathProxy : FilteredConfigurationSettingProxy
    {
        private readonly Path _path;

        public PathProxy(Path path) : base(path)
        {
            _path = path;
        }

        /// <summary>
        /// Action and FullPath are read from the entity on each access.
        /// </summary>
        public PathActionType Action => _path.Action;

        public string FullPath => _path.FullPath;
    }
}
