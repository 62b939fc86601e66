/*
 * Builds an in-memory sample of configurations, groups and users for the application report, using
 * the same Config, Rule, Filter, Group and User classes the report reads. Generate first lays down
 * configs through the fluent ConfigTestDataGenerator. It then wires a fixed group tree, derives
 * each group's children and full ancestor list, and adds generated users plus one extra user.
 * Finally it fills each group's direct and transitive user lists. The derived lists are built in
 * dependency order: group ancestors before user ancestors, and user ancestors before each group's
 * AllUsers.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class Group
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Name { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<User> AllUsers { get; set; } = new List<User>();
        public List<Group> ChildGroups { get; set; } = new List<Group>();
        public List<Group> ParentGroups { get; set; } = new List<Group>();
        public List<Group> AllParentGroups { get; set; } = new List<Group>();
    }

    public class User
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Name { get; set; }
        public List<Group> ParentGroups { get; set; } = new List<Group>();
        public List<Group> AllParentGroups { get; set; } = new List<Group>();
    }

    public class Config
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Name { get; set; }
        public List<Rule> Rules { get; set; } = new List<Rule>();
    }

    public class Rule
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Name { get; set; }
        public string? Description { get; set; }
        public RuleType Type { get; set; }
        public Filter? Filter { get; set; }
    }

    public class Filter
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string? Name { get; set; }
        public FilterAggregateType Aggregate { get; set; }
        public List<FilterRule> FilterRules { get; set; } = new List<FilterRule>();
    }

    public class FilterRule
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public FilterRuleConditionType Condition { get; set; }
        public FilterRuleMatchType Match { get; set; }
        public string? Value { get; set; }
    }

    class ARTestData
    {
        public static void Generate(out List<Config> configs, out List<Group> groups, out List<User> users)
        {
            // Each AddFilter value becomes the filter's first group-membership Is rule, and
            // AddFilterRule appends to that same filter, so FileZilla ends up with ITT Is plus
            // Support IsNot under And. Firefox gets no filter at all, and the two Winamp calls
            // make two separate rules with different Ids.
            configs = new ConfigTestDataGenerator()
                .AddConfig("config a")
                    .AddRule("Visual Studio")
                        .AddFilter("Development")
                    .AddRule("Winamp")
                        .AddFilter("ITT")
                    .AddRule("Winamp")
                        .AddFilter("Legal")
                    .AddRule("VLC")
                        .AddFilter("Support")
                    .AddRule("FileZilla")
                        .AddFilter("ITT")
                            .AddFilterRule("Support", FilterRuleConditionType.GroupMembership, FilterRuleMatchType.IsNot)
                .AddConfig("config b")
                    .AddRule("Firefox")
                    .AddRule("Tetris")
                        .AddFilter("Sales")
                .AddConfig("config c")
                    .AddRule("Notepad++ v1.0")
                        .AddFilter("HRR")
                            .AddFilterRule("Marketing", FilterRuleConditionType.GroupMembership, FilterRuleMatchType.Is)
                    .AddRule("Fiddler")
                        .AddFilter("HRR", aggregate: FilterAggregateType.Or)
                            .AddFilterRule("Marketing", FilterRuleConditionType.GroupMembership, FilterRuleMatchType.Is)
                .ToConfigs();

            // Only ParentGroups is set by hand; ChildGroups and AllParentGroups are derived from
            // it below. ITT sits over Support and Development, Development over DevOps and QAA,
            // and Management over Sales and Marketing, while HRR and Legal stand alone.
            var itt = new Group { Name = "ITT" };
            var support = new Group { Name = "Support", ParentGroups = new List<Group> { itt } };
            var development = new Group { Name = "Development", ParentGroups = new List<Group> { itt } };
            var devOps = new Group { Name = "DevOps", ParentGroups = new List<Group> { development } };
            var qaa = new Group { Name = "QAA", ParentGroups = new List<Group> { development } };
            var management = new Group { Name = "Management" };
            var sales = new Group { Name = "Sales", ParentGroups = new List<Group> { management } };
            var marketing = new Group { Name = "Marketing", ParentGroups = new List<Group> { management } };
            var hrr = new Group { Name = "HRR" };
            var legal = new Group { Name = "Legal" };

            groups = new List<Group>
            {
                itt,
                support,
                development,
                devOps,
                qaa,
                management,
                sales,
                marketing,
                hrr,
                legal
            };

            // Inverts ParentGroups by checking every pair of groups, so Development's ChildGroups
            // becomes DevOps and QAA.
            foreach (var group in groups)
            {
                // child groups
                foreach (var childGroup in groups)
                {
                    if (childGroup.ParentGroups.Contains(group)) group.ChildGroups.Add(childGroup);
                }
            }

            // Distinct compares by reference and collapses a group reached through more than one
            // path; DevOps gets Development and ITT.
            foreach (var group in groups)
            {
                // all parent groups
                group.AllParentGroups = GetAllParentGroups(group).Distinct().ToList();
            }

            users = UserTestDataGenerator.Generate(100, groups, 10, 1);

            // Add a user in HRR and Marketing
            {
                // This user's ParentGroups stays empty, so the loops below give it an empty
                // AllParentGroups and add it to no other group; it sits only in the HRR and
                // Marketing lists filled here, not in Management's AllUsers.
                var extraUser = new User { Name = "test.user@example.com" };
                users.Add(extraUser);
                hrr.Users.Add(extraUser);
                hrr.AllUsers.Add(extraUser);
                marketing.Users.Add(extraUser);
                marketing.AllUsers.Add(extraUser);

                // Relies on every group's AllParentGroups computed above: a user in QAA gets QAA,
                // Development and ITT.
                foreach (var user in users)
                {
                    var parentGroups = new List<Group>();
                    parentGroups.AddRange(user.ParentGroups);
                    foreach (var parentGroup in user.ParentGroups) parentGroups.AddRange(parentGroup.AllParentGroups);
                    parentGroups = parentGroups.Distinct().ToList();
                    user.AllParentGroups = parentGroups;
                }

                // A user goes into only its direct groups' Users lists but into every ancestor's
                // AllUsers list, so a user directly in QAA lands in ITT's AllUsers without being
                // added to ITT's Users.
                foreach (var user in users)
                {
                    foreach (var parentGroup in user.ParentGroups) parentGroup.Users.Add(user);

                    foreach (var parentGroup in user.AllParentGroups) parentGroup.AllUsers.Add(user);
                }

                // Distinct by reference removes any user a group was given more than once, for
                // example through entries already present before these loops.
                foreach (var group in groups)
                {
                    group.Users = group.Users.Distinct().ToList();
                    group.AllUsers = group.AllUsers.Distinct().ToList();
                }
            }
        }

        /// <summary>
        /// Recurses up ParentGroups depth first, listing parents before their ancestors, and keeps
        /// repeats; callers apply Distinct. For DevOps it returns Development, then ITT.
        /// </summary>
        internal static List<Group> GetAllParentGroups(Group group)
        {
            var list = new List<Group>();
            list.AddRange(group.ParentGroups);
            foreach (var parentGroup in group.ParentGroups) list.AddRange(GetAllParentGroups(parentGroup));
            return list;
        }
    }

    /// <summary>
    /// Fluent builder with a cursor: each call works on the most recent config, rule or filter.
    /// AddRule needs a prior AddConfig, AddFilter a prior AddRule and AddFilterRule a prior
    /// AddFilter, otherwise the null-forgiving accesses throw.
    /// </summary>
    class ConfigTestDataGenerator
    {
        private List<Config> _configs = new List<Config>();
        private Config? _config;
        private Rule? _rule;
        private Filter? _filter;
        /// <summary>
        /// Counts auto-named filters per builder and advances only when no name is passed, so the
        /// sample's eight filters become Filter 1 to Filter 8 in call order.
        /// </summary>
        private int _filterNumber = 1;

        public ConfigTestDataGenerator AddConfig(string name)
        {
            _config = new Config { Name = name, Rules = new List<Rule>() };
            _configs.Add(_config);
            return this;
        }

        public ConfigTestDataGenerator AddRule(string name, RuleType type = RuleType.FlexApp)
        {
            _rule = new Rule { Name = name, Type = type };
            _config!.Rules.Add(_rule);
            return this;
        }

        public ConfigTestDataGenerator AddFilter(string value, string? name = null, FilterAggregateType aggregate = FilterAggregateType.And, FilterRuleConditionType condition = FilterRuleConditionType.GroupMembership, FilterRuleMatchType match = FilterRuleMatchType.Is)
        {
            name ??= $"Filter {_filterNumber++}";

            _filter = new Filter { Name = name, Aggregate = aggregate };
            // A second AddFilter on the same rule replaces its filter rather than adding another.
            _rule!.Filter = _filter;

            if (value != null)
            {
                AddFilterRule(value, condition, match);
            }

            return this;
        }

        public ConfigTestDataGenerator AddFilterRule(string value, FilterRuleConditionType condition = FilterRuleConditionType.GroupMembership, FilterRuleMatchType match = FilterRuleMatchType.Is)
        {
            if (value != null)
                _filter!.FilterRules.Add(new FilterRule { Condition = condition, Match = match, Value = value });
            return this;
        }

        public List<Config> ToConfigs()
        {
            return _configs;
        }
    }
}
