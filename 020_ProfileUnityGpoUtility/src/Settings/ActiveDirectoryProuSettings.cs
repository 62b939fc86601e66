/*
 * Holds Active Directory search and deployment settings as plain properties with preset paging
 * values. Save raises SaveRequested with the key and custom key name, then Saved, and leaves
 * persistence to subscribers.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using System;
using System.Collections.Generic;

namespace ProfileUnity.GpoUtility.Settings
{
    public class ActiveDirectoryProuSettings : IActiveDirectoryProuSettings
    {
        public string DeploymentPath { get; set; }
        public string Domain { get; set; }
        public bool OverwriteFileOnDeployment { get; set; }
        /// <summary>
        /// SearchableDomains has no initializer and stays null until assigned.
        /// </summary>
        public IList<Public.Interfaces.Directory.ISearchableDomain> SearchableDomains { get; set; }
        public int PageSize { get; set; } = 1000;
        public int SizeLimit { get; set; } = 999;

        public bool MergeSearchableDomains(IEnumerable<string> domainNames, bool allowPrune = true)
        {
            throw new NotImplementedException();
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            // Saved is raised after SaveRequested and carries null event data, so its handlers
            // cannot read anything from the arguments.
            Saved?.Invoke(this, null);
        }
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;
        public void ValidateOverwriteFileOnDeployment(object value)
        {
            throw new NotImplementedException();
        }
    }
}
