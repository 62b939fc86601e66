/*
 * The aggregate of all settings sections the host uses, each exposed get-only, together with the
 * two stores behind them. The sections split between those stores: Database and Logging come from
 * IProuSettingsFile, and every other section also appears on IProuSettingsDatabase. Refresh and
 * Save act on the whole aggregate, and SyncSearchableDomains takes a list of domain names.
 */
#region

using System.Collections.Generic;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IHostProuSettings
    {
        IActiveDirectoryProuSettings ActiveDirectory { get; }
        IAuditProuSettings Audit { get; }
        IClusterProuSettings Cluster { get; }
        IDatabaseProuSettings Database { get; }
#pragma warning disable CS1591
        /// <summary>
        /// The database-backed store, which has its own RefreshFromDatabase, SaveToDatabase and
        /// ValidateLatest methods.
        /// </summary>
        IProuSettingsDatabase DatabaseSettings { get; }
#pragma warning restore
        IProuSettingsFile FileSettings { get; }
        IGlobalVariableProuSettings GlobalVariable { get; }
        IPathOverrideProuSettings PathOverrides { get; }
        IHeartBeatMonitorProuSettings HeartBeatMonitor { get; }
        IInventoryProuSettings Inventory { get; }
        ILicenseProuSettings License { get; }
        ILoggingProuSettings Logging { get; }
        IMessageQueuingProuSettings MessageQueuing { get; }
        INotificationProuSettings Notification { get; }
        IProfileDiskProuSettings ProfileDisk { get; }
        IRemoteProuSettings Remote { get; }
        IRetentionProuSettings Retention { get; }
        IRoleProuSettings Role { get; }
        IWebProuSettings Web { get; }
        IReportSettings Report { get; }
        IAvdAppAttachSettings AvdAppAttach { get; }

        IMiscellaneousSettings Miscellaneous { get; }

        /// <summary>
        /// Refresh and Save share the saveAzureKey and initialDefaults flags, both defaulting to
        /// false. Refresh restarts services by default, while Save broadcasts updates by default
        /// and can be told to skip the service restart.
        /// </summary>
        void Refresh(bool restartServices = true, bool saveAzureKey = false, bool initialDefaults = false);
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
        void Save(bool broadcastUpdates = true, bool saveAzureKey = false, bool initialDefaults = false, bool skipServiceRestart = false);
#pragma warning restore
        bool ValidateLatestDatabaseSettings();
        /// <summary>
        /// allowPrune defaults to true, as it does in
        /// IActiveDirectoryProuSettings.MergeSearchableDomains.
        /// </summary>
        bool SyncSearchableDomains(IEnumerable<string> enumeratedDomainNames, bool allowPrune = true);
    }
}
