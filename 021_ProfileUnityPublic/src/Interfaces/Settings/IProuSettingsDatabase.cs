/*
 * Database-backed settings store: every host section except Database and Logging, plus a global
 * last-modified time. It has methods to reload from the database, save to it, and check that the
 * loaded copy is current. SaveToDatabase reports through two out flags whether the global and the
 * local parts were saved, and one overload takes a DatabaseKeyName to target.
 */
#region

using System;

#endregion

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IProuSettingsDatabase : IProuSettings
    {
        IActiveDirectoryProuSettings ActiveDirectory { get; }
        IAuditProuSettings Audit { get; }
        IClusterProuSettings Cluster { get; }
        DateTime GlobalLastModified { get; }
        IGlobalVariableProuSettings GlobalVariable { get; }
        IPathOverrideProuSettings PathOverrides { get; }
        IHeartBeatMonitorProuSettings HeartBeatMonitor { get; }
        IInventoryProuSettings Inventory { get; }
        ILicenseProuSettings License { get; }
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
        void RefreshFromDatabase();
        void SaveToDatabase(out bool globalSaved, out bool localSaved);
        void SaveToDatabase(Public.Enums.DatabaseKeyName keyName, out bool globalSaved, out bool localSaved);
        /// <summary>
        /// Returns a bool; IHostProuSettings exposes a matching ValidateLatestDatabaseSettings.
        /// </summary>
        bool ValidateLatest();
    }
}
