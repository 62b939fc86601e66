/*
 * Builds the application report data. For every rule in every configuration, it resolves the
 * filter's group-membership rules to directory groups and works out which users the rule reaches.
 * It then merges these details into summaries by rule, description and type. ReloadAllCaches
 * refreshes the config cache, then the directory cache from the config data, then this report
 * data, in that order because each step reads the previous one's output. The finished lists are
 * static snapshots swapped under DataLock. BuildReport filters a snapshot by the search criteria,
 * reloading first when caching is off or no reload has yet finished.
 */
using Microsoft.AspNetCore.Http;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application
{
    public class ARManager : IARManager
    {
        private const bool LoadDebugData = false;

        //--- Managers
        #region Managers
        private readonly ILogManager _logManager;
        private readonly IConfigManager _configManager;
        private readonly IAdManager _adManager;
        #endregion

        //--- ApplicationReport Data
        #region ApplicationReport Data
        private static readonly object DataLock = new object();
        /// <summary>
        /// Serializes Restart so that checking for the refresh timer and creating or cancelling it
        /// happen as one step.
        /// </summary>
        private static readonly object RestartLock = new object();
        /// <summary>
        /// Makes full reloads run one at a time. A second caller blocks until the first finishes
        /// rather than skipping.
        /// </summary>
        private static readonly object ReloadCacheLock = new object();
        /// <summary>
        /// TimerLock guards TimerRunning, which lets a timer tick return at once while an earlier
        /// tick's reload is still in progress.
        /// </summary>
        private static readonly object TimerLock = new object();
        private static bool TimerRunning = false;
        /// <summary>
        /// Set only after a reload finishes without throwing, and never set back to false here.
        /// BuildReport reloads synchronously while it is false.
        /// </summary>
        private static bool ReloadCacheCompleted = false;

        //--- ActiveDirectoryRefreshTimer
        private readonly double ActiveDirectoryRefreshTimerIntervalMs = 8.64E+7;
        /// <summary>
        /// Static, so one refresh timer exists per process; its interval of 8.64E+7 ms is 24 hours.
        /// </summary>
        private static Timer ActiveDirectoryRefreshTimer = null;

        /// <summary>
        /// Both snapshot lists are replaced as whole lists under DataLock by ReloadARCache. A
        /// reader holding an older list keeps that list.
        /// </summary>
        private static List<ApplicationReportDetail> _detailData = new List<ApplicationReportDetail>();
        private static List<ApplicationReportSummary> _summaryData = new List<ApplicationReportSummary>();
        private readonly IConfigurationSavedListener _configurationSavedListener;
        private readonly IReportSettings _reportSettings;
        #endregion


        //--- Constructors
        #region Constructors
        public ARManager(
            ILogManager logManager,
            IConfigManager configManager,
            IAdManager adManager,
            IConfigurationSavedListener configurationSavedListener,
            IProuSettingsDatabase prouSettingsDatabase
            )
        {
            _logManager = logManager;
            _configManager = configManager;
            _adManager = adManager;
            _configurationSavedListener = configurationSavedListener;
            // Each constructed instance subscribes, so every instance reloads on a configuration
            // save.
            _configurationSavedListener.ConfigurationSaved += (sender, e) => ConfigurationSavedListener_ConfigurationSaved(sender, e);
            _reportSettings = prouSettingsDatabase.Report;
            //--- Start the process
            Restart();
        }

        /// <summary>
        /// Starts or stops periodic refreshing according to EnableApplicationReportCaching. With
        /// caching on and no timer yet, it starts a background full reload and the 24-hour timer; a
        /// second call then does nothing. With caching off it stops the timer and leaves the last
        /// published snapshot in place.
        /// </summary>
        public void Restart()
        {
            lock (RestartLock)
            {
                _logManager.Info($"{nameof(ARManager)}.{nameof(Restart)} EnableApplicationReportCaching: {_reportSettings.EnableApplicationReportCaching}");
                if (_reportSettings.EnableApplicationReportCaching)
                {
                    if (ActiveDirectoryRefreshTimer == null)
                    {
                        // Fire-and-forget, so Restart returns before the data is loaded. A
                        // BuildReport arriving meanwhile sees ReloadCacheCompleted still false,
                        // reloads itself and waits on ReloadCacheLock.
                        ReloadAllCachesAsync(true, true, true);
                        //--- Set up periodic refresh timer
                        InitializeActiveDirectoryRefreshTimer(ref ActiveDirectoryRefreshTimer, ActiveDirectoryRefreshTimerIntervalMs);
                    }
                }
                else
                {
                    // Clearing the static field lets a later Restart with caching enabled create
                    // the timer again.
                    if (ActiveDirectoryRefreshTimer != null)
                        CancelActiveDirectoryRefreshTimer(ref ActiveDirectoryRefreshTimer);
                }
            }
        }

        #endregion

        //--- Properties
        #region Properties
        protected IReadOnlyList<ApplicationReportSummary> SummaryData
        {
            get
            {
                // The lock covers only reading the reference. The list returned is never changed
                // afterwards, because ReloadARCache publishes new lists instead of editing this
                // one.
                lock (DataLock)
                {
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
        #endregion

        //--- Event Handlers
        #region Event Handlers
        private void ConfigurationSavedListener_ConfigurationSaved(object sender, ConfigurationSavedEventArgs e)
        {
            // With caching off nothing is reloaded here, since BuildReport reloads on every
            // request in that mode.
            if (_reportSettings.EnableApplicationReportCaching)
            {
                _logManager.Info($"{nameof(ARManager)}.{nameof(ConfigurationSavedListener_ConfigurationSaved)}");
                ReloadAllCachesAsync(true, true, true);
            }
        }
        #endregion

        //--- Timers
        #region Timers
        private void InitializeActiveDirectoryRefreshTimer(ref System.Timers.Timer timer, double interval)
        {
            // Detaches the handler from any earlier timer so it no longer triggers reloads before
            // the field is replaced.
            if (timer != null)
                timer.Elapsed -= ActiveDirectoryRefreshTimer_Elapsed;
            timer = new Timer();
            timer.Interval = interval;
            timer.Elapsed += ActiveDirectoryRefreshTimer_Elapsed;
            timer.Enabled = true;
        }
        private void CancelActiveDirectoryRefreshTimer(ref System.Timers.Timer timer)
        {
            // Because the timer is passed by ref, nulling it clears the static field itself.
            if (timer == null) return;
            timer.Enabled = false;
            timer.Elapsed -= ActiveDirectoryRefreshTimer_Elapsed;
            timer = null;
        }

        /// <summary>
        /// Elapsed is raised on a pool thread, so ticks can overlap. The TimerLock check makes a
        /// tick return immediately when the previous one's reload has not finished.
        /// </summary>
        private void ActiveDirectoryRefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed BL");
            lock (TimerLock)
            {
                _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed IL");
                if (TimerRunning)
                {
                    return;
                }
                TimerRunning = true;
            }
            _logManager.Debug("** ActiveDirectoryRefreshTimer_Elapsed OL");
            Task.Run(() =>
            {
                try
                {
                    _logManager.Info($"{nameof(ARManager)}.{nameof(ActiveDirectoryRefreshTimer_Elapsed)}");
                    // reloadConfig is false, so the configuration cache is not reloaded. The
                    // directory cache and the report details are rebuilt from the configuration
                    // data already loaded.
                    ReloadAllCaches(false);
                }
                catch (Exception exception)
                {
                    _logManager.Error($"{nameof(ARManager)}.{nameof(ActiveDirectoryRefreshTimer_Elapsed)} error {exception.GetType().Name} {exception.Message} {exception.StackTrace}");
                }
                finally
                {
                    // Cleared in finally so the next tick can run even after a reload failure.
                    TimerRunning = false;
                }
            });
        }
        #endregion

        //--- Public Methods
        #region Public Methods
        private void ReloadAllCachesAsync(bool reloadConfig = true, bool reloadAd = true, bool reloadReportDetails = true, bool loadDebugData = false)
        {
            // Runs the reload on the thread pool and logs any exception, since callers never await
            // it.
            Task.Run(() =>
            {
                try
                {
                    _logManager.Info("ReloadAllCachesAsync calling ReloadAllCaches");
                    ReloadAllCaches(reloadConfig, reloadAd, reloadReportDetails, loadDebugData);
                }
                catch (Exception exception)
                {
                    _logManager.Error($"{nameof(ARManager)}.{nameof(ReloadAllCachesAsync)} error {exception.GetType().Name} {exception.Message} {exception.StackTrace}");
                }
            });
        }

        /// <summary>
        /// Runs the requested steps in dependency order under ReloadCacheLock. Any exception is
        /// caught and logged, so callers never see a failure; steps that completed before it keep
        /// their results, and ReloadCacheCompleted is left unchanged.
        /// </summary>
        private void ReloadAllCaches(bool reloadConfig = true, bool reloadAd = true, bool reloadReportDetails = true, bool loadDebugData = false)
        {
            _logManager.Debug("** ReloadAllCaches BL");
            lock (ReloadCacheLock)
            {
                _logManager.Debug("** ReloadAllCaches IL");
                try
                {
                    var sw = new Stopwatch();
                    sw.Start();
                    if (reloadConfig)
                    {
                        _configManager.ReloadCache(loadDebugData);
                    }
                    if (reloadAd)
                    {
                        _adManager.ReloadCache(_configManager.Data, loadDebugData);
                    }
                    if (reloadReportDetails)
                    {
                        ReloadARCache();
                    }
                    // Reached only when every requested step succeeded, including calls with
                    // reloadReportDetails false.
                    ReloadCacheCompleted = true;
                    _logManager.Info($"{nameof(ARManager)}.{nameof(ReloadAllCaches)} elapsed:{sw.Elapsed}");
                }
                catch (Exception exception)
                {
                    _logManager.Error($"{nameof(ARManager)}.{nameof(ReloadAllCaches)} error {exception.GetType().Name} {exception.Message} {exception.StackTrace}");
                }
                finally
                {
                    _logManager.Debug("** ReloadAllCaches Fin");
                }
            }
            _logManager.Debug("** ReloadAllCaches OL");
        }

        /// <summary>
        /// Builds fresh detail and summary lists entirely in locals and publishes both together
        /// under DataLock at the end, so readers never see a half-built list. It takes no
        /// ReloadCacheLock itself; ReloadAllCaches provides that when it is the caller.
        /// </summary>
        public void ReloadARCache()
        {
            var sw = new Stopwatch();
            sw.Start();
            //--- Load the data
            var configData = _configManager.Data;
            var groupData = _adManager.GroupData;
            var userData = _adManager.UserData;

            var detailData = new List<ApplicationReportDetail>();
            var summaryData = new List<ApplicationReportSummary>();
            foreach (var config in configData)
            {
                foreach (var rule in config.Rules)
                {
                    // GetGroups returns null when the rule has no filter. Both lists are made
                    // empty so the Count checks below need no null handling.
                    var isGroups = GetGroups(rule, FilterRuleMatchType.Is);
                    if (isGroups == null)
                        isGroups = new List<Group>();
                    var isNotGroups = GetGroups(rule, FilterRuleMatchType.IsNot);
                    if (isNotGroups == null)
                        isNotGroups = new List<Group>();
                    // Every reload gives each detail a new Guid, so detail Ids do not stay the
                    // same across reloads.
                    var detail = new ApplicationReportDetail()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Rule = rule.Name,
                        Description = rule.Description,
                        RuleType = rule.Type.ToString(),
                        Group = _adManager.GroupsToString(isGroups, isNotGroups, rule.Filter == null ? null : rule.Filter.Aggregate),
                        Filter = (rule.Filter == null ? null : rule.Filter.Name),
                        Configuration = config.Name,
                        //--- Save a couple of unnecessary computing properties for optimization
                        TheFilter = rule.Filter,
                        IsGroups = isGroups,
                        IsNotGroups = isNotGroups,
                        TheRule = rule
                    };
                    detailData.Add(detail);
                }
            }

            //--- Calculate the users for each detail
            foreach (var detail in detailData)
            {
                var users = new List<User>();
                // Users are computed only for rules with a named filter that resolved at least one
                // Is or IsNot group; other details keep an empty list. If Aggregate is neither And
                // nor Or, the list also stays empty.
                if (detail.Filter != null && (detail.IsGroups.Count > 0 || detail.IsNotGroups.Count > 0))
                {
                    //--- GroupMembership
                    if (detail.TheFilter.Aggregate == FilterAggregateType.And)
                    {
                        // With no Is groups, the And case starts from every directory user and
                        // subtracts only. For users {a,b,c} and an IsNot group {b}, the result is
                        // {a,c}.
                        if (detail.IsGroups.Count == 0)
                            users.AddRange(userData);
                        foreach (var isGroup in detail.IsGroups)
                        {
                            // The first Is group seeds the set and later groups intersect with it.
                            // An empty intersection stays empty.
                            if (isGroup == detail.IsGroups[0]) users.AddRange(isGroup.AllUsers);
                            else
                            {
                                //--- AND'ed
                                users = users.Intersect(isGroup.AllUsers).ToList();
                            }
                        }
                        //--- Remove the users that ARE members of the IsNot groups
                        foreach (var isNotGroup in detail.IsNotGroups)
                        {
                            // Removes every user found in this IsNot group's AllUsers, so the
                            // remaining users belong to no IsNot group.
                            users.RemoveAll(x => isNotGroup.AllUsers.Contains(x));
                        }
                    }
                    else if (detail.TheFilter.Aggregate == FilterAggregateType.Or)
                    {
                        //--- OR'ed
                        if (detail.IsNotGroups.Count > 0)
                            users.AddRange(userData);
                        //--- Remove the users that ARE members of the IsNot groups
                        foreach (var isNotGroup in detail.IsNotGroups)
                        {
                            // In the Or case the IsNot removal only matters when there are IsNot
                            // groups, since the list starts empty otherwise. With no IsNot groups,
                            // the result is simply the union of the Is groups.
                            users.RemoveAll(x => isNotGroup.AllUsers.Contains(x));
                        }
                        // Is members are added after the removal, so a user in both an Is and an
                        // IsNot group is kept. For users {a,b,c}, IsNot {a} and Is {a}, the steps
                        // give {b,c}, then {b,c,a}.
                        foreach (var isGroup in detail.IsGroups)
                        {
                            users.AddRange(isGroup.AllUsers);
                        }
                    }
                }

                //--- Remove the duplicates
                users = users.Distinct().ToList();

                //--- Set the user list (and count) for this detail
                detail.Users = users;
                var userCount = users.Count();
                // Details without a filter never get users above, so their count is always blank.
                // Filtered details always show a number, even "0".
                detail.UserCount = (detail.Filter == null && userCount == 0 ? "" : userCount.ToString() );
            }

            //--- Determine the distinct detail list
            foreach (var detail in detailData)
            {
                // Details sharing Rule, Description and RuleType, for example the same rule in two
                // configurations, merge into one summary. The search is linear over the summaries
                // built so far.
                ApplicationReportSummary summary = summaryData.FirstOrDefault(x => x.Rule == detail.Rule && x.Description == detail.Description && x.RuleType == detail.RuleType);
                if (summary == null)
                {
                    //--- We don't already have this summary so create a new one
                    summaryData.Add(new ApplicationReportSummary()
                    {
                        Id = Guid.NewGuid().ToString(),
                        Rule = detail.Rule,
                        Description = detail.Description,
                        RuleType = detail.RuleType,
                        UserCount = detail.UserCount,
                        Users = new List<User>(detail.Users),
                        Details = new List<ApplicationReportDetail>() { detail } 
                    });
                    continue;
                }
                //--- The summary already exists so just update it with the users and detail
                summary.Users.AddRange(detail.Users);
                // A user can be added once for each merged detail; the next loop removes the
                // duplicates.
                summary.Details.Add(detail);
            }

            //--- Calculate the number of distinct users and set the userCounts
            foreach (var summary in summaryData)
            {
                summary.Users = summary.Users?.Distinct().ToList();
                var userCount = summary.Users?.Count() ?? 0;
                var numNonFilterDetails = summary.Details.Count(x => x.Filter == null);
                // The count is blank only when at least one merged detail has no filter and there
                // are no distinct users. With one unfiltered detail and one filtered detail
                // holding 3 users, it shows "3". UserCount is a string, so the sorts below put ""
                // first and compare digits as text, placing "10" before "9".
                summary.UserCount = (numNonFilterDetails > 0 && userCount == 0 ? "" : userCount.ToString());
            }

            //--- Sort the user details by rule, ruleType and userCount (blank at top)
            detailData = detailData
                        .OrderBy(x => x.Rule)
                        .ThenBy(x => x.RuleType)
                        .ThenBy(x => x.UserCount)
                        .ToList();
            //--- Sort the summaries by rule, ruleType and userCount (blank at top)
            summaryData = summaryData
                        .OrderBy(x => x.Rule)
                        .ThenBy(x => x.RuleType)
                        .ThenBy(x => x.UserCount)
                        .ToList();

            var elapsed = sw.Elapsed;
            _logManager.Info($"{nameof(ARManager)}.{nameof(ReloadARCache)} elapsed:{elapsed} details:{detailData.Count} summaries:{summaryData.Count}");

            _logManager.Debug("** ReloadARCache BL");
            // Both references are swapped in one locked step, so the two lists are published
            // together.
            lock (DataLock)
            {
                _logManager.Debug("** ReloadARCache IL");
                _detailData = detailData;
                _summaryData = summaryData;
            }
            _logManager.Debug("** ReloadARCache OL");
        }

        /// <summary>
        /// For each criterion it collects the matching details, or all details when that criterion
        /// is empty. It keeps only the details found by all four, then returns every summary that
        /// contains one of them.
        /// </summary>
        public ApplicationReport BuildReport(ApplicationReportSearchParams searchParams)
        {
            var sw = new Stopwatch();
            sw.Start();
            // When caching is off, or no reload has yet completed, a full reload runs
            // synchronously on the request thread. If another reload holds ReloadCacheLock, the
            // request waits for it.
            if (!_reportSettings.EnableApplicationReportCaching || !ReloadCacheCompleted)
            {
                //--- Reload from the source data again
                ReloadAllCaches(true, true, true);
            }

            //--- Load the data
            var summaryData = SummaryData;
            // The rest of the method works only on these two local references, not on the
            // properties.
            var detailData = DetailData;

            /* Since this is Rule-based we must match the rule by name, group, username, config and then filter them that way instead */
            var foundDetails = new List<ApplicationReportDetail>();
            var appSearches = searchParams.Applications;
            // Application names match by case-insensitive prefix of the rule name, so "Off"
            // matches "Office". A detail matched by two prefixes is added twice, and the later
            // Intersect and Distinct collapse the copies.
            if (appSearches.Count == 0)
            {
                foundDetails.AddRange(detailData);
            }
            else
            {
                foreach (var application in appSearches)
                {
                    foundDetails.AddRange(detailData.Where(detail => detail.TheRule.Name.StartsWith(application, StringComparison.InvariantCultureIgnoreCase)));
                }
            }

            //--- Group
            var groupResults = new List<ApplicationReportDetail>();
            var groupsSearches = searchParams.Groups;
            if (groupsSearches.Count == 0)
            {
                groupResults.AddRange(detailData);
            }
            else
            {
                // Each found group adds the details whose rule filter passes EvaluateFilter for
                // these search parameters. If FindGroups returns nothing, groupResults stays
                // empty, and so does the final result.
                var targetGroups = _adManager.FindGroups(groupsSearches);
                foreach (var group in targetGroups)
                {
                    //--- Excludes GroupMembership filters because we need == ruleHit on the GroupMembership
                    groupResults.AddRange(detailData.Where(detail => EvaluateFilter(detail.TheRule.Filter, searchParams)));
                }
            }
            //--- Username
            //--- For UserFilters, since we are not searching by user, we must return the non-userFilters too
            var userResults = new List<ApplicationReportDetail>();
            var userSearches = searchParams.Users;
            if (userSearches.Count == 0)
            {
                userResults.AddRange(detailData);
            }
            else
            {
                var targetUsers = _adManager.FindUsers(userSearches);
                // When no directory user matches, only details without a filter remain eligible.
                if (targetUsers.Count == 0)
                {
                    //--- We cant find the user in AD (perhaps they are from a different domain)
                    //--- Add the details that dont have filters
                    userResults.AddRange(detailData.Where(detail => string.IsNullOrEmpty(detail.Filter)));
                }
                else
                {
                    foreach (var user in targetUsers)
                    {
                        // A detail qualifies when its precomputed user list holds this user or it
                        // has no filter at all.
                        userResults.AddRange(detailData.Where(detail => detail.Users.Contains(user) || string.IsNullOrEmpty(detail.Filter)));
                    }
                }
            }
            //--- Config
            var configResults = new List<ApplicationReportDetail>();
            var configSearches = searchParams.Configs;
            if (configSearches.Count == 0)
            {
                configResults.AddRange(detailData);
            }
            else
            {
                foreach (var configuration in configSearches)
                {
                    // Configurations also match by case-insensitive prefix of the configuration
                    // name.
                    configResults.AddRange(detailData.Where(detail => detail.Configuration.StartsWith(configuration, StringComparison.InvariantCultureIgnoreCase)));
                }
            }

            //--- Common our results
            var commonResults = new List<ApplicationReportDetail>();
            // Starting from the application matches, each Intersect keeps only details present in
            // every criterion's list. Criteria left empty listed all details, so they remove
            // nothing.
            commonResults = foundDetails;

            //--- Group
            commonResults = commonResults.Intersect(groupResults).ToList();
            //--- User is optional
            commonResults = commonResults.Intersect(userResults).ToList();
            //--- Config is optional
            commonResults = commonResults.Intersect(configResults).ToList();
            commonResults = commonResults.Distinct()
                .OrderBy(x => x.Rule)
                .ThenBy(x => x.RuleType)
                .ThenBy(x => x.UserCount)
                .ToList();

            //--- Filter our summaries
            var summaryResults = new List<ApplicationReportSummary>();
            // A summary is returned whole, with all of its details, as soon as any one of its
            // details survived the filtering.
            foreach (var detail in commonResults)
            {
                //--- We need to return ALL summaries
                summaryResults.AddRange(summaryData.Where(summary => summary.Details.Contains(detail)));
            }
            summaryResults = summaryResults.Distinct()
                .OrderBy(x => x.Rule)
                .ThenBy(x => x.RuleType)
                .ThenBy(x => x.UserCount)
                .ToList();

            //--- Output
            var output = new ApplicationReport()
            {
                Summary = summaryResults,
                Detail = commonResults
            };

            var elapsed = sw.Elapsed;
            _logManager.Info($"{nameof(ARManager)}.{nameof(BuildReport)} elapsed:{elapsed} details:{output.Detail.Count} summaries:{output.Summary.Count}");
            return output;
        }

        /// <summary>
        /// A missing filter, or one without rules, passes. Otherwise the first rule's result seeds
        /// ruleHit, and each result, the first included, is combined by OR or AND. With And and
        /// results true, false, the value goes true, then true &amp; false, ending false. For any
        /// other Aggregate the result is the first rule's result.
        /// </summary>
        public bool EvaluateFilter(Filter filter, ApplicationReportSearchParams searchParams)
        {
            if (filter == null) return true;//--- Return true since there were no filters to evaluate (we shouldnt get here if this is the end result)

            if (filter.FilterRules == null || filter.FilterRules.Count == 0) return true;//--- Same as above, there were no FilterRules to evaluate

            //--- Check the FilterRules for match
            bool? ruleHit = null;
            foreach (var filterRule in filter.FilterRules)
            {
                var res = EvaluateFilterRule(filterRule, searchParams);
                ruleHit ??= res;

                if (filter.Aggregate == FilterAggregateType.Or)
                    ruleHit = ruleHit | res;
                else if (filter.Aggregate == FilterAggregateType.And)
                    ruleHit = ruleHit & res;
            }

            return ruleHit == true;
        }

        /// <summary>
        /// Evaluates one filter rule against the search parameters. A GroupMembership rule fails
        /// when its group cannot be found, and passes when no Group was searched. Otherwise Is
        /// passes when IsMememberOfGroup reports membership for the searched groups, and IsNot when
        /// it does not. Conditions and match types not listed here fail.
        /// </summary>
        private bool EvaluateFilterRule(FilterRule filterRule, ApplicationReportSearchParams searchParams)
        {
            if (filterRule == null) return true;//--- Return true since there were no filterRule to evaluate (we shouldnt get here if this is the end result)

            switch (filterRule.Condition)
            {
                case FilterRuleConditionType.GroupMembership:
                    var adGroup = _adManager.FindGroup(filterRule.Value);
                    if (adGroup == null) return false;//--- Couldnt find the group in AD but we had one specified in the FilterRule
                    // This checks the raw Group string, while the line below resolves the
                    // comma-split Groups list.
                    if (string.IsNullOrEmpty(searchParams.Group)) return true;//--- No filter group was specified to check for a match, so count this as described
                    var searchGroups = _adManager.FindGroups(searchParams.Groups);
                    switch (filterRule.Match)
                    {
                        case FilterRuleMatchType.Is:
                            if (_adManager.IsMememberOfGroup(searchGroups, adGroup)) return true;
                            break;
                        case FilterRuleMatchType.IsNot:
                            if (!_adManager.IsMememberOfGroup(searchGroups, adGroup)) return true;
                            break;
                        default:
                            return false;
                    }
                    break;
                case FilterRuleConditionType.Username:
                    // The whole User string is used here, not the comma-split Users list.
                    if (string.IsNullOrEmpty(searchParams.User)) return true;//--- No filter user was specified to check for a match, so assume true
                    switch (filterRule.Match)
                    {
                        case FilterRuleMatchType.Is:
                            // The rule's value must start with the searched text, not the reverse.
                            // For rule value "admin01", a search of "adm" passes Is and fails
                            // IsNot.
                            if (filterRule.Value.StartsWith(searchParams.User, StringComparison.InvariantCultureIgnoreCase)) return true;
                            break;
                        case FilterRuleMatchType.IsNot:
                            if (!filterRule.Value.StartsWith(searchParams.User, StringComparison.InvariantCultureIgnoreCase)) return true;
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
        /// Returns null when the rule has no filter. Otherwise it returns the distinct directory
        /// groups named by GroupMembership rules with the given match type, dropping any name
        /// FindGroup cannot resolve.
        /// </summary>
        private List<Group> GetGroups(Rule rule, FilterRuleMatchType filterRuleMatchType)
        {
            //--- Returns null if no filter should be performed for group membership
            var filter = rule.Filter;
            if (filter == null) return null;

            //--- Get the Group from the GroupMembership
            var isGroups = filter.FilterRules.Where(
                                        filterRule => filterRule.Condition == FilterRuleConditionType.GroupMembership)
                                    .Where(filterRule => filterRule.Match == filterRuleMatchType)
                                    .Select(filterRule => _adManager.FindGroup(filterRule.Value))
                                    .Where(group => group != null)
                                    .Distinct()
                                    .ToList();
            return isGroups;
        }
        #endregion
    }

}
