/*
 * Builds an in-memory model of the Active Directory groups named in group-membership filter rules
 * of configurations, together with their nested groups and users, and answers report queries
 * against it. ReloadCache replaces the shared static user and group lists under one lock, using
 * either generated test data or a recursive directory walk. The walk first records each group's
 * direct users and child groups. It then derives the parent links, all ancestors and all
 * transitive users from them. The lookup, search and membership methods read the lists exposed by
 * UserData and GroupData. They need ReloadCache to have run first, because until then those lists
 * are null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ProfileUnity.Localization;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    /// <summary>
    /// Static cache of the Active Directory users and groups referenced by configuration group membership rules
    /// </summary>
    public class AdManager : IAdManager
    {
        #region IAdManager implementation
        /// <summary>
        /// Constructor.
        /// </summary>
        public AdManager(ILogManager logManager, IActiveDirectoryManager activeDirectoryManager)
        {
            _logManager = logManager;
            _activeDirectoryManager = activeDirectoryManager;
        }

        /// <summary>
        /// Current cache of user members for groups used in any configuration
        /// </summary>
        public IReadOnlyList<User> UserData
        {
            get
            {
                // The getter hands back the list object itself, not a copy. A reload assigns a new
                // list rather than changing this one, so a caller keeps a consistent snapshot.
                lock (DataLock)
                {
                    return _userData;
                }
            }
        }

        /// <summary>
        /// Current cache of groups used in any configurations
        /// </summary>
        public IReadOnlyList<Group> GroupData
        {
            get
            {
                lock (DataLock)
                {
                    return _groupData;
                }
            }
        }

        /// <summary>
        /// Method to recache userData and groupData in lock, from Active Directory or from generated test data
        /// </summary>
        public void ReloadCache(IReadOnlyList<Config> configs, bool loadDebugData)
        {
            _logManager.Debug("** ReloadCache: BL", null);

            lock (DataLock)
            {
                _logManager.Debug("** ReloadCache: IL", null);

                Stopwatch totalTime = new Stopwatch();
                totalTime.Start();

                // With test data, the configs argument is ignored and the configurations produced
                // by the generator are discarded.
                if (loadDebugData)
                {
                    List<Group> allGroups;
                    List<User> allUsers;
                    List<Config> configsIgnore;

                    ARTestData.Generate(out configsIgnore, out allGroups, out allUsers);
                    _groupData = allGroups;
                    _userData = allUsers;
                }
                else
                {
                    ReloadCacheFromActiveDirectory(configs);
                }

                // The group and user counts logged here are those of the lists just assigned by
                // either branch.
                _logManager.Info($"{nameof(AdManager)}.{nameof(ReloadCache)} elapsed:{totalTime.Elapsed} groups:{_groupData.Count} users:{_userData.Count}", null);
            }

            _logManager.Debug("** ReloadCache: OL", null);
        }

        private void ReloadCacheFromActiveDirectory(IReadOnlyList<Config> configs)
        {
            try
            {
                _logManager.Info("ReloadCacheAD parsing groups", null);
                List<string> allGroupUniqueListFromConfigs = new List<string>();
                // Only configurations with a name are scanned. From them, the Value of every
                // GroupMembership filter rule is taken as a group name to load.
                foreach (Config config in configs)
                {
                    _logManager.Debug("** ReloadCacheAD configuration: " + (config?.Name ?? "null value"), null);
                    if (config?.Name == null)
                    {
                        continue;
                    }

                    foreach (Rule rule in config.Rules)
                    {
                        _logManager.Debug("** ReloadCacheAD rule: " + (rule?.Name ?? "null value"), null);
                        if (rule?.Filter?.FilterRules == null)
                        {
                            continue;
                        }

                        foreach (FilterRule filterRule in rule.Filter.FilterRules)
                        {
                            _logManager.Debug($"** ReloadCacheAD condition: {filterRule.Condition}", null);
                            if (filterRule.Condition == FilterRuleConditionType.GroupMembership)
                            {
                                _logManager.Debug("** ReloadCacheAD value: " + filterRule.Value, null);
                                allGroupUniqueListFromConfigs.Add(filterRule.Value);
                            }
                        }
                    }
                }

                // Duplicates are removed with default string equality, which is case-sensitive.
                // Names differing only in case stay as separate entries here, but the
                // case-insensitive lookup in RecursivePopulateMembers makes them resolve to one
                // group.
                allGroupUniqueListFromConfigs = allGroupUniqueListFromConfigs.Distinct().ToList();
                _logManager.Info($"ReloadCacheAD group count: {allGroupUniqueListFromConfigs.Count}", null);

                Stopwatch totalTime = new Stopwatch();
                totalTime.Start();

                List<Group> allGroups = new List<Group>();
                List<User> allUsers = new List<User>();
                List<Group> alreadyVisitedGroups = new List<Group>();

                _logManager.Info("ReloadCacheAD calling popMembers", null);

                foreach (string groupUniqueName in allGroupUniqueListFromConfigs)
                {
                    // The visited and collected lists are shared across all starting groups, so a
                    // group reachable from several configurations is queried from the directory
                    // only once.
                    RecursivePopulateMembers(groupUniqueName, allUsers, allGroups, alreadyVisitedGroups);
                }

                _logManager.Info($"{nameof(AdManager)}.{nameof(ReloadCacheFromActiveDirectory)}.{nameof(RecursivePopulateMembers)} elapsed:{totalTime.Elapsed} users:{allUsers.Count} groups:{allGroups.Count}", null);

                // Group deduplication and the later user deduplication rely on the equality
                // defined by the Group and User types.
                allGroups = allGroups.Distinct().ToList(); // This should take care of the equality by reference case, not by equality
                allGroups = allGroups.OrderBy(g => g.Name).ToList();
                foreach (Group group in allGroups)
                {
                    group.Users = group.Users.Distinct().ToList();
                    group.ChildGroups = group.ChildGroups.Distinct().ToList();
                }

                // Parent links are derived by reversing the child links. For example, if A has
                // child B, then A is added to B.ParentGroups.
                foreach (Group group in allGroups)
                {
                    foreach (Group childGroup in group.ChildGroups)
                    {
                        childGroup.ParentGroups.Add(group);
                    }
                }
                foreach (Group group in allGroups)
                {
                    group.ParentGroups = group.ParentGroups.Distinct().ToList();
                }
                // Ancestors must be computed only after every group's ParentGroups has been filled
                // by the loops above.
                foreach (Group group in allGroups)
                {
                    group.AllParentGroups = AllParentGroups(group, new List<Group>()).Distinct().ToList();
                }

                foreach (Group group in allGroups)
                {
                    List<Group> allChildren = AllChildrenGroups(group, new List<Group>()).Distinct().ToList();
                    // AllUsers is a group's direct users plus the direct users of every
                    // descendant. For example, if A holds u1 and child B holds u2, then A.AllUsers
                    // is u1 and u2, while B.AllUsers is only u2.
                    group.AllUsers = group.Users.Concat(allChildren.SelectMany(childGroup => childGroup.Users)).Distinct().ToList();
                }

                // The user list gathered during recursion is used only for the log line above. The
                // cached user list is rebuilt from the AllUsers of the groups.
                allUsers = new List<User>();
                foreach (Group group in allGroups)
                {
                    allUsers.AddRange(group.AllUsers);
                }

                allUsers = allUsers.Distinct().ToList();

                _groupData = allGroups.OrderBy(x => x.Name).ToList();
                _userData = allUsers.OrderBy(x => x.Name).ToList();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // The completion message is logged whether the walk succeeded or threw.
                _logManager.Info("**ReloadCacheAD done.", null);
            }
        }

        /// <summary>
        /// Walks the group tree depth-first. Each group is first looked up by name,
        /// case-insensitively, among the groups already collected, so every name maps to one Group
        /// object. A group already in the visited list ends the walk for that branch, which stops
        /// both cycles and repeat directory queries.
        /// </summary>
        private void RecursivePopulateMembers(string groupName, List<User> allUsersSoFar, List<Group> allGroupsSoFar, List<Group> alreadyVisitedGroups)
        {
            Group currentGroup = allGroupsSoFar.FirstOrDefault(x => x.Name.Equals(groupName, StringComparison.InvariantCultureIgnoreCase));
            if (currentGroup == null) // New group, use it
            {
                currentGroup = new Group { Name = groupName };
            }

            //avoid infinite loops
            if (alreadyVisitedGroups.Contains(currentGroup))
            {
                return;
            }
            alreadyVisitedGroups.Add(currentGroup);

            if (!allGroupsSoFar.Contains(currentGroup))
            {
                allGroupsSoFar.Add(currentGroup);
            }

            Stopwatch ctp = new Stopwatch();
            ctp.Start();

            IList<ProfileUnity.Public.Interfaces.Directory.IUser> members = null;
            IList<ProfileUnity.Public.Interfaces.Directory.IGroup> childGroups = null;
            // The second argument is passed as an empty string, and the member and child-group
            // lists come back through the ref parameters.
            _activeDirectoryManager.GetMembers(currentGroup.Name, "", ref members, ref childGroups);

            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)}.{nameof(ProfileUnity.Public.Interfaces.Directory.ActiveDirectory.IActiveDirectoryManager.GetMembers)} elapsed:{ctp.Elapsed} users:{members.Count} groups:{childGroups.Count}", null);
            List<User> memberUsers = new List<User>();
            ctp.Restart();

            //Add to AllUsers and make users for this group
            foreach (var user in members)
            {
                // Each membership creates a fresh User object from the directory entry's Sid and
                // Name. The same person in two groups therefore becomes two objects until
                // deduplication.
                User newUser = new User
                {
                    Id = user.Sid,
                    Name = user.Name,
                };
                memberUsers.Add(newUser);
            }
            allUsersSoFar.AddRange(memberUsers);

            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)} populate memberUsers elapsed:{ctp.Elapsed} users:{memberUsers.Count}", null);
            ctp.Restart();

            //Make users for current group
            currentGroup.Users = memberUsers;

            List<Group> memberGroups = new List<Group>();
            foreach (var memberIGroup in childGroups)
            {
                // The child is registered in the collected list before the recursive call. The
                // call then finds this same object by name. For a cycle such as A containing B and
                // B containing A, B still records A as a child, and the recursion into A stops at
                // the visited check.
                Group newGroup = allGroupsSoFar.FirstOrDefault(x => x.Name.Equals(memberIGroup.Name, StringComparison.InvariantCultureIgnoreCase));
                if (newGroup == null) // New group, use it
                {
                    newGroup = new Group {Name = memberIGroup.Name};
                }

                if (!allGroupsSoFar.Contains(newGroup))
                {
                    allGroupsSoFar.Add(newGroup);
                }
                
                memberGroups.Add(newGroup);

                RecursivePopulateMembers(newGroup.Name, allUsersSoFar, allGroupsSoFar, alreadyVisitedGroups);
            }
            currentGroup.ChildGroups = memberGroups;
            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)} populate memberGroups elapsed:{ctp.Elapsed} groups:{memberGroups.Count}", null);
        }

        /// <summary>
        /// Search users whose name starts with any of the given values
        /// </summary>
        public List<User> FindUsers(List<string> xs)
        {
            // Users are matched on name prefix, ignoring case. A user that matches several
            // prefixes is added once per match and then deduplicated. An empty list of prefixes
            // gives an empty result, and an empty prefix matches every user.
            List<User> result = new List<User>();
            foreach (User u in this.UserData)
            {
                foreach (string x in xs)
                {
                    if (u.Name.StartsWith(x, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result.Add(u);
                    }
                }
            }

            result = result.Distinct().ToList();
            return result;
        }

        /// <summary>
        /// Return true if any group in xs is group y or has y among its AllParentGroups
        /// </summary>
        public bool IsMememberOfGroup(List<Group> xs, Group y)
        {
            foreach (Group x in xs)
            {
                if (this.IsMememberOfGroup(x, y))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Return true if x is group y or has y among its AllParentGroups
        /// </summary>
        public bool IsMememberOfGroup(Group x, Group y)
        {
            // Membership is judged by name only, ignoring case. It is true when x is y or when y
            // is among the ancestors that ReloadCache computed for x. For example, if C is in B
            // and B is in A, then C is a member of A.
            if (x.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            foreach (Group xParent in x.AllParentGroups)
            {
                if (xParent.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Search by name
        /// </summary>
        public List<Group> FindGroups(List<string> xs)
        {
            List<Group> result = new List<Group>();
            foreach (Group u in this.GroupData)
            {
                foreach (string x in xs)
                {
                    if (u.Name.StartsWith(x, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result.Add(u);
                    }
                }
            }

            result = result.Distinct().ToList();
            return result;
        }

        /// <summary>
        /// Find group by group name
        /// </summary>
        ///
        /// <param name="x">Group name</param>
        ///
        /// <returns>Return group if found or null</returns>
        public Group FindGroup(string x)
        {
            // This is a linear scan that returns the first name match, ignoring case.
            foreach (Group g in this.GroupData)
            {
                if (g.Name.Equals(x, StringComparison.InvariantCultureIgnoreCase))
                {
                    return g;
                }
            }

            return null;
        }

        /// <summary>
        /// Format groups string for Reports, prefix isNot with not condition
        /// </summary>
        public string GroupsToString(List<Group> isGroup, List<Group> isNotGroup, FilterAggregateType? aggregateType)
        {
            // Excluded groups are prefixed with "!" before duplicates are removed, so a group in
            // both lists appears once plain and once negated.
            List<string> xs = new List<string>();
            xs.AddRange(isGroup.Select(x => x.Name));
            xs.AddRange(isNotGroup.Select(x => "!" + x.Name));
            xs = xs.Distinct().ToList();

            if (aggregateType == null)
            {
                aggregateType = FilterAggregateType.AND;
            }

            if (xs?.Count == 0)
            {
                return "";
            }
            if (xs.Count == 1)
            {
                return xs[0];
            }
            if (xs.Count == 2)
            {
                return xs[0] + " " + aggregateType.ToString().ToLowerInvariant() + " " + xs[1];
            }

            // Three or more names are joined with commas, and the operator goes before the last
            // name only. For example, A and B as included groups, C as excluded and OR give "A, B
            // or !C". With no operator given, AND is used, giving "A, B and !C".
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < xs.Count - 1; i++)
            {
                string x = xs[i];
                s.Append(x ?? "");
                if (i < xs.Count - 2)
                {
                    s.Append(", ");
                }
            }
            s.Append(" " + aggregateType.ToString().ToLowerInvariant() + " " + xs[xs.Count - 1]);
            return s.ToString();
        }

        #endregion

        #region Logic

        /// <summary>
        /// Static, so every instance shares one cache, and ReloadCache on any instance replaces it
        /// for all of them.
        /// </summary>
        private static readonly object DataLock = new object();
        private static List<User> _userData;
        private static List<Group> _groupData;
        private readonly ILogManager _logManager;
        private readonly IActiveDirectoryManager _activeDirectoryManager;

        #endregion

        ///<summary>
        /// Determine group's parent groups recursively, allows duplicates and loops
        /// </summary>
        internal static List<Group> AllParentGroups(Group group, List<Group> visitedGroups)
        {
            // The visited list is shared across the whole recursion. Each group is expanded once,
            // which ends cycles. The result can hold duplicates, which callers remove with
            // Distinct. In a cycle the start group appears among its own ancestors. For example,
            // if A's parent is B and B's parent is A, A gets B and A.
            if (visitedGroups.Contains(group))
            {
                return new List<Group>();
            }

            visitedGroups.Add(group);
            List<Group> result = new List<Group>(group.ParentGroups);
            foreach (Group parentGroup in group.ParentGroups)
            {
                result.AddRange(AllParentGroups(parentGroup, visitedGroups));
            }

            return result;
        }

        /// <summary>
        /// Determine group's child subgroups allows duplicates and loops
        /// </summary>
        internal static List<Group> AllChildrenGroups(Group group, List<Group> visitedGroups)
        {
            // Mirrors AllParentGroups downward through ChildGroups. Each group is expanded once,
            // and duplicates are left for the caller to remove.
            if (visitedGroups.Contains(group))
            {
                return new List<Group>();
            }

            visitedGroups.Add(group);
            List<Group> result = new List<Group>(group.ChildGroups);
            foreach (Group childGroup in group.ChildGroups)
            {
                result.AddRange(AllChildrenGroups(childGroup, visitedGroups));
            }

            return result;
        }
    }
}
