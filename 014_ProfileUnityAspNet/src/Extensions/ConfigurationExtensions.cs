/*
 * Moves a configuration between two forms: ids only, or ids with the filter, ruleset and package
 * objects attached. Populate* reads objects from the database by id, CleanLegacyValues drops
 * objects and keeps ids, and Resolve* rematches objects against lists from this server and
 * rewrites both id and object. Every mutator changes the configuration in place and returns it, so
 * calls can be chained. The filter methods reach the per-module settings through
 * GetFilteredConfigurationSettings, which finds them by reflection, so a new filtered-setting list
 * on Configuration is covered without changes here.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;

namespace ProfileUnity.AspNet.Extensions
{
    /// <summary>
    /// A configuration refers to its filters, portability rulesets and FlexApp packages by id.
    /// Populate* loads the objects for those ids, GetUnique* lists the objects a configuration
    /// holds, and Resolve* points the references of a configuration from another server (a
    /// template, an import) at the entities of this one, matched by name (packages by Uuid), with a
    /// warning for each that is not found; an unmatched reference is left as it is.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// The settings of every module list that take a filter.
        /// </summary>
        public static IList<FilteredConfigurationSetting> GetFilteredConfigurationSettings(this Configuration configuration) =>
            typeof(Configuration).GetProperties()
                .Where(p => typeof(IEnumerable<FilteredConfigurationSetting>).IsAssignableFrom(p.PropertyType))
                .SelectMany(p => (IEnumerable<FilteredConfigurationSetting>)p.GetValue(configuration))
                .ToList();

        /// <summary>
        /// Reads the filter objects, not the ids, so a filter that was never populated is skipped;
        /// DistinctBy keeps the first object per Id, e.g. main filter F1 and settings using F1 and
        /// F2 give [F1, F2].
        /// </summary>
        public static IList<Filter> GetUniqueFilters(this Configuration configuration) =>
            new[] { configuration.Filter, configuration.LogFilter, configuration.FlexappCacheThrottleFilter }
                .Concat(configuration.GetFilteredConfigurationSettings().Select(s => s.Filter))
                .Where(f => f != null).DistinctBy(f => f.Id).ToList();

        /// <summary>
        /// Same rule as GetUniqueFilters: only populated rulesets count, one per Id, first
        /// occurrence kept.
        /// </summary>
        public static IList<PortabilityRuleset> GetUniquePortabilityRulesets(this Configuration configuration) =>
            configuration.PortabilitySettings.Select(p => p.PortabilityRuleset).Where(r => r != null).DistinctBy(r => r.Id).ToList();

        /// <summary>
        /// The three steps touch separate parts of the configuration, so their order does not
        /// change the result.
        /// </summary>
        public static Configuration PopulateAll(this Configuration configuration, IProuDatabaseManager prouDatabaseManager) =>
            configuration.PopulateFilters(prouDatabaseManager).PopulatePortabilityRulesets(prouDatabaseManager).PopulateFlexAppPackages(prouDatabaseManager);

        public static Configuration PopulateFilters(this Configuration configuration, IProuDatabaseManager prouDatabaseManager)
        {
            // Per-call cache: many settings sharing one filter id cause a single GetById and all
            // get the same object, e.g. ten settings with id "a" make one database read.
            var loaded = new Dictionary<string, Filter>();
            // An empty id sets the object to null instead of querying; a looked-up result is
            // cached whatever it is.
            Filter Load(string id) => id.IsEmpty() ? null : loaded.TryGetValue(id, out var filter) ? filter : loaded[id] = prouDatabaseManager.GetById<Filter>(id);

            configuration.Filter = Load(configuration.FilterId);
            configuration.LogFilter = Load(configuration.LogFilterId);
            configuration.FlexappCacheThrottleFilter = Load(configuration.FlexappCacheThrottleFilterId);
            foreach (var setting in configuration.GetFilteredConfigurationSettings())
                setting.Filter = Load(setting.FilterId);
            return configuration;
        }

        public static Configuration PopulatePortabilityRulesets(this Configuration configuration, IProuDatabaseManager prouDatabaseManager)
        {
            // No cache here, so each setting with an id makes its own database read even when ids
            // repeat.
            foreach (var setting in configuration.PortabilitySettings)
                setting.PortabilityRuleset = setting.PortabilityRulesetId.IsEmpty() ? null : prouDatabaseManager.GetById<PortabilityRuleset>(setting.PortabilityRulesetId);
            return configuration;
        }

        public static Configuration PopulateFlexAppPackages(this Configuration configuration, IProuDatabaseManager prouDatabaseManager)
        {
            // Links from every DIA are handled in one pass; an empty package id clears the object.
            foreach (var link in configuration.FlexAppDias.SelectMany(d => d.FlexAppPackages))
                link.FlexAppPackage = link.FlexAppPackageId.IsEmpty() ? null : prouDatabaseManager.GetById<FlexAppPackage>(link.FlexAppPackageId);
            return configuration;
        }

        /// <summary>
        /// Drops the filter, ruleset and package objects a configuration read from a template or an
        /// export still carries from the server it came from, keeping the ids it refers to them by
        /// (the form a configuration is stored in).
        /// </summary>
        public static Configuration CleanLegacyValues(this Configuration configuration)
        {
            // The id getters copy a still unset id from the object, so each id is read before its
            // object is dropped.
            _ = (configuration.FilterId, configuration.LogFilterId);
            configuration.Filter = configuration.LogFilter = configuration.FlexappCacheThrottleFilter = null;
            foreach (var setting in configuration.GetFilteredConfigurationSettings())
                (_, setting.Filter) = (setting.FilterId, null);
            foreach (var setting in configuration.PortabilitySettings)
                (_, setting.PortabilityRuleset) = (setting.PortabilityRulesetId, null);
            foreach (var link in configuration.FlexAppDias.SelectMany(d => d.FlexAppPackages))
                (_, _, link.FlexAppPackage) = (link.FlexAppPackageId, link.FlexAppPackageUuid, null);
            return configuration;
        }

        public static Configuration ResolveFilters(this Configuration configuration, IList<Filter> filters, ref List<string> warnings)
        {
            // A ref parameter cannot be used inside a local function, so Find writes to this copy
            // of the reference, which is the same list the caller passed.
            var warningList = warnings;
            Filter Find(Filter filter, string id)
            {
                // Nothing referenced means nothing to find, so no warning is added.
                if (filter == null && id.IsEmpty()) return null;
                // A named object comes from another server where ids differ, so it is matched by
                // name ignoring case; otherwise by id. Example: exported "Sales" with id x1
                // matches local "sales" with id y9, and FilterId becomes y9.
                var match = filter?.Name != null ? filters.FirstOrDefault(f => f.Name.EqualsIc(filter.Name)) : filters.FirstOrDefault(f => f.Id == id);
                if (match == null) warningList.Add($"Filter '{filter?.Name ?? id}' could not be found.");
                return match;
            }

            // On no match Find returns null, so the id and object are left unchanged and only the
            // warning records it.
            if (Find(configuration.Filter, configuration.FilterId) is { } main)
                (configuration.FilterId, configuration.Filter) = (main.Id, main);
            if (Find(configuration.LogFilter, configuration.LogFilterId) is { } log)
                (configuration.LogFilterId, configuration.LogFilter) = (log.Id, log);
            if (Find(configuration.FlexappCacheThrottleFilter, configuration.FlexappCacheThrottleFilterId) is { } throttle)
                (configuration.FlexappCacheThrottleFilterId, configuration.FlexappCacheThrottleFilter) = (throttle.Id, throttle);
            foreach (var setting in configuration.GetFilteredConfigurationSettings())
                if (Find(setting.Filter, setting.FilterId) is { } match)
                    (setting.FilterId, setting.Filter) = (match.Id, match);
            return configuration;
        }

        public static Configuration ResolveRulesets(this Configuration configuration, IList<PortabilityRuleset> rulesets, ref List<string> warnings)
        {
            // Settings with neither an object nor an id are skipped and produce no warning.
            foreach (var setting in configuration.PortabilitySettings.Where(s => s.PortabilityRuleset != null || s.PortabilityRulesetId.IsNotEmpty()))
            {
                var ruleset = setting.PortabilityRuleset;
                // Name first (case-insensitive) when the object has one, otherwise the stored id;
                // with duplicate names the first ruleset in the list wins.
                var match = ruleset?.Name != null ? rulesets.FirstOrDefault(r => r.Name.EqualsIc(ruleset.Name)) : rulesets.FirstOrDefault(r => r.Id == setting.PortabilityRulesetId);
                if (match == null)
                    warnings.Add($"Portability ruleset '{ruleset?.Name ?? setting.PortabilityRulesetId}' could not be found.");
                else
                    (setting.PortabilityRulesetId, setting.PortabilityRuleset) = (match.Id, match);
            }
            return configuration;
        }

        public static Configuration ResolveFlexAppPackages(this Configuration configuration, IList<FlexAppPackage> flexAppPackages, ref List<string> warnings)
        {
            foreach (var link in configuration.FlexAppDias.SelectMany(d => d.FlexAppPackages))
            {
                var package = link.FlexAppPackage;
                // A stored Uuid is tried first; only when it is empty or matches nothing does
                // matching fall back to name, or to id when the package has no name.
                var match = flexAppPackages.FirstOrDefault(p => !link.FlexAppPackageUuid.IsEmpty() && p.Uuid == link.FlexAppPackageUuid)
                            ?? flexAppPackages.FirstOrDefault(p => package?.Name != null ? p.Name.EqualsIc(package.Name) : p.Id == link.FlexAppPackageId);
                if (match == null)
                    warnings.Add($"FlexApp package '{package?.Name ?? link.FlexAppPackageId}' could not be found.");
                else
                    (link.FlexAppPackageId, link.FlexAppPackageUuid, link.FlexAppPackage) = (match.Id, match.Uuid, match);
            }
            return configuration;
        }
    }
}
