/*
 * Caches a flat list of users and of groups in static fields shared by every instance and guarded
 * by one static lock. ReloadCache fills them either from generated test data or from Active
 * Directory. In the Active Directory path, the group names come from GroupMembership filter rules
 * in the configs. Each group's membership is then walked recursively, parent links and transitive
 * parents are rebuilt, and each group's full user set is computed. The query methods read those
 * lists through UserData and GroupData, so ReloadCache must run first; until then both properties
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class AdManager : IAdManager
    {
        /// <summary>
        /// Static, so a reload by any instance is seen by all; the lock serializes reloads against
        /// each other and against the reference reads below.
        /// </summary>
        private static readonly object DataLock = new object();
        private static List<User> _userData;
        private static List<Group> _groupData;
        private readonly ILogManager _logManager;
        private readonly IActiveDirectoryManager _activeDirectoryManager;

        public AdManager(ILogManager logManager, IActiveDirectoryManager activeDirectoryManager)
        {
            _logManager = logManager;
            _activeDirectoryManager = activeDirectoryManager;
        }

        /// <summary>
        /// Only reading the reference is locked; this class replaces the list on reload and does
        /// not edit it, so a caller keeps a consistent snapshot.
        /// </summary>
        public IReadOnlyList<User> UserData
        {
            get
            {
                lock (DataLock)
                {
                    return _userData;
                }
            }
        }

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

        // lock to updating the data and to reading the userdata/groupdata
        public void ReloadCache(IReadOnlyList<Config> configs, bool loadDebugData)
        {
            // The BL, IL and OL markers bracket the lock, so the gap between BL and IL in the log
            // shows how long this reload waited on another.
            _logManager.Debug("** ReloadCache: BL");
            lock (DataLock)
            {
                _logManager.Debug("** ReloadCache: IL");
                var sw = new Stopwatch();
                sw.Start();

                if (loadDebugData)
                {
                    // The first generated output is discarded; only the groups and users become
                    // the cache.
                    ARTestData.Generate(out _, out var maybeGroups, out var maybeUsers);
                    _groupData = maybeGroups;
                    _userData = maybeUsers;
                }
                else
                {
                    // The cache fields are assigned only at the very end of this call, so an
                    // exception leaves the previous cache in place and skips the summary log
                    // below.
                    ReloadCacheFromActiveDirectory(configs);
                }

                _logManager.Info($"{nameof(AdManager)}.{nameof(ReloadCache)} elapsed:{sw.Elapsed} groups:{_groupData.Count} users:{_userData.Count}");
            }
            _logManager.Debug("** ReloadCache: OL");
        }

        // calls the AD APIs and is called inside the lock in ReloadCache
        private void ReloadCacheFromActiveDirectory(IReadOnlyList<Config> configs)
        {
            try
            {
                _logManager.Info("ReloadCacheAD parsing groups");

                // collect all relevant groups
                var ugroups = new List<string>();
                foreach (var configuration in configs)
                {
                    _logManager.Debug("** ReloadCacheAD configuration: " + (configuration?.Name ?? "null value"));

                    // Configurations that are null or unnamed contribute no groups.
                    if (configuration?.Name == null)
                    {
                        continue;
                    }

                    foreach (var rule in configuration.Rules)
                    {
                        _logManager.Debug("** ReloadCacheAD rule: " + (rule?.Name ?? "null value"));

                        if (rule?.Filter?.FilterRules == null)
                        {
                            continue;
                        }

                        foreach (var filterRule in rule.Filter.FilterRules)
                        {
                            _logManager.Debug($"** ReloadCacheAD condition: {filterRule.Condition}");

                            // Only GroupMembership conditions matter here; their Value is taken as
                            // a group name to load.
                            if (FilterRuleConditionType.GroupMembership != filterRule.Condition)
                            {
                                continue;
                            }

                            _logManager.Debug("** ReloadCacheAD value: " + filterRule.Value);
                            ugroups.Add(filterRule.Value);
                        }
                    }
                }

                // Distinct uses ordinal string equality, so "Sales" and "sales" both survive. The
                // second one then matches the first group case-insensitively in
                // RecursivePopulateMembers and stops at the visited check.
                ugroups = ugroups.Distinct().ToList();
                _logManager.Info($"ReloadCacheAD group count: {ugroups.Count}");

                var sw = new Stopwatch();
                sw.Start();
                // collect all relevant users and all relevant groups recursively, this doesn't collate them but the groups & users are both "flat" 
                var allGroupsSoFar = new List<Group>();
                var allUsersSoFar = new List<User>();
                // Shared across every top-level call so a group reached from two configured
                // groups, or through a cycle, is queried only once.
                var alreadyVisitedGroups = new List<Group>();
                _logManager.Info($"ReloadCacheAD calling popMembers");

                // iterate thru certain groups only.
                foreach (var targetGroup in ugroups)
                {
                    RecursivePopulateMembers(targetGroup, allUsersSoFar, allGroupsSoFar, alreadyVisitedGroups);
                }

                _logManager.Info($"{nameof(AdManager)}.{nameof(ReloadCacheFromActiveDirectory)}.{nameof(RecursivePopulateMembers)} elapsed:{sw.Elapsed} users:{allUsersSoFar.Count} groups:{allGroupsSoFar.Count}");
                // collate all relevant groups and all relevant users
                allGroupsSoFar = allGroupsSoFar.Distinct().ToList();
                allGroupsSoFar = allGroupsSoFar.OrderBy(g => g.Name).ToList();

                foreach (var group in allGroupsSoFar)
                {
                    group.Users = group.Users.Distinct().ToList();
                    group.ChildGroups = group.ChildGroups.Distinct().ToList();
                }

                foreach (var group in allGroupsSoFar)
                {
                    foreach (var childGroup in group.ChildGroups)
                    {
                        // ParentGroups is only filled here as the inverse of ChildGroups: if A
                        // lists B as a child, B gets A as a parent.
                        childGroup.ParentGroups.Add(group);
                    }
                }
                foreach (var group in allGroupsSoFar)
                {
                    group.ParentGroups = group.ParentGroups.Distinct().ToList();
                }
                foreach (var group in allGroupsSoFar)
                {
                    // Example: C is a child of B and B is a child of A, so C.AllParentGroups is
                    // [B, A].
                    group.AllParentGroups = GetAllParentGroups(group, new List<Group>()).Distinct().ToList();
                }
                foreach (var group in allGroupsSoFar)
                {
                    var allChildGroups =GetAllChildGroups(group, new List<Group>()).Distinct().ToList();
                    // A group's AllUsers is its direct users plus the direct users of every
                    // descendant group, e.g. A gets B's and C's users.
                    group.AllUsers =group.Users.Concat( allChildGroups.SelectMany(childGroup => childGroup.Users)).Distinct().ToList();
                }

                #region Local Method Definitions
                // The visited list is fresh per top-level call and stops cycles; a revisited group
                // adds nothing, so each ancestor is expanded once.
                List<Group> GetAllParentGroups(Group group, List<Group> visitedGroups)
                {
                    if (visitedGroups.Contains(group))
                    {
                        return new List<Group>();
                    }

                    visitedGroups.Add(group);

                    var allParentGroups = new List<Group>(group.ParentGroups);
                    foreach (var parentGroup in group.ParentGroups)
                    {
                        allParentGroups.AddRange(GetAllParentGroups(parentGroup, visitedGroups));
                    }

                    return allParentGroups;
                }
                List<Group> GetAllChildGroups(Group group, List<Group> visitedGroups)
                {
                    if (visitedGroups.Contains(group))
                    {
                        return new List<Group>();
                    }

                    visitedGroups.Add(group);

                    var allChildGroups = new List<Group>(group.ChildGroups);
                    foreach (var childGroup in group.ChildGroups)
                    {
                        allChildGroups.AddRange(GetAllChildGroups(childGroup, visitedGroups));
                    }

                    return allChildGroups;
                }
                #endregion

                // _groupData has 'Users' and 'ChildGroup'
                var users = new List<User>();
                // The cached users are only those reachable through some collected group's
                // AllUsers.
                foreach (var group in allGroupsSoFar)
                {
                    users.AddRange(group.AllUsers);
                }

                users = users.Distinct().ToList();

                // set caches used by AdManager
                _groupData = allGroupsSoFar.OrderBy(x => x.Name).ToList();
                _userData = users.OrderBy(x => x.Name).ToList();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                _logManager.Info($"**ReloadCacheAD done.");
            }
        }

        /// <summary>
        /// Looks the group up case-insensitively in allGroupsSoFar. The loop below adds a child
        /// group there before recursing, so the recursive call finds and fills that same object
        /// instead of a copy.
        /// </summary>
        private void RecursivePopulateMembers(string groupName, List<User> allUsersSoFar, List<Group> allGroupsSoFar, List<Group> alreadyVisitedGroups)
        {
            // find or create the Group
            var group = allGroupsSoFar.FirstOrDefault(x => x.Name.Equals(groupName, StringComparison.InvariantCultureIgnoreCase));
            if (group == null)
            {
                group = new Group { Name = groupName };
            }

            // if we already visited the group, exit
            if (alreadyVisitedGroups.Contains(group))
            {
                return;
            }
            alreadyVisitedGroups.Add(group);

            // add group to allGroupsSoFar 
            if (!allGroupsSoFar.Contains(group))
            {
                allGroupsSoFar.Add(group);
            }

            // populate group.Members (all the direct users and direct groups for the group)
            var sw = new Stopwatch();
            sw.Start();
            // Returns only direct members; nested groups are handled by the recursion below.
            _activeDirectoryManager.GetMembers(group.Name, "", out var memberUsers, out var memberGroups);
            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)}.{nameof(_activeDirectoryManager.GetMembers)} elapsed:{sw.Elapsed} users:{memberUsers.Count} groups:{memberGroups.Count}");

            // add members to allUsersSoFar
            var usersIn = new List<User>();
            sw.Restart();
            foreach (var m in memberUsers)
            {
                // A new User object is created per membership, with the member's Sid as Id.
                var user = new User { Id = m.Sid, Name = m.Name };
                usersIn.Add(user);
            }
            allUsersSoFar.AddRange(usersIn);
            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)} populate memberUsers elapsed:{sw.Elapsed} users:{usersIn.Count}");

            // add members to the group             
            sw.Restart();
            // Overwrites Users with this query's direct users only.
            group.Users = usersIn;
            var groupsIn = new List<Group>();
            foreach (var c in memberGroups)
            {
                // new up a group instance or return an existing referece from allGroupsSoFar
                var cgroup = allGroupsSoFar.FirstOrDefault(x => x.Name.Equals(c.Name, StringComparison.InvariantCultureIgnoreCase));
                if (cgroup == null)
                {
                    cgroup = new Group { Name = c.Name };
                }

                if (!allGroupsSoFar.Contains(cgroup))
                {
                    allGroupsSoFar.Add(cgroup);
                }

                groupsIn.Add(cgroup);
                // Depth-first: the child is fully walked before this group's ChildGroups is set at
                // the end of the loop. An already visited child returns at once and keeps its
                // earlier members.
                RecursivePopulateMembers(cgroup.Name, allUsersSoFar, allGroupsSoFar, alreadyVisitedGroups);
            }
            group.ChildGroups = groupsIn;
            _logManager.Info($"{nameof(AdManager)}.{nameof(RecursivePopulateMembers)} populate memberGroups elapsed:{sw.Elapsed} groups:{groupsIn.Count}");
        }

        // Returns the users whose names start with any of the given prefixes (logical OR).
        public List<User> FindUsers(List<string> xs)
        {
            var result = new List<User>();
            foreach (var u in UserData)
            {
                foreach (var x in xs)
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

        // Returns true if any of the xs is a member of y(member, member of)
        public bool IsMememberOfGroup(List<Group> xs, Group y)
        {
            foreach (var x in xs)
            {
                if (IsMememberOfGroup(x, y))
                {
                    return true;
                }
            }
            return false;
        }

        // Returns true if x is a member of y(member, member of)
        public bool IsMememberOfGroup(Group x, Group y)
        {
            // if x and y are the same name return true
            if (x.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }

            // if y is a member (parent) of x, return true
            foreach (var parentGroup in x.AllParentGroups)
            {
                if (parentGroup.Name.Equals(y.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }


        // Returns the groups whose names start with any of the given prefixes (logical OR).
        public List<Group> FindGroups(List<string> xs)
        {
            var result = new List<Group>();
            foreach (var g in GroupData)
            {
                foreach (var x in xs)
                {
                    if (g.Name.StartsWith(x, StringComparison.InvariantCultureIgnoreCase))
                    {
                        result.Add(g);
                    }
                }
            }

            result = result.Distinct().ToList();
            return result;
        }

        // Returns the group whose name equals x, or null.
        public Group FindGroup(string x)
        {
            foreach (var g in GroupData)
            {
                if (g.Name.Equals(x, StringComparison.InvariantCultureIgnoreCase))
                {
                    return g;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds e.g. isGroup [A, B, C], isNotGroup [D], null aggregate: the list becomes [A, B,
        /// C, !D]. Count 4 takes the loop path. That gives "A, B, C", then " and !D", so "A, B, C
        /// and !D". Excluded groups get a "!" prefix.
        /// </summary>
        public string GroupsToString(List<Group> isGroup, List<Group> isNotGroup, FilterAggregateType? aggregateType)
        {
            var groups = new List<string>();
            groups.AddRange(isGroup.Select(x => x.Name));
            groups.AddRange(isNotGroup.Select(x => "!" + x.Name));
            groups = groups.Distinct().ToList();

            // A null aggregate is treated as And.
            aggregateType = aggregateType ?? FilterAggregateType.And;

            if (groups?.Count == 0)
            {
                return "";
            }

            if (groups.Count == 1)
            {
                return groups[0];
            }

            // Two names join without a comma, e.g. "A or B".
            if (groups.Count == 2)
            {
                return $"{groups[0]} {aggregateType.ToString().ToLowerInvariant()} {groups[1]}";
            }

            var sb = new StringBuilder();
            // All but the last name are written here; a comma follows each except the one before
            // the aggregate word.
            for (int i = 0; i < groups.Count - 1; i++)
            {
                var s = groups[i];
                sb.Append($"{s}");
                if (i < groups.Count - 2)
                {
                    sb.Append(", ");
                }
            }

            sb.Append($" {aggregateType.ToString().ToLowerInvariant()} {groups[groups.Count - 1]}");
            return sb.ToString();
        }
    }
}
