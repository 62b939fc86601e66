/*
 * Immutable event data for an action on a named configuration: who acted, by name and by id, and
 * which audit entry type describes the action.
 */
using ProfileUnity.Public.Enums;
using System;

namespace ProfileUnity.Public.EventArgs
{
    public class ConfigManagementArgs : System.EventArgs
    {
        public ConfigManagementArgs(string username, string configname, string userid, AuditEntryType actionType)
        {
            UserName = username;
            ConfigName = configname;
            UserId = userid;
            ActionType = actionType;
        }

        public string UserName { get; }
        public string ConfigName { get; }
        public string UserId { get; }
        public AuditEntryType ActionType { get; }
    }
}
