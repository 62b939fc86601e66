/*
 * Saving for one settings section: Save takes a key name, which defaults to local and global
 * settings, plus an optional custom name, and the section raises SaveRequested and Saved events.
 */
using ProfileUnity.Public.EventArgs;
using System;
using Enums = ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface ISaveSettings
    {
        event EventHandler Saved;

        event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        void Save(Enums.DatabaseKeyName keyName = Enums.DatabaseKeyName.LocalAndGlobalSettings, string customKeyName = null);
    }
}
