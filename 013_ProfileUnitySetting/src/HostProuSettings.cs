using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ProfileUnity.Setting;

public class HostProuSettings : IHostProuSettings
{
    private readonly ILogManager _logManager;
    private readonly IRabbitMqManager _rabbitMqManager;
    private readonly IServiceRestarter _serviceRestarter;

    /// <summary>
    /// Constructor for HostProuSettings
    /// </summary>
    /// <param name="logManager"></param>
    /// <param name="serviceRestarter"></param>
    /// <param name="rabbitMqManager"></param>
    /// <param name="hostProuSettingsFile"></param>
    /// <param name="hostProuSettingsDatabase"></param>
    public HostProuSettings(ILogManager logManager, IServiceRestarter serviceRestarter, IRabbitMqManager rabbitMqManager, IProuSettingsFile hostProuSettingsFile,
        IProuSettingsDatabase hostProuSettingsDatabase)
    {
        _logManager = logManager;
        _serviceRestarter = serviceRestarter;
        _rabbitMqManager = rabbitMqManager;
        FileSettings = hostProuSettingsFile;
        DatabaseSettings = hostProuSettingsDatabase;
    }

    /// <summary>
    /// Database Settings for HostProu
    /// </summary>
    public IProuSettingsDatabase DatabaseSettings { get; }

    /// <summary>
    /// File Settings for HostProu
    /// </summary>
    public IProuSettingsFile FileSettings { get; }

    /// <summary>
    /// Refresh HostProu settings from database and optionally restart services
    /// </summary>
    /// <param name="restartServices">Rather to restart prou services or not.</param>
    /// <param name="restartParam">Should this be a restart, or just a force kill</param>
    /// <param name="initialDefaults">Should this create the initial default settings</param>
    public void Refresh(bool restartServices, bool restartParam = false, bool initialDefaults = false)
    {
        // The file is read before the database, so the connection details are current before the
        // database refresh; timings go to the debug log only.
        var totalSw = Stopwatch.StartNew();

        // Stopwatch between FileSettings.RefreshFromFile()
        var fileSw = Stopwatch.StartNew();
        FileSettings.RefreshFromFile();
        long fileRefreshMs = fileSw.ElapsedMilliseconds;

        // Stopwatch between DatabaseSettings.RefreshFromDatabase()
        var dbSw = Stopwatch.StartNew();
        DatabaseSettings.RefreshFromDatabase();
        long dbRefreshMs = dbSw.ElapsedMilliseconds;

        long restartServicesMs = 0;
        if (restartServices)
        {
            // Stopwatch between _serviceRestarter.RestartInternalServices
            var restartSw = Stopwatch.StartNew();
            // Runs only when restartServices is true, after both refreshes, so services start on
            // the refreshed values.
            _serviceRestarter.RestartInternalServices(restartParam, initialDefaults);
            restartServicesMs = restartSw.ElapsedMilliseconds;
        }

        totalSw.Stop();

        _logManager.Debug($"[PERF] HostProuSettings.Refresh - Total: {totalSw.ElapsedMilliseconds}ms | FileRefresh: {fileRefreshMs}ms | DbRefresh: {dbRefreshMs}ms | RestartServices: {restartServicesMs}ms");
    }

    /// <summary>
    /// Save HostProu settings to database and file, and sync the PROU services
    /// </summary>
    /// <param name="broadcastUpdates">Rather to broadcast settings updates to other hosts in the cluster</param>
    /// <param name="restartParam">Should this be a restart, or just a force kill</param>
    /// <param name="initialDefaults">Should this create the initial default settings</param>
    /// <param name="skipServiceRestart">Rather to skip the restart of PROU services</param>
    public void Save(bool broadcastUpdates = true, bool restartParam = false, bool initialDefaults = false, bool skipServiceRestart = false)
    {
        bool propagate;
        bool dbChanged;

        // Database first, then file, then a reload from the database, so the in-memory state
        // matches what was persisted.
        DatabaseSettings.SaveToDatabase(out propagate, out dbChanged);
        FileSettings.SaveToFile();

        DatabaseSettings.RefreshFromDatabase();

        // With broadcastUpdates false, both the cluster broadcast and the service restart are
        // skipped, not just the broadcast.
        if (!broadcastUpdates)
        {
            return;
        }

        // The broadcast runs on another thread, so Save returns without waiting for it and its
        // errors don't reach the caller.
        if (propagate)
        {
            // Broadcast settings change if needed
            ThreadUtility.Start(() => { _rabbitMqManager.PublishSettings(); });
        }

        // Restart ProU services with new settings
        if (!skipServiceRestart) _serviceRestarter.RestartInternalServices(restartParam, initialDefaults);
    }

    /// <summary>
    /// Refresh database settings to ensure validity.
    /// Used before services start.
    /// </summary>
    public bool ValidateLatestDatabaseSettings()
    {
        // Checks the database settings before services start.
        return DatabaseSettings.ValidateLatest();
    }

    public bool SyncSearchableDomains(IEnumerable<string> enumeratedDomainNames, bool allowPrune = true)
    {
        // The shared lock serializes refresh, merge and save, so two concurrent syncs don't
        // overwrite each other's domain list.
        lock (SettingsSync.SettingsLock)
        {
            // Always work off the latest persisted state.
            DatabaseSettings.RefreshFromDatabase();

            bool changed = ((IActiveDirectoryProuSettings<ISearchableDomain>)ActiveDirectory)
                .MergeSearchableDomains(enumeratedDomainNames, allowPrune);

            if (!changed) return false;

            // Broadcasts to the cluster but skips the service restart, because only the searchable
            // domains changed.
            Save(true, false, false, true);
            return true;
        }
    }

    /// <inheritdoc />
    public IActiveDirectoryProuSettings ActiveDirectory => DatabaseSettings.ActiveDirectory;

    /// <inheritdoc />
    public IAuditProuSettings Audit => DatabaseSettings.Audit;

    /// <inheritdoc />
    public IClusterProuSettings Cluster => DatabaseSettings.Cluster;

    /// <inheritdoc />
    public IGlobalVariableProuSettings GlobalVariable => DatabaseSettings.GlobalVariable;

    /// <inheritdoc />
    public IPathOverrideProuSettings PathOverrides => DatabaseSettings.PathOverrides;

    /// <inheritdoc />
    public IHeartBeatMonitorProuSettings HeartBeatMonitor => DatabaseSettings.HeartBeatMonitor;

    /// <inheritdoc />
    public IInventoryProuSettings Inventory => DatabaseSettings.Inventory;

    /// <inheritdoc />
    public ILicenseProuSettings License => DatabaseSettings.License;

    /// <inheritdoc />
    public IMessageQueuingProuSettings MessageQueuing => DatabaseSettings.MessageQueuing;

    /// <inheritdoc />
    public INotificationProuSettings Notification => DatabaseSettings.Notification;

    /// <inheritdoc />
    public IProfileDiskProuSettings ProfileDisk => DatabaseSettings.ProfileDisk;

    /// <inheritdoc />
    public IRemoteProuSettings Remote => DatabaseSettings.Remote;

    /// <inheritdoc />
    public IRetentionProuSettings Retention => DatabaseSettings.Retention;

    /// <inheritdoc />
    public IRoleProuSettings Role => DatabaseSettings.Role;

    /// <inheritdoc />
    public IWebProuSettings Web => DatabaseSettings.Web;

    /// <inheritdoc />
    public IDatabaseProuSettings Database => FileSettings.Database;

    /// <inheritdoc />
    public ILoggingProuSettings Logging => FileSettings.Logging;

    public IReportSettings Report => DatabaseSettings.Report;

    public IAvdAppAttachSettings AvdAppAttach => DatabaseSettings.AvdAppAttach;

    public IMiscellaneousSettings Miscellaneous => DatabaseSettings.Miscellaneous;
}
