using Newtonsoft.Json;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Web.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public class ARManager : IARManager
    {
        /// <summary>
        /// Always false; ReloadAllCachesAsync and ReloadAllCaches take their own debug flag instead
        /// of this constant.
        /// </summary>
        private const bool LoadDebugData = false;

        private readonly ILogManager _logManager;
        private readonly IConfigManager _configManager;
        private readonly IAdManager _adManager;
        private readonly IConfigurationSavedListener _configurationSavedListener;
        private readonly IReportSettings _reportSettings;



        private static readonly object DataLock = new object();
        private static readonly object RestartLock = new object();
        private static readonly object ReloadCacheLock = new object();
        private static readonly object TimerLock = new object();
        private static bool TimerRunning = false;
        private static bool ReloadCacheCompleted = false;
        private static System.Timers.Timer ActiveDirectoryRefreshTimer = null;
        private readonly double ActiveDirectoryRefreshTimerIntervalMs = 24 * 60 * 60 * 1000; // one day in milliseconds


        // Report details is a 1-n rule-to-group filter set
        // 1 Rule + Filtertype + 1 Group
        // 1 Rule + Filtertype + n Groups
        private static List<ApplicationReportDetail> _detailData = new List<ApplicationReportDetail>();

        // Report summary is a 1-n filtertype-to-group filter set
        // 1 Filtertype + 1 Group
        // 1 Filtertype + n Groups
        private static List<ApplicationReportSummary> _summaryData = new List<ApplicationReportSummary>();

        protected IReadOnlyList<ApplicationReportSummary> SummaryData
        {
            get
            {
                lock (DataLock)
                {
                    // The lock only guards reading the reference. Callers get the live list, which
                    // is swapped whole and not changed in place.
                    return _summaryData;
                }
            }
        }

        protected IReadOnlyList<ApplicationReportDetail> DetailData
        {
            get
            {
                lock (DataLock)
                {
                    return _detailData;
                }
            }
        }


        public ARManager(
            ILogManager logManager,
            IConfigManager configManager,
            IAdManager adManager,
            IConfigurationSavedListener configurationSavedListener,
            IProuSettingsDatabase prouSettingsDatabase)
        {
            //
            // SETUP DEPENDANTCY INJECTION
            //
            _logManager = logManager;
            _configManager = configManager;
            _adManager = adManager;
            _configurationSavedListener = configurationSavedListener;

            //
            // HOOK INTO THE CONFIG SAVED CHANGE EVENT
            //
            _configurationSavedListener.ConfigurationSaved += ConfigurationSavedListener_ConfigurationSaved;

            //
            // GET THE SETTING OF WHETHER TO ENABLE APPLICATION REPORT CATCHING AT CONSTRUCTION TIME
            // A STATIC ARMANAGER INSTANCE SHOULD BE CREATED AND PASSED OUT BY IOC CAPABILITIES IN A CONTROLLED STARTUP FASHION
            //
            _reportSettings = prouSettingsDatabase.Report;

            //
            // YES, EVEN THO IT IS A CONSTRUCTOR, JUST CALL RESTART TO KEEP CODE CLEAN
            //
            Restart();
        }
        
        public  void Restart()
        {
            lock (RestartLock)
            {
                _logManager.Info($"{nameof(ARManager)}.{nameof(Restart)} EnableApplicationReportCaching: {_reportSettings.EnableApplicationReportCaching}");

                //
                // EITHER CREATE THE FULL CACHE AND POLLING TIMER OR STOP IT
                //
                if (_reportSettings.EnableApplicationReportCaching)
                {
                    if (ActiveDirectoryRefreshTimer == null)
                    {
                        // Starting the first load only when no timer exists keeps a repeated
                        // Restart from starting a second full reload and a second timer. The load
                        // runs in the background, so the constructor returns before the cache is
                        // ready.
                        ReloadAllCachesAsync(true, true, true);
                        InitializeActiveDirectoryRefreshTimer(ref ActiveDirectoryRefreshTimer, ActiveDirectoryRefreshTimerIntervalMs);
                    }
                }
                else
                {
                    // Turning caching off stops the daily refresh but keeps the last report data.
                    // BuildReport then rebuilds on every call.
                    if (ActiveDirectoryRefreshTimer != null)
                        CancelActiveDirectoryRefreshTimer(ref ActiveDirectoryRefreshTimer);
                }
            }
        }


        private void ConfigurationSavedListener_ConfigurationSaved(object sender, ConfigurationSavedEventArgs e)
        {
            if (_reportSettings.EnableApplicationReportCaching)
            {
                _logManager.Info("ARManager.ConfigurationSavedListener_ConfigurationSaved");
                ReloadAllCachesAsync(true, true, true);
            }
        }

        //
        // IT IS OK TO RE-INITIALIZE EVEN IF ALREADY ASSIGNED (LIFECYLCE MANAGED ELSEWHERE)
        //
        private void InitializeActiveDirectoryRefreshTimer(ref System.Timers.Timer timer, double interval)
        {
            if (timer != null)
                timer.Elapsed -= ActiveDirectoryRefreshTimer_Elapsed;

            timer = new Timer();
            timer.Interval = interval;
            timer.Elapsed += new ElapsedEventHandler(ActiveDirectoryRefreshTimer_Elapsed);
            timer.Enabled = true;
        }

        private void CancelActiveDirectoryRefreshTimer(ref System.Timers.Timer timer)
        {
            if (timer == null)
                return;

            timer.Enabled = false;
            timer.Elapsed -= ActiveDirectoryRefreshTimer_Elapsed;
            timer = null;
        }


        private void ActiveDirectoryRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed BL");
            lock (TimerLock)
            {
                _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed IL");

                // Allow the timer event to come on top of itself but not run on top of itself
                if (TimerRunning)
                    return;

                TimerRunning = true;
            }

            _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed OL");
            Task.Run(() =>
            {
                try
                {
                    _logManager.Info($"ARManager.ActiveDirectoryRefreshTimer_Elapsed");

                    // The configuration is not reloaded on the daily tick; only the directory data
                    // and the report are rebuilt from the configuration already cached.
                    ReloadAllCaches(false, true, true);
                }
                catch (Exception ex)
                {
                    _logManager.Error($"ARManager.ActiveDirectoryRefreshTimer_Elapsed error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }
                finally
                {
                    TimerRunning = false;
                }
            });
        }

        private void ReloadAllCachesAsync(bool reloadConfig = true, bool reloadAd = true, bool reloadReportDetails = true, bool loadDebugData = false)
        {
            Task.Run(() =>
            {
                try
                {
                    _logManager.Info("ReloadAllCachesAsync calling ReloadAllCaches");
                    ReloadAllCaches(reloadConfig, reloadAd, reloadReportDetails, loadDebugData);
                }
                catch (Exception ex)
                {
                    _logManager.Error($"ARManager.ReloadAllCachesAsync error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }
            });
        }

        private void ReloadAllCaches(bool reloadConfig = true, bool reloadAd = true, bool reloadReportDetails = true, bool loadDebugData = false)
        {
            _logManager.Debug("** ReloadAllCaches BL");
            // ReloadCacheLock puts configuration-save, timer and on-demand reloads in a row, so
            // two rebuilds never interleave their steps.
            lock (ReloadCacheLock)
            {
                _logManager.Debug("** ReloadAllCaches IL");

                try
                {
                    var sw = new Stopwatch();
                    sw.Start();

                    // The order matters: directory data is loaded from the configuration and the
                    // report from both, so each step must follow the one it reads.
                    if (reloadConfig)
                        _configManager.ReloadCache(loadDebugData);

                    if (reloadAd)
                        _adManager.ReloadCache(_configManager.Data, loadDebugData); ;

                    if (reloadReportDetails)
                        ReloadARCache();

                    // The flag is set only on success. After a failure, BuildReport tries a full
                    // reload again on the next call.
                    ReloadCacheCompleted = true;
                    _logManager.Info($"{nameof(ARManager)}.{nameof(ReloadAllCaches)} elapsed:{sw.Elapsed}");
                }
                catch (Exception ex)
                {
                    _logManager.Error($"ARManager.ReloadAllCaches error {ex.GetType().Name} {ex.Message} {ex.StackTrace}");
                }
                finally
                {
                    _logManager.Debug("** ReloadAllCaches Fin");
                }

            }
            _logManager.Debug("** ReloadAllCaches OL");
        }
        public void ReloadARCache()
        {
            var sw = new Stopwatch();
            sw.Start();

            // pull in the data
            var configs = _configManager.Data;
            var groupData = _adManager.GroupData;
            var userData = _adManager.UserData;

            List<ApplicationReportDetail> details = new List<ApplicationReportDetail>();
            List<ApplicationReportSummary> summaries = new List<ApplicationReportSummary>();


            // Project rules as an distinct rule-to-group report detail
            foreach (var config in configs)
            {
                foreach (var rule in config.Rules)
                {
                    var isGroups = GetGroups(rule, FilterRuleMatchType.Is) ?? new List<Group>();
                    var isNotGroups = GetGroups(rule, FilterRuleMatchType.IsNot) ?? new List<Group>();

                    details.Add(new ApplicationReportDetail
                    {
                        Id = Guid.NewGuid().ToString(),
                        Rule = rule.Name,
                        Description = rule.Description,
                        RuleType = rule.Type.ToString(),
                        Group = _adManager.GroupsToString(isGroups, isNotGroups, rule.Filter?.Aggregate),
                        Filter = rule.Filter?.Name,
                        Configuration = config.Name,
                        TheFilter = rule.Filter,
                        IsGroups = isGroups,
                        IsNotGroups = isNotGroups,
                        TheRule = rule
                    });
                }
            }

            // evaluate users for each detail
            foreach (var detail in details)
            {
                var users = new List<User>();

                // A filter that has only username conditions yields no groups on either side, so
                // it lands here and lists no users, even though such a rule can still apply to
                // people.
                if (detail.Filter == null || (detail.IsGroups.Count == 0 && detail.IsNotGroups.Count == 0))
                {
                    // no filter, so no users
                    users = new List<User>();
                }
                else if (detail.TheFilter.Aggregate == FilterAggregateType.And)
                {
                    //
                    // full logic: include all "is" users together and then remove all of the "is not" users
                    //
                    if (detail.IsGroups.Count == 0)
                        users.AddRange(userData);
                    foreach (var group in detail.IsGroups)
                    {
                        // The first "is" group seeds the list, and each later group narrows it by
                        // intersection. Example: groups {a,b,c}, {b,c,d} and {c,e} leave {c}. If
                        // the running list becomes empty, it stays empty.
                        if (ReferenceEquals(group, detail.IsGroups[0]))
                        {
                            users.AddRange(group.AllUsers);
                        }
                        else
                        {
                            users = users.Intersect(group.AllUsers).ToList();
                        }
                    }

                    foreach (var group in detail.IsNotGroups)
                    {
                        users.RemoveAll(x => group.AllUsers.Contains(x));
                    }
                }
                else if (detail.TheFilter.Aggregate == FilterAggregateType.Or)
                {
                    //
                    // full logic: start off with all users and then for all the "is" users, remove them again, then add the "is not" users on top, don't sweat the dups (removed after)
                    //
                    if (detail.IsNotGroups.Count > 0)
                        users.AddRange(userData);

                    foreach (var group in detail.IsNotGroups)
                    {
                        users.RemoveAll(x => group.AllUsers.Contains(x));
                    }

                    // Members of "is" groups are added after the removals, so a user in both an
                    // "is" and an "is not" group stays in the result.
                    foreach (var group in detail.IsGroups)
                    {
                        users.AddRange(group.AllUsers);
                    }
                }

                // remove dups
                users = users.Distinct().ToList();
                // Distinct compares User by its own equality, and the Contains checks in
                // BuildReport and in the filtering above depend on that same equality.
                detail.Users = users;

                var usersCount = users.Count();
                // A detail without a filter that matched nobody shows a blank count. A detail with
                // a filter always shows a number, even "0". UserCount is a string, so the later
                // ThenBy on it sorts by text: "10" comes before "9".
                detail.UserCount = (detail.Filter == null || usersCount != 0) ? usersCount.ToString() : ""; // If there was no filter do not display a user count (aka blank) else if there was a filter and no qualifying users, show 0
            }


            // Second stage projection: Structure the summary and consolidate rules to create a rule-filtertype summary
            foreach (var detail in details)
            {
                var summary = summaries.FirstOrDefault(x => x.Rule == detail.Rule && x.Description == detail.Description && x.RuleType == detail.RuleType);
                if (summary == null)
                {
                    summaries.Add(new ApplicationReportSummary
                    {
                        Id = Guid.NewGuid().ToString(),
                        Rule = detail.Rule,
                        Description = detail.Description,
                        RuleType = detail.RuleType,
                        UserCount = detail.UserCount,
                        Users = new List<User>(detail.Users),
                        Details = new List<ApplicationReportDetail> { detail }
                    });
                }
                else
                {
                    // Later details with the same rule, description and type merge into one
                    // summary; their users are appended here and duplicates are removed in the
                    // next pass. The summary keeps the UserCount of its first detail until that
                    // pass recomputes it.
                    summary.Users.AddRange(detail.Users);
                    summary.Details.Add(detail);
                }
            }

            // Second stage projection finishing: Remove duplicate users in the summaries
            foreach (var summary in summaries)
            {
                summary.Users = summary.Users?.Distinct().ToList() ?? null;

                int usersCount = summary.Users?.Count() ?? 0;
                int hasOneBlankCount = summary.Details.Count(x => x.Filter == null);
                // The summary count is blank only when at least one merged detail has no filter
                // and no users qualified; otherwise it shows the count, including "0".
                summary.UserCount = (hasOneBlankCount == 0 || usersCount != 0) ? usersCount.ToString() : ""; // If there was no filter do not display a user count (aka blank) else if there was a filter and no qualifying users, show 0
            }

            // Sort the details and summaries top-down, left-right
            details = details.OrderBy(x => x.Rule).ThenBy(x => x.RuleType).ThenBy(x => x.UserCount).ToList();
            summaries = summaries.OrderBy(x => x.Rule).ThenBy(x => x.RuleType).ThenBy(x => x.UserCount).ToList();

            _logManager.Info($"{nameof(ARManager)}.{nameof(ReloadARCache)} elapsed:{sw.Elapsed} details:{details.Count} summaries:{summaries.Count}");
            _logManager.Debug("** ReloadARCache BL");
            lock (DataLock)
            {
                _logManager.Debug("** ReloadARCache IL");

                // Both lists are swapped in one step under DataLock, so readers see an old or a
                // new pair, never a mix. The finished lists are never changed after publishing;
                // BuildReport relies on that when it reads them without a lock.
                _detailData = details;
                _summaryData = summaries;
            }

            _logManager.Debug("** ReloadARCache OL");
        }

        public ApplicationReport BuildReport(ApplicationReportSearchParams searchParams)
        {
            var sw = new Stopwatch();
            sw.Start();

            // only auto-build the cache at this time perhaps should build according to API provided configuration setting
            if (!_reportSettings.EnableApplicationReportCaching || !ReloadCacheCompleted)
                ReloadAllCaches();

            // Each snapshot is taken once, so all the filters below work on the same data even if
            // a reload publishes new lists midway.
            var summaryData = SummaryData;
            var detailData = DetailData;


            // do master intersect and "pick" on the details list for rule summaries
            var details = new List<ApplicationReportDetail>();
            // applicationSearchParams
            var applicationNames = searchParams.Applications;

            // Each search dimension builds its own candidate list, and an empty dimension admits
            // every detail. The lists are then intersected, so only details that pass every
            // dimension remain.
            if (applicationNames.Count == 0)
            {
                details.AddRange(detailData);
            }
            else
            {
                foreach (var application in applicationNames)
                {
                    // Application names match rule names by case-insensitive prefix. A detail that
                    // matches several names is added more than once; Distinct removes the copies
                    // later.
                    details.AddRange(detailData.Where(detail => detail.TheRule.Name.StartsWith(application, StringComparison.InvariantCultureIgnoreCase)));
                }
            }

            var detailsGroup = new List<ApplicationReportDetail>();
            //
            // !! THIS IS A FULL BUILD IN CASE THE APP API CONFIGURATION CHANGES TO DO A PARTIAL BUILD
            //
            // Asssume that users will search when the cache is full
            // But for now (immediately for the user), reduce the search space to only the filters relevant for the searched groups and search those rules
            //
            var groupNames = searchParams.Groups;

            if (groupNames.Count == 0)
            {
                detailsGroup.AddRange(detailData);
            }
            else
            {
                var searchedGroups = _adManager.FindGroups(groupNames);
                foreach (var group in searchedGroups)
                {
                    // The predicate does not use the loop's group, so each found group adds the
                    // same filtered set again. If none of the named groups is found, nothing is
                    // added and the result is empty.
                    detailsGroup.AddRange(detailData.Where(detail => EvaluateFilter(detail.TheRule.Filter, searchParams)));
                }
            }

            // Users will never search for something that would match nothing, so that never needs to be considered

            // now users may search users, which may not be in groups, so we have to reduce the search space as long as entries to be considered have no filters...
            var detailsUser = new List<ApplicationReportDetail>();
            var userNames = searchParams.Users;

            if (userNames.Count == 0)
            {
                detailsUser.AddRange(detailData);
            }
            else
            {
                var searchedUsers = _adManager.FindUsers(userNames);
                // A user search that finds nobody still keeps the rules without a filter, since
                // those apply no matter who searches.
                if (searchedUsers.Count == 0)
                {
                    detailsUser.AddRange(detailData.Where(detail => string.IsNullOrEmpty(detail.Filter))); // if there is no filter, this search should apply regardless
                }
                else
                {
                    foreach (var user in searchedUsers)
                    {
                        detailsUser.AddRange(detailData.Where(detail => detail.Users.Contains(user) || string.IsNullOrEmpty(detail.Filter))); // if there is no filter, this search should apply regardless
                    }
                }
            }

            var detailsConfig = new List<ApplicationReportDetail>();
            var configurationNames = searchParams.Configs;

            if (configurationNames.Count == 0)
            {
                detailsConfig.AddRange(detailData);
            }
            else
            {
                foreach (var configuration in configurationNames)
                {
                    detailsConfig.AddRange(detailData.Where(detail => detail.Configuration.StartsWith(configuration, StringComparison.InvariantCultureIgnoreCase)));
                }
            }

            var matchingDetails = details;

            // Intersect compares by the detail's own equality. The details all come from the same
            // cached list, so each is matched against itself.
            matchingDetails = matchingDetails.Intersect(detailsGroup).ToList();
            matchingDetails = matchingDetails.Intersect(detailsUser).ToList();
            matchingDetails = matchingDetails.Intersect(detailsConfig).ToList();
            matchingDetails = matchingDetails.Distinct().OrderBy(x => x.Rule).ThenBy(x => x.RuleType).ThenBy(x => x.UserCount).ToList();


            // pick the summaries
            var summaries = new List<ApplicationReportSummary>();
            foreach (var detail in matchingDetails)
            {
                // A summary is kept when it holds any surviving detail. It still shows all its
                // users and details, not only the ones that matched.
                summaries.AddRange(summaryData.Where(summary => summary.Details.Contains(detail)));
            }
            summaries = summaries.Distinct().OrderBy(x => x.Rule).ThenBy(x => x.RuleType).ThenBy(x => x.UserCount).ToList();


            var r = new ApplicationReport
            {
                //
                // Summary of report for each rule, details of each group that is part of that rule
                //
                Summary = summaries,
                Detail = matchingDetails
            };

            _logManager.Info($"{nameof(ARManager)}.{nameof(BuildReport)} elapsed:{sw.Elapsed} details:{r.Detail.Count} summaries:{r.Summary.Count}");
            return r;
        }

        public bool EvaluateFilter(Filter filter, ApplicationReportSearchParams searchParams)
        {
            // With no filter or no filter rules, the rule applies to everyone, so it matches any
            // search.
            if (filter == null || filter.FilterRules == null || filter.FilterRules.Count == 0)
            {
                return true;
            }

            bool? result = null;
            foreach (var filterRule in filter.FilterRules)
            {
                var res = this.EvaluateFilterRule(filterRule, searchParams);
                // The first result seeds the total, then it is combined again under the aggregate.
                // For And or Or that leaves it unchanged, so only later rules change the outcome.
                // If the aggregate is neither, the result is the first rule's alone.
                if (result == null)
                    result = res;

                if (filter.Aggregate == FilterAggregateType.Or)
                    result = result | res;

                if (filter.Aggregate == FilterAggregateType.And)
                    result = result & res;
            }

            return result ?? false;
        }

        private bool EvaluateFilterRule(FilterRule filterRule, ApplicationReportSearchParams searchParams)
        {
            if (filterRule == null)
                return true;

            switch (filterRule.Condition)
            {
                case FilterRuleConditionType.GroupMembership:
                    var searchedGroup = _adManager.FindGroup(filterRule.Value);
                    if (searchedGroup == null)
                        return false;

                    // This checks the single Group field, but the membership test uses the Groups
                    // list. If Group is empty, every group condition matches.
                    if (string.IsNullOrEmpty(searchParams.Group))
                        return true;

                    // does the single searchedGroup belong to the searched group list?
                    var searchedGroups = _adManager.FindGroups(searchParams.Groups);
                    switch (filterRule.Match)
                    {
                        case FilterRuleMatchType.Is:
                            if (_adManager.IsMememberOfGroup(searchedGroups, searchedGroup))
                                return true;
                            break;
                        case FilterRuleMatchType.IsNot:
                            if (!_adManager.IsMememberOfGroup(searchedGroups, searchedGroup))
                                return true;
                            break;
                        default:
                            return false;
                    }
                    break;
                case FilterRuleConditionType.Username:
                    if (string.IsNullOrEmpty(searchParams.User))
                    {
                        return true;
                    }

                    switch (filterRule.Match)
                    {
                        case FilterRuleMatchType.Is:
                            // The stored value has to start with the searched text, so searching
                            // "jo" matches a rule for "john".
                            if (filterRule.Value.StartsWith(searchParams.User, StringComparison.InvariantCultureIgnoreCase))
                                return true;
                            break;
                        case FilterRuleMatchType.IsNot:
                            if (!filterRule.Value.StartsWith(searchParams.User, StringComparison.InvariantCultureIgnoreCase))
                                return true;
                            break;
                        default:
                            return false;
                    }
                    break;
                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Only group-membership conditions on the given side count. Group names that are not found
        /// are skipped and duplicates are removed. A rule with no filter gives null, which the
        /// caller turns into an empty list.
        /// </summary>
        private List<Group> GetGroups(Rule rule, FilterRuleMatchType filterRuleMatchType) =>
            rule.Filter?.FilterRules?
                .Where(filterRule => filterRule.Condition == FilterRuleConditionType.GroupMembership)
                .Where(filterRule => filterRule.Match == filterRuleMatchType)
                .Select(filterRule => _adManager.FindGroup(filterRule.Value))
                .Where(group => group != null)
                .Distinct()
                .ToList();
    }
}
