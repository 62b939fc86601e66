/*
 * Contract for group and user data reloaded from Config lists, with lookups by string, a text form
 * of included and excluded groups under an optional And/Or, and membership tests for one group or
 * for several.
 */
using System.Collections.Generic;

namespace ProfileUnity.Web.Modules.Main.Api.Server.Report.Application
{
    public interface IAdManager
    {
        void ReloadCache(IReadOnlyList<Config> configs, bool loadDebugData);
        IReadOnlyList<Group> GroupData { get; }
        IReadOnlyList<User> UserData { get; }
        Group FindGroup(string x);
        List<Group> FindGroups(List<string> xs);
        List<User> FindUsers(List<string> xs);
        string GroupsToString(List<Group> isGroup, List<Group> isNotGroup, FilterAggregateType? aggregateType);
        bool IsMememberOfGroup(Group x, Group y);
        bool IsMememberOfGroup(List<Group> xs, Group y);
    }
}
