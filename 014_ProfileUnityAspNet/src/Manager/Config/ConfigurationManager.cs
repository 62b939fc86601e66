/*
 * Manages stored configurations on top of the generic entity manager, adding role-based
 * visibility, section-level edit locks, revision history, restore, cloning and audit events. Reads
 * through GetById and the GetAll override reject or exclude any configuration whose permission
 * list contains update-configuration-hidden and return ConfigurationWithPermissions objects, while
 * GetAllIgnoreHidden goes straight to the base query. Update is the save path: it normalizes
 * shortcut paths, and for an existing record it reverts locked sections for non-admins, skips
 * unchanged saves, stores a compressed snapshot of the prior version as a revision, then notifies
 * the saved listener and raises OnAuditAction. RestoreConfiguration and UpdateWithFlexApp both
 * finish by calling Update.
 */
using MongoDB.Driver;
using ProfileUnity.Localization.Properties;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Extensions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using Path = ProfileUnity.Public.Entities.Modules.Path;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Enums;
using System.Security.Principal;

namespace ProfileUnity.AspNet.Manager.Config
{
    /// <summary>
    /// Configuration manager
    /// </summary>
    public class ConfigurationManager : EntityManager<Configuration>, IConfigurationManager
    {
        #region Fields

        /// <summary>
        /// Used by RestoreConfiguration to list and recreate filters, and by UpdateWithFlexApp to
        /// look up a filter by name.
        /// </summary>
        private readonly IFilterManager _filterManager;
        /// <summary>
        /// Supplies the package list RestoreConfiguration resolves against and the package that
        /// UpdateWithFlexApp puts into matching DIA links.
        /// </summary>
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        /// <summary>
        /// Lists and recreates portability rulesets during RestoreConfiguration.
        /// </summary>
        private readonly IPortabilityManager _portabilityManager;
        /// <summary>
        /// Supplies ConfigurationRevisionsToKeep, which Update reads on every changed save of an
        /// existing configuration to decide how many revision snapshots survive.
        /// </summary>
        private readonly IRetentionProuSettings _retentionProuSettings;
        /// <summary>
        /// Looks up the acting user whose name goes into the audit events raised by AuditAction,
        /// Delete and Clone.
        /// </summary>
        private readonly IUserManager _userManager;
        /// <summary>
        /// Source of the per-configuration permission strings used by the read, write and listing
        /// checks, and of the admin test in Update; every visibility decision in this class comes
        /// from its answers.
        /// </summary>
        private readonly IRoleManager _roleManager;
        /// <summary>
        /// Notified through RaiseConfigurationSaved only at the end of Update when an existing
        /// configuration actually changed; new configurations and unchanged saves do not reach it.
        /// </summary>
        private readonly IConfigurationSavedListener _configurationSavedListener;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logManager">Log manager</param>
        /// <param name="roleManager">Role manager</param>
        /// <param name="prouDatabaseManager">Database manager</param>
        /// <param name="filterManager">Filter manager</param>
        /// <param name="portabilityManager"></param>
        /// <param name="flexAppPackageManager"></param>
        /// <param name="retentionProuSettings"></param>
        /// <param name="userManager"></param>
        public ConfigurationManager(
            ILogManager logManager,
            IRoleManager roleManager,
            IProuDatabaseManager prouDatabaseManager,
            IFilterManager filterManager,
            IPortabilityManager portabilityManager,
            IFlexAppPackageManager flexAppPackageManager,
            IRetentionProuSettings retentionProuSettings,
            IUserManager userManager,
            IConfigurationSavedListener configurationSavedListener) : base(logManager, prouDatabaseManager)
        {
            // Dependencies are only stored here; the log and database managers go to the base
            // class, and nothing is called until a method runs.
            _roleManager = roleManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
            _flexAppPackageManager = flexAppPackageManager;
            _retentionProuSettings = retentionProuSettings;
            _userManager = userManager;
            _configurationSavedListener = configurationSavedListener;
        }

        #endregion

        #region Events
        /// <summary>
        /// Event that is raised when an audited configuration action occurs
        /// </summary>
        public event EventHandler<ConfigManagementArgs> OnAuditAction;
        #endregion

        /// <summary>
        /// Raises OnAuditAction for a caller-chosen action type on an existing configuration,
        /// resolving the configuration and user names the event carries. Nothing is looked up when
        /// no handler is attached.
        /// </summary>
        public void AuditAction(string userId, string id, AuditEntryType actionType)
        {
            if (OnAuditAction != null)
            {
                // GetById applies read permissions, so a missing id or a configuration hidden from
                // this user throws ArgumentException before the event is raised; the user lookup
                // passes null as its first argument, as elsewhere in this class.
                var config = GetById(userId, id);
                var user = _userManager.GetById(null, userId);
                OnAuditAction(this, new ConfigManagementArgs(user.Name, config.Name, userId, actionType));
            }
        }

        #region Custom Methods
        /// <summary>
        /// Get all configurations from DB that use a portability
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="portabilityId">Portability ruleset id</param>
        /// <param name="count">Total count of items (all pages)</param>
        /// <returns>An IList collection of objects that match the provided user</returns>
        public IList<Configuration> GetAllByPortabilityId(string userId, string portabilityId, IQueryFilter queryFilter, out long count)
        {
            // Matches configurations with at least one portability setting whose ruleset id equals
            // portabilityId; ElemMatch tests each array element on its own.
            var filter = Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PortabilitySettings,
                Builders<PortabilitySetting>.Filter.Eq(m => m.PortabilityRulesetId, portabilityId));
            // Uses the GetAll override, so hidden configurations are excluded from both the page
            // and the count, and each result carries its permission list. An id that no setting
            // references yields an empty list and a count of 0.
            return GetAll(userId, queryFilter, filter, null, out count);
        }

        /// <summary>
        /// Get all configurations from DB that have a specific FlexApp Package
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="packageId">FlexApp package id</param>
        /// <param name="queryFilter"></param>
        /// <param name="count">Total count of items (all pages)</param>
        /// <returns>An IList collection of objects that match the provided user</returns>
        public IList<Configuration> GetAllByPackageId(string userId, string packageId, IQueryFilter queryFilter, out long count)
        {
            // Two nested ElemMatch filters: a configuration matches when any of its FlexApp DIA
            // entries has any package link whose FlexAppPackageId equals packageId. Example: one
            // DIA with links to packages A and B matches for packageId B.
            var filter = Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppDias,
                Builders<FlexAppDia>.Filter.ElemMatch(m => m.FlexAppPackages, Builders<FlexAppDiasToFlexAppPackages>.Filter.Eq(p => p.FlexAppPackageId, packageId)));
            return GetAll(userId, queryFilter, filter, null, out count);
        }

        /// <summary>
        /// Get all configurations from DB that use a Filter
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="filterId">Filter id</param>
        /// <param name="queryFilter"></param>
        /// <param name="count">Total count of items (all pages)</param>
        /// <returns>An IList collection of objects that match the provided user</returns>
        public IList<Configuration> GetAllByFilterId(string userId, string filterId, IQueryFilter queryFilter, out long count)
        {
            #region get configs with filter
            // A configuration matches when the filter id appears in any one of three top-level
            // filter references or as the FilterId of an element in any module collection listed
            // here; Or across the branches means one hit is enough. A module collection left out
            // of this list makes configurations that reference the filter only there invisible to
            // this query.
            var filter = Builders<Configuration>.Filter.Or(new List<FilterDefinition<Configuration>>
                {
                    Builders<Configuration>.Filter.Eq(configuration => configuration.FilterId, filterId),
                    Builders<Configuration>.Filter.Eq(configuration => configuration.LogFilterId, filterId),
                    Builders<Configuration>.Filter.Eq(configuration => configuration.FlexappCacheThrottleFilterId, filterId),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AdministrativeTemplates, Builders<AdministrativeTemplate>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ApplicationLaunchers, Builders<ApplicationLauncher>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ApplicationRestrictions, Builders<ApplicationRestriction>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AppstreamApps, Builders<AppstreamApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppOnes, Builders<FlexAppOne>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MsixApps, Builders<MsixApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AppVApps, Builders<AppVApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.DriveMappings, Builders<DriveMapping>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.DesktopStartMenus, Builders<DesktopStartMenu>.Filter.Eq(m => m.FilterId, filterId)),
                     Builders<Configuration>.Filter.ElemMatch(configuration => configuration.EnvironmentVariables, Builders<EnvironmentVariable>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FileAssociations, Builders<FileAssociation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppDias, Builders<FlexAppDia>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppUias, Builders<FlexAppUia>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FolderRedirections, Builders<FolderRedirection>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.IniFiles, Builders<IniFile>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.InternetExplorers, Builders<InternetExplorer>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.InternetProxies, Builders<InternetProxy>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Inventories, Builders<Inventory>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MapiProfiles, Builders<MapiProfile>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MessageBoxes, Builders<MessageBox>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.OfficeFileLocations, Builders<OfficeFileLocation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.OfficeOptions, Builders<OfficeOption>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Outlooks, Builders<Outlook>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Paths, Builders<Path>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PortabilitySettings, Builders<PortabilitySetting>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Printers, Builders<Printer>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PrivilegeElevations, Builders<PrivilegeElevation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ProfileCleanups, Builders<ProfileCleanup>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.RdpClients, Builders<RdpClient>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Registries, Builders<Registry>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.RegistryRedirections, Builders<RegistryRedirection>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Shortcuts, Builders<Shortcut>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ThinApps, Builders<ThinApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.TimeSyncs, Builders<TimeSync>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.TriggerPoints, Builders<TriggerPoint>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.UserDefinedAliases, Builders<UserDefinedAlias>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.UserDefinedScripts, Builders<UserDefinedScript>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.VirtualDisks, Builders<VirtualDisk>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.WindowsOptions, Builders<WindowsOption>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PrinterInstalls, Builders<PrinterInstall>.Filter.Eq(m => m.FilterId, filterId))
                });

            // Goes through the GetAll override, so paging from queryFilter and the
            // hidden-configuration exclusion both apply, and count reflects matches after
            // exclusion.
            return GetAll(userId, queryFilter, filter, null, out count);
            #endregion
        }

        /// <summary>
        /// Unpaged variant: returns every matching configuration, with no per-result permission
        /// list, and discards the total count.
        /// </summary>
        public IList<Configuration> GetAllByFilterId(string userId, string filterId)
        {

            #region get configs with filter
            // This has the same set as the paged overload, and it ignores
            // hidden restrictions.
            var filter = Builders<Configuration>.Filter.Or(new List<FilterDefinition<Configuration>>
                {
                    Builders<Configuration>.Filter.Eq(configuration => configuration.FilterId, filterId),
                    Builders<Configuration>.Filter.Eq(configuration => configuration.LogFilterId, filterId),
                    Builders<Configuration>.Filter.Eq(configuration => configuration.FlexappCacheThrottleFilterId, filterId),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AdministrativeTemplates, Builders<AdministrativeTemplate>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ApplicationLaunchers, Builders<ApplicationLauncher>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ApplicationRestrictions, Builders<ApplicationRestriction>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AppstreamApps, Builders<AppstreamApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppOnes, Builders<FlexAppOne>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MsixApps, Builders<MsixApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.AppVApps, Builders<AppVApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.DriveMappings, Builders<DriveMapping>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.DesktopStartMenus, Builders<DesktopStartMenu>.Filter.Eq(m => m.FilterId, filterId)),
                     Builders<Configuration>.Filter.ElemMatch(configuration => configuration.EnvironmentVariables, Builders<EnvironmentVariable>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FileAssociations, Builders<FileAssociation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppDias, Builders<FlexAppDia>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FlexAppUias, Builders<FlexAppUia>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.FolderRedirections, Builders<FolderRedirection>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.IniFiles, Builders<IniFile>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.InternetExplorers, Builders<InternetExplorer>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.InternetProxies, Builders<InternetProxy>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Inventories, Builders<Inventory>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MapiProfiles, Builders<MapiProfile>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.MessageBoxes, Builders<MessageBox>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.OfficeFileLocations, Builders<OfficeFileLocation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.OfficeOptions, Builders<OfficeOption>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Outlooks, Builders<Outlook>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Paths, Builders<Path>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PortabilitySettings, Builders<PortabilitySetting>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Printers, Builders<Printer>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PrivilegeElevations, Builders<PrivilegeElevation>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ProfileCleanups, Builders<ProfileCleanup>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.RdpClients, Builders<RdpClient>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Registries, Builders<Registry>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.RegistryRedirections, Builders<RegistryRedirection>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.Shortcuts, Builders<Shortcut>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.ThinApps, Builders<ThinApp>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.TimeSyncs, Builders<TimeSync>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.TriggerPoints, Builders<TriggerPoint>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.UserDefinedAliases, Builders<UserDefinedAlias>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.UserDefinedScripts, Builders<UserDefinedScript>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.VirtualDisks, Builders<VirtualDisk>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.WindowsOptions, Builders<WindowsOption>.Filter.Eq(m => m.FilterId, filterId)),
                    Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PrinterInstalls, Builders<PrinterInstall>.Filter.Eq(m => m.FilterId, filterId))
                });

            // Passes null for queryFilter and field search, so only the Or filter narrows the
            // result; the out count is required by the signature and then dropped.
            return GetAllIgnoreHidden(userId, null, filter, null, out var count);
            #endregion
        }

        /// <summary>
        /// Get all configurations from DB that use a Filtered portability ruleset
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="rulesetId"></param>
        /// <returns>An IList collection of objects that match the provided user</returns>
        public IList<Configuration> GetAllByRulesetId(string userId, string rulesetId)
        {
                // Same portability-ruleset match as GetAllByPortabilityId, but unpaged and through
                // GetAllIgnoreHidden, so configurations hidden from this user are included and
                // results are not wrapped with permissions.
                var filter = Builders<Configuration>.Filter.ElemMatch(configuration => configuration.PortabilitySettings,
                    Builders<PortabilitySetting>.Filter.Eq(m => m.PortabilityRulesetId, rulesetId));
                return GetAllIgnoreHidden(userId, null, filter, null, out var count);
        }


        #endregion
        /// <summary>
        /// Calls the base GetAll directly, skipping this class's GetAll override: no Nin exclusion
        /// for configurations marked hidden for the user and no ConfigurationWithPermissions
        /// wrapping. UpdateWithFlexApp and the unpaged lookups above use it to see every matching
        /// configuration.
        /// </summary>
        public IList<Configuration> GetAllIgnoreHidden(string userId, IQueryFilter queryFilter, FilterDefinition<Configuration> filter, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            return base.GetAll(userId, queryFilter, filter, fieldSearch, out totalCount);
        }
        /// <summary>
        /// Get Configuration by Id
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Configuration id</param>
        /// <param name="includeRevisions">To include the Configuration revision history in the returned Configuration</param>
        /// <returns>Configuration</returns>
        public Configuration GetById(string userId, string id, bool includeRevisions = false)
        {
            // Two timers feed the debug performance line: one for the whole call and one around
            // the database load only. They are logged only on success; the not-found path throws
            // before logging.
            var totalStopwatch = Stopwatch.StartNew();
            var dbStopwatch = Stopwatch.StartNew();
            
            // Restart zeroes the timer started just above so it measures only the load that
            // follows.
            dbStopwatch.Restart();
            // With includeRevisions, the record is read directly as ConfigurationWithRevisions
            // through the database manager, which takes no user id; otherwise the base class
            // lookup is used. Both results then pass the same read check.
            var entity = includeRevisions
                ? ProuDatabaseManager.GetById<ConfigurationWithRevisions>(id)
                : base.GetById(userId, id);
            dbStopwatch.Stop();
            
            // A null result becomes ArgumentException with the shared not-found message, the same
            // exception CheckReadPermissions raises for hidden configurations, so callers cannot
            // tell the two cases apart.
            if (entity == null)
            {
                totalStopwatch.Stop();
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, id));
            }

            // Returns the ConfigurationWithPermissions produced by the read check rather than the
            // loaded entity, so callers receive the user's permission list with the data.
            var result = CheckReadPermissions(userId, entity);
            totalStopwatch.Stop();

            LogManager.Debug($"[PERF] ConfigurationManager.GetById - Total: {totalStopwatch.ElapsedMilliseconds}ms | DatabaseQuery: {dbStopwatch.ElapsedMilliseconds}ms | Id: {id}");

            return result;
        }

        /// <summary>
        /// Get metadata objects for the provided Configuration ids
        /// </summary>
        /// <param name="ids"></param>
        /// <returns>Collection of ConfigurationMeta</returns>
        public IList<ConfigurationMeta> GetConfigurationMeta(params string[] ids)
        {
            // Builds a single $in query over ConfigurationId; with no ids the filter matches
            // nothing, and ids without stored metadata are simply absent from the result rather
            // than returned as empty entries.
            var filter = Builders<ConfigurationMeta>.Filter.In(meta => meta.ConfigurationId, ids);
            return ProuDatabaseManager.GetAll<ConfigurationMeta>(filter);
        }

        /// <summary>
        /// Get Configuration by Id
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Configuration id</param>
        /// <param name="includeRevisions">To include the Configuration revision history in the returned Configuration</param>
        /// <returns>Configuration</returns>
        public Configuration GetByIdWithVersion(string userId, string id, bool includeRevisions = false)
        {
            // Same load and not-found handling as GetById, without timing, but the result goes
            // through CheckReadPermissionsWithVersion and so also carries the product version.
            var entity = includeRevisions
                ? ProuDatabaseManager.GetById<ConfigurationWithRevisions>(id)
                : base.GetById(userId, id);
            if (entity == null)
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, id));
            }
            return CheckReadPermissionsWithVersion(userId, entity);
        }

        /// <summary>
        /// Restore a Configuration revision
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Configuration id</param>
        /// <param name="revisionIndex">Revision index</param>
        /// <returns>Restored Configuration</returns>
        public Configuration RestoreConfiguration(string userId, string id, int revisionIndex)
        {
            // GetById applies read permissions, so hidden or missing configurations fail here
            // before any revision work. Its result is the ConfigurationWithPermissions produced by
            // CheckReadPermissions, a subtype of ConfigurationWithRevisions, which the type test
            // below checks for.
            var config = GetById(userId, id);
            if (!(config is ConfigurationWithRevisions configurationWithRevisions))
            {
                throw new Exception("There are no revisions attached to Configuration.");
            }

            // Index 0 is the oldest kept snapshot, because Update appends each new revision at the
            // end. Example: with 3 revisions, index 2 restores the most recent prior version and
            // index 3 throws.
            if (revisionIndex >= configurationWithRevisions.Revisions.Count)
            {
                throw new Exception("Revision index is out of range.");
            }

            //deserialize
            var configurationToRestore = configurationWithRevisions.Revisions[revisionIndex].ConfigurationJson.DecompressFromStorage().ParseJson<Configuration>();

            //make name unique
            var timeStamp = configurationToRestore.DateLastModified.ToPreferredLabel();

            var newFilterArrayIds = new List<string>();
            // Current configurations, filters, rulesets and packages are fetched once, before any
            // restored item is saved; the name collision checks below compare against these lists.
            var configurations = GetAll(userId);
            var filters = _filterManager.GetAll(userId);
            var portabilityRulesets = _portabilityManager.GetAll(userId);
            var flexAppPackages = _flexAppPackageManager.GetAll(userId);
            // Filters referenced by the snapshot are either matched to an existing equivalent or
            // recreated, and originalFilterIds maps each snapshot filter id to the id now in the
            // database; Add throws if two unique filters share an id.
            var uniqueFilters = configurationToRestore.GetUniqueFilters();
            var originalFilterIds = new Dictionary<string, string>();
            foreach (var uniqueFilter in uniqueFilters)
            {
                // SameAs decides equivalence; a match reuses the existing filter id instead of
                // saving another copy.
                var foundFilterDuringComparison = filters.FirstOrDefault(f => f.SameAs(uniqueFilter));
                //If filter already exists in DB
                if (foundFilterDuringComparison != null)
                {
                    originalFilterIds.Add(uniqueFilter.Id, foundFilterDuringComparison.Id);
                    continue;
                }
                var resultFilterId = uniqueFilter.Id;
                // The snapshot's id is set aside and cleared before the save, and the id returned
                // by the filter manager's Update becomes the mapping target.
                uniqueFilter.Id = null;
                var name = uniqueFilter.Name;
                // Name pattern example: a filter named Office restored from a snapshot labelled T
                // becomes Office - Restored - T; if that exists, Office - Restored - T (1), then
                // (2), and so on. The empty third argument leaves no suffix on the first try.
                var filterTitle = "{0} - Restored - {1}{2}".F(name, timeStamp, "");
                var suffix = 1;
                while (filters.FirstOrDefault(x => x.Name == filterTitle) != null)
                {
                    filterTitle = "{0} - Restored - {1}{2}".F(name, timeStamp, " ({0})".F(suffix));
                    suffix++;
                }
                uniqueFilter.Name = filterTitle;
                var filterResult = _filterManager.Update(userId, uniqueFilter);
                originalFilterIds.Add(resultFilterId, filterResult.Id);
            }

            // The dictionary indexer throws KeyNotFoundException if the top-level FilterId is not
            // among the unique filters collected above, so GetUniqueFilters has to cover every
            // referenced id.
            if (configurationToRestore.FilterId.IsNotEmpty())
            {
                configurationToRestore.FilterId = originalFilterIds[configurationToRestore.FilterId];
            }

            // Embedded Filter objects are cleared so the saved configuration refers to filters
            // only by the remapped ids.
            configurationToRestore.Filter = null;
            // Each module setting with its own filter gets the same remapping; empty filter ids
            // are left as they are.
            foreach (var filteredConfigurationSetting in configurationToRestore.GetFilteredConfigurationSettings())
            {
                if (filteredConfigurationSetting.FilterId.IsNotEmpty())
                {
                    filteredConfigurationSetting.FilterId = originalFilterIds[filteredConfigurationSetting.FilterId];
                }

                filteredConfigurationSetting.Filter = null;
            }

            // Portability rulesets follow the same reuse-or-recreate pattern as filters, with
            // their own id map and Restored naming, and are saved through the portability manager.
            var uniqueRulesets = configurationToRestore.GetUniquePortabilityRulesets();
            var originalRulesetIds = new Dictionary<string, string>();
            foreach (var uniqueRuleset in uniqueRulesets)
            {
                var foundRulesetDuringComparison = portabilityRulesets.FirstOrDefault(r => r.SameAs(uniqueRuleset));
                //If ruleset already exists in DB
                if (foundRulesetDuringComparison != null)
                {
                    originalRulesetIds.Add(uniqueRuleset.Id, foundRulesetDuringComparison.Id);
                    continue;
                }
                var resultRulesetId = uniqueRuleset.Id;
                uniqueRuleset.Id = null;
                var name = uniqueRuleset.Name;
                var rulesetTitle = "{0} - Restored - {1}{2}".F(name, timeStamp, "");
                var suffix = 1;
                while (portabilityRulesets.FirstOrDefault(x => x.Name == rulesetTitle) != null)
                {
                    rulesetTitle = "{0} - Restored - {1}{2}".F(name, timeStamp, " ({0})".F(suffix));
                    suffix++;
                }
                uniqueRuleset.Name = rulesetTitle;
                var rulesetResult = _portabilityManager.Update(userId, uniqueRuleset);
                originalRulesetIds.Add(resultRulesetId, rulesetResult.Id);
            }

            // Every portability setting is remapped to the database ruleset id and loses its
            // embedded ruleset object; a ruleset id missing from the map throws
            // KeyNotFoundException.
            foreach (var portabilitySetting in configurationToRestore.PortabilitySettings)
            {
                if (portabilitySetting.PortabilityRulesetId.IsNotEmpty())
                {
                    portabilitySetting.PortabilityRulesetId = originalRulesetIds[portabilitySetting.PortabilityRulesetId];
                }

                portabilitySetting.PortabilityRuleset = null;
            }

            // Package references are resolved against the package list fetched at the start;
            // newFilterArrayIds is passed by reference for that call.
            configurationToRestore.ResolveFlexAppPackages(flexAppPackages, ref newFilterArrayIds);

            //find a unique name for configuration
            var cn = configurationToRestore.Name;
            // The configuration itself gets the same Restored naming scheme, checked against the
            // configurations the GetAll override returned for this user.
            var configurationTitle = "{0} - Restored - {1}{2}".F(cn, timeStamp, "");
            var cSuffix = 1;
            while (configurations.FirstOrDefault(x => x.Name == configurationTitle) != null)
            {
                configurationTitle = "{0} - Restored - {1}{2}".F(cn, timeStamp, " ({0})".F(cSuffix));
                cSuffix++;
            }

            //update configuration
            configurationToRestore.Id = null;
            // With Id cleared, Update takes its new-configuration path: no permission merge, no
            // revision snapshot and a ConfigMgmt_Save audit, so the restore becomes a separate
            // configuration and the one it came from is not modified.
            configurationToRestore.Name = configurationTitle;
            return Update(userId, configurationToRestore);
        }

        /// <summary>
        /// Updates a configuration's last deployed properties
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Configuration id</param>
        public void UpdateLastDeployed(string userId, string id)
        {
            // GetUserById supplies the name recorded as LastDeployedBy and sent in the audit
            // event.
            var user = GetUserById(userId);
            // Throws for missing or hidden ids, so deployment tracking cannot be recorded for a
            // configuration the user may not read.
            var config = GetById(userId, id);

            if (config != null)
            {
                var filter = Builders<ConfigurationMeta>.Filter.Eq(m => m.ConfigurationId, id);
                // One metadata record per configuration: an existing one is updated in place,
                // otherwise a new object is filled and saved.
                var configurationMeta = ProuDatabaseManager.GetByField<ConfigurationMeta>(filter) ?? new ConfigurationMeta();
                configurationMeta.ConfigurationId = config.Id;
                configurationMeta.LastDeployedBy = user.Name;
                // DateTime.Now records the server's local time, not UTC.
                configurationMeta.LastDeployedDate = System.DateTime.Now;
                ProuDatabaseManager.Save(configurationMeta, userId);

                if (OnAuditAction != null)
                {
                    // The deployment audit is raised only after the metadata save returns.
                    OnAuditAction(this, new ConfigManagementArgs(user.Name, config.Name, userId, Public.Enums.AuditEntryType.ConfigDeployed));
                }
            }
        }

        /// <summary>
        /// Delete object from DB
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Id of object to be deleted</param>
        public override void Delete(string userId, string id)
        {
            // Configuration and user are read before the delete because their names are needed for
            // the audit event afterwards; GetById also enforces read access, so a hidden
            // configuration cannot be deleted through here.
            var config = GetById(userId, id);
            var user = _userManager.GetById(null, userId);
            base.Delete(userId, id);

            // The event fires only after base.Delete returns; if the delete throws, nothing is
            // audited.
            if (OnAuditAction != null)
            {
                OnAuditAction(this, new ConfigManagementArgs(user.Name, config.Name, userId, Public.Enums.AuditEntryType.ConfigMgmt_Delete));
            }
        }

        /// <summary>
        /// Clones object to new object without unique Id and saves to DB
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="id">Id of entity to be cloned</param>
        /// <returns>Entity object</returns>
        public override Configuration Clone(string userId, string id)
        {
            // The base clone runs first; the source configuration is then read again only to put
            // its name, not the copy's, into the audit event.
            var configuration = base.Clone(userId, id);

            var config = GetById(userId, id);
            var user = _userManager.GetById(null, userId);
            if (this.OnAuditAction != null)
            {
                this.OnAuditAction(this, new ConfigManagementArgs(user.Name, config.Name, userId, Public.Enums.AuditEntryType.ConfigMgmt_Clone));
            }

            return configuration;
        }

        /// <summary>
        /// Checks to make sure the user has read permissions. If not throw exception if appropriate or return null
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="entity">Entity to Update</param>
        /// <returns>Entity</returns>
        protected override Configuration CheckReadPermissions(string userId, Configuration entity)
        {
            // Permissions are resolved per configuration. Presence of update-configuration-hidden
            // makes the configuration read as missing, with the same not-found ArgumentException
            // as an unknown id.
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            // Check for view hidden configurations, if they doesn't have this permission, we'll hide the settings.
            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }

            // The returned object is the mapped ConfigurationWithPermissions with the permission
            // list attached, so callers get the permissions alongside the data.
            var result = entity.MapTo<ConfigurationWithPermissions>();
            result.Permissions = permissions;
            return result;
        }

        /// <summary>
        /// Checks to make sure the user has read permissions. If not throw exception if appropriate or return null
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="entity">Entity to Update</param>
        /// <returns>Entity</returns>
        protected Configuration CheckReadPermissionsWithVersion(string userId, Configuration entity)
        {
            // Same check as CheckReadPermissions; only the result type differs, adding the running
            // product version.
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            // Check for view hidden configurations, if they doesn't have this permission, we'll hide the settings.
            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }
            var result = entity.MapTo<ConfigurationWithVersion>();
            result.Permissions = permissions;
            // Version comes from EnvironmentUtility.ProductVersion at call time, not from the
            // stored configuration.
            result.Version = Public.Utility.EnvironmentUtility.ProductVersion;
            return result;
        }

        /// <summary>
        /// Checks to make sure the user has write permissions. If not throw exception
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="entity">Entity to Update</param>
        /// <returns>Entity</returns>
        protected override Configuration CheckWritePermissions(string userId, Configuration entity)
        {
            // Two checks in order: a list without update-configuration throws
            // UserAccessDeniedException; having it together with update-configuration-hidden
            // throws the not-found ArgumentException. Example: [update-configuration] passes,
            // [update-configuration, update-configuration-hidden] fails as not found,
            // [update-configuration-hidden] fails as access denied.
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            if (!permissions.Contains("update-configuration"))
            {
                throw new UserAccessDeniedException("User does not have permission to update.");
            }

            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }

            var result = entity.MapTo<ConfigurationWithPermissions>();
            result.Permissions = permissions;
            return result;
        }

        /// <summary>
        /// Clones an entity to be created
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="entity">Entity to clone</param>
        /// <returns>Cloned entity</returns>
        protected override Configuration CloneUpdates(string userId, ref Configuration entity)
        {
            // Get all the configurations
            var configurations = GetAll(userId);
            // Example: cloning Sales when Sales - Copy exists gives Sales - Copy (1); if that also
            // exists, Sales - Copy (2). Names are compared exactly and case-sensitively against
            // the configurations GetAll returns for this user.
            var name = entity.Name;
            var title = "{0} - Copy{1}".F(name, "");
            var suffix = 1;
            while (configurations.FirstOrDefault(x => x.Name == title) != null)
            {
                title = "{0} - Copy{1}".F(name, " ({0})".F(suffix));
                suffix++;
            }
            entity.Name = title;
            // Revisions are dropped so the clone starts with no history from its source.
            if (entity is ConfigurationWithRevisions configurationWithRevisions)
            {
                configurationWithRevisions.Revisions = null;
            }
            return entity;
        }

        /// <summary>
        /// Gets the "friendly" name of the entity for use in error messages and the like
        /// </summary>
        /// <param name="entity">Entity</param>
        /// <returns></returns>
        protected override string FriendlyName(Configuration entity)
        {
            return entity.Name;
        }

        /// <summary>
        /// Get all objects from DB
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="queryFilter"></param>
        /// <param name="filter"></param>
        /// <param name="fieldSearch"></param>
        /// <param name="totalCount">How many rows are in DB (not just how many returned)</param>
        /// <returns>An IList collection of objects</returns>
        public override IList<Configuration> GetAll(string userId, IQueryFilter queryFilter,
            FilterDefinition<Configuration> filter, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            // Permissions arrive as a map from configuration id to permission list. Ids whose list
            // contains update-configuration-hidden are excluded, and the * key is never treated as
            // an id to exclude.
            var configurationPermissions = _roleManager.GetConfigurationPermissions(userId);
            var restrictedConfigurations = configurationPermissions
                .Where(c => c.Value.Contains("update-configuration-hidden") && c.Key != "*")
                .Select(c => c.Key).ToList();

            // Nin excludes hidden ids inside the database query, so both the returned page and
            // totalCount already omit them.
            var restrictedFilterDef = Builders<Configuration>.Filter.Nin(configuration => configuration.Id, restrictedConfigurations);

            IList<Configuration> configurations;
            // Three cases: a caller filter plus hidden ids combines both with And; hidden ids
            // alone use only the exclusion; with no hidden ids the caller filter, possibly null,
            // passes through unchanged.
            if (filter != null && restrictedConfigurations.Count > 0)
            {
                var filterDef = Builders<Configuration>.Filter.And(restrictedFilterDef, filter);
                configurations = base.GetAll(userId, queryFilter, filterDef, fieldSearch, out totalCount);
            }
            else if (restrictedConfigurations.Count > 0)
            {
                configurations = base.GetAll(userId, queryFilter, restrictedFilterDef, fieldSearch, out totalCount);
            }
            else
            {
                configurations = base.GetAll(userId, queryFilter, filter, fieldSearch, out totalCount);
            }

            // Each result is wrapped with its own permission list, one GetEntityPermissions call
            // per configuration, then cast back to Configuration for the override's signature.
            return GetConfigurationPermissions(userId, configurations).Cast<Configuration>().ToList();
        }

        /// <summary>
        /// Scrubs the object and performs any additional logic before saving
        /// </summary>
        /// <param name="entity">Entity</param>
        protected override void ScrubEntity(Configuration entity)
        {
            // Leading and trailing whitespace is removed from the name; a null name throws
            // NullReferenceException here.
            entity.Name = entity.Name.Trim();
        }

        public override IList<Configuration> Search(string userId, IQueryFilter queryFilter, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            // Unlike GetAll, hidden configurations are removed after the search, in memory, so
            // totalCount comes from the unfiltered search and can exceed the number of entries
            // returned.
            var configurationPermissions = _roleManager.GetConfigurationPermissions(userId);
            var hiddenConfigurations = configurationPermissions.Where(c => c.Value.Contains("update-configuration-hidden") && c.Key != "*").Select(c => c.Key).ToList();

            var configurations = base.Search(userId, queryFilter, fieldSearch, out totalCount);

            // When nothing is hidden for the user, base search results are returned unfiltered.
            if (hiddenConfigurations.Count <= 0)
            {
                return base.Search(userId, queryFilter, fieldSearch, out totalCount);
            }

            // Entries whose Id is in the hidden list are dropped by exact string comparison; the
            // remaining entries keep their order.
            var filteredConfigurations = configurations.Where(c => !hiddenConfigurations.Contains(c.Id)).ToList();
            return filteredConfigurations;
        }

        /// <summary>
        /// Validates the object and returns a collection of strings when errors are encountered
        /// </summary>
        /// <param name="entity">Object to validate</param>
        /// <returns>Collection of strings</returns>
        protected override IList<string> Validate(Configuration entity)
        {
            // Errors are collected rather than thrown, so one call can report both a blank name
            // and a duplicate.
            var errors = new List<string>();
            if (entity.Name.IsEmpty())
            {
                errors.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            //Check that name is not a duplicate
            var lowerCaseReportName = entity.Name.ToLower();
            // The duplicate test is case-insensitive and whole-name: the name is escaped so regex
            // characters match literally, anchored with ^ and $, and given the i option. Example:
            // saving Finance when FINANCE exists is an error; Finance Team is not.
            var filter = Builders<Configuration>.Filter.Regex(c => c.Name,
                new MongoDB.Bson.BsonRegularExpression("^" + Regex.Escape(lowerCaseReportName) + "$", "i"));
            var configuration = ProuDatabaseManager.GetByField(filter);

            // A match with the same Id is the entity itself, so re-saving a configuration under
            // its current name passes.
            if (configuration != null && configuration.Id != entity.Id)
            {
                errors.Add("'{0}' already exists.".F(configuration.Name));
            }

            return errors;
        }

        /// <summary>
        /// Override to allow entities to be saved to database
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="entity">Entity to save</param>
        /// <returns>Updated entity</returns>
        public override Configuration Update(string userId, Configuration entity)
        {
            // Rejects a null entity before any lookup, with the message resource passed as the
            // exception's argument.
            if (entity == null) throw new ArgumentNullException(Res.WmNoConfigurationProvided);

            Configuration original = null;
            // Resolved up front because its name is used by both the new and existing audit paths
            // and its role decides whether ApplyRolePermissions runs.
            var user = GetUserById(userId);
            //For updates, get original, and if they do not have admin, we apply only current permissions
            if (entity.Id != null)
            {
                // Loading the original also enforces read access: a hidden or missing id throws
                // here before any save. Admins keep every submitted section; for others, locked
                // sections are reverted.
                original = GetById(userId, entity.Id);
                if (_roleManager.IsAdmin(user))
                {
                    // Keep their updates
                }
                else
                {
                    ApplyRolePermissions(userId, ref entity);
                }
            }

            // Perform the save...
            #region update shortcut
            if (entity?.Shortcuts?.Count > 0)
            {
                string shortcutName = "";
                try
                {
                    // Three alternatives, each two literal backslashes with a space on one or both
                    // sides, are replaced by one backslash. Example: a target of C:\Tools \\
                    // App.exe becomes C:\Tools\App.exe. A double backslash with no adjacent space
                    // is left unchanged.
                    string pat = @" \\\\ | \\\\|\\\\ ";
                    string replace = @"\";
                    Regex regex = new Regex(pat);
                    foreach (var item in entity.Shortcuts)
                    {
                        shortcutName = item.Name;
                        // Target is trimmed before replacing, so it has to be non-null; StartIn is
                        // optional and only normalized when present.
                        item.Target = regex.Replace(item.Target.Trim(), replace);
                        if (!string.IsNullOrEmpty(item.StartIn))
                        {
                            item.StartIn = regex.Replace(item.StartIn.Trim(), replace);
                        }
                    }
                }
                catch
                {
                    // Any failure in the loop, including a null Target, is rethrown as a plain
                    // Exception naming the last shortcut processed; the caught exception is not
                    // attached.
                    throw new Exception("There was a problem parsing a shortcut path (" + shortcutName + ").");
                }
            }
            #endregion

            // The object passed to base.Update below is this mapped ConfigurationWithRevisions,
            // not entity; for existing configurations its Revisions list is rebuilt further down.
            var revisionProfile = entity.MapTo<ConfigurationWithRevisions>();

            // For a new configuration, just save it. Otherwise...
            var user_disp_name = user.Name;
            // No original means a new configuration: it is saved with whatever revisions the
            // mapping produced, audited as ConfigMgmt_Save, and the saved listener is not
            // notified.
            if (original == null)
            {
                var newConfig = base.Update(userId, revisionProfile);
                OnAuditAction?.Invoke(this, new ConfigManagementArgs(user_disp_name, entity.Name, userId, AuditEntryType.ConfigMgmt_Save));
                return newConfig;
            }
            // Filters and rulesets are populated on the submitted side, and package objects are
            // stripped from its DIA links, while the stored side below is populated the same way,
            // so SameAs compares both in one shape.
            entity.PopulateFilters(ProuDatabaseManager).PopulatePortabilityRulesets(ProuDatabaseManager);
            foreach (var dia in entity.FlexAppDias)
            {
                foreach (var flexappDiatoPackage in dia.FlexAppPackages)
                {
                    flexappDiatoPackage.FlexAppPackage = null;
                }
            }

            // A fresh read of the stored configuration, mapped down to Configuration, serves both
            // as the comparison baseline and as the snapshot stored in the new revision.
            var originalClone = GetById(userId, entity.Id, false).MapTo<Configuration>();
            originalClone.PopulateFilters(ProuDatabaseManager).PopulatePortabilityRulesets(ProuDatabaseManager);
            // When SameAs reports the stored and submitted configurations equal, the incoming
            // entity is returned without a save, revision, listener call or audit.
            var changesFound = originalClone.SameAs(entity);
            if (changesFound)
            {
                return entity;
            }

            // try to get the revisions from the original database object; fall back to mapping it
            var originalRevisionProfile = original as ConfigurationWithRevisions ?? original.MapTo<ConfigurationWithRevisions>();
            // The revision list is rebuilt from the stored one, so revisions the caller sent are
            // ignored.
            revisionProfile.Revisions.Clear();

            // There should always be at least 1 revision unless you're trying to disable revisions entirely.
            if (originalRevisionProfile != null && _retentionProuSettings.ConfigurationRevisionsToKeep > 0)
            {
                // The new snapshot takes one slot, so the newest N-1 existing revisions are kept.
                // Example: N = 5 with 7 stored keeps 4 by skipping 3, then appends one for 5 in
                // total. N = 1 keeps none and stores only the new snapshot; N of 0 or less leaves
                // the list empty.
                var revisionsToKeep = _retentionProuSettings.ConfigurationRevisionsToKeep - 1;
                revisionProfile.Revisions.AddRange(originalRevisionProfile.Revisions.Skip(Math.Max(0, originalRevisionProfile.Revisions.Count - revisionsToKeep)));
                var jsonRepresentation = originalClone.ToJson();
                string compressedJson;
                // If gzip fails, the JSON is stored as is and a warning is logged, so a revision
                // is still written.
                try
                {
                    compressedJson = jsonRepresentation.GzipForStorage();
                }
                catch (Exception ex)
                {
                    LogManager.Warn($"Configuration compression failed for '{originalClone.Name}' (ID: {originalClone.Id}). Storing uncompressed. Error: {ex.Message}");
                    compressedJson = jsonRepresentation;
                }

                // The snapshot records the prior version's name, modification date and author,
                // taken from originalClone.
                revisionProfile.Revisions.Add(new ConfigurationRevision
                {
                    Name = originalClone.Name,
                    ConfigurationJson = compressedJson,
                    DateLastModified = originalClone.DateLastModified,
                    LastModifiedBy = originalClone.LastModifiedBy
                });
            }

            // Update the profile
            var result = base.Update(userId, revisionProfile);
            // The listener hears about the saved result only after base.Update returns.
            _configurationSavedListener.RaiseConfigurationSaved(result);

            // Audited as ConfigMgmt_Update with the name from the submitted entity, which for a
            // non-admin holding update-configuration-main is the stored name restored by
            // ApplyRolePermissions.
            OnAuditAction?.Invoke(this, new ConfigManagementArgs(user_disp_name, entity.Name, userId, AuditEntryType.ConfigMgmt_Update));

            return result;
        }

        /// <summary>
        /// Puts a FlexApp package into the DIA entries of one configuration found by name, then
        /// saves through Update so permissions, revisions and auditing apply as for any other edit.
        /// </summary>
        public void UpdateWithFlexApp(string userId, string configurationName, string filterName, string description, string packageName, string packageId)
        {
            LogManager.Info($"ConfigurationManager.UpdateWithFlexapp userId:{userId} configurationName:{configurationName} filterName:{filterName} description:{description} packageName:{packageName} packageId:{packageId}");
            // Each of the three checks rejects null and empty; filterName and description may be
            // empty, and description is only logged.
            if (string.IsNullOrEmpty(configurationName))
            {
                throw new ArgumentException("configurationName cannot be empty");
            }
            if (string.IsNullOrEmpty(packageName))
            {
                throw new ArgumentException("packageName cannot be empty");
            }
            if (string.IsNullOrEmpty(packageId))
            {
                throw new ArgumentException("packageId cannot be empty");
            }

            // GetAllIgnoreHidden is used so a configuration hidden from the user can still be
            // found by name; the later Update still calls GetById, which rejects hidden
            // configurations.
            var allConfigs = this.GetAllIgnoreHidden(userId, null, null, null, out var totalcount);
            LogManager.Info($"ConfigurationManager.UpdateWithFlexapp totalCount: {totalcount}");

            // The name match is case-insensitive; if several configurations match, the first one
            // returned is used.
            var configs = allConfigs.Where(x => x.Name.Equals(configurationName, StringComparison.OrdinalIgnoreCase)).ToList();
            LogManager.Info($"ConfigurationManager.UpdateWithFlexapp matchCount: {configs.Count}");

            var config = configs.FirstOrDefault();
            if (config == null)
            {
                throw new InvalidOperationException("no matching configuration was found for configurationName " + configurationName);
            }
            // Filters and packages are populated because the matching loop below reads dia.Filter
            // and each link's FlexAppPackage.Name.
            config.PopulateFilters(ProuDatabaseManager).PopulateFlexAppPackages(ProuDatabaseManager);

            // The filter found here is only logged; DIA matching below compares filter names
            // itself.
            var filter = _filterManager.GetAll(userId).FirstOrDefault(x => x.Name?.Equals(filterName, StringComparison.OrdinalIgnoreCase) ?? false);
            LogManager.Info("ConfigurationManager.UpdateWithFlexapp filter: " + filter?.Name);

            // The package is found by Id, case-insensitively; a missing package throws before
            // anything is modified.
            var flexAppPackage = _flexAppPackageManager.GetAll(userId).FirstOrDefault(x => x.Id?.Equals(packageId, StringComparison.OrdinalIgnoreCase) ?? false);
            if (flexAppPackage == null)
            {
                throw new InvalidOperationException("no matching flexAppPackage was found for packageId " + packageId);
            }

            LogManager.Info("ConfigurationManager.UpdateWithFlexapp flexAppPackage: " + flexAppPackage?.Name);

            LogManager.Info("ConfigurationManager.UpdateWithFlexapp find all the dia's that match filter and package name, these will be UPDATED with the new package");

            var diaosToUpdate = new List<FlexAppDiasToFlexAppPackages>();
            foreach (var dia in config.FlexAppDias)
            {
                // A DIA qualifies when its filter's name equals filterName, when it has no filter
                // and filterName is empty, or whenever filterName is *. && binds tighter than ||,
                // so the * test stands on its own. Example: filterName * selects every DIA; an
                // empty filterName selects only DIAs without a filter.
                if ((dia.Filter?.Name.Equals(filterName, StringComparison.OrdinalIgnoreCase) ?? false) || (string.IsNullOrEmpty(dia.FilterId) && string.IsNullOrEmpty(filterName) || filterName == "*"))
                {
                    foreach (var diatoPackage in dia.FlexAppPackages)
                    {
                        // Links are chosen by the current package's name, not its id, so links to
                        // any package with that name are replaced.
                        if (diatoPackage.FlexAppPackage.Name.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                        {
                            diaosToUpdate.Add(diatoPackage);
                        }
                    }
                }
            }

            // Distinct uses the link type's default equality.
            diaosToUpdate = diaosToUpdate.Distinct().ToList();
            LogManager.Info($"ConfigurationManager.UpdateWithFlexapp found '{diaosToUpdate.Count}' dia's that match filter and package name");

            foreach (var toUpdate in diaosToUpdate)
            {
                LogManager.Info($"ConfigurationManager.UpdateWithFlexapp setting package");
                // Both the object and the id are set; Update clears FlexAppPackage objects on DIA
                // links before comparing, so the id is what the comparison and save carry.
                toUpdate.FlexAppPackage = flexAppPackage;
                toUpdate.FlexAppPackageId = flexAppPackage.Id;
            }

            LogManager.Info("ConfigurationManager.UpdateWithFlexapp saving");
            // The result of Update is discarded; if SameAs finds no change, nothing is saved.
            Update(userId, config);
        }

        /// <summary>
        /// Apply permissions against the user's role
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="updated">Updated config</param>
        private void ApplyRolePermissions(string userId, ref Configuration updated)
        {
            // Reloads the stored configuration, again through the read check, and for every
            // section whose permission key is present in the user's list replaces the submitted
            // section with the stored one, discarding edits to it. Sections whose key is absent
            // keep the submitted values.
            var fromDatabase = GetById(userId, updated.Id);
            // Permissions are computed against the stored configuration, not the submitted one.
            var permissions = _roleManager.GetEntityPermissions(userId, fromDatabase);
            if (permissions.Contains("update-configuration-administrative-template"))
            {
                updated.AdministrativeTemplates = fromDatabase.AdministrativeTemplates;
            }

            if (permissions.Contains("update-configuration-application-launcher"))
            {
                updated.ApplicationLaunchers = fromDatabase.ApplicationLaunchers;
            }

            if (permissions.Contains("update-configuration-application-restriction"))
            {
                updated.ApplicationRestrictions = fromDatabase.ApplicationRestrictions;
            }

            if (permissions.Contains("update-configuration-appstream-app"))
            {
                updated.AppstreamApps = fromDatabase.AppstreamApps;
            }

            if (permissions.Contains("update-configuration-flexapp-one"))
            {
                updated.FlexAppOnes = fromDatabase.FlexAppOnes;
            }

            if (permissions.Contains("update-configuration-msix-app"))
            {
                updated.MsixApps = fromDatabase.MsixApps;
            }

            if (permissions.Contains("update-configuration-appv-app"))
            {
                updated.AppVApps = fromDatabase.AppVApps;
            }

            if (permissions.Contains("update-configuration-desktop-start-menu"))
            {
                updated.DesktopStartMenus = fromDatabase.DesktopStartMenus;
            }

            if (permissions.Contains("update-configuration-drive-mapping"))
            {
                updated.DriveMappings = fromDatabase.DriveMappings;
            }

            if (permissions.Contains("update-configuration-environment-variable"))
            {
                updated.EnvironmentVariables = fromDatabase.EnvironmentVariables;
            }

            if (permissions.Contains("update-configuration-file-association"))
            {
                updated.FileAssociations = fromDatabase.FileAssociations;
            }

            if (permissions.Contains("update-configuration-flex-app-dia"))
            {
                updated.FlexAppDias = fromDatabase.FlexAppDias;
            }

            if (permissions.Contains("update-configuration-flex-app-uia"))
            {
                updated.FlexAppUias = fromDatabase.FlexAppUias;
            }

            if (permissions.Contains("update-configuration-folder-redirection"))
            {
                updated.FolderRedirections = fromDatabase.FolderRedirections;
            }

            if (permissions.Contains("update-configuration-ini-file"))
            {
                updated.IniFiles = fromDatabase.IniFiles;
            }

            if (permissions.Contains("update-configuration-internet-explorer"))
            {
                updated.InternetExplorers = fromDatabase.InternetExplorers;
            }

            if (permissions.Contains("update-configuration-internet-proxy"))
            {
                updated.InternetProxies = fromDatabase.InternetProxies;
            }

            if (permissions.Contains("update-configuration-inventory"))
            {
                updated.Inventories = fromDatabase.Inventories;
            }

            if (permissions.Contains("update-configuration-mapi-profile"))
            {
                updated.MapiProfiles = fromDatabase.MapiProfiles;
            }

            if (permissions.Contains("update-configuration-message-box"))
            {
                updated.MessageBoxes = fromDatabase.MessageBoxes;
            }

            // Keys are matched as exact strings, so this one has to appear as
            // update-configuration-printerinstall in the role data.
            if (permissions.Contains("update-configuration-printerinstall"))
            {
                updated.PrinterInstalls = fromDatabase.PrinterInstalls;
            }

            if (permissions.Contains("update-configuration-office-file-location"))
            {
                updated.OfficeFileLocations = fromDatabase.OfficeFileLocations;
            }

            if (permissions.Contains("update-configuration-office-option"))
            {
                updated.OfficeOptions = fromDatabase.OfficeOptions;
            }

            if (permissions.Contains("update-configuration-outlook"))
            {
                updated.Outlooks = fromDatabase.Outlooks;
            }

            if (permissions.Contains("update-configuration-path"))
            {
                updated.Paths = fromDatabase.Paths;
            }

            if (permissions.Contains("update-configuration-portability-setting"))
            {
                updated.PortabilitySettings = fromDatabase.PortabilitySettings;
            }

            if (permissions.Contains("update-configuration-printer"))
            {
                updated.Printers = fromDatabase.Printers;
            }

            if (permissions.Contains("update-configuration-privilege-elevation"))
            {
                updated.PrivilegeElevations = fromDatabase.PrivilegeElevations;
            }

            if (permissions.Contains("update-configuration-profile-cleanup"))
            {
                updated.ProfileCleanups = fromDatabase.ProfileCleanups;
            }

            if (permissions.Contains("update-configuration-rdp-client"))
            {
                updated.RdpClients = fromDatabase.RdpClients;
            }

            if (permissions.Contains("update-configuration-registry"))
            {
                updated.Registries = fromDatabase.Registries;
            }

            if (permissions.Contains("update-configuration-registry-redirection"))
            {
                updated.RegistryRedirections = fromDatabase.RegistryRedirections;
            }

            if (permissions.Contains("update-configuration-shortcut"))
            {
                updated.Shortcuts = fromDatabase.Shortcuts;
            }

            if (permissions.Contains("update-configuration-thin-app"))
            {
                updated.ThinApps = fromDatabase.ThinApps;
            }

            if (permissions.Contains("update-configuration-time-sync"))
            {
                updated.TimeSyncs = fromDatabase.TimeSyncs;
            }

            if (permissions.Contains("update-configuration-trigger-point"))
            {
                updated.TriggerPoints = fromDatabase.TriggerPoints;
            }

            if (permissions.Contains("update-configuration-user-defined-alias"))
            {
                updated.UserDefinedAliases = fromDatabase.UserDefinedAliases;
            }

            if (permissions.Contains("update-configuration-user-defined-script"))
            {
                updated.UserDefinedScripts = fromDatabase.UserDefinedScripts;
            }

            if (permissions.Contains("update-configuration-virtual-disk"))
            {
                updated.VirtualDisks = fromDatabase.VirtualDisks;
            }

            if (permissions.Contains("update-configuration-windows-option"))
            {
                updated.WindowsOptions = fromDatabase.WindowsOptions;
            }

            // The main key covers the top-level fields: name, comments and notes, compression,
            // group membership, the main, log and cache-throttle filter settings, log level and
            // path, and portability retention. They are reverted together.
            if (permissions.Contains("update-configuration-main"))
            {
                updated.Name = fromDatabase.Name;
                updated.Comments = fromDatabase.Comments;
                updated.Notes = fromDatabase.Notes;
                updated.CompressionType = fromDatabase.CompressionType;
                updated.RequireGroupMembership = fromDatabase.RequireGroupMembership;
                updated.EnableFilter = fromDatabase.EnableFilter;
                updated.FilterId = fromDatabase.FilterId;
                updated.EnableLogFilter = fromDatabase.EnableLogFilter;
                updated.LogFilterId = fromDatabase.LogFilterId;
                updated.LogLevel = fromDatabase.LogLevel;
                updated.LogPath = fromDatabase.LogPath;
                updated.PortabilityRetention = fromDatabase.PortabilityRetention;
                updated.EnableCacheThrottle = fromDatabase.EnableCacheThrottle;
                updated.FlexappCacheThrottleFilterId = fromDatabase.FlexappCacheThrottleFilterId;
                updated.FlexappCacheThrottleTarget = fromDatabase.FlexappCacheThrottleTarget;
            }
        }

        /// <summary>
        /// Runs one permission lookup per configuration; the output keeps the input order.
        /// </summary>
        private IList<ConfigurationWithPermissions> GetConfigurationPermissions(string userId, IList<Configuration> configurations)
        {
            IList<ConfigurationWithPermissions> configurationsWithPermissions = new List<ConfigurationWithPermissions>();
            foreach (var config in configurations)
            {
                var configPermissions = config.MapTo<ConfigurationWithPermissions>();
                var permissions = _roleManager.GetEntityPermissions(userId, config);
                configPermissions.Permissions = permissions;
                configurationsWithPermissions.Add(configPermissions);
            }

            return configurationsWithPermissions;
        }

        /// <summary>
        /// Result type of the read and write checks and of GetAll; it derives from
        /// ConfigurationWithRevisions, so it can hold revision history alongside the permission
        /// strings.
        /// </summary>
        public class ConfigurationWithPermissions : ConfigurationWithRevisions
        {
            public IList<string> Permissions { get; set; }
        }

        /// <summary>
        /// Adds the product version string, filled only by CheckReadPermissionsWithVersion.
        /// </summary>
        public class ConfigurationWithVersion : ConfigurationWithPermissions
        {
            public string Version { get; set; }
        }

        /// <summary>
        /// Returns one page of an array using 1-based page numbers. Missing or non-positive rows or
        /// page, or a null or empty array, return the input unchanged.
        /// </summary>
        public T[] GetPaginatedResults<T>(T[] results, int? rows, int? page)
        {
            if (rows == null || page == null || rows <= 0 || page <= 0 || results == null || results.Length == 0)
            {
                return results;
            }

            // A start beyond the array resets to the first page rather than returning an empty
            // page. Example: 25 items, rows 10, page 5: start 40 resets to 0 and the first 10
            // items come back.
            int indexStart = (page.Value - 1) * rows.Value;
            if (indexStart >= results.Length)
            {
                indexStart = 0;
            }

            // extraPage is the number of full pages; past it, only what remains after the start is
            // taken. Example: 25 items, rows 10: page 2 returns items 10 to 19; page 3 has start
            // 20 and 2 full pages, so it takes min(10, 5) = 5 items, 20 to 24.
            int extraPage = results.Length / rows.Value;
            int numberToTake = Math.Min(rows.Value, (page > extraPage ? results.Length - indexStart : rows.Value));
            return results.Skip(indexStart).Take(numberToTake).ToArray();
        }
    }
}
