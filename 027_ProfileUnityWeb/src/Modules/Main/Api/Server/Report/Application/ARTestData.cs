using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    /// <summary>Sets up debug data for testing purposes only. Don't use this in a Release build.</summary>
    internal class ARTestData
    {
        /// <summary>Generates test data for debugging and testing purposes.</summary>
        public static void Generate(out List<Config> configs, out List<Group> groups, out List<User> users)
        {
            // The fluent chain is order-sensitive: each AddRule attaches to the last AddConfig,
            // and each AddFilterRule to the last AddFilter.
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
                    .AddFilterRule("Support", condition: FilterRuleConditionType.GroupMembership, match: FilterRuleMatchType.IsNot)
                .AddConfig("config b")
                    .AddRule("Firefox")
                    .AddRule("Tetris")
                        .AddFilter("Sales")
                .AddConfig("config c")
                    .AddRule("Notepad++ v1.0")
                        .AddFilter("HRR")
                            .AddFilterRule("Marketing", condition: FilterRuleConditionType.GroupMembership)
                    .AddRule("Fiddler")
                        .AddFilter("HRR", aggregate: FilterAggregateType.Or)
                            .AddFilterRule("Marketing", condition: FilterRuleConditionType.GroupMembership)
                .ToConfigs();

            // Set up the groups before user importer otherwise users won't be added
            var itt      = new Group { Name = "ITT" };
            // Groups form a hierarchy only through ParentGroups; ChildGroups and AllParentGroups
            // are derived from it further down.
            var support  = new Group { Name = "Support",     ParentGroups = new List<Group> { itt } };
            var dev      = new Group { Name = "Development", ParentGroups = new List<Group> { itt } };
            var devops   = new Group { Name = "DevOps",      ParentGroups = new List<Group> { dev } };
            var qaa      = new Group { Name = "QAA",         ParentGroups = new List<Group> { dev } }; 
            var man      = new Group { Name = "Management" };
            var sales    = new Group { Name = "Sales",       ParentGroups = new List<Group> { man } };
            var marketng = new Group { Name = "Marketing",   ParentGroups = new List<Group> { man } };
            var hrr      = new Group { Name = "HRR" };
            var legal    = new Group { Name = "Legal" };

            // Every group must be in this list, or the child and ancestor passes below will skip
            // it.
            groups = new List<Group> { itt, support, dev, devops, qaa, man, sales, marketng, hrr, legal };

            // This is quadratic in the number of groups, which is fine for ten of them. A group is
            // added as a child once per parent that lists it.
            foreach (var group in groups)
                foreach (var childGroup in groups)
                    if (childGroup.ParentGroups.Contains(group))
                        group.ChildGroups.Add(childGroup);

            // This must run after all ParentGroups are set. Distinct removes the repeats that
            // occur when two paths reach the same ancestor.
            foreach (var group in groups)
                group.AllParentGroups = IterateTheParentGroups(group).Distinct().ToList();

            // Users aren't required for the config filters but they are for the reports
            users = UserTestDataGenerator.Generate(
                numberOfUsers: 100,
                groups: groups,
                membershipRange: 10);

            // Looks like I have to create the user from the list and then associate the group otherwise it doesn't exist
            var lisa = new User { Name = "testuser@company.example" };
            // This user is added after the generator ran, so the membership loops below cover it
            // too.
            users.Add(lisa);
            hrr.Users.Add(lisa);
            hrr.AllUsers.Add(lisa);
            // Only the direct groups are written here. The loops below add this user to the
            // ancestor groups' AllUsers, and Distinct then removes the resulting repeats.
            marketng.Users.Add(lisa); // Add to a child group and the master report will list the user for the marketing group
            marketng.AllUsers.Add(lisa); // Ditto

            // Collect each user's direct and inherited parent groups
            foreach (var user in users)
            {
                // Each user's AllParentGroups is the direct groups plus every ancestor of each,
                // with no repeats. For example, a member of DevOps gets DevOps, Development and
                // ITT.
                var theUsersGroups = new List<Group>();
                theUsersGroups.AddRange(user.ParentGroups);
                foreach (var parentGroup in user.ParentGroups)
                    theUsersGroups.AddRange(parentGroup.AllParentGroups);
                theUsersGroups = theUsersGroups.Distinct().ToList();
                user.AllParentGroups = theUsersGroups;
            }

            // Add users to their appropriate groups before rendering the reports
            foreach (var user in users)
            {
                // A user can appear twice in a group here, for example when it was added by hand
                // as well, so the pass after this one deduplicates.
                foreach (var parentGroup in user.ParentGroups)
                    parentGroup.Users.Add(user);
                foreach (var allParentGroup in user.AllParentGroups)
                    allParentGroup.AllUsers.Add(user);
            }

            // Distinct compares by reference, because Group and User are compared as objects, so
            // only the same instance is removed.
            foreach (var group in groups)
            {
                group.Users = group.Users.Distinct().ToList();
                group.AllUsers = group.AllUsers.Distinct().ToList();
            }
        }

        /// <summary>Returns a list of a group's parent groups and all of their ancestors.</summary>
        internal static List<Group> IterateTheParentGroups(Group group)
        {
            // The result can hold repeats when the hierarchy is a diamond; callers apply Distinct.
            // A cycle in ParentGroups would recurse without end.
            var returnGroup = new List<Group>();
            returnGroup.AddRange(group.ParentGroups);
            foreach (var parentGroup in group.ParentGroups)
                returnGroup.AddRange(IterateTheParentGroups(parentGroup));
            return returnGroup;
        }
    }
}
