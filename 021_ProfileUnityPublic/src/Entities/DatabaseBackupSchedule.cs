/*
 * Describes a scheduled database backup with Task Scheduler triggers and actions, a time, a root
 * folder and cloud credentials. TriggersString and ActionsString build comma-joined text from each
 * element's ToString. SameAs compares two schedules field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32.TaskScheduler;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class DatabaseBackupSchedule : IDatabaseBackupSchedule, ISameAs<DatabaseBackupSchedule>
{
    public string Name { get; set; }
    public string Description { get; set; }
    public IList<Trigger> Triggers { get; set; }
    public string TriggersString => string.Join(",", Triggers.Select(x => x.ToString()));
    public DateTime Time { get; set; }
    public ActionCollection Actions { get; set; }
    public string ActionsString => string.Join(",", Actions.Select(x => x.ToString()));
    public string RootFolder { get; set; }
    #region Additional Properties

    public string CloudUsername { get; set; }
    public string CloudPassword { get; set; }
    public string CloudCredentialId { get; set; }

    public bool SameAs(DatabaseBackupSchedule o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        // Triggers and Actions match only when both schedules hold the very same instance, not
        // merely equal contents. Only the other schedule's cloud values pass through
        // Decrypt(true), and when that returns null the raw value is compared instead, so this
        // instance's values are compared as they stand.
        return Name == o.Name
               && Description == o.Description
               &&
               ReferenceEquals(Triggers, o.Triggers)
               && Time == o.Time
               &&
               ReferenceEquals(Actions, o.Actions)
               && RootFolder == o.RootFolder
               && CloudUsername == (o.CloudUsername.Decrypt(true) ?? o.CloudUsername)
               && CloudPassword == (o.CloudPassword.Decrypt(true) ?? o.CloudPassword)
               && CloudCredentialId == (o.CloudCredentialId.Decrypt(true) ?? o.CloudCredentialId);
    }

    #endregion
}
