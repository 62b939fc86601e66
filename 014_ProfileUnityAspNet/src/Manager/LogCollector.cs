using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;

namespace ProfileUnity.AspNet.Manager;

#nullable enable

/// <summary>
/// Gathers logs from this node, its services, the license servers and optionally the other cluster
/// nodes into one zip in the Windows temp folder.
/// </summary>
public class LogCollector : ILogCollector
{
    public LogCollector
    (
        ILogManager logManager,
        IProuDatabaseManager prouDatabaseManager,
        IRabbitMqManager rabbitMqManager,
        IClusterModeManager clusterModeManager,
        ICompressionManager compressionManager,
        IWindowsServiceManager serviceManager,
        ILicenseManager licenseManager,
        IDatabaseProuSettings databaseProuSettings
    )
    {
        LogManager = logManager;
        ProuDatabaseManager = prouDatabaseManager;
        RabbitMqManager = rabbitMqManager;
        ClusterModeManager = clusterModeManager;
        CompressionManager = compressionManager;
        ServiceManager = serviceManager;
        LicenseManager = licenseManager;
        DatabaseProuSettings = databaseProuSettings;
    }

    private IClusterModeManager ClusterModeManager { get; }
    private ICompressionManager CompressionManager { get; }

    private ILogManager LogManager { get; }
    private IProuDatabaseManager ProuDatabaseManager { get; }
    private IRabbitMqManager RabbitMqManager { get; }
    private ILicenseManager LicenseManager { get; }
    private IWindowsServiceManager ServiceManager { get; }
    private IDatabaseProuSettings DatabaseProuSettings { get; }

    /// <summary>
    /// Takes all ProUnity logs from this node, and from other nodes
    /// and Windows services which might be affecting the operation
    /// of ProfileUnity, and zips them together for compressed
    /// transport.
    /// </summary>
    /// <param name="collectAllNodes"></param>
    /// <returns>Name of the final compressed zip file</returns>
    public string Collect(bool collectAllNodes, ICredentials credentials)
    {
        // Name the final zip package
        string nodeHostname = EnvironmentUtility.Fqdn.ToUpper();
        // The hostname and timestamp in the name keep archives from different nodes and runs
        // apart. The "ProfileUnity-Console-Logs-" prefix must match the cleanup pattern below.
        string finalZipFile = "ProfileUnity-Console-Logs-" + nodeHostname + "-" + DateTime.Now.ToFilename() + ".zip";
        // The download route reads the archive back from the same folder.
        string tempDir = Path.Combine(EnvironmentUtility.WinDir, "Temp");
        Directory.CreateDirectory(tempDir);
        string finalZipPath = Path.Combine(tempDir, finalZipFile);
        LogManager.Info("Generating log collection: " + finalZipFile);

        // Collect all this node's logs, plus those of critical Windows services like MongoDB.
        using (DisposableDirectory tempRootDir = new())
        {
            // Allocate sub-directories
            string localNodeDir = Path.Combine(tempRootDir.FullName, "local");

            // Coalesce all logging tasks
            List<Task> taskAll = [];
            // Remote downloads are started first and awaited only after the local archive is
            // built, so network transfers overlap the local work.
            List<Task> taskAllNodes = [];

            // Stopwatches
            Stopwatch sw = Stopwatch.StartNew();
            Stopwatch swFull = Stopwatch.StartNew();

            if (collectAllNodes)
            {
                // Remote archives are written straight into the temp root, next to the local
                // staging zip, so the final compression picks up both.
                taskAllNodes.AddRange(GetRemoteLogs(tempRootDir.FullName, credentials));
            }

            taskAll.Add(Task.Factory.StartNew(() => GetProuLogs(localNodeDir)));
            taskAll.Add(Task.Factory.StartNew(() => GetFlexDiskLogs(localNodeDir)));
            taskAll.Add(Task.Factory.StartNew(() => GetDbLogs(localNodeDir)));
            taskAll.Add(Task.Factory.StartNew(() => GetMqLogs(localNodeDir)));
            taskAll.Add(Task.Factory.StartNew(() => GetDatabaseBackupLogs(localNodeDir)));
            taskAll.Add(Task.Factory.StartNew(() => GetLicensingLogs(localNodeDir, credentials)));

            // Every local collector writes into the same "local" folder, each in its own
            // subfolder, so they can run at the same time.
            Task.WaitAll(taskAll.ToArray());
            LogManager.Info($"Local logs collected in {sw.ElapsedMilliseconds}ms");

            // Zip up local node's logs
            string nodeZipStagingPath = Path.Combine(tempRootDir.FullName, nodeHostname + "-" + DateTime.Now.ToFilename() + ".zip");
            sw.Restart();
            CompressionManager.CompressDirectory(localNodeDir, nodeZipStagingPath, OutArchiveFormat.Zip);
            LogManager.Info($"Local logs compressed in {sw.ElapsedMilliseconds}ms");

            // The raw local folder is removed so the final archive holds this node's logs only
            // once, inside the staging zip.
            Directory.Delete(localNodeDir, true);

            if (collectAllNodes)
            {
                Task.WaitAll(taskAllNodes.ToArray());
                LogManager.Info($"Remote logs collected in {swFull.ElapsedMilliseconds}ms");
                swFull.Restart();

                // Zip 'em all up
                CompressionManager.CompressDirectory(tempRootDir.FullName, finalZipPath, OutArchiveFormat.Zip);
                LogManager.Info($"All logs compressed in {swFull.ElapsedMilliseconds}ms");
            }
            else
            {
                // Single-node mode ships the local staging zip itself as the final archive,
                // without packing it a second time.
                File.Move(nodeZipStagingPath, finalZipPath);
            }
        }
        // Deletes older archives and keeps only the newest one, which is the archive just written.
        DirectoryUtility.KeepTheLatestFiles(tempDir, "ProfileUnity-Console-Logs-*.zip", 1, s => LogManager.Debug(s));

        return finalZipFile;
    }

    private void GetDbLogs(string tempDir)
    {
        try
        {
            // Get the log file path
            string mongoDbLogPath = ProuDatabaseManager.GetLogFilePath();
            FileInfo mongoDbLog = new(mongoDbLogPath);
            // A root path has no parent directory, and in that case there is nowhere to search for
            // the rolled files.
            if (mongoDbLog.DirectoryName == null)
            {
                return;
            }

            // Allocate a subdirectory in our temp directory
            string subLogDirPath = Path.Combine(tempDir, "DatabaseLogs");
            Directory.CreateDirectory(subLogDirPath);

            // Get all the matching log files in the database log out directory, because there can
            // be more than one.
            string[] dbLogFiles = Directory.GetFiles(mongoDbLog.DirectoryName, mongoDbLog.Name + "*");
            foreach (string dbLogPath in dbLogFiles)
            {
                FileInfo databaseLogFile = new(dbLogPath);

                // Copy each database log file (including original and rolling versions)
                // into our temporary directory
                string newLogPath = Path.Combine(subLogDirPath, databaseLogFile.Name);
                FileUtility.TryCopyFile(databaseLogFile.FullName, newLogPath);
            }
        }
        catch (Exception exc)
        {
            LogManager.Warn("unable to GetDbLogs. " + exc.GetType().Name + " " + exc.Message);
        }
    }

    private void GetFlexDiskLogs(string tempDir)
    {
        // Flex disk doesn't log to a custom area, so just grab logs
        //  from their default log path.  The service itself starts
        //  with a path to the flexdiskservice.exe, so use this to
        //  find the log path ...
        INtService flexDiskService = ServiceManager.FindServiceByExecutablePath("flexdiskservice.exe");
        if (flexDiskService == null)
        {
            return;
        }

        // The service's executable path may be stored in quotes, which would break FileInfo.
        FileInfo flexDiskFileInfo = new(flexDiskService.ExecutablePath.Replace("\"", ""));
        if (flexDiskFileInfo.DirectoryName == null)
        {
            return;
        }

        // Allocate a subdirectory in our temp directory
        string subLogDirPath = Path.Combine(tempDir, "FlexDiskLogs");
        Directory.CreateDirectory(subLogDirPath);

        // Get all the matching log files in the base flexdisk directory.
        string[] flexDiskLogFiles = Directory.GetFiles(flexDiskFileInfo.DirectoryName, "flexdisk.log*");
        foreach (string flexDiskLogPath in flexDiskLogFiles)
        {
            FileInfo flexDiskFile = new(flexDiskLogPath);

            // Copy each flex disk log file (including original and rolling versions)
            // into our temporary directory
            string newLogPath = Path.Combine(subLogDirPath, flexDiskFile.Name);
            FileUtility.TryCopyFile(flexDiskFile.FullName, newLogPath);
        }
    }

    private void GetMqLogs(string tempDir)
    {
        // An empty path means there is no message queue log to collect.
        string mqLogPath = RabbitMqManager.GetLogFilePath();
        if (string.IsNullOrEmpty(mqLogPath))
        {
            return;
        }

        FileInfo mqLogFile = new(mqLogPath);
        if (mqLogFile.DirectoryName == null)
        {
            return;
        }

        // Allocate a subdirectory in our temp directory
        string subLogDirPath = Path.Combine(tempDir, "MessageQueueLogs");
        Directory.CreateDirectory(subLogDirPath);

        // Get all the matching log files in the MQ log directory.
        string[] engineLogFiles = Directory.GetFiles(mqLogFile.DirectoryName, mqLogFile.Name + "*");
        foreach (string debugLogPath in engineLogFiles)
        {
            FileInfo debugMqLog = new(debugLogPath);

            // Copy each MQ debug log file into our temporary directory
            string newLogPath = Path.Combine(subLogDirPath, debugMqLog.Name);
            FileUtility.TryCopyFile(debugMqLog.FullName, newLogPath);
        }

        // Crash logs live in a "log" folder beside the main MQ log. If that folder is missing,
        // there are no crash logs to collect.
        string mqCrashLogDirName = Path.Combine(mqLogFile.DirectoryName, "log");
        string[] crashLogFiles = Directory.Exists(mqCrashLogDirName) ? Directory.GetFiles(mqCrashLogDirName, "crash.log*") : [];
        foreach (string crashLogPath in crashLogFiles)
        {
            FileInfo crashMqLog = new(crashLogPath);

            // Copy each MQ crash log file into our temporary directory
            string newLogPath = Path.Combine(subLogDirPath, "log", crashMqLog.Name);
            FileUtility.TryCopyFile(crashMqLog.FullName, newLogPath);
        }
    }

    private void GetProuLogs(string tempDir)
    {
        // ProfileUnity.Console default logs
        DirectoryInfo defaultLogDir = new(Path.Combine(EnvironmentUtility.ExecutableDirectory, "logs\\"));
        string logDirectory = LogManager.LogPath;
        // Adds a trailing separator so that the default and custom paths, both ending in a
        // separator, compare equal when they point at the same folder.
        logDirectory = logDirectory.EndsWith("\\") ? logDirectory : logDirectory + "\\";
        // Path.Combine returns LogPath on its own when it is absolute. A relative LogPath is
        // resolved against the executable folder.
        DirectoryInfo customLogDir = new(Path.Combine(EnvironmentUtility.ExecutableDirectory, logDirectory));

        string defaultTempSubDir = Path.Combine(tempDir, "ConsoleDefaultLogs");
        Directory.CreateDirectory(defaultTempSubDir);

        // Console.exe logs coming from the default directory
        string[] consoleLogFiles = Directory.GetFiles(defaultLogDir.FullName, "profileunity.host.exe.log*");
        foreach (string consoleLogPath in consoleLogFiles)
        {
            FileInfo consoleLog = new(consoleLogPath);

            // Copy each console log file into our temporary directory
            string newLogPath = Path.Combine(defaultTempSubDir, consoleLog.Name);
            FileUtility.TryCopyFile(consoleLog.FullName, newLogPath);
        }

        // GpoWrite.exe logs coming from the default directory
        string[] gpoWriteLogFiles = Directory.GetFiles(defaultLogDir.FullName, "gpo-write.exe.log*");
        foreach (string gpoWriteLogPath in gpoWriteLogFiles)
        {
            FileInfo gpoWriteLog = new(gpoWriteLogPath);

            // Copy each GPO write log file into our temporary directory
            string newLogPath = Path.Combine(defaultTempSubDir, gpoWriteLog.Name);
            FileUtility.TryCopyFile(gpoWriteLog.FullName, newLogPath);
        }

        // If the default and custom directories are the same, or the custom one is missing, we're
        // done here.
        if (defaultLogDir.FullName.EqualsIc(customLogDir.FullName) || !customLogDir.Exists)
        {
            return;
        }

        string customTempSubDir = Path.Combine(tempDir, "ConsoleCustomLogs");
        Directory.CreateDirectory(customTempSubDir);

        // Console.exe logs coming from the custom directory
        consoleLogFiles = Directory.GetFiles(customLogDir.FullName, "profileunity.host.exe.log*");
        foreach (string consoleLogPath in consoleLogFiles)
        {
            // Copy each console log file into our temporary directory
            FileUtility.TryCopyFile(consoleLogPath, Path.Combine(customTempSubDir, Path.GetFileName(consoleLogPath)));
        }

        // GpoWrite.exe logs coming from the custom directory
        gpoWriteLogFiles = Directory.GetFiles(customLogDir.FullName, "gpo-write.exe.log*");
        foreach (string gpoWriteLogPath in gpoWriteLogFiles)
        {
            FileUtility.TryCopyFile(gpoWriteLogPath, Path.Combine(customTempSubDir, Path.GetFileName(gpoWriteLogPath)));
        }

        // And ... then we will grab console logs from the default directory again after
        // the fact, in case there are logs from GPO write events.
        consoleLogFiles = Directory.GetFiles(defaultLogDir.FullName, "profileunity.host.exe.log*");
        foreach (string consoleLogPath in consoleLogFiles)
        {
            FileInfo consoleLog = new(consoleLogPath);
            FileUtility.TryCopyFile(consoleLog.FullName, Path.Combine(defaultTempSubDir, consoleLog.Name));
        }
    }

    private IEnumerable<Task> GetRemoteLogs(string tempDir, ICredentials creds)
    {
        List<Task> returnTaskList = [];

        // Get a list of the nodes to log from
        List<string> nodes = [];
        // With no cluster configuration the node list stays empty and no remote tasks are started.
        ClusterModeManager.Settings.ClusterConfiguration
            ?.GroupedNodeAddresses.ForEach(g => nodes.AddRange(g));

        // Get web creds
        string username = creds.Username;
        string password = creds.Password.ToNormalString();
        string? domain = (creds as IWindowsCredentials)?.Domain;

        Directory.CreateDirectory(tempDir);

        // Iterate the nodes, if the node matches *me*, then skip collecting since it's the calling server ...
        // otherwise reach out to the remote node and retrieve data
        foreach (string node in nodes)
        {
            Uri uri = new(node);
            string hostname = uri.Host.ToUpper();
            // The calling node is skipped because its own logs are collected locally.
            if (hostname.EqualsIc(EnvironmentUtility.Fqdn))
            {
                continue;
            }

            // Each node is fetched in its own task. Failures are logged and swallowed, so one
            // unreachable node does not stop the collection.
            returnTaskList.Add(Task.Factory.StartNew(() =>
            {
                try
                {
                    string finalZipPath = Path.Combine(tempDir, $"remote-{hostname}-{DateTime.Now.ToFilename()}.zip");
                    LogManager.Debug("Retrieving log from '" + node + "' into " + finalZipPath);

                    using CookieWebClient wc = new();
                    wc.BaseAddress = node;
                    wc.Credentials = new System.Net.NetworkCredential(username, password, domain);
                    // A session is established before the download, and the cookie client carries
                    // it into the collect request.
                    wc.Authenticate("authenticate");
                    // The remote node runs the same collection endpoint and returns its own local
                    // zip.
                    wc.DownloadFile("/api/log/collect", finalZipPath);
                }
                catch (Exception e)
                {
                    LogManager.Error("Could not retrieve log from '" + node + "': " + e.Message);
                }
            }));
        }

        return returnTaskList;
    }

    private void GetDatabaseBackupLogs(string tempDir)
    {
        try
        {
            // ProfileUnity.DatabaseBackup default logs
            DirectoryInfo defaultLogDir = new(Path.Combine(EnvironmentUtility.ExecutableDirectory, "logs\\"));
            string logDirectory = LogManager.LogPath;
            logDirectory = logDirectory.EndsWith("\\") ? logDirectory : logDirectory + "\\";
            DirectoryInfo customLogDir = new(Path.Combine(EnvironmentUtility.ExecutableDirectory, logDirectory));

            string defaultTempSubDir = Path.Combine(tempDir, "DatabaseBackupLogs");
            Directory.CreateDirectory(defaultTempSubDir);

            // Database backup logs coming from the default directory
            string[] consoleLogFiles = Directory.GetFiles(defaultLogDir.FullName, "profileunity.databasebackup.exe.log*");
            foreach (string consoleLogPath in consoleLogFiles)
            {
                FileInfo consoleLog = new(consoleLogPath);

                // Copy each database backup log file into our temporary directory
                string newLogPath = Path.Combine(defaultTempSubDir, consoleLog.Name);
                FileUtility.TryCopyFile(consoleLog.FullName, newLogPath);
            }

            // If the default and custom directories are the same, we're done here.
            if (defaultLogDir.FullName.EqualsIc(customLogDir.FullName))
            {
                return;
            }

            // Custom-folder files go into the same subfolder as the default ones, so a file with
            // the same name may meet an existing target.
            consoleLogFiles = Directory.GetFiles(customLogDir.FullName, "profileunity.databasebackup.exe.log*");
            foreach (string consoleLogPath in consoleLogFiles)
            {
                FileInfo consoleLog = new(consoleLogPath);

                // Copy each database backup log file into our temporary directory
                string newLogPath = Path.Combine(defaultTempSubDir, consoleLog.Name);
                FileUtility.TryCopyFile(consoleLog.FullName, newLogPath);
            }
        }
        catch (Exception exc)
        {
            LogManager.Warn("unable to GetDatabaseBackupLogs. " + exc.GetType().Name + " " + exc.Message);
        }
    }

    private void GetLicensingLogs(string tempDir, ICredentials creds)
    {
        string subLicensingDir = Path.Combine(tempDir, "LicensingLogs");
        Directory.CreateDirectory(subLicensingDir);

        try
        {
            // The callback returns true once a server has supplied its logs.
            LicenseServerHelpers.TryOnLicenseServers(
                ProuDatabaseManager,
                DatabaseProuSettings,
                LogManager,
                (WebClientWrapper webClient) =>
                {
                    LogManager.Info("LicenseModule.GetLogFileZip() calling license server api/getlogfilezip");
                    byte[] data = webClient.GetDataType("api/getlogfilezip");
                    using MemoryStream ms = new(data);
                    using ZipArchive zip = new(ms);
                    foreach (ZipArchiveEntry file in zip.Entries)
                    {
                        // Entries are flattened by file name into one folder, so entries with the
                        // same name in different folders clash.
                        file.ExtractToFile(subLicensingDir + "\\" + file.Name);
                    }

                    return true;
                });
        }
        catch (Exception e)
        {
            LogManager.Error("Could not retrieve log from '': " + e.Message);
        }
    }
}
