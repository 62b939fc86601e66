/*
 * Stores and reads configuration entities on top of the generic entity manager, adding role-based
 * hiding, write checks, revision history, audit events and revision restore to the base query,
 * save, delete and clone operations. GetAll and GetById remove any configuration the caller's
 * roles mark with "update-configuration-hidden". They return copies mapped to
 * ConfigurationWithPermissions that carry the caller's permission strings. Update cleans shortcut
 * paths and, for non-admins, takes back from the stored copy each section whose key is in the
 * caller's permissions. It skips the save when nothing differs, and otherwise stores a capped
 * revision list ending with a snapshot of the state before the edit. RestoreConfiguration turns
 * such a snapshot into a new configuration, reusing matching filters and portability rulesets or
 * creating renamed ones, and remapping their ids. Create, edit, delete, clone and deploy raise
 * OnAuditAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Web.Exceptions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Extensions;

namespace ProfileUnity.Web.Entities
{
    public class ConfigurationManager : EntityManager<Configuration>, IConfigurationManager
    {
        /// <summary>
        /// Used by RestoreConfiguration to list and create filters, and by UpdateWithFlexApp to
        /// look a filter up by name.
        /// </summary>
        private readonly IFilterManager _filterManager;
        /// <summary>
        /// Supplies the current FlexApp package list to RestoreConfiguration and UpdateWithFlexApp.
        /// </summary>
        private readonly IFlexAppPackageManager _flexAppPackageManager;
        /// <summary>
        /// Lists portability rulesets and creates missing ones while a revision is restored.
        /// </summary>
        private readonly IPortabilityManager _portabilityManager;
        /// <summary>
        /// Supplies ConfigurationRevisionsToKeep, which caps the revision list that Update builds.
        /// </summary>
        private readonly IRetentionProuSettings _retentionProuSettings;
        /// <summary>
        /// Resolves user records so audit events can carry the user's display name.
        /// </summary>
        private readonly IUserManager _userManager;
        /// <summary>
        /// Gives every permission list this class checks, plus the admin test in Update.
        /// </summary>
        private readonly IRoleManager _roleManager;
        /// <summary>
        /// Notified only after an edit that actually changed something is saved, not on create and
        /// not on a no-op edit.
        /// </summary>
        private readonly IConfigurationSavedListener _configurationSavedListener;

        /// <summary>
        /// The log and database managers go to the base class; the other dependencies are kept for
        /// the overrides and helpers below.
        /// </summary>
        public ConfigurationManager(ILogManager logManager, IRoleManager roleManager, IProuDatabaseManager prouDatabaseManager, IFilterManager filterManager, IPortabilityManager portabilityManager, IFlexAppPackageManager flexAppPackageManager, IRetentionProuSettings retentionProuSettings, IUserManager userManager, IConfigurationSavedListener configurationSavedListener)
            : base(logManager, prouDatabaseManager)
        {
            _roleManager = roleManager;
            _filterManager = filterManager;
            _portabilityManager = portabilityManager;
            _flexAppPackageManager = flexAppPackageManager;
            _retentionProuSettings = retentionProuSettings;
            _userManager = userManager;
            _configurationSavedListener = configurationSavedListener;
        }

        /// <summary>
        /// Every raise passes ConfigManagementArgs with the user name, configuration name, user id
        /// and action type; with no subscribers nothing is raised.
        /// </summary>
        public event EventHandler<ConfigManagementArgs> OnAuditAction;

        /// <summary>
        /// Lets outside code record an audit entry of any type; the two lookups run only when
        /// someone is subscribed.
        /// </summary>
        public void AuditAction(string userId, string id, AuditEntryType actionType)
        {
            if (OnAuditAction != null)
            {
                // GetById applies the read checks, so a missing or hidden configuration throws
                // ArgumentException here and no audit event is raised.
                var configName = GetById(userId, id).Name;
                // The user record is fetched only for its display name in the event args.
                var user = _userManager.GetById(null, userId);         
                OnAuditAction(this, new ConfigManagementArgs(user.Name, configName, userId, actionType));
            }
        }

        /// <summary>
        /// Type that reads return: the stored entity plus the caller's permission strings for it.
        /// Because it derives from ConfigurationWithRevisions, results can be treated as
        /// revision-bearing.
        /// </summary>
        public class ConfigurationWithPermissions : ConfigurationWithRevisions
        {
            public IList<string> Permissions { get; set; }
        }

        /// <summary>
        /// Adds the product version string, which only GetByIdWithVersion fills in.
        /// </summary>
        public class ConfigurationWithVersion : ConfigurationWithPermissions
        {
            public string Version { get; set; }
        }

        /// <summary>
        /// Goes through the overridden GetAll, so hidden configurations are excluded and each
        /// result carries permissions; a configuration matches when any of its portability settings
        /// points at the ruleset.
        /// </summary>
        public IList<Configuration> GetAllByPortabilityId(string userId, string portabilityId, IQueryFilter queryFilter, out long count)
        {
            return GetAll(
                userId,
                queryFilter,
                configuration => configuration.PortabilitySettings.Any(m => m.PortabilityRulesetId == portabilityId),
                null,
                out count);
        }

        /// <summary>
        /// Matches a configuration when any DIA entry lists a package entry whose FlexAppPackageId
        /// equals packageId, searching two levels of nesting.
        /// </summary>
        public IList<Configuration> GetAllByPackageId(string userId, string packageId, IQueryFilter queryFilter, out long count)
        {
            return GetAll(
                userId,
                queryFilter,
                configuration => configuration.FlexAppDias.Any(m => m.FlexAppPackages.Any(p => p.FlexAppPackageId == packageId)),
                null,
                out count);
        }

        /// <summary>
        /// A configuration matches when the id is its main filter, log filter or cache-throttle
        /// filter, or when any entry in one of the listed setting collections uses it. A new
        /// setting collection that carries a FilterId must be added here and in the unrestricted
        /// overload below, or configurations using the filter through it will not be found.
        /// </summary>
        public IList<Configuration> GetAllByFilterId(string userId, string filterId, IQueryFilter queryFilter, out long count)
        {
            return GetAll(
                userId,
                queryFilter,
                configuration =>
                    configuration.FilterId == filterId ||
                    configuration.LogFilterId == filterId ||
                    configuration.FlexappCacheThrottleFilterId == filterId ||
                    configuration.AdministrativeTemplates.Any(m => m.FilterId == filterId) ||
                    configuration.ApplicationLaunchers.Any(m => m.FilterId == filterId) ||
                    configuration.ApplicationRestrictions.Any(m => m.FilterId == filterId) ||
                    configuration.AppstreamApps.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppOnes.Any(m => m.FilterId == filterId) ||
                    configuration.MsixApps.Any(m => m.FilterId == filterId) ||
                    configuration.AppVApps.Any(m => m.FilterId == filterId) ||
                    configuration.DriveMappings.Any(m => m.FilterId == filterId) ||
                    configuration.DesktopStartMenus.Any(m => m.FilterId == filterId) ||
                    configuration.EnvironmentVariables.Any(m => m.FilterId == filterId) ||
                    configuration.FileAssociations.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppDias.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppUias.Any(m => m.FilterId == filterId) ||
                    configuration.FolderRedirections.Any(m => m.FilterId == filterId) ||
                    configuration.IniFiles.Any(m => m.FilterId == filterId) ||
                    configuration.InternetExplorers.Any(m => m.FilterId == filterId) ||
                    configuration.InternetProxies.Any(m => m.FilterId == filterId) ||
                    configuration.Inventories.Any(m => m.FilterId == filterId) ||
                    configuration.MapiProfiles.Any(m => m.FilterId == filterId) ||
                    configuration.MessageBoxes.Any(m => m.FilterId == filterId) ||
                    configuration.OfficeFileLocations.Any(m => m.FilterId == filterId) ||
                    configuration.OfficeOptions.Any(m => m.FilterId == filterId) ||
                    configuration.Outlooks.Any(m => m.FilterId == filterId) ||
                    configuration.Paths.Any(m => m.FilterId == filterId) ||
                    configuration.PortabilitySettings.Any(m => m.FilterId == filterId) ||
                    configuration.Printers.Any(m => m.FilterId == filterId) ||
                    configuration.PrivilegeElevations.Any(m => m.FilterId == filterId) ||
                    configuration.ProfileCleanups.Any(m => m.FilterId == filterId) ||
                    configuration.RdpClients.Any(m => m.FilterId == filterId) ||
                    configuration.Registries.Any(m => m.FilterId == filterId) ||
                    configuration.RegistryRedirections.Any(m => m.FilterId == filterId) ||
                    configuration.Shortcuts.Any(m => m.FilterId == filterId) ||
                    configuration.ThinApps.Any(m => m.FilterId == filterId) ||
                    configuration.TimeSyncs.Any(m => m.FilterId == filterId) ||
                    configuration.TriggerPoints.Any(m => m.FilterId == filterId) ||
                    configuration.UserDefinedAliases.Any(m => m.FilterId == filterId) ||
                    configuration.UserDefinedScripts.Any(m => m.FilterId == filterId) ||
                    configuration.VirtualDisks.Any(m => m.FilterId == filterId) ||
                    configuration.WindowsOptions.Any(m => m.FilterId == filterId) ||
                    configuration.PrinterInstalls.Any(m => m.FilterId == filterId),
                null,
                out count
            );
        }

        /// <summary>
        /// WARNING! This is an unrestricted operation that allows for finding Configurations by FilterId
        /// regardless of whether the current user is allowed to view them.
        /// </summary>
        public IList<Configuration> GetAllByFilterId(string userId, string filterId)
        {
            // Same predicate as the overload above, but with no query filter, the count discarded
            // and no hiding or permission mapping.
            return this.GetAllIgnoreHidden(
                userId,
                null,
                configuration =>
                    configuration.FilterId == filterId ||
                    configuration.LogFilterId == filterId ||
                    configuration.FlexappCacheThrottleFilterId == filterId ||
                    configuration.AdministrativeTemplates.Any(m => m.FilterId == filterId) ||
                    configuration.ApplicationLaunchers.Any(m => m.FilterId == filterId) ||
                    configuration.ApplicationRestrictions.Any(m => m.FilterId == filterId) ||
                    configuration.AppstreamApps.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppOnes.Any(m => m.FilterId == filterId) ||
                    configuration.MsixApps.Any(m => m.FilterId == filterId) ||
                    configuration.AppVApps.Any(m => m.FilterId == filterId) ||
                    configuration.DriveMappings.Any(m => m.FilterId == filterId) ||
                    configuration.DesktopStartMenus.Any(m => m.FilterId == filterId) ||
                    configuration.EnvironmentVariables.Any(m => m.FilterId == filterId) ||
                    configuration.FileAssociations.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppDias.Any(m => m.FilterId == filterId) ||
                    configuration.FlexAppUias.Any(m => m.FilterId == filterId) ||
                    configuration.FolderRedirections.Any(m => m.FilterId == filterId) ||
                    configuration.IniFiles.Any(m => m.FilterId == filterId) ||
                    configuration.InternetExplorers.Any(m => m.FilterId == filterId) ||
                    configuration.InternetProxies.Any(m => m.FilterId == filterId) ||
                    configuration.Inventories.Any(m => m.FilterId == filterId) ||
                    configuration.MapiProfiles.Any(m => m.FilterId == filterId) ||
                    configuration.MessageBoxes.Any(m => m.FilterId == filterId) ||
                    configuration.OfficeFileLocations.Any(m => m.FilterId == filterId) ||
                    configuration.OfficeOptions.Any(m => m.FilterId == filterId) ||
                    configuration.Outlooks.Any(m => m.FilterId == filterId) ||
                    configuration.Paths.Any(m => m.FilterId == filterId) ||
                    configuration.PortabilitySettings.Any(m => m.FilterId == filterId) ||
                    configuration.Printers.Any(m => m.FilterId == filterId) ||
                    configuration.PrivilegeElevations.Any(m => m.FilterId == filterId) ||
                    configuration.ProfileCleanups.Any(m => m.FilterId == filterId) ||
                    configuration.RdpClients.Any(m => m.FilterId == filterId) ||
                    configuration.Registries.Any(m => m.FilterId == filterId) ||
                    configuration.RegistryRedirections.Any(m => m.FilterId == filterId) ||
                    configuration.Shortcuts.Any(m => m.FilterId == filterId) ||
                    configuration.ThinApps.Any(m => m.FilterId == filterId) ||
                    configuration.TimeSyncs.Any(m => m.FilterId == filterId) ||
                    configuration.TriggerPoints.Any(m => m.FilterId == filterId) ||
                    configuration.UserDefinedAliases.Any(m => m.FilterId == filterId) ||
                    configuration.UserDefinedScripts.Any(m => m.FilterId == filterId) ||
                    configuration.VirtualDisks.Any(m => m.FilterId == filterId) ||
                    configuration.WindowsOptions.Any(m => m.FilterId == filterId) ||
                    configuration.PrinterInstalls.Any(m => m.FilterId == filterId),
                null,
                out _
            );
        }

        /// <summary>
        /// WARNING! This is an unrestricted operation that allows for finding Configurations by RulesetId
        /// regardless of whether the current user is allowed to view them.
        /// </summary>
        public IList<Configuration> GetAllByRulesetId(string userId, string rulesetId)
        {
            // Same match as GetAllByPortabilityId, but through GetAllIgnoreHidden, so hidden
            // configurations are included and results are not mapped to carry permissions.
            return GetAllIgnoreHidden(
                userId,
                null,
                configuration => configuration.PortabilitySettings.Any(m => m.PortabilityRulesetId == rulesetId),
                null,
                out _
            );
        }

        /// <summary>
        /// Acts like GetAll() but does NOT check for hidden configurations
        /// </summary>
        public IList<Configuration> GetAllIgnoreHidden(string userId, IQueryFilter queryFilter, System.Linq.Expressions.Expression<Func<Configuration, bool>> expression, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            // Calls base.GetAll directly and skips this class's GetAll override, so the hidden
            // exclusion and the ConfigurationWithPermissions mapping are both skipped.
            return base.GetAll(userId, queryFilter, expression, fieldSearch, out totalCount);
        }

        /// <summary>
        /// With includeRevisions the record is read straight from the database as
        /// ConfigurationWithRevisions; otherwise the base lookup is used.
        /// </summary>
        public Configuration GetById(string userId, string id, bool includeRevisions = false)
        {
            var configuration = includeRevisions ? ProuDatabaseManager.GetById<ConfigurationWithRevisions>(id) : base.GetById(userId, id);

            // A missing record throws ArgumentException with the same not-found message that
            // CheckReadPermissions uses for hidden ones.
            if (configuration == null)
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, id));
            }

            // Returns a mapped copy, not the loaded object, and throws if the caller's permissions
            // mark it hidden.
            return CheckReadPermissions(userId, configuration);
        }

        /// <summary>
        /// Runs no permission check; calling it with no ids gives an empty array, so the predicate
        /// matches no meta record.
        /// </summary>
        public IList<ConfigurationMeta> GetConfigurationMeta(params string[] ids)
        {
            var metas = ProuDatabaseManager.GetAll<ConfigurationMeta>(meta => ids.Contains(meta.ConfigurationId));
            
            return metas;
        }

        /// <summary>
        /// Same lookup and not-found rule as GetById; only the final mapping differs, adding the
        /// product version.
        /// </summary>
        public Configuration GetByIdWithVersion(string userId, string id, bool includeRevisions = false)
        {
            var configuration = includeRevisions ? ProuDatabaseManager.GetById<ConfigurationWithRevisions>(id) : base.GetById(userId, id);

            if (configuration == null)
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, id));
            }

            return CheckReadPermissionsWithVersion(userId, configuration);
        }

        /// <summary>
        /// Builds a new configuration from one stored revision and leaves the original untouched;
        /// the returned object is the one this class's Update saved through its create path.
        /// </summary>
        public Configuration RestoreConfiguration(string userId, string id, int revisionIndex)
        {
            // The read check gates the restore, so a hidden configuration cannot be restored by
            // this caller.
            var config = GetById(userId, id);

            if (!(config is ConfigurationWithRevisions revisionConfig))
            {
                throw new Exception("There are no revisions attached to Configuration.");
            }
            // Indexes equal to or greater than the revision count are rejected; for 3 revisions,
            // valid indexes are 0 to 2.
            if (revisionIndex >= revisionConfig.Revisions.Count)
            {
                throw new Exception("Revision index is out of range.");
            }

            // The snapshot JSON holds the configuration as it was, including embedded filter and
            // ruleset objects with their old ids.
            var revision = revisionConfig.Revisions[revisionIndex].ConfigurationJson.ParseJson<Configuration>(false);
            // This label goes into every name created by the restore.
            var formattedDate = revision.DateLastModified.ToPreferredLabel();
            // Passed by reference to ResolveFlexAppPackages below.
            var allFlexPackageIds = new List<string>();
            const string restored = " - Restored - ";

            // These lists are loaded once; the name checks below compare only against them.
            var configurations = GetAll(userId);
            var filters = _filterManager.GetAll(userId);
            var rulesets = _portabilityManager.GetAll(userId);
            var flexPackages = _flexAppPackageManager.GetAll(userId);

            // Distinct filters embedded in the revision; each needs an id that exists in the store
            // now.
            var distinctFilters = revision.GetUniqueFilters();

            // Maps each filter id in the snapshot to the id in use now. Every non-empty FilterId
            // remapped below must be a key, or the dictionary indexer throws KeyNotFoundException.
            var oldNewFilterIds = new Dictionary<string, string>();

            foreach (var uniqueFilter in distinctFilters)
            {
                // A stored filter that SameAs the snapshot's filter is reused, so no duplicate is
                // created.
                var foundInFilters = filters.FirstOrDefault(f => f.SameAs(uniqueFilter));

                if (foundInFilters != null)
                {
                    oldNewFilterIds.Add(uniqueFilter.Id, foundInFilters.Id);
                }
                else
                {
                    // The old id is kept for the map, then cleared before the filter goes to the
                    // filter manager's Update.
                    var previousId = uniqueFilter.Id;
                    uniqueFilter.Id = null;
                    var previousName = uniqueFilter.Name;
                    // The empty part keeps the same template as the numbered form inside the loop.
                    var filterTitle = $"{previousName}{restored}{formattedDate}{""}";
                    var foundPrevFilterTitle = 1;

                    // Example: "Office" with date label D becomes "Office - Restored - D"; if that
                    // name is taken, "Office - Restored - D (1)", then "(2)", until a free name is
                    // found.
                    while (filters.FirstOrDefault(x => x.Name == filterTitle) != null)
                    {
                        filterTitle = $"{previousName}{restored}{formattedDate}{$" ({foundPrevFilterTitle})"}";
                        foundPrevFilterTitle++;
                    }

                    uniqueFilter.Name = filterTitle;
                    // The id returned by the filter manager becomes the new target for the old id.
                    var updatedFilter = _filterManager.Update(userId, uniqueFilter);
                    oldNewFilterIds.Add(previousId, updatedFilter.Id);
                }
            }

            if (revision.FilterId.IsNotEmpty())
            {
                // The configuration's own main filter id is remapped the same way as the
                // per-setting ones.
                revision.FilterId = oldNewFilterIds[revision.FilterId];
            }

            // Only the id is kept, so the embedded old filter object is not saved with the
            // configuration.
            revision.Filter = null;

            // Every filtered setting gets its FilterId remapped and its embedded Filter object
            // dropped.
            foreach (var filteredConfigurationSetting in revision.GetFilteredConfigurationSettings())
            {
                if (filteredConfigurationSetting.FilterId.IsNotEmpty())
                {
                    filteredConfigurationSetting.FilterId = oldNewFilterIds[filteredConfigurationSetting.FilterId];
                }

                filteredConfigurationSetting.Filter = null;
            }

            // Rulesets follow the same reuse-or-create, rename and remap steps as filters, using
            // the same date label and counter scheme.
            var distinctRulesets = revision.GetUniquePortabilityRulesets();

            var oldNewRulesetIds = new Dictionary<string, string>();

            foreach (var uniqueRuleset in distinctRulesets)
            {
                // A ruleset that SameAs a stored one reuses the stored ruleset's id.
                var foundInRulesets = rulesets.FirstOrDefault(r => r.SameAs(uniqueRuleset));

                if (foundInRulesets != null)
                {
                    oldNewRulesetIds.Add(uniqueRuleset.Id, foundInRulesets.Id);
                }
                else
                {
                    var previousId = uniqueRuleset.Id;
                    uniqueRuleset.Id = null;
                    var previousName = uniqueRuleset.Name;
                    var rulesetTitle = $"{previousName}{restored}{formattedDate}{""}";
                    var foundPrevRulesetTitle = 1;

                    // Same naming loop as filters: "Name - Restored - D", then " (1)", " (2)" and
                    // so on.
                    while (rulesets.FirstOrDefault(x => x.Name == rulesetTitle) != null)
                    {
                        rulesetTitle = $"{previousName}{restored}{formattedDate}{$" ({foundPrevRulesetTitle})"}";
                        foundPrevRulesetTitle++;
                    }

                    uniqueRuleset.Name = rulesetTitle;
                    var updatedRuleset = _portabilityManager.Update(userId, uniqueRuleset);
                    oldNewRulesetIds.Add(previousId, updatedRuleset.Id);
                }
            }

            // Each non-empty ruleset id must be in oldNewRulesetIds; the embedded ruleset object
            // is then dropped, keeping only the id.
            foreach (var portabilitySetting in revision.PortabilitySettings)
            {
                if (portabilitySetting.PortabilityRulesetId.IsNotEmpty())
                {
                    portabilitySetting.PortabilityRulesetId = oldNewRulesetIds[portabilitySetting.PortabilityRulesetId];
                }

                portabilitySetting.PortabilityRuleset = null;
            }

            // The current package list and the id list go to ResolveFlexAppPackages before the
            // save.
            revision.ResolveFlexAppPackages(flexPackages, ref allFlexPackageIds);

            var name = revision.Name;
            var configurationTitle = $"{name}{restored}{formattedDate}{""}";
            var foundPrevConfigurationTitle = 1;

            // The restored configuration is named on the same pattern, checked against the
            // configuration names loaded at the start.
            while (configurations.FirstOrDefault(x => x.Name == configurationTitle) != null)
            {
                configurationTitle = $"{name}{restored}{formattedDate}{$" ({foundPrevConfigurationTitle})"}";
                foundPrevConfigurationTitle++;
            }

            // With Id cleared, Update finds no previous record, so it takes the create path and
            // audits the restore as CreateConfiguration.
            revision.Id = null;
            revision.Name = configurationTitle;

            var restoredConfig = Update(userId, revision);

            return restoredConfig;
        }

        public void UpdateLastDeployed(string userId, string id)
        {
            // The user is loaded first so the deployer's name can be stored and audited.
            var user = GetUserById(userId);
            var config = GetById(userId, id);

            if (config != null)
            {
                // Each configuration has at most one meta record here: an existing one is updated,
                // or a new one is created.
                var meta = ProuDatabaseManager.GetByField<ConfigurationMeta>(m => m.ConfigurationId == id) ?? new ConfigurationMeta();

                meta.ConfigurationId = config.Id;
                meta.LastDeployedBy = user.Name;
                // Local server time, from DateTime.Now.
                meta.LastDeployedDate = DateTime.Now;

                ProuDatabaseManager.Save(meta, userId);

                // The deploy is audited only after the meta record has been saved.
                OnAuditAction?.Invoke(this, new ConfigManagementArgs(user.Name, config.Name, userId, AuditEntryType.DeployConfiguration));
            }
        }

        /// <summary>
        /// The configuration and user are loaded before the base delete because the record is gone
        /// afterwards. GetById also applies the read and hidden checks before anything is removed.
        /// </summary>
        public override void Delete(string userId, string id)
        {
            var config = GetById(userId, id);
            var user = _userManager.GetById(null, userId);
            base.Delete(userId, id);

            // The audit is raised only after base.Delete returns; if it throws, no event is
            // raised.
            OnAuditAction?.Invoke(this, new ConfigManagementArgs(user.Name, config.Name, userId, AuditEntryType.DeleteConfiguration));
        }

        /// <summary>
        /// The audit names the source configuration; the clone returned is whatever base.Clone
        /// produced.
        /// </summary>
        public override Configuration Clone(string userId, string id)
        {
            var clone = base.Clone(userId, id);
            var config = GetById(userId, id);
            var user = _userManager.GetById(null, userId);
            OnAuditAction?.Invoke(this, new ConfigManagementArgs(user.Name, config.Name, userId, AuditEntryType.CloneConfiguration));

            return clone;
        }

        /// <summary>
        /// A hidden configuration gets the same not-found ArgumentException as a missing id, so the
        /// two cases cannot be told apart from outside.
        /// </summary>
        protected override Configuration CheckReadPermissions(string userId, Configuration entity)
        {
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }

            // The caller receives a mapped copy carrying its permission list, not the stored
            // entity itself.
            var scrubbed = entity.MapTo<ConfigurationWithPermissions>();
            scrubbed.Permissions = permissions;
            return scrubbed;
        }

        /// <summary>
        /// Same checks as CheckReadPermissions; the result also carries
        /// EnvironmentUtility.ProductVersion.
        /// </summary>
        protected Configuration CheckReadPermissionsWithVersion(string userId, Configuration entity)
        {
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }

            var scrubbed = entity.MapTo<ConfigurationWithVersion>();
            scrubbed.Permissions = permissions;
            scrubbed.Version = EnvironmentUtility.ProductVersion;
            return scrubbed;
        }

        /// <summary>
        /// Order matters: missing "update-configuration" throws UserAccessDeniedException first,
        /// and only then is a hidden configuration reported as not found.
        /// </summary>
        protected override Configuration CheckWritePermissions(string userId, Configuration entity)
        {
            var permissions = _roleManager.GetEntityPermissions(userId, entity);

            if (!permissions.Contains("update-configuration"))
            {
                throw new UserAccessDeniedException("User does not have permission to update.");
            }

            if (permissions.Contains("update-configuration-hidden"))
            {
                throw new ArgumentException(Res.EntityNotFoundById.F(typeof(Configuration).Name, entity.Id));
            }

            var scrubbed = entity.MapTo<ConfigurationWithPermissions>();
            scrubbed.Permissions = permissions;
            return scrubbed;
        }

        /// <summary>
        /// Gives the copy a free name and no revision history. Example: "Sales" becomes "Sales -
        /// Copy"; if that name is taken, "Sales - Copy (1)", then "Sales - Copy (2)".
        /// </summary>
        protected override Configuration CloneUpdates(string userId, ref Configuration entity)
        {
            // Names are checked against the overridden GetAll, which leaves out configurations
            // hidden from this caller.
            var configurations = GetAll(userId);
            var previousName = entity.Name;
            var title = $"{previousName}{" - Copy"}{""}";
            const string copy = " - Copy";
            var suffix = 1;

            while (configurations.FirstOrDefault(x => x.Name == title) != null)
            {
                title = $"{previousName}{copy}{$" ({suffix})"}";
                suffix++;
            }

            entity.Name = title;

            // Clearing Revisions keeps the source's revision history from being carried into the
            // copy.
            if (entity is ConfigurationWithRevisions revisionEntity)
            {
                revisionEntity.Revisions = null;
            }

            return entity;
        }

        protected override string FriendlyName(Configuration entity)
        {
            return entity.Name;
        }

        /// <summary>
        /// Removes configurations the caller's roles mark hidden, then attaches per-configuration
        /// permissions. The role map is keyed by configuration id, with "*" as a separate key.
        /// </summary>
        public override IList<Configuration> GetAll(string userId, IQueryFilter queryFilter, System.Linq.Expressions.Expression<Func<Configuration, bool>> expression, IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            var roles = _roleManager.GetConfigurationPermissions(userId);

            // "*" is not a configuration id, so it is kept out of the exclusion list. Example:
            // {"a":[hidden], "*":[hidden], "b":[update]} gives ["a"].
            var hiddenConfigurations = roles.Where(c => c.Value.Contains("update-configuration-hidden") && c.Key != "*").Select(c => c.Key).ToList();
            System.Linq.Expressions.Expression<Func<Configuration, bool>> hiddenConfigurationsExpression = configuration => !hiddenConfigurations.Contains(configuration.Id);

            IList<Configuration> scrubbedList;

            // When both apply, the hidden-id exclusion is ANDed with the caller's predicate, so
            // the database query applies both.
            if (expression != null && hiddenConfigurations.Count > 0)
            {
                scrubbedList = base.GetAll(userId, queryFilter, hiddenConfigurationsExpression.And(expression), fieldSearch, out totalCount);
            }
            else if (hiddenConfigurations.Count > 0)
            {
                scrubbedList = base.GetAll(userId, queryFilter, hiddenConfigurationsExpression, fieldSearch, out totalCount);
            }
            else
            {
                // With nothing hidden, the caller's expression is passed through as is, null
                // included.
                scrubbedList = base.GetAll(userId, queryFilter, expression, fieldSearch, out totalCount);
            }

            // totalCount comes from the base query, which already has the exclusion applied; one
            // permission lookup runs for each returned configuration.
            var withPermissions = GetConfigurationPermissions(userId, scrubbedList);

            return withPermissions.Cast<Configuration>().ToList();
        }

        protected override void ScrubEntity(Configuration entity)
        {
            // Only the name is cleaned; a null Name throws here.
            entity.Name = entity.Name.Trim(); 
        }

        /// <summary>
        /// Unlike GetAll, the hidden ids are removed in memory after the search, and the results
        /// are not mapped to carry permissions.
        /// </summary>
        public override IList<Configuration> Search(string userId, IQueryFilter queryFilter,
            IList<IMongoFieldSearch> fieldSearch, out long totalCount)
        {
            var roles = _roleManager.GetConfigurationPermissions(userId);

            var hiddenConfigurations = roles.Where(c => c.Value.Contains("update-configuration-hidden") && c.Key != "*").Select(c => c.Key).ToList();
            
            var list = base.Search(userId, queryFilter, fieldSearch, out totalCount);

            if (hiddenConfigurations.Any())
            {
                // totalCount still holds the count from before the in-memory removal, so it can
                // exceed the number of items returned.
                var result = list.Where(c => !hiddenConfigurations.Contains(c.Id)).ToList();

                return result;
            }

            // With nothing hidden, a fresh base search is returned and totalCount comes from that
            // call.
            return base.Search(userId, queryFilter, fieldSearch, out totalCount);
        }


        /// <summary>
        /// Handles both create and edit: with a null Id the entity is created, otherwise it is
        /// compared with the stored copy and saved with a new revision only if it differs.
        /// </summary>
        public override Configuration Update(string userId, Configuration entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(Res.WmNoConfigurationProvided);
            }

            Configuration previous = null;
            var user = GetUserById(userId);

            // A non-null Id must resolve through GetById, which throws for missing or hidden ids,
            // so an unknown id never becomes a create.
            if (entity.Id != null)
            {
                previous = GetById(userId, entity.Id);

                // Admins skip the per-section rules; for others, sections named in their
                // permissions are taken from the stored copy.
                if (!_roleManager.IsAdmin(user, null))
                {
                    this.ApplyRolePermissions(userId, ref entity);
                }
            }

            if (entity?.Shortcuts?.Count > 0)
            {
                var name = "";

                try
                {
                    // Matches a backslash with a space on one or both sides. Example: "C:\ Program
                    // Files \ App" becomes "C:\Program Files\App".
                    const string shortcutPattern = @" \\ | \\|\\ ";
                    const string shortcutReplace = @"\";
                    var shortcutRegex = new Regex(shortcutPattern);

                    foreach (var shortcut in entity.Shortcuts)
                    {
                        // The current shortcut's name is tracked so the error message can say
                        // which shortcut failed.
                        name = shortcut.Name;
                        // Target is trimmed before the replace; a null Target throws, and the
                        // catch below reports it. StartIn is processed only when not empty.
                        shortcut.Target = shortcutRegex.Replace(shortcut.Target.Trim(), shortcutReplace);
                        if (!string.IsNullOrEmpty(shortcut.StartIn))
                        {
                            shortcut.StartIn = shortcutRegex.Replace(shortcut.StartIn.Trim(), shortcutReplace);
                        }
                    }
                }
                catch
                {
                    // Any failure in the loop becomes a plain Exception naming the shortcut; the
                    // original exception is not attached.
                    throw new Exception("There was a problem parsing a shortcut path (" + name + ").");
                }
            }

            // This mapped copy, not the entity itself, is what the base update stores on both the
            // create and edit paths.
            var revisionEntity = entity.MapTo<ConfigurationWithRevisions>();

            // Create path: saved and audited as CreateConfiguration, with no revision added and no
            // saved-listener call.
            if (previous == null)
            {
                var created = base.Update(userId, revisionEntity);

                OnAuditAction?.Invoke(this, new ConfigManagementArgs(user.Name, entity.Name, userId, AuditEntryType.CreateConfiguration));

                return created;
            }

            // Filters and rulesets are filled in on both sides so that SameAs compares the same
            // shape.
            entity.PopulateFilters(ProuDatabaseManager).PopulatePortabilityRulesets(ProuDatabaseManager);

            // The stored copy below is not filled in with package objects, so the incoming package
            // objects are cleared before the two are compared.
            foreach (var dia in entity.FlexAppDias)
            {
                foreach (var pkg in dia.FlexAppPackages)
                {
                    pkg.FlexAppPackage = null;
                }
            } 

            // The stored state is read again and filled in the same way; this copy also becomes
            // the revision snapshot.
            var savedConfiguration = GetById(userId, entity.Id).MapTo<Configuration>().PopulateFilters(ProuDatabaseManager).PopulatePortabilityRulesets(ProuDatabaseManager);

            var same = savedConfiguration.SameAs(entity);

            // An unchanged edit returns the incoming entity with no save, no listener call and no
            // audit.
            if (same)
            {
                return entity;
            }

            // The previous record normally already carries revisions; otherwise it is mapped so
            // its list can be read.
            var previousConfiguration = previous as ConfigurationWithRevisions ?? previous.MapTo<ConfigurationWithRevisions>();

            // Revisions sent with the incoming entity are discarded; the list is rebuilt from the
            // stored copy.
            revisionEntity.Revisions.Clear();

            // With ConfigurationRevisionsToKeep at 0 or below, the saved list stays empty.
            // Example: keep 5 with 7 stored gives Skip(7-4=3), leaving the newest 4 plus the new
            // snapshot, 5 in total; with 2 stored, Skip(0) keeps both, 3 in total.
            if (previousConfiguration != null && _retentionProuSettings.ConfigurationRevisionsToKeep > 0)
            {
                var numberToKeep = _retentionProuSettings.ConfigurationRevisionsToKeep - 1;

                revisionEntity.Revisions.AddRange(
                    previousConfiguration.Revisions.Skip(Math.Max(0, previousConfiguration.Revisions.Count - numberToKeep)));

                // The snapshot is the state before this edit, serialized to JSON;
                // RestoreConfiguration parses exactly this field.
                revisionEntity.Revisions.Add(new ConfigurationRevision()
                {
                    Name = savedConfiguration.Name,
                    ConfigurationJson = savedConfiguration.ToJson(),
                    DateLastModified = savedConfiguration.DateLastModified,
                    LastModifiedBy = savedConfiguration.LastModifiedBy
                });
            }

            // After the save, the listener is notified first, then the edit is audited.
            var result = base.Update(userId, revisionEntity);

            _configurationSavedListener.RaiseConfigurationSaved(result);

            OnAuditAction?.Invoke(this, new ConfigManagementArgs(user.Name, entity.Name, userId, AuditEntryType.EditConfiguration));

            return result;
        }

        /// <summary>
        /// Points DIA package entries in one configuration, chosen by name, at the package with the
        /// given id, then saves through Update.
        /// </summary>
        public void UpdateWithFlexApp(string userId, string configurationName, string filterName, string description, string packageName, string packageId)
        {
            LogManager.Info($@"ConfigurationManager.UpdateWithFlexapp userId:{userId}"
                + $@" configurationName:{configurationName}"
                + $@" filterName:{filterName}"
                + $@" description:{description}"
                + $@" packageName:{packageName}"
                + $@" packageId:{packageId}");

            // require a configuration name
            if (string.IsNullOrEmpty(configurationName)) throw new ArgumentException("configurationName cannot be empty");
            if (string.IsNullOrEmpty(packageName)) throw new ArgumentException("packageName cannot be empty");
            if (string.IsNullOrEmpty(packageId)) throw new ArgumentException("packageId cannot be empty");

            // get yo' configurations, filters and flexapp packages
            IList<Configuration> configurations;
            var totalCount = 0L;
            // A null expression loads every configuration, hidden ones included. Names match
            // regardless of case, and the first match wins when several share a name.
            configurations = this.GetAllIgnoreHidden(userId, null, null, null, out totalCount);
            LogManager.Info($@"ConfigurationManager.UpdateWithFlexapp totalCount: {totalCount}");
            var matchingConfigurations = configurations.Where(x => x.Name.Equals(configurationName, StringComparison.OrdinalIgnoreCase)).ToList();
            LogManager.Info($@"ConfigurationManager.UpdateWithFlexapp matchCount: {matchingConfigurations.Count}");
            var matchingConfiguration = matchingConfigurations.FirstOrDefault();
            if (matchingConfiguration == null) throw new InvalidOperationException("no matching configuration was found for configurationName " + configurationName);
            // Filters and package objects are filled in so the matching below can read
            // dia.Filter.Name and fp.FlexAppPackage.Name.
            matchingConfiguration.PopulateFilters(this.ProuDatabaseManager);
            matchingConfiguration.PopulateFlexAppPackages(ProuDatabaseManager);
            var filters = _filterManager.GetAll(userId);
            // Looked up by name regardless of case and logged.
            var matchingFilter = filters.FirstOrDefault(x => x.Name?.Equals(filterName, StringComparison.OrdinalIgnoreCase) ?? false);
            LogManager.Info("ConfigurationManager.UpdateWithFlexapp filter: " + matchingFilter?.Name);
            var flexAppPackages = _flexAppPackageManager.GetAll(userId);
            // The package is matched by id regardless of case; if none matches, an
            // InvalidOperationException is thrown before anything changes.
            var matchingFlexAppPackage = flexAppPackages.FirstOrDefault(x => x.Id?.Equals(packageId, StringComparison.OrdinalIgnoreCase) ?? false);
            if (matchingFlexAppPackage == null) throw new InvalidOperationException("no matching flexAppPackage was found for packageId " + packageId);
            LogManager.Info("ConfigurationManager.UpdateWithFlexapp flexAppPackage: " + matchingFlexAppPackage?.Name);

            // find all the dia matching the filter and name, set the matching package
            LogManager.Info("ConfigurationManager.UpdateWithFlexapp find all the dia's that match filter and package name, these will be UPDATED with the new package");
            var matches = new List<FlexAppDiasToFlexAppPackages>();
            foreach (var dia in matchingConfiguration.FlexAppDias)
            {
                // A DIA qualifies when its filter's name equals filterName regardless of case,
                // when both its FilterId and filterName are empty, or when filterName is "*",
                // which matches every DIA. Within it, entries whose current package name equals
                // packageName regardless of case are selected.
                if ((dia.Filter?.Name.Equals(filterName, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (string.IsNullOrEmpty(dia.FilterId) && string.IsNullOrEmpty(filterName)) ||
                    filterName == "*")
                {
                    foreach (var fp in dia.FlexAppPackages)
                    {
                        if (fp.FlexAppPackage.Name.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                        {
                            matches.Add(fp);
                        }
                    }
                }
            }
            // Distinct uses the entries' default equality.
            matches = matches.Distinct().ToList();
            LogManager.Info($@"ConfigurationManager.UpdateWithFlexapp found '{matches.Count}' dia's that match filter and package name");
            // Each item here is a DIA-to-package entry, despite the loop variable's name.
            foreach (var configuration in matches)
            {
                LogManager.Info("ConfigurationManager.UpdateWithFlexapp setting package");
                // update with the new config info
                configuration.FlexAppPackage = matchingFlexAppPackage;
                configuration.FlexAppPackageId = matchingFlexAppPackage.Id;
            }
            LogManager.Info("ConfigurationManager.UpdateWithFlexapp saving");

            // Going through Update applies the role rules, the no-change check, the revision
            // snapshot, the listener and the edit audit.
            Update(userId, matchingConfiguration);
        }

        /// <summary>
        /// Returns every message found, not just the first; the duplicate check runs even after an
        /// empty name is reported.
        /// </summary>
        protected override IList<string> Validate(Configuration entity)
        {
            var results = new List<string>();

            if (entity.Name.IsEmpty())
            {
                results.Add(Res.WmCannotBeNullOrBlank.F("Name"));
            }

            var find = entity.Name.ToLower();

            // Names are compared in lower case. Example: stored "Sales" with id A; saving "sales"
            // with id B gives "'Sales' already exists.", while renaming A itself to "SALES"
            // passes.
            var otherEntity = ProuDatabaseManager.GetByField<Configuration>(c => c.Name.ToLower() == find);

            if (otherEntity != null && otherEntity.Id != entity.Id)
            {
                results.Add("'{0}' already exists.".F(otherEntity.Name));
            }

            return results;
        }

        /// <summary>
        /// Loads the stored copy and, for each section key found in the caller's permissions for
        /// this configuration, puts the stored section back, so incoming edits to that section are
        /// dropped. A new setting collection needs its own clause here.
        /// </summary>
        private void ApplyRolePermissions(string userId, ref Configuration updated)
        {
            // A second read of the stored record; GetById also repeats the read and hidden checks.
            var prevConfig = GetById(userId, updated.Id);

            // Permissions are looked up for the incoming entity; its Id is the same as the stored
            // record's.
            var permissions = _roleManager.GetEntityPermissions(userId, updated);

            if (permissions.Contains("update-configuration-administrative-template"))
            {
                updated.AdministrativeTemplates = prevConfig.AdministrativeTemplates;
            }

            if (permissions.Contains("update-configuration-application-launcher"))
            {
                updated.ApplicationLaunchers = prevConfig.ApplicationLaunchers;
            }

            if (permissions.Contains("update-configuration-application-restriction"))
            {
                updated.ApplicationRestrictions = prevConfig.ApplicationRestrictions;
            }

            if (permissions.Contains("update-configuration-appstream-app"))
            {
                updated.AppstreamApps = prevConfig.AppstreamApps;
            }

            if (permissions.Contains("update-configuration-flexapp-one"))
            {
                updated.FlexAppOnes = prevConfig.FlexAppOnes;
            }

            if (permissions.Contains("update-configuration-msix-app"))
            {
                updated.MsixApps = prevConfig.MsixApps;
            }


            if (permissions.Contains("update-configuration-appv-app"))
            {
                updated.AppVApps = prevConfig.AppVApps;
            }

            if (permissions.Contains("update-configuration-desktop-start-menu"))
            {
                updated.DesktopStartMenus = prevConfig.DesktopStartMenus;
            }

            if (permissions.Contains("update-configuration-drive-mapping"))
            {
                updated.DriveMappings = prevConfig.DriveMappings;
            }

            if (permissions.Contains("update-configuration-environment-variable"))
            {
                updated.EnvironmentVariables = prevConfig.EnvironmentVariables;
            }

            if (permissions.Contains("update-configuration-file-association"))
            {
                updated.FileAssociations = prevConfig.FileAssociations;
            }

            if (permissions.Contains("update-configuration-flex-app-dia"))
            {
                updated.FlexAppDias = prevConfig.FlexAppDias;
            }

            if (permissions.Contains("update-configuration-flex-app-uia"))
            {
                updated.FlexAppUias = prevConfig.FlexAppUias;
            }

            if (permissions.Contains("update-configuration-folder-redirection"))
            {
                updated.FolderRedirections = prevConfig.FolderRedirections;
            }

            if (permissions.Contains("update-configuration-ini-file"))
            {
                updated.IniFiles = prevConfig.IniFiles;
            }

            if (permissions.Contains("update-configuration-internet-explorer"))
            {
                updated.InternetExplorers = prevConfig.InternetExplorers;
            }

            if (permissions.Contains("update-configuration-internet-proxy"))
            {
                updated.InternetProxies = prevConfig.InternetProxies;
            }

            if (permissions.Contains("update-configuration-inventory"))
            {
                updated.Inventories = prevConfig.Inventories;
            }

            if (permissions.Contains("update-configuration-mapi-profile"))
            {
                updated.MapiProfiles = prevConfig.MapiProfiles;
            }

            if (permissions.Contains("update-configuration-message-box"))
            {
                updated.MessageBoxes = prevConfig.MessageBoxes;
            }

            if (permissions.Contains("update-configuration-printerinstall"))
            {
                updated.PrinterInstalls = prevConfig.PrinterInstalls;
            }

            if (permissions.Contains("update-configuration-office-file-location"))
            {
                updated.OfficeFileLocations = prevConfig.OfficeFileLocations;
            }

            if (permissions.Contains("update-configuration-office-option"))
            {
                updated.OfficeOptions = prevConfig.OfficeOptions;
            }

            if (permissions.Contains("update-configuration-outlook"))
            {
                updated.Outlooks = prevConfig.Outlooks;
            }

            if (permissions.Contains("update-configuration-path"))
            {
                updated.Paths = prevConfig.Paths;
            }

            if (permissions.Contains("update-configuration-portability-setting"))
            {
                updated.PortabilitySettings = prevConfig.PortabilitySettings;
            }

            if (permissions.Contains("update-configuration-printer"))
            {
                updated.Printers = prevConfig.Printers;
            }

            if (permissions.Contains("update-configuration-privilege-elevation"))
            {
                updated.PrivilegeElevations = prevConfig.PrivilegeElevations;
            }

            if (permissions.Contains("update-configuration-profile-cleanup"))
            {
                updated.ProfileCleanups = prevConfig.ProfileCleanups;
            }

            if (permissions.Contains("update-configuration-rdp-client"))
            {
                updated.RdpClients = prevConfig.RdpClients;
            }

            if (permissions.Contains("update-configuration-registry"))
            {
                updated.Registries = prevConfig.Registries;
            }

            if (permissions.Contains("update-configuration-registry-redirection"))
            {
                updated.RegistryRedirections = prevConfig.RegistryRedirections;
            }

            if (permissions.Contains("update-configuration-shortcut"))
            {
                updated.Shortcuts = prevConfig.Shortcuts;
            }

            if (permissions.Contains("update-configuration-thin-app"))
            {
                updated.ThinApps = prevConfig.ThinApps;
            }

            if (permissions.Contains("update-configuration-time-sync"))
            {
                updated.TimeSyncs = prevConfig.TimeSyncs;
            }

            if (permissions.Contains("update-configuration-trigger-point"))
            {
                updated.TriggerPoints = prevConfig.TriggerPoints;
            }

            if (permissions.Contains("update-configuration-user-defined-alias"))
            {
                updated.UserDefinedAliases = prevConfig.UserDefinedAliases;
            }

            if (permissions.Contains("update-configuration-user-defined-script"))
            {
                updated.UserDefinedScripts = prevConfig.UserDefinedScripts;
            }

            if (permissions.Contains("update-configuration-virtual-disk"))
            {
                updated.VirtualDisks = prevConfig.VirtualDisks;
            }

            if (permissions.Contains("update-configuration-windows-option"))
            {
                updated.WindowsOptions = prevConfig.WindowsOptions;
            }

            // One key covers all top-level fields: name, comments, notes, compression, group
            // membership, main and log filters, log settings, portability retention and
            // cache-throttle settings.
            if (permissions.Contains("update-configuration-main"))
            {
                updated.Name = prevConfig.Name;
                updated.Comments = prevConfig.Comments;
                updated.Notes = prevConfig.Notes;
                updated.CompressionType = prevConfig.CompressionType;
                updated.RequireGroupMembership = prevConfig.RequireGroupMembership;
                updated.EnableFilter = prevConfig.EnableFilter;
                updated.FilterId = prevConfig.FilterId;
                updated.EnableLogFilter = prevConfig.EnableLogFilter;
                updated.LogFilterId = prevConfig.LogFilterId;
                updated.LogLevel = prevConfig.LogLevel;
                updated.LogPath = prevConfig.LogPath;
                updated.PortabilityRetention = prevConfig.PortabilityRetention;
                updated.EnableCacheThrottle = prevConfig.EnableCacheThrottle;
                updated.FlexappCacheThrottleFilterId = prevConfig.FlexappCacheThrottleFilterId;
                updated.FlexappCacheThrottleTarget = prevConfig.FlexappCacheThrottleTarget;
            }
        }

        /// <summary>
        /// Maps each configuration to a copy carrying the caller's permissions, with one role
        /// lookup per item and the input order kept; an empty input gives an empty list.
        /// </summary>
        private IList<ConfigurationWithPermissions> GetConfigurationPermissions(string userId, IList<Configuration> configurations)
        {
            IList<ConfigurationWithPermissions> scrubbedConfigurations = new List<ConfigurationWithPermissions>();

            foreach (var config in configurations)
            {
                var scrubbed = config.MapTo<ConfigurationWithPermissions>();
                var configPermissions = _roleManager.GetEntityPermissions(userId, config);
                scrubbed.Permissions = configPermissions;
                
                scrubbedConfigurations.Add(scrubbed);
            }

            return scrubbedConfigurations;
        }

    }
}
