/*
 * Collects public string constants under area comments for ProU, Config, AD, GPO, Collector,
 * Inventory, FlexDisk and Install. Most values are "RS_" followed by the constant's words in
 * PascalCase, so RS_PROU_GET_CONFIG holds "RS_ProuGetConfig"; the few that deviate are noted where
 * they occur. Because they are const, each value is copied into any assembly compiled against it,
 * so a changed value reaches that assembly only after it is rebuilt.
 */
namespace ProfileUnity.Web
{
	/// <summary>
	/// Static, so it has no instances and holds only these constants; the Inventory and Install
	/// blocks do not use their own area word as a prefix.
	/// </summary>
	public static class RestServiceResources
	{
		// ProU
		public const string RS_PROU_GET_ALL_CONFIGS = "RS_ProuGetAllConfigs";
		/// <summary>
		/// Thirteen config keys; beyond the ten verbs shared with the filter and portability
		/// blocks, only configs have CREATE_CONFIG_BY_TEMPLATE, DOWNLOAD_CONFIG_SCRIPT and
		/// DEPLOY_CONFIG.
		/// </summary>
		public const string RS_PROU_CREATE_OR_UPDATE_CONFIG = "RS_ProuCreateOrUpdateConfig";
		public const string RS_PROU_CREATE_CONFIG_BY_TEMPLATE = "RS_ProuCreateConfigByTemplate";
		public const string RS_PROU_DELETE_CONFIG = "RS_ProuDeleteConfig";
		public const string RS_PROU_GET_CONFIG = "RS_ProuGetConfig";
		public const string RS_PROU_DOWNLOAD_CONFIG_SCRIPT = "RS_ProuDownloadConfigScript";
		public const string RS_PROU_DEPLOY_CONFIG = "RS_ProuDeployConfig";
		public const string RS_PROU_COPY_CONFIG = "RS_ProuCopyConfig";
		public const string RS_PROU_DISABLE_CONFIG = "RS_ProuDisableConfig";
		public const string RS_PROU_ENABLE_CONFIG = "RS_ProuEnableConfig";
		public const string RS_PROU_REPORT_CONFIG = "RS_ProuReportConfig";
		public const string RS_PROU_DOWNLOAD_CONFIG = "RS_ProuDownloadConfig";
		public const string RS_PROU_IMPORT_CONFIG = "RS_ProuImportConfig";

		/// <summary>
		/// Filter keys cover the same ten verbs, in the same order from GET_ALL through IMPORT, as
		/// the portability keys below.
		/// </summary>
		public const string RS_PROU_GET_ALL_FILTERS = "RS_ProuGetAllFilters";
		public const string RS_PROU_CREATE_OR_UPDATE_FILTER = "RS_ProuCreateOrUpdateFilter";
		public const string RS_PROU_DELETE_FILTER = "RS_ProuDeleteFilter";
		public const string RS_PROU_GET_FILTER = "RS_ProuGetFilter";
		public const string RS_PROU_COPY_FILTER = "RS_ProuCopyFilter";
		public const string RS_PROU_DISABLE_FILTER = "RS_ProuDisableFilter";
		public const string RS_PROU_ENABLE_FILTER = "RS_ProuEnableFilter";
		public const string RS_PROU_REPORT_FILTER = "RS_ProuReportFilter";
		public const string RS_PROU_DOWNLOAD_FILTER = "RS_ProuDownloadFilter";
		public const string RS_PROU_IMPORT_FILTER = "RS_ProuImportFilter";

		/// <summary>
		/// The plural PORTABILITIES in the name becomes Portabilities in the value, following the
		/// word-for-word mapping the other GET_ALL keys use.
		/// </summary>
		public const string RS_PROU_GET_ALL_PORTABILITIES = "RS_ProuGetAllPortabilities";
		public const string RS_PROU_CREATE_OR_UPDATE_PORTABILITY = "RS_ProuCreateOrUpdatePortability";
		public const string RS_PROU_DELETE_PORTABILITY = "RS_ProuDeletePortability";
		public const string RS_PROU_GET_PORTABILITY = "RS_ProuGetPortability";
		public const string RS_PROU_COPY_PORTABILITY = "RS_ProuCopyPortability";
		public const string RS_PROU_DISABLE_PORTABILITY = "RS_ProuDisablePortability";
		public const string RS_PROU_ENABLE_PORTABILITY = "RS_ProuEnablePortability";
		public const string RS_PROU_REPORT_PORTABILITY = "RS_ProuReportPortability";
		public const string RS_PROU_DOWNLOAD_PORTABILITY = "RS_ProuDownloadPortability";
		public const string RS_PROU_IMPORT_PORTABILITY = "RS_ProuImportPortability";

		/// <summary>
		/// FlexApp package keys have no copy, report, download or import entries, and
		/// SET_WORKING_STATE appears in no other block. FLEXAPPPACKAGE is one word in the name but
		/// FlexAppPackage in the value, so this value cannot be derived mechanically from the name.
		/// </summary>
		public const string RS_PROU_GET_ALL_FLEXAPPPACKAGES = "RS_ProuGetAllFlexAppPackages";
		public const string RS_PROU_CREATE_OR_UPDATE_FLEXAPPPACKAGE = "RS_ProuCreateOrUpdateFlexAppPackage";
		public const string RS_PROU_DELETE_FLEXAPPPACKAGE = "RS_ProuDeleteFlexAppPackage";
		public const string RS_PROU_GET_FLEXAPPPACKAGE = "RS_ProuGetFlexAppPackage";
		public const string RS_PROU_DISABLE_FLEXAPPPACKAGE = "RS_ProuDisableFlexAppPackage";
		public const string RS_PROU_ENABLE_FLEXAPPPACKAGE = "RS_ProuEnableFlexAppPackage";
		public const string RS_PROU_SET_WORKING_STATE_FLEXAPPPACKAGE = "RS_ProuSetWorkingStateFlexAppPackage";

		/// <summary>
		/// Template keys open with CREATE_OR_UPDATE rather than GET_ALL, carry VALIDATE, which no
		/// other block has, and lack copy, disable, enable and report.
		/// </summary>
		public const string RS_PROU_CREATE_OR_UPDATE_TEMPLATE = "RS_ProuCreateOrUpdateTemplate";
		public const string RS_PROU_GET_ALL_TEMPLATES = "RS_ProuGetAllTemplates";
		public const string RS_PROU_DELETE_TEMPLATE = "RS_ProuDeleteTemplate";
		public const string RS_PROU_GET_TEMPLATE = "RS_ProuGetTemplate";
		public const string RS_PROU_VALIDATE_TEMPLATE = "RS_ProuValidateTemplate";
		public const string RS_PROU_DOWNLOAD_TEMPLATE = "RS_ProuDownloadTemplate";
		public const string RS_PROU_IMPORT_TEMPLATE = "RS_ProuImportTemplate";

		/// <summary>
		/// GET_ENUM_TYPES and GET_CONFIG_MODS sit outside the per-object blocks above while keeping
		/// the RS_PROU_ prefix.
		/// </summary>
		public const string RS_PROU_GET_ENUM_TYPES = "RS_ProuGetEnumTypes";
		public const string RS_PROU_GET_CONFIG_MODS = "RS_ProuGetConfigMods";

		/// <summary>
		/// SEARCH and SUMMARY carry only a verb after the RS_PROU_ prefix.
		/// </summary>
		public const string RS_PROU_SEARCH = "RS_ProuSearch";
		public const string RS_PROU_SUMMARY = "RS_ProuSummary";

		// Config
		public const string RS_CONFIG_DOWNLOAD_CS_MONITOR = "RS_ConfigDownloadCsMonitor";
		/// <summary>
		/// Three DOWNLOAD keys and three DEPLOY keys, with CLIENT_TOOLS in both; the RS_CONFIG_
		/// prefix continues under three separate Config headings.
		/// </summary>
		public const string RS_CONFIG_DOWNLOAD_FAP_CONSOLE = "RS_ConfigDownloadFapConsole";
		public const string RS_CONFIG_DOWNLOAD_CLIENT_TOOLS = "RS_ConfigDownloadClientTools";
		public const string RS_CONFIG_DEPLOY_CLIENT_TOOLS = "RS_ConfigDeployClientTools";
		public const string RS_CONFIG_DEPLOY_NODES_XML = "RS_ConfigDeployNodesXml";
		public const string RS_CONFIG_DEPLOY_USER_SERVICE_CONFIG = "RS_ConfigDeployUserServiceConfig";

		// AD
		public const string RS_AD_GET_DOMAIN_CONTROLLERS = "RS_AdGetDomainControllers";
		/// <summary>
		/// GET_AD_HIERARCHY repeats the area word, so its value reads RS_AdGetAdHierarchy, with Ad
		/// twice.
		/// </summary>
		public const string RS_AD_CACHE_USER_IMAGE = "RS_AdCacheUserImage";
		public const string RS_AD_GET_AD_HIERARCHY = "RS_AdGetAdHierarchy";
		public const string RS_AD_GET_ALL_COMPUTERS = "RS_AdGetAllComputers";

		public const string RS_AD_GET_ALL_USERS = "RS_AdGetAllUsers";
		public const string RS_AD_GET_ALL_ORGANIZATION_UNITS = "RS_AdGetAllOrganizationUnits";
		public const string RS_AD_GET_ORGANIZATION_UNIT = "RS_AdGetOrganizationUnit";
		public const string RS_AD_CREATE_ORGANIZATION_UNIT = "RS_AdCreateOrganizationUnit";

		public const string RS_AD_GET_ALL_GROUPS = "RS_AdGetAllGroups";
		public const string RS_AD_GET_GROUP = "RS_AdGetGroup";
		public const string RS_AD_CREATE_GROUP = "RS_AdCreateGroup";
		public const string RS_AD_GET_USERS_FROM_GROUP = "RS_AdGetUsersFromGroup";
		public const string RS_AD_GET_USER_COUNT_FROM_GROUP = "RS_AdGetUserCountFromGroup";

		// GPO
		public const string RS_GPO_GET_ALL = "RS_GpoGetAll";
		/// <summary>
		/// GPO keys read a single entry either by id or by display name, as two separate keys, next
		/// to get-all, create-or-update and delete.
		/// </summary>
		public const string RS_GPO_CREATE_OR_UPDATE = "RS_GpoCreateOrUpdate";
		public const string RS_GPO_GET_BY_ID = "RS_GpoGetById";
		public const string RS_GPO_GET_BY_DISPLAY_NAME = "RS_GpoGetByDisplayName";
		public const string RS_GPO_DELETE = "RS_GpoDelete";

		// Config
		public const string RS_CONFIG_CERT_USE_DEFAULT = "RS_ConfigCertUseDefault";
		public const string RS_CONFIG_CERT_IMPORT = "RS_ConfigCertImport";

		public const string RS_CONFIG_UPDATE_CONFIGURATION = "RS_ConfigUpdateConfiguration";
		public const string RS_CONFIG_GET_CONFIGURATION = "RS_ConfigGetConfiguration";

		// Config	
		public const string RS_CONFIG_GET_LOG = "RS_ConfigGetLog";

		/// <summary>
		/// User keys follow the ProU verb style with GET_USERS, GET, DELETE, DISABLE, ENABLE and
		/// CREATE_OR_UPDATE, but have no copy, report, download or import.
		/// </summary>
		public const string RS_CONFIG_GET_USERS = "RS_ConfigGetUsers";
		public const string RS_CONFIG_GET_USER = "RS_ConfigGetUser";
		public const string RS_CONFIG_DELETE_USER = "RS_ConfigDeleteUser";
		public const string RS_CONFIG_DISABLE_USER = "RS_ConfigDisableUser";
		public const string RS_CONFIG_ENABLE_USER = "RS_ConfigEnableUser";
		public const string RS_CONFIG_CREATE_OR_UPDATE_USER = "RS_ConfigCreateOrUpdateUser";

		/// <summary>
		/// PWD stays abbreviated in the value as Pwd.
		/// </summary>
		public const string RS_CONFIG_CHANGE_USER_PWD = "RS_ConfigChangeUserPwd";
		public const string RS_CONFIG_GET_GROUPS = "RS_ConfigGetGroups";
		public const string RS_CONFIG_GET_CURRENT_USER = "RS_ConfigGetCurrentUser";

		/// <summary>
		/// Image keys use GET, ADD and REMOVE rather than the CREATE_OR_UPDATE and DELETE used for
		/// users.
		/// </summary>
		public const string RS_CONFIG_GET_USER_IMAGE = "RS_ConfigGetUserImage";
		public const string RS_CONFIG_ADD_USER_IMAGE = "RS_ConfigAddUserImage";
		public const string RS_CONFIG_REMOVE_USER_IMAGE = "RS_ConfigRemoveUserImage";

		public const string RS_CONFIG_GET_USER_SETTINGS = "RS_ConfigGetUserSettings";
		public const string RS_CONFIG_CREATE_OR_UPDATE_USER_SETTINGS = "RS_ConfigCreateOrUpdateUserSettings";

		public const string RS_CONFIG_BACKUP_DATABASE = "RS_ConfigBackupDatabase";
		public const string RS_CONFIG_RESTORE_DATABASE = "RS_ConfigRestoreDatabase";

		public const string RS_CONFIG_GET_PRINTERS = "RS_ConfigGetPrinters";
		/// <summary>
		/// The name gives FILESYSTEMINFO as one word, so the value is Filesysteminfo, with
		/// lower-case system and info; a case-sensitive comparison must use exactly that spelling.
		/// </summary>
		public const string RS_CONFIG_GET_FILESYSTEMINFO = "RS_ConfigGetFilesysteminfo";
		public const string RS_CONFIG_GET_SHORTCUT_LINK = "RS_ConfigGetShortcutLink";
		public const string RS_CONFIG_GET_REGISTRY_FILE = "RS_ConfigGetRegistryFile";
		public const string RS_CONFIG_READ_REGISTRY_FILE = "RS_ConfigReadRegistryFile";

		/// <summary>
		/// Notification list keys use a GET and POST pair, which only the FlexDisk assignment keys
		/// share.
		/// </summary>
		public const string RS_CONFIG_SEND_TEST_NOTIFICATION = "RS_ConfigSendTestNotification";
		public const string RS_CONFIG_GET_NOTIFICATION_LIST = "RS_ConfigGetNotificationList";
		public const string RS_CONFIG_POST_NOTIFICATION_LIST = "RS_ConfigPostNotificationList";

		// Collector
		public const string RS_COLLECTOR_LEGACY_GET_REDIRECTIONS = "RS_CollectorLegacyGetRedirections";
		/// <summary>
		/// Legacy collector keys put LEGACY after COLLECTOR in the name and Legacy after Collector
		/// in the value.
		/// </summary>
		public const string RS_COLLECTOR_LEGACY_GET_FLEXAPPS = "RS_CollectorLegacyGetFlexApps";
		public const string RS_COLLECTOR_LEGACY_DELETE_FLEXAPP = "RS_CollectorLegacyDeleteFlexApp";
		public const string RS_COLLECTOR_LEGACY_GET_SYSTEM_BY_FLEXAPP = "RS_CollectorLegacyGetSystemByFlexApp";
		public const string RS_COLLECTOR_LEGACY_GET_THINAPPS = "RS_CollectorLegacyGetThinApps";
		public const string RS_COLLECTOR_LEGACY_DELETE_THINAPP = "RS_CollectorLegacyDeleteThinApp";
		public const string RS_COLLECTOR_LEGACY_GET_SYSTEM_BY_THINAPP = "RS_CollectorLegacyGetSystemByThinApp";
		public const string RS_COLLECTOR_LEGACY_GET_SYSTEMS = "RS_CollectorLegacyGetSystems";
		/// <summary>
		/// The name ends in plural SYSTEMS while the value ends in singular System, so code that
		/// matches on the string sees RS_CollectorLegacyDeleteSystem.
		/// </summary>
		public const string RS_COLLECTOR_LEGACY_DELETE_SYSTEMS = "RS_CollectorLegacyDeleteSystem";
		public const string RS_COLLECTOR_LEGACY_GET_SYSTEM = "RS_CollectorLegacyGetSystem";
		/// <summary>
		/// The value drops Import and reads RS_CollectorLegacyInventory.
		/// </summary>
		public const string RS_COLLECTOR_LEGACY_IMPORT_INVENTORY = "RS_CollectorLegacyInventory";

		// Inventory
		public const string RS_COLLECTOR_GET_SYSTEM_REPORT = "RS_CollectorGetSystemReport";
		/// <summary>
		/// These sit under the Inventory heading yet use RS_COLLECTOR_ names and RS_Collector
		/// values, like the legacy keys.
		/// </summary>
		public const string RS_COLLECTOR_GET_FLEXAPP_UIA_REPORT = "RS_CollectorGetFlexAppUiaReport";
		/// <summary>
		/// The value spells Thinapp with a lower-case a, unlike ThinApps in the legacy keys.
		/// </summary>
		public const string RS_COLLECTOR_GET_THINAPP_REPORT = "RS_CollectorGetThinappReport";
		public const string RS_COLLECTOR_GET_REDIRECTION_REPORT = "RS_CollectorGetRedirectionReport";

		// FlexDisk
		public const string RS_FLEXDISK_GET_ALL_FLEXDISKSERVERS = "RS_FlexDiskGetAllFlexDiskServers";
		/// <summary>
		/// FlexDisk server keys cover get-all, get, create-or-update, delete, disable and enable,
		/// spread across this block, plus a separate credentials key.
		/// </summary>
		public const string RS_FLEXDISK_GET_FLEXDISKSERVER = "RS_FlexDiskGetFlexDiskServer";
		public const string RS_FLEXDISK_CREATE_OR_UPDATE_FLEXDISKSERVER = "RS_FlexDiskCreateOrUpdateFlexDiskServer";
		public const string RS_FLEXDISK_CREATE_OR_UPDATE_FLEXDISKSERVER_CREDENTIALS = "RS_FlexDiskCreateOrUpdateFlexDiskServerCredentials";
		public const string RS_FLEXDISK_GET_HOSTS = "RS_FlexDiskGetHosts";
		public const string RS_FLEXDISK_GET_DATASTORES_BY_HOST = "RS_FlexDiskGetDatastoresByHost";
		public const string RS_FLEXDISK_GET_DATASTORES = "RS_FlexDiskGetDatastores";
		public const string RS_FLEXDISK_GET_POOLS = "RS_FlexDiskGetPools";
		public const string RS_FLEXDISK_GET_MOUNTS = "RS_FlexDiskGetMounts";
		public const string RS_FLEXDISK_GET_EVENTS = "RS_FlexDiskGetEvents";
		/// <summary>
		/// Assignments can be read overall or by disk, while links are read only by disk.
		/// </summary>
		public const string RS_FLEXDISK_GET_ASSIGNMENTS = "RS_FlexDiskGetAssignments";
		public const string RS_FLEXDISK_GET_ASSIGNMENTS_BY_DISK = "RS_FlexDiskGetAssignmentsByDisk";
		public const string RS_FLEXDISK_GET_LINKS_BY_DISK = "RS_FlexDiskGetLinksByDisk";
		public const string RS_FLEXDISK_POST_ASSIGNMENTS = "RS_FlexDiskPostAssignments";
		public const string RS_FLEXDISK_DELETE_ASSIGNMENT = "RS_FlexDiskDeleteAssignment";
		public const string RS_FLEXDISK_DELETE_LINK = "RS_FlexDiskDeleteLink";
		public const string RS_FLEXDISK_DELETE_MOUNT = "RS_FlexDiskDeleteMount";
		public const string RS_FLEXDISK_DELETE_FLEXDISKSERVER = "RS_FlexDiskDeleteFlexDiskServer";
		public const string RS_FLEXDISK_DISABLE_FLEXDISKSERVER = "RS_FlexDiskDisableFlexDiskServer";
		public const string RS_FLEXDISK_ENABLE_FLEXDISKSERVER = "RS_FlexDiskEnableFlexDiskServer";

		/// <summary>
		/// USER_DATA_DISKS is a separate read from GET_DISKS.
		/// </summary>
		public const string RS_FLEXDISK_GET_APPLICATIONS = "RS_FlexDiskGetApplications";
		public const string RS_FLEXDISK_GET_DISKS = "RS_FlexDiskGetDisks";
		public const string RS_FLEXDISK_GET_USER_DATA_DISKS = "RS_FlexDiskGetUserDataDisks";
		public const string RS_FLEXDISK_CREATE_OR_UPDATE_DISK = "RS_FlexDiskCreateOrUpdateDisk";
		public const string RS_FLEXDISK_DELETE_DISK = "RS_FlexDiskDeleteDisk";

		public const string RS_FLEXDISK_GET_VC_CREDS = "RS_FlexDiskGetVcCreds";
		public const string RS_FLEXDISK_GET_VIEW_CREDS = "RS_FlexDiskGetViewCreds";

		// Install
		public const string RS_CLUSTER_INSTALL = "RS_ClusterInstall";
		/// <summary>
		/// GET_NODES is the only constant whose name has no area word after RS_, and its value is
		/// RS_GetNodes.
		/// </summary>
		public const string RS_GET_NODES = "RS_GetNodes";
	}
}
