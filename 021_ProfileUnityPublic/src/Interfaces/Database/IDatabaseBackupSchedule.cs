/*
 * Backup schedule built on Task Scheduler Trigger and ActionCollection types. It has read-only
 * string forms of its triggers and actions, a RootFolder, a cloud credential id, and an ISameAs
 * comparison.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Object;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Database
{
    public interface IDatabaseBackupSchedule : ISameAs<DatabaseBackupSchedule>
    {
        string Name { get; set; }
        string Description { get; set; }
        IList<Trigger> Triggers { get; set; }

        string TriggersString { get; }

        DateTime Time { get; set; }

        ActionCollection Actions { get; set; }

        string ActionsString { get; }

        string RootFolder { get; set; }

        string CloudCredentialId { get; set; }
    }
}
