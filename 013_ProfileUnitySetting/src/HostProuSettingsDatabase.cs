/*
 * Keeps the host's settings sections in step with two key-value entries in the database.
 * RefreshFromDatabase reads the global and then the local JSON and copies into each live section
 * only the properties marked with the matching attribute. SaveToDatabase serializes by the same
 * attributes and writes a key only when its text differs. Both run under
 * SettingsSync.SettingsLock, and sections that can request a save call back into SaveToDatabase
 * with the key they name. ValidateLatest compares the stored global timestamp with
 * GlobalLastModified to decide whether to reload.
 */
using System;
using System.Linq;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Setting
{
    /// <summary>
    /// Owns the settings kept in the database's key-value store: the [GlobalSetting] parts of every
    /// section under the global key, shared by all nodes, and the [LocalSetting] parts under this
    /// machine's local key. Any save request from a section writes them back.
    /// </summary>
    public class HostProuSettingsDatabase : IProuSettingsDatabase
    {
        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;

        public HostProuSettingsDatabase(ILogManager logManager, IProuDatabaseManager prouDatabaseManager,
            IActiveDirectoryProuSettings activeDirectory, IAuditProuSettings audit, IClusterProuSettings cluster,
            IGlobalVariableProuSettings globalVariable, IPathOverrideProuSettings pathOverrides,
            IHeartBeatMonitorProuSettings heartBeatMonitor, IInventoryProuSettings inventory, ILicenseProuSettings license,
            IMessageQueuingProuSettings messageQueuing, INotificationProuSettings notification,
            IProfileDiskProuSettings profileDisk, IRemoteProuSettings remote, IRetentionProuSettings retention,
            IRoleProuSettings role, IWebProuSettings web, IReportSettings report, IAvdAppAttachSettings avdAppAttach,
            IMiscellaneousSettings miscellaneous)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            ActiveDirectory = activeDirectory;
            Audit = audit;
            Cluster = cluster;
            GlobalVariable = globalVariable;
            PathOverrides = pathOverrides;
            HeartBeatMonitor = heartBeatMonitor;
            Inventory = inventory;
            License = license;
            MessageQueuing = messageQueuing;
            Notification = notification;
            ProfileDisk = profileDisk;
            Remote = remote;
            Retention = retention;
            Role = role;
            Web = web;
            Report = report;
            AvdAppAttach = avdAppAttach;
            Miscellaneous = miscellaneous;

            // Must run after every property is assigned, because Sections reads them; OfType skips
            // sections that do not implement ISaveSettings. Handlers are never removed.
            foreach (var section in Sections.OfType<ISaveSettings>())
            {
                section.SaveRequested += OnSaveRequested;
            }
        }

        [GlobalSetting] public IActiveDirectoryProuSettings ActiveDirectory { get; }
        [GlobalSetting] public IAuditProuSettings Audit { get; }
        [GlobalSetting] public IClusterProuSettings Cluster { get; }
        [GlobalSetting] public IGlobalVariableProuSettings GlobalVariable { get; }
        [GlobalSetting] public IPathOverrideProuSettings PathOverrides { get; }
        [GlobalSetting] public IHeartBeatMonitorProuSettings HeartBeatMonitor { get; }
        [GlobalSetting] public IInventoryProuSettings Inventory { get; }
        [GlobalSetting] public ILicenseProuSettings License { get; }
        /// <summary>
        /// MessageQueuing and Web are the only sections marked with both attributes, so they take
        /// part in both the global and the local key.
        /// </summary>
        [GlobalSetting, LocalSetting] public IMessageQueuingProuSettings MessageQueuing { get; }
        [GlobalSetting] public INotificationProuSettings Notification { get; }
        [GlobalSetting] public IProfileDiskProuSettings ProfileDisk { get; }
        [GlobalSetting] public IRemoteProuSettings Remote { get; }
        [GlobalSetting] public IRetentionProuSettings Retention { get; }
        [GlobalSetting] public IRoleProuSettings Role { get; }
        [GlobalSetting, LocalSetting] public IWebProuSettings Web { get; }
        [GlobalSetting] public IReportSettings Report { get; }
        [GlobalSetting] public IAvdAppAttachSettings AvdAppAttach { get; }
        [GlobalSetting] public IMiscellaneousSettings Miscellaneous { get; }

        /// <summary>
        /// Set only by RefreshFromDatabase; until the first refresh it holds DateTime's default, so
        /// ValidateLatest reloads for any stored timestamp after it.
        /// </summary>
        public DateTime GlobalLastModified { get; private set; }

        /// <summary>
        /// Reflects anew on each read: every public property name of HostSettingsDatabase is looked
        /// up on this type, so each must have a same-named property here, or the lookup yields null
        /// and the read throws.
        /// </summary>
        private object[] Sections => typeof(HostSettingsDatabase).GetProperties().Select(p => GetType().GetProperty(p.Name).GetValue(this)).ToArray();

        public void RefreshFromDatabase()
        {
            lock (SettingsSync.SettingsLock)
            {
                _logManager.Info("Refreshing settings from database.");
                // The global timestamp is stored only at the end, after both mappings succeed, so
                // a failure leaves GlobalLastModified at its old value and a later ValidateLatest
                // tries the load again.
                var global = _prouDatabaseManager.GetKeyValue(EnvironmentUtility.GlobalSettingKey, out var globalLastModified);
                MapFromJson(global, typeof(GlobalSettingAttribute));
                // The local entry's timestamp is not asked for; only the global one is tracked.
                MapFromJson(_prouDatabaseManager.GetKeyValue(EnvironmentUtility.LocalSettingKey), typeof(LocalSettingAttribute));
                GlobalLastModified = globalLastModified;
            }
        }

        public void SaveToDatabase(out bool globalSaved, out bool localSaved)
        {
            SaveToDatabase(DatabaseKeyName.LocalAndGlobalSettings, out globalSaved, out localSaved);
        }

        /// <summary>
        /// GlobalSettings writes only the global key and LocalSettings only the local one; any
        /// other key name writes both. A key is written only when its text changed.
        /// </summary>
        public void SaveToDatabase(DatabaseKeyName keyName, out bool globalSaved, out bool localSaved)
        {
            lock (SettingsSync.SettingsLock)
            {
                // The && short-circuits, so an excluded key is neither read nor written and its
                // flag is false. Example: GlobalSettings compares and perhaps writes the global
                // key and sets localSaved false without touching the local one.
                globalSaved = keyName != DatabaseKeyName.LocalSettings && SaveKey(EnvironmentUtility.GlobalSettingKey, typeof(GlobalSettingAttribute));
                localSaved = keyName != DatabaseKeyName.GlobalSettings && SaveKey(EnvironmentUtility.LocalSettingKey, typeof(LocalSettingAttribute));
            }
        }

        /// <summary>
        /// A global copy newer than the one loaded is read in, and false is returned.
        /// </summary>
        public bool ValidateLatest()
        {
            _prouDatabaseManager.GetKeyValue(EnvironmentUtility.GlobalSettingKey, out var lastModified);
            // An equal timestamp counts as current. This check runs outside the settings lock;
            // only the refresh takes it.
            if (lastModified <= GlobalLastModified) return true;

            RefreshFromDatabase();
            return false;
        }

        /// <summary>
        /// Copies only the properties carrying the attribute from each stored section onto the live
        /// one, so the other part of a section keeps its value.
        /// </summary>
        private void MapFromJson(string json, Type attribute)
        {
            // Null or empty JSON leaves every live section as it is.
            if (json.IsEmpty()) return;

            // Parsed into HostSettingsDatabase, the shape the JSON is stored in.
            var stored = json.ParseJson<HostSettingsDatabase>();
            foreach (var property in typeof(HostSettingsDatabase).GetProperties())
            {
                var section = property.GetValue(stored);
                // A section missing from the stored JSON is skipped and keeps all its live values.
                if (section != null) section.MapTo(GetType().GetProperty(property.Name).GetValue(this), attribute);
            }
        }

        private bool SaveKey(string key, Type attribute)
        {
            // Only the parts carrying the attribute are serialized, and the text is compared
            // exactly with the stored value, so a difference in formatting alone also causes a
            // write.
            var json = this.ToJson(attribute);
            if (json == _prouDatabaseManager.GetKeyValue(key)) return false;

            _prouDatabaseManager.SetKeyValue(key, json);
            _logManager.Info("Settings saved to database ({0}).", key);
            return true;
        }

        private void OnSaveRequested(object sender, DatabaseKeyValueEventArgs eventArgs)
        {
            // The event names the key to write. A C# lock is re-entrant, so a save raised on a
            // thread that already holds SettingsLock does not block itself.
            SaveToDatabase(eventArgs.DatabaseKeyName, out _, out _);
        }
    }
}
