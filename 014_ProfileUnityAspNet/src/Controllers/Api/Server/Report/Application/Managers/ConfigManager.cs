/*
 * Keeps a process-wide cache of configurations reduced to the report's Config, Rule and Filter
 * classes; ReloadCache rebuilds it and Data reads it. A reload runs wholly under one static lock.
 * It either takes the sample data from ARTestData or reads configurations through the
 * configuration manager, fills in filters referenced only by id, then converts them through the
 * Translate overloads. Each module list becomes rules of one RuleType, and FlexApp packages are
 * fetched one by one to form rule names with versions. Source enums map onto the report enums by
 * numeric cast.
 */
using System.Diagnostics;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application.Managers
{
    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Both the lock and the cache are static, so every ConfigManager instance shares one list,
        /// and a reload on any instance replaces it for all.
        /// </summary>
        private static readonly object DataLock = new();
        /// <summary>
        /// Holds null until the first ReloadCache assigns it, so Data returns null before then.
        /// </summary>
        private static List<Config> _data = null!;

        #region Properties

        public IReadOnlyList<Config> Data
        {
            get
            {
                // The lock covers only reading the reference; callers then hold the list itself,
                // and a later reload swaps in a new list rather than changing this one.
                lock (DataLock)
                {
                    return _data;
                }
            }
        }

        #endregion

        private readonly ILogManager _logManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IFilterManager _filterManager;
        private readonly IFlexAppPackageManager _flexAppPackageManager;

        public ConfigManager(
            ILogManager logManager,
            IConfigurationManager configurationManager,
            IFilterManager filterManager,
            IFlexAppPackageManager flexAppPackageManager)
        {
            _logManager = logManager;
            _configurationManager = configurationManager;
            _filterManager = filterManager;
            _flexAppPackageManager = flexAppPackageManager;
        }

        public void ReloadCache(bool loadDebugData)
        {
            // The three Debug lines fall before taking DataLock, after taking it and after
            // releasing it.
            _logManager.Debug("** ConfigManager ReloadCache BL");

            lock (DataLock)
            {
                _logManager.Debug("** ConfigManager ReloadCache IL");

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                if (loadDebugData)
                {
                    // Only the configs are kept; the generated groups and users are discarded.
                    ARTestData.Generate(out var configs, out var groups, out var users);
                    _data = configs;
                }
                else
                {
                    var configurations = _configurationManager.GetAllIgnoreHidden(null, null, null, null, out _);
                    // Every filtered setting must have its Filter object before Translate runs,
                    // because Translate reads only the Filter property; settings that carry just a
                    // FilterId would otherwise become rules without a filter.
                    foreach (var configuration in configurations)
                    {
                        PopulateFilters(configuration.FlexAppDias, configuration.Name);
                        PopulateFilters(configuration.Shortcuts, configuration.Name);
                        PopulateFilters(configuration.MsixApps, configuration.Name);
                        PopulateFilters(configuration.AppVApps, configuration.Name);
                        PopulateFilters(configuration.FlexAppOnes, configuration.Name);
                    }
                    var configs = Translate(configurations);
                    _data = configs;
                }
                _logManager.Info($"{nameof(ConfigManager)}.{nameof(ReloadCache)} elapsed:{stopwatch.Elapsed} configs:{_data.Count}");
            }

            _logManager.Debug("** ConfigManager ReloadCache OL");
        }

        /// <summary>
        /// Takes a non-generic IEnumerable so one method serves all five module lists. It skips
        /// items that are not FilteredConfigurationSetting, already have a Filter or have no
        /// FilterId, and fills the rest by id. Any exception from the lookup is logged with the
        /// item's type name and sequence, and the item keeps a null Filter.
        /// </summary>
        private void PopulateFilters(System.Collections.IEnumerable list, string configName)
        {
            foreach (var item in list)
            {
                if (item is not ProfileUnity.Public.Entities.Modules.FilteredConfigurationSetting setting) continue;
                if (setting.Filter != null) continue;
                if (string.IsNullOrEmpty(setting.FilterId)) continue;
                try
                {
                    setting.Filter = _filterManager.GetById(null, setting.FilterId);
                }
                catch
                {
                    var name = item.GetType().Name;
                    _logManager.Error($"Unable to populate filter for Configuration {configName}; Filter not found by id: {setting.FilterId} for {name} in sequence location {setting.Sequence}");
                }
            }
        }

        private List<Config> Translate(IList<ProfileUnity.Public.Entities.Configuration> configurations)
        {
            // A null input gives an empty list, as do the other list overloads below.
            if (configurations == null) return [];
            return configurations.Select(Translate).ToList();
        }

        private Config Translate(ProfileUnity.Public.Entities.Configuration configuration)
        {
            // Rules are appended in fixed order: FlexAppDias, Shortcuts, MsixApps, AppVApps, then
            // FlexAppOnes. Id keeps the source configuration's Id in place of the generated
            // default.
            var config = new Config { Id = configuration.Id!, Name = configuration.Name };
            config.Rules.AddRange(Translate(configuration.FlexAppDias));
            config.Rules.AddRange(Translate(configuration.Shortcuts));
            config.Rules.AddRange(Translate(configuration.MsixApps));
            config.Rules.AddRange(Translate(configuration.AppVApps));
            config.Rules.AddRange(Translate(configuration.FlexAppOnes));
            return config;
        }

        private List<Rule> Translate(IList<ProfileUnity.Public.Entities.Modules.FlexAppDia> flexAppDias)
        {
            var rules = new List<Rule>();
            if (flexAppDias == null) return rules;
            foreach (var flexAppDia in flexAppDias)
            {
                rules.AddRange(Translate(flexAppDia));
            }
            return rules;
        }

        /// <summary>
        /// Produces one rule per linked package rather than per entry, so an entry with three
        /// packages yields three rules sharing its Description, and one with no packages yields no
        /// rule. Each package is fetched by id separately, and the filter is translated again for
        /// each rule.
        /// </summary>
        private List<Rule> Translate(ProfileUnity.Public.Entities.Modules.FlexAppDia flexAppDia)
        {
            var rules = new List<Rule>();
            foreach (var flexAppDiasToFlexAppPackage in flexAppDia.FlexAppPackages)
            {
                var flexAppPackage = _flexAppPackageManager.GetById(null, flexAppDiasToFlexAppPackage.FlexAppPackageId);
                var version = BuildVersion(
                    flexAppPackage.VersionMajor.ToString(), 
                    flexAppPackage.VersionMinor.ToString(), 
                    flexAppPackage.VersionBuild.ToString(), 
                    flexAppPackage.VersionRevision.ToString());
                if (!string.IsNullOrEmpty(version)) version = " " + version;
                rules.Add(new Rule
                {
                    Name = $"{flexAppPackage.Name}{version}",
                    Description = flexAppDia.Description,
                    Type = RuleType.FlexApp,
                    Filter = Translate(flexAppDia.Filter)
                });
            }
            return rules;
        }

        /// <summary>
        /// Joins the non-empty parts with dots, so an empty part is dropped rather than left as a
        /// gap: 2, empty, 1, 0 gives 2.1.0. Returns empty when no part remains or when the result
        /// is exactly 0.0.0.0.
        /// </summary>
        private static string BuildVersion(string? major, string? minor, string? buildNumber, string? revision)
        {
            var pieces = new List<string>();
            if (!string.IsNullOrEmpty(major)) pieces.Add(major!);
            if (!string.IsNullOrEmpty(minor)) pieces.Add(minor!);
            if (!string.IsNullOrEmpty(buildNumber)) pieces.Add(buildNumber!);
            if (!string.IsNullOrEmpty(revision)) pieces.Add(revision!);
            if (pieces.Count == 0) return "";
            var joined = string.Join('.', pieces);
            if (joined == "0.0.0.0") return "";
            return joined;
        }

        private List<Rule> Translate(IList<ProfileUnity.Public.Entities.Modules.Shortcut> shortcuts)
        {
            if (shortcuts == null) return [];
            return shortcuts.Select(Translate).ToList();
        }

        private Rule Translate(ProfileUnity.Public.Entities.Modules.Shortcut shortcut)
        {
            return new Rule
            {
                Name = shortcut.Name,
                Description = shortcut.Description,
                Type = RuleType.Shortcut,
                Filter = Translate(shortcut.Filter)
            };
        }

        /// <summary>
        /// Keeps the source filter's Id in place of the GUID default, so filters copied onto
        /// several rules share one Id.
        /// </summary>
        private Filter? Translate(ProfileUnity.Public.Entities.Filter? filter)
        {
            if (filter == null) return null;
            return new Filter
            {
                Id = filter.Id!,
                Name = filter.Name,
                Aggregate = Translate(filter.RuleAggregate),
                FilterRules = Translate(filter.FilterRules)
            };
        }

        private FilterAggregateType Translate(ProfileUnity.Public.Enums.FilterRuleAggregateType filterRuleAggregateType)
        {
            // Casts by numeric value without checking, so it maps correctly only where both enums
            // use the same numbers, and an unmatched value passes through as an unnamed number.
            return (FilterAggregateType)filterRuleAggregateType;
        }


        private List<FilterRule> Translate(IList<ProfileUnity.Public.Entities.FilterRule> filterRules)
        {
            if (filterRules == null) return [];
            return filterRules.Select(Translate).ToList();
        }

        private FilterRule Translate(ProfileUnity.Public.Entities.FilterRule filterRule)
        {
            return new FilterRule
            {
                Condition = Translate(filterRule.ConditionType),
                Match = Translate(filterRule.MatchType),
                Value = filterRule.Value
            };
        }

        /// <summary>
        /// Only the four listed conditions keep their numeric value, again relying on matching
        /// numbers; every other condition becomes Na.
        /// </summary>
        private FilterRuleConditionType Translate(ProfileUnity.Public.Enums.FilterConditionType filterConditionType)
        {
            switch (filterConditionType)
            {
                case ProfileUnity.Public.Enums.FilterConditionType.AdGroups:
                case ProfileUnity.Public.Enums.FilterConditionType.AdUsers:
                case ProfileUnity.Public.Enums.FilterConditionType.GroupMembership:
                case ProfileUnity.Public.Enums.FilterConditionType.AdOrganizationalUnits:
                    return (FilterRuleConditionType)filterConditionType;
                default:
                    return FilterRuleConditionType.Na;
            }
        }

        /// <summary>
        /// Is and IsNot keep their numeric value; any other match type becomes Na.
        /// </summary>
        private FilterRuleMatchType Translate(ProfileUnity.Public.Enums.FilterMatchType filterMatchType)
        {
            switch (filterMatchType)
            {
                case ProfileUnity.Public.Enums.FilterMatchType.Is:
                case ProfileUnity.Public.Enums.FilterMatchType.IsNot:
                    return (FilterRuleMatchType)filterMatchType;
                default:
                    return FilterRuleMatchType.Na;
            }
        }

        private List<Rule> Translate(IList<ProfileUnity.Public.Entities.Modules.MsixApp> msixApps)
        {
            if (msixApps == null) return [];
            return msixApps.Select(Translate).ToList();
        }

        /// <summary>
        /// MsixApp, AppVApp and FlexAppOne entries use their Description as the rule Name and leave
        /// the rule's Description unset, unlike shortcuts, which copy both.
        /// </summary>
        private Rule Translate(ProfileUnity.Public.Entities.Modules.MsixApp msixApp)
        {
            return new Rule
            {
                Name = msixApp.Description,
                Type = RuleType.Msix,
                Filter = Translate(msixApp.Filter)
            };
        }

        private List<Rule> Translate(IList<ProfileUnity.Public.Entities.Modules.AppVApp> appVApps)
        {
            if (appVApps == null) return[];
            return appVApps.Select(Translate).ToList();
        }

        private Rule Translate(ProfileUnity.Public.Entities.Modules.AppVApp appVApp)
        {
            return new Rule
            {
                Name = appVApp.Description,
                Type = RuleType.AppV,
                Filter = Translate(appVApp.Filter)
            };
        }

        private List<Rule> Translate(IList<ProfileUnity.Public.Entities.Modules.FlexAppOne> flexAppOnes)
        {
            if (flexAppOnes == null) return [];
            return flexAppOnes.Select(Translate).ToList();
        }

        private Rule Translate(ProfileUnity.Public.Entities.Modules.FlexAppOne flexAppOne)
        {
            return new Rule
            {
                Name = flexAppOne.Description,
                Type = RuleType.FlexAppOne,
                Filter = Translate(flexAppOne.Filter)
            };
        }
    }

}
