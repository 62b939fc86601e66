/*
 * Declares the filter and rule enums and the manager, cache and lookup contracts for application
 * reports; the file holds signatures only, with no behaviour.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using ProfileUnity.AspNet.Controllers.Api.Server.Report.Application;
using ProfileUnity.Sdk;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Report.Application {
    public enum FilterAggregateType { And, Or };
    /// <summary>
    /// Na is pinned at -1 so the real values still count from zero: Is is 0 and IsNot is 1.
    /// </summary>
    public enum FilterRuleMatchType { Na = -1, Is, IsNot };
    /// <summary>
    /// After Na, GroupMembership is 0, PrimaryGroup 1 and Username 2, while MachineGroupMembership
    /// is set explicitly to 35.
    /// </summary>
    public enum FilterRuleConditionType { Na = -1, GroupMembership, PrimaryGroup, Username, MachineGroupMembership = 35}
    /// <summary>
    /// Values count from zero in order, from FlexApp at 0 to FlexAppOne at 4.
    /// </summary>
    public enum RuleType { FlexApp, Shortcut, Msix, AppV, FlexAppOne }

    public interface IARManager
    {
        ApplicationReport BuildReport(ApplicationReportSearchParams searchParams);
        void Restart();
    }

    public interface IARCache
    {
        ApplicationReport GetReport(string id);
        void AddReport(ApplicationReport report);
    }

    public interface IAdManager
    {
        void ReloadCache(IReadOnlyList<Config> configs, bool loadDebugData);
        IReadOnlyList<Group> GroupData { get; }
        IReadOnlyList<User> UserData { get; }
        string GroupsToString(List<Group> isGroup, List<Group> isNotGroup, FilterAggregateType? aggregateType);
        List<Group> FindGroups(List<string> xs);
        List<User> FindUsers(List<string> xs);
        Group FindGroup(string x);
        bool IsMememberOfGroup(Group x, Group y);
        bool IsMememberOfGroup(List<Group> xs, Group y);
    }

    public interface IConfigManager
    {
        IReadOnlyList<Config> Data { get; }
        void ReloadCache(bool loadDebugData);
    }
}
