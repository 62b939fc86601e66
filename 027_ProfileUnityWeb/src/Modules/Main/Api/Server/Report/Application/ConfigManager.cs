/*
 * Keeps one cached list of report-side Config objects, shared by every ConfigManager instance and
 * guarded by a static lock. ReloadCache either takes the configs built by ARTestData or loads
 * configurations through the configuration manager. It then resolves each setting's Filter from
 * its FilterId and translates the five setting lists into Rule objects with translated filters.
 * The Translate overloads chain from configuration to rule, filter, filter rule and enum values,
 * turning null lists into empty ones and a null filter into null. Data returns whatever list the
 * last reload stored.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Static, so every instance reads the same cache; it stays null until ReloadCache first
        /// runs, and Data returns null before that.
        /// </summary>
        private static List<Config> _data = null;

        /// <summary>
        /// Static lock around both reading and replacing _data; ReloadCache holds it for the whole
        /// load, so Data readers block until a running reload finishes.
        /// </summary>
        private static readonly object DataLock = new object();

        private readonly ILogManager _logManager;

        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;

        public ConfigManager(ILogManager logManager, IConfigurationManager configurationManager, IFilterManager filterManager, IFlexAppPackageManager flexAppPackageManager)
        {
            _logManager = logManager;
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _flexAppPackageManager = flexAppPackageManager;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy; because a reload assigns a new list, a
        /// caller holding an earlier reference keeps seeing the old contents.
        /// </summary>
        public IReadOnlyList<Config> Data
        {
            get
            {
                lock (DataLock)
                {
                    return _data;
                }
            }
        }

        /// <summary> Reloads configManager using the data provided from the database or generates test data if loadDebugData == true.</summary>
        public void ReloadCache(bool loadDebugData)
        {
            // The BL, IL and OL debug messages are written before taking the lock, inside it, and
            // after releasing it, so their timestamps show how long a call waited on DataLock.
            _logManager.Debug("** ConfigManager ReloadCache BL");
            lock (DataLock)
            {
                _logManager.Debug("** ConfigManager ReloadCache IL");
                // Times the whole reload while the lock is held; the elapsed time and config count
                // are logged once the new list is in place.
                var stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                // Debug
                if (loadDebugData)
                {
                    // Only the generated configs are cached; the groups and users that Generate
                    // also builds are discarded here.
                    ARTestData.Generate(out List<Config> debugConfigs, out List<Group> debugConfigGroups, out List<User> debugConfigUsers);
                    _data = debugConfigs;
                }
                // Release
                else
                {
                    // Every query argument is passed as null; the returned totalCount is not used.
                    var configurations = _configurationManager.GetAllIgnoreHidden(null, (IQueryFilter)null, null, (IList<IMongoFieldSearch>)null, out long totalCount);
                    // We're doing what DB.Query<Configuration>().Include(configuration => configuration.FlexAppDias).ThenInclude(flexAppDias => flexAppDias.Filter) does right now
                    // Query.Include() isn't implemented yet so I have to manually build this function
                    foreach (var configuration in configurations)
                    {
                        // Filters must be resolved before Translate runs, because Translate reads
                        // setting.Filter and never FilterId; a setting whose Filter is still null
                        // becomes a Rule with a null Filter.
                        PopulateFilters(configuration.FlexAppDias, configuration.Name);
                        PopulateFilters(configuration.Shortcuts, configuration.Name);
                        PopulateFilters(configuration.MsixApps, configuration.Name);
                        PopulateFilters(configuration.AppVApps, configuration.Name);
                        PopulateFilters(configuration.FlexAppOnes, configuration.Name);
                    }

                    // The new list is fully built before the single assignment, so if Translate
                    // throws, _data keeps the previous reload's list.
                    var tempData = Translate(configurations);
                    _data = tempData;
                }
                // Reads _data.Count, so the log line also confirms that the assignment above
                // happened in either branch.
                _logManager.Info($"{nameof(ConfigManager)}.{nameof(ReloadCache)}" +
                                 $" elapsed:{stopWatch.Elapsed}" +
                                 $" configs:{_data.Count}");
            }
            _logManager.Debug("** ConfigManager ReloadCache OL");
        }

        /// <summary>Poplulates the .Filter of a list of FlexAppDias, Shortcuts, MsixApps, AppVApps, or FlexAppOnes.</summary>
        private void PopulateFilters(System.Collections.IEnumerable list, string configName)
        {
            // Skips items that are not FilteredConfigurationSetting, that already have a Filter,
            // or that have no FilterId; a second pass over the same list therefore does no new
            // lookups.
            foreach (var item in list)
                if (!(item is FilteredConfigurationSetting setting) ||
                    setting.Filter != null ||
                    string.IsNullOrEmpty(setting.FilterId))
                    continue;

                else
                    try
                    {
                        // Each setting costs one lookup by id; the first argument is passed as
                        // null, as in the other manager calls here.
                        setting.Filter = _filterManager.GetById(null, setting.FilterId);
                    }
                    catch
                    {
                        // Shouldn't happen but it maybe could if there's corruption in the database (maybe?)
                        var type = item.GetType().Name;
                        // Any exception from the lookup is caught and logged with the config name,
                        // setting type, FilterId and Sequence; the setting keeps a null Filter and
                        // the loop moves on to the next item.
                        _logManager.Error($"Unable to populate filter for Configuration {configName}; Filter not found by id: {setting.FilterId} for {type} in sequence location {setting.Sequence}");
                    }
        }

        /// <summary>
        /// A null configuration list yields an empty list, so the cache is never null after a
        /// Release reload.
        /// </summary>
        private List<Config> Translate(IList<Public.Entities.Configuration> configurations)
        {
            if (configurations == null)
                return new List<Config>();

            return configurations.Select(Translate).ToList();
        }

        /// <summary>
        /// Rules are appended in a fixed order: FlexAppDias, Shortcuts, MsixApps, AppVApps, then
        /// FlexAppOnes, each in its source order.
        /// </summary>
        private Config Translate(Public.Entities.Configuration configuration)
        {
            var config = new Config
            {
                Id = configuration.Id,
                Name = configuration.Name
            };
            config.Rules.AddRange(Translate(configuration.FlexAppDias));
            config.Rules.AddRange(Translate(configuration.Shortcuts));
            config.Rules.AddRange(Translate(configuration.MsixApps));
            config.Rules.AddRange(Translate(configuration.AppVApps));
            config.Rules.AddRange(Translate(configuration.FlexAppOnes));
            return config;
        }

        private List<Rule> Translate(IList<FlexAppDia> flexAppDias)
        {
            var rules = new List<Rule>();
            if (flexAppDias == null)
                return rules;

            foreach (var flexAppDia in flexAppDias)
                rules.AddRange(Translate(flexAppDia));
            return rules;
        }

        /// <summary>
        /// Produces one Rule per package in the FlexAppDia; every rule shares the dia's
        /// Description, and each gets its own Filter object, because Translate runs once per
        /// package.
        /// </summary>
        private List<Rule> Translate(FlexAppDia flexAppDia)
        {
            var rules = new List<Rule>();
            foreach (var package in flexAppDia.FlexAppPackages)
            {
                // Fetches the package record by id to get its name and version parts.
                var flexAppPackage = _flexAppPackageManager.GetById(null, package.FlexAppPackageId);
                var version = BuildVersion(flexAppPackage.VersionMajor.ToString(), flexAppPackage.VersionMinor.ToString(), flexAppPackage.VersionBuild.ToString(), flexAppPackage.VersionRevision.ToString());
                if (!string.IsNullOrEmpty(version))
                    version = " " + version;
                rules.Add(new Rule
                {
                    Name = flexAppPackage.Name + version,
                    Description = flexAppDia.Description,
                    Type = RuleType.FlexApp,
                    Filter = Translate(flexAppDia.Filter),
                });
            }
            return rules;
        }

        /// <summary>Joins the version together in the appropriate places.</summary>
        private static string BuildVersion(string major, string minor, string buildNumber, string revision)
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(major))
                parts.Add(major);

            if (!string.IsNullOrEmpty(minor))
                parts.Add(minor);

            if (!string.IsNullOrEmpty(buildNumber))
                parts.Add(buildNumber);

            if (!string.IsNullOrEmpty(revision))
                parts.Add(revision);

            if (parts.Count == 0)
                return "";

            var version = string.Join(".", parts);
            if (version == "0.0.0.0")
                return "";

            return version;
        }

        private List<Rule> Translate(IList<Shortcut> shortcuts)
        {
            if (shortcuts == null)
                return new List<Rule>();

            return shortcuts.Select(Translate).ToList();
        }

        /// <summary>
        /// Shortcuts keep both their Name and Description, unlike the Msix, AppV and FlexAppOne
        /// rules below.
        /// </summary>
        private Rule Translate(Shortcut shortcut)
        {
            return new Rule
            {
                Name = shortcut.Name,
                Description = shortcut.Description,
                Type = RuleType.Shortcut,
                Filter = Translate(shortcut.Filter),
            };
        }

        /// <summary>
        /// Returns null for a null filter; otherwise it copies Id and Name and translates the
        /// aggregate and the rule list.
        /// </summary>
        private Filter Translate(Public.Entities.Filter filter)
        {
            if (filter == null)
                return null;

            return new Filter
            {
                Id = filter.Id,
                Name = filter.Name,
                Aggregate = Translate(filter.RuleAggregate),
                FilterRules = Translate(filter.FilterRules),
            };
        }

        /// <summary>
        /// A plain cast by numeric value, with no mapping check: it relies on both enums sharing
        /// underlying values, and a value with no counterpart passes through as an unnamed
        /// FilterAggregateType.
        /// </summary>
        private FilterAggregateType Translate(FilterRuleAggregateType filterRuleAggregateType) => (FilterAggregateType)filterRuleAggregateType;

        private List<FilterRule> Translate(IList<Public.Entities.FilterRule> filterRules)
        {
            if (filterRules == null)
                return new List<FilterRule>();

            return filterRules.Select(Translate).ToList();
        }

        /// <summary>
        /// Copies Value as is and maps condition and match through the switch-based overloads
        /// below.
        /// </summary>
        private FilterRule Translate(Public.Entities.FilterRule filterRule)
        {
            return new FilterRule
            {
                Condition = Translate(filterRule.ConditionType),
                Match = Translate(filterRule.MatchType),
                Value = filterRule.Value,
            };
        }

        /// <summary>
        /// Only these four conditions are cast across by numeric value, so IpRange maps to the
        /// FilterRuleConditionType with the same number; every other condition becomes Na.
        /// </summary>
        private FilterRuleConditionType Translate(FilterConditionType filterConditionType)
        {
            switch (filterConditionType)
            {
                case FilterConditionType.GroupMembership:
                case FilterConditionType.IpRange:
                case FilterConditionType.Computer:
                case FilterConditionType.ComputerGroup:
                    return (FilterRuleConditionType)filterConditionType;
                default:
                    return FilterRuleConditionType.Na;
            }
        }

        /// <summary>
        /// Is and IsNot are cast by numeric value; any other match type becomes Na.
        /// </summary>
        private FilterRuleMatchType Translate(FilterMatchType filterMatchType)
        {
            switch (filterMatchType)
            {
                case FilterMatchType.Is:
                case FilterMatchType.IsNot:
                    return (FilterRuleMatchType)filterMatchType;
                default:
                    return FilterRuleMatchType.Na;
            }
        }

        private List<Rule> Translate(IList<MsixApp> msixApps)
        {
            if (msixApps == null)
                return new List<Rule>();

            return msixApps.Select(Translate).ToList();
        }

        /// <summary>
        /// The rule's Name comes from the MsixApp's Description, and no Description is set on the
        /// rule; the AppV and FlexAppOne translations below follow the same pattern.
        /// </summary>
        private Rule Translate(MsixApp msixApp)
        {
            return new Rule
            {
                Name = msixApp.Description,
                Type = RuleType.Msix,
                Filter = Translate(msixApp.Filter),
            };
        }

        private List<Rule> Translate(IList<AppVApp> appVApps)
        {
            if (appVApps == null)
                return new List<Rule>();

            return appVApps.Select(Translate).ToList();
        }

        private Rule Translate(AppVApp appVApp)
        {
            return new Rule
            {
                Name = appVApp.Description,
                Type = RuleType.AppV,
                Filter = Translate(appVApp.Filter),
            };
        }

        private List<Rule> Translate(IList<FlexAppOne> flexAppOnes)
        {
            if (flexAppOnes == null)
                return new List<Rule>();

            return flexAppOnes.Select(Translate).ToList();
        }

        private Rule Translate(FlexAppOne flexAppOne)
        {
            return new Rule
            {
                Name = flexAppOne.Description,
                Type = RuleType.FlexAppOne,
                Filter = Translate(flexAppOne.Filter),
            };
        }
    }
}
