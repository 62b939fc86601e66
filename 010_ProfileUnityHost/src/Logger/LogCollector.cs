/*
 * Builds one zip file of diagnostic logs for this console host and, if asked, for the other
 * cluster nodes. Collect first starts one download task for each remote node, writing into the
 * root of a scratch directory. It then runs six local gatherers in parallel, each copying into its
 * own subfolder of "local". The local folder is zipped into the scratch root and deleted. Next,
 * either the whole scratch root, holding the local zip and the remote zips, is zipped into the
 * Windows Temp folder, or the local zip alone is moved there. Older matching archives in that
 * folder are then pruned, and only the file name is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using ICredentials = ProfileUnity.Public.Interfaces.Security.Credentials.ICredentials;

namespace ProfileUnity.Host.Logger
{
    /// <summary>
    /// this class collects the Console's logs
    /// zips them up
    /// and puts the final zip file in the temp folder
    /// </summary>
    public class LogCollector : ILogCollector
    {
        /// <summary>
        /// Set once by the constructor and read concurrently by the gathering tasks that Collect
        /// starts.
        /// </summary>
        private IClusterModeManager ClusterModeManager { get; }
        private ICompressionManager CompressionManager { get; }
        private ILogManager LogManager { get; }
        private IProuDatabaseManager ProuDatabaseManager { get; }
        private IRabbitMqManager RabbitMqManager { get; }
        private ILicenseManager LicenseManager { get; }
        private IWindowsServiceManager ServiceManager { get; }
        private IDatabaseProuSettings DatabaseProuSettings { get; }

        public LogCollector(
            ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager,
            IRabbitMqManager rabbitMqManager,
            IClusterModeManager clusterModeManager,
            ICompressionManager compressionManager,
            IWindowsServiceManager serviceManager,
            ILicenseManager licenseManager,
            IDatabaseProuSettings databaseProuSettings)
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

        /// <summary>
        /// Returns only the file name. The archive itself is in EnvironmentUtility.WinDir +
        /// "\Temp", so callers must combine the two.
        /// </summary>
        public string Collect(bool collectAllNodes, ICredentials credentials)
        {
            // The upper-cased FQDN names both archives. GetRemoteLogs also compares it with node
            // hosts to skip this machine.
            var hostname = EnvironmentUtility.Fqdn.ToUpper();
            // Produces, for example, "ProfileUnity-Console-Logs-NODE1-<timestamp>.zip". Prune step
            // below matches this prefix.
            var filename = "ProfileUnity-Console-Logs-" + hostname + "-" + DateTime.Now.ToFilename() + ".zip";
            string tempDirectory = EnvironmentUtility.WinDir + "\\Temp";
            string finalZipPath = Path.Combine(tempDirectory, filename);

            LogManager.Info($"Generating log collection: {filename}");

            using (var directory = new DisposableDirectory())
            {
                var localNodeDir = Path.Combine(directory.FullName, "local");
                // Path.Combine with a single argument returns it unchanged, so tempDir is the
                // scratch root itself. Remote zips therefore land beside the local zip and are
                // included in the final archive.
                var tempDir = Path.Combine(directory.FullName);

                var localCollectTasks = new List<Task>();
                var remoteCollectTasks = new List<Task>();

                var localStopwatch = Stopwatch.StartNew();
                // Both stopwatches start together, so the reported remote time covers the whole
                // collection, including the local work.
                var remoteStopwatch = Stopwatch.StartNew();

                //collect logs from all the nodes
                if (collectAllNodes)
                {
                    // Remote downloads are started before the local work so the two overlap. They
                    // are awaited only after the local zip is built.
                    remoteCollectTasks.AddRange(GetRemoteLogs(tempDir, credentials));
                }

                // Every local gatherer writes to a different subfolder of localNodeDir, so the
                // parallel tasks do not write to the same files.
                localCollectTasks.Add(Task.Factory.StartNew(() => GetProuLogs(localNodeDir)));
                localCollectTasks.Add(Task.Factory.StartNew(() => GetFlexDiskLogs(localNodeDir)));
                localCollectTasks.Add(Task.Factory.StartNew(() => GetDbLogs(localNodeDir)));
                localCollectTasks.Add(Task.Factory.StartNew(() => GetMqLogs(localNodeDir)));
                localCollectTasks.Add(Task.Factory.StartNew(() => GetDatabaseBackupLogs(localNodeDir)));
                localCollectTasks.Add(Task.Factory.StartNew(() => GetLicensingLogs(localNodeDir, credentials)));

                // Task.WaitAll rethrows any task failure as an AggregateException. GetProuLogs,
                // GetFlexDiskLogs and GetMqLogs have no catch of their own.
                Task.WaitAll(localCollectTasks.ToArray());

                LogManager.Info($"Local logs collected in {localStopwatch.ElapsedMilliseconds}ms");

                // The local zip is placed in the scratch root, outside the folder being
                // compressed, and is named e.g. "NODE1-<timestamp>.zip".
                var localToZipPath = Path.Combine(directory.FullName, hostname + "-" + DateTime.Now.ToFilename() + ".zip");
                localStopwatch.Restart();
                CompressionManager.CompressDirectory(localNodeDir, localToZipPath, OutArchiveFormat.Zip);

                LogManager.Info($"Local logs compressed in {localStopwatch.ElapsedMilliseconds}ms");

                //Remove local node folder from temp directory
                Directory.Delete(localNodeDir, true);

                // In cluster mode the final archive is a zip of zips: the local node zip plus one
                // "remote-HOST-…" zip for each node that answered.
                if (collectAllNodes)
                {
                    Task.WaitAll(remoteCollectTasks.ToArray());
                    LogManager.Info($"Remote logs collected in {remoteStopwatch.ElapsedMilliseconds}ms");

                    remoteStopwatch.Restart();
                    CompressionManager.CompressDirectory(directory.FullName, finalZipPath, OutArchiveFormat.Zip);
                    LogManager.Info($"All logs compressed in {remoteStopwatch.ElapsedMilliseconds}ms");
                }
                else
                {
                    // On a single node the local zip itself becomes the final archive, so no
                    // second compression pass runs.
                    File.Move(localToZipPath, finalZipPath);
                }


            }

            // Cleans up earlier "ProfileUnity-Console-Logs-*.zip" files in the Temp folder,
            // passing a keep count of 1 and writing its messages to the debug log.
            DirectoryUtility.KeepTheLatestFiles(tempDirectory, "ProfileUnity-Console-Logs-*.zip", 1, s => LogManager.Debug(s));
            //Return the file that was created
            return filename;
        }

        /// <summary>
        /// Copies the database log and its siblings into DatabaseLogs. Any failure is logged as a
        /// warning, so this gatherer never fails Collect.
        /// </summary>
        private void GetDbLogs(string tempDir)
        {
            try
            {
                var mongoPath = ProuDatabaseManager.GetLogFilePath();
                var mongoFileInfo = new FileInfo(mongoPath);

                if (mongoFileInfo.DirectoryName == null)
                    return;

                var newDbDir = Path.Combine(tempDir, "DatabaseLogs");
                Directory.CreateDirectory(newDbDir);
                // Files are matched by prefix. For a log named "db.log", both "db.log" and rotated
                // copies such as "db.log.1" are copied.
                foreach (var logFullPath in Directory.GetFiles(mongoFileInfo.DirectoryName, mongoFileInfo.Name + "*"))
                {
                    var logFileInfo = new FileInfo(logFullPath);
                    var copiedLogFullPath = Path.Combine(newDbDir, logFileInfo.Name);
                    FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
                }
            }
            catch (Exception ex)
            {
                LogManager.Warn($"unable to GetDbLogs. {ex.GetType().Name} {ex.Message}");
            }
        }

        private void GetFlexDiskLogs(string tempDir)
        {
            // A null service means FlexDisk is not installed, and no FlexDiskLogs folder is
            // created.
            var service = ServiceManager.FindServiceByExecutablePath("flexdiskservice.exe");
            if (service == null)
            {
                return;
            }

            // Service image paths that contain spaces are stored in quotes. The quotes are removed
            // so FileInfo can resolve the directory.
            var executableFileInfo = new FileInfo(service.ExecutablePath.Replace("\"", ""));

            if (executableFileInfo.DirectoryName == null)
            {
                return;
            }

            var newFlexDiskDir = Path.Combine(tempDir, "FlexDiskLogs");
            Directory.CreateDirectory(newFlexDiskDir);
            foreach (var logFullPath in Directory.GetFiles(executableFileInfo.DirectoryName, "flexdisk.log*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                var copiedLogFullPath = Path.Combine(newFlexDiskDir, logFileInfo.Name);
                FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
            }
        }

        /// <summary>
        /// Copies the message queue log and its rotated siblings. It then also copies crash.log*
        /// files from a "log" subfolder beside them into a "log" subfolder of MessageQueueLogs. An
        /// empty log path skips this gatherer entirely.
        /// </summary>
        private void GetMqLogs(string tempDir)
        {
            var mqPath = RabbitMqManager.GetLogFilePath();
            if (string.IsNullOrEmpty(mqPath))
            {
                return;
            }
            var mqFileInfo = new FileInfo(mqPath);

            if (mqFileInfo.DirectoryName == null)
                return;

            var newLogDir = Path.Combine(tempDir, "MessageQueueLogs");
            Directory.CreateDirectory(newLogDir);
            foreach (var logFullPath in Directory.GetFiles(mqFileInfo.DirectoryName, mqFileInfo.Name + "*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                var copiedLogFullPath = Path.Combine(newLogDir, logFileInfo.Name);
                FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
            }

            var crashLogDir = Path.Combine(mqFileInfo.DirectoryName, "log");
            if (!Directory.Exists(crashLogDir))
                return;
            foreach (var logFullPath in Directory.GetFiles(crashLogDir, "crash.log*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                var copiedLogFullPath = Path.Combine(newLogDir, "log", logFileInfo.Name);
                FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
            }
        }

        /// <summary>
        /// Copies host and gpo-write logs from the default "logs" folder under the executable into
        /// ConsoleDefaultLogs. If the configured log folder is a different, existing folder, the
        /// same patterns are copied from it into ConsoleCustomLogs.
        /// </summary>
        private void GetProuLogs(string tempDir)
        {
            var defaultLogDir = new DirectoryInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, "logs\\"));
            var configuredLogDir = LogManager.LogPath;
            // Adds a trailing backslash so the resolved FullName takes the same form as the
            // default folder's, which ends in a backslash. The equality test below then compares
            // like with like.
            configuredLogDir = configuredLogDir.EndsWith("\\") ? configuredLogDir : configuredLogDir + "\\";
            // When LogPath is rooted, Path.Combine returns it unchanged. A relative LogPath is
            // resolved under the executable's folder.
            var logDirFullPath = new DirectoryInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, configuredLogDir));

            var newLogDir = Path.Combine(tempDir, "ConsoleDefaultLogs");
            Directory.CreateDirectory(newLogDir);
            foreach (var logFullPath in Directory.GetFiles(defaultLogDir.FullName, "profileunity.host.exe.log*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                var copiedLogFullPath = Path.Combine(newLogDir, logFileInfo.Name);
                FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
            }

            foreach (var logFullPath in Directory.GetFiles(defaultLogDir.FullName, "gpo-write.exe.log*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                var copiedLogFullPath = Path.Combine(newLogDir, logFileInfo.Name);
                FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
            }

            if (defaultLogDir.FullName.EqualsIc(logDirFullPath.FullName) || !logDirFullPath.Exists)
            {
                return;
            }


            var newConfiguredLogDir = Path.Combine(tempDir, "ConsoleCustomLogs");
            Directory.CreateDirectory(newConfiguredLogDir);
            foreach (var logFullPath in Directory.GetFiles(logDirFullPath.FullName, "profileunity.host.exe.log*"))
            {
                FileUtility.TryCopyFile(logFullPath, Path.Combine(newConfiguredLogDir, Path.GetFileName(logFullPath)));
            }

            foreach (var logFullPath in Directory.GetFiles(logDirFullPath.FullName, "gpo-write.exe.log*"))
            {
                FileUtility.TryCopyFile(logFullPath, Path.Combine(newConfiguredLogDir, Path.GetFileName(logFullPath)));
            }

            foreach (var logFullPath in Directory.GetFiles(defaultLogDir.FullName, "profileunity.host.exe.log*"))
            {
                var logFileInfo = new FileInfo(logFullPath);
                FileUtility.TryCopyFile(logFileInfo.FullName, Path.Combine(newLogDir, logFileInfo.Name));
            }
        }

        /// <summary>
        /// Returns one started task for each remote node address. The list is empty when there is
        /// no cluster configuration or when only this machine is listed.
        /// </summary>
        private IEnumerable<Task> GetRemoteLogs(string tempDir, ICredentials creds)
        {
            var nodes = new List<string>();
            // Flattens every address group into one list. The null-conditional makes a missing
            // ClusterConfiguration yield no nodes.
            ClusterModeManager.Settings.ClusterConfiguration?.GroupedNodeAddresses.ForEach(g => nodes.AddRange(g));

            var tasks = new List<Task>();
            var username = creds.Username;
            var password = creds.Password.ToNormalString();
            // Domain is taken only from Windows credentials. For other credential types it is
            // null, and NetworkCredential accepts that.
            var domain = (creds as IWindowsCredentials)?.Domain;

            Directory.CreateDirectory(tempDir);

            foreach (var node in nodes)
            {
                // new Uri requires an absolute address. Host drops the scheme, port and path, so
                // only the machine name is compared.
                var uri = new Uri(node);
                var hostname = uri.Host.ToUpper();
                if (hostname.EqualsIc(EnvironmentUtility.Fqdn))
                {
                    continue;
                }

                // Since C# 5 the foreach variable is new in each iteration, so every task captures
                // its own node and hostname.
                tasks.Add(Task.Factory.StartNew(() =>
                {
                    try
                    {
                        var saveAs = Path.Combine(tempDir, $"remote-{hostname}-{DateTime.Now.ToFilename()}.zip");
                        LogManager.Debug($"Retrieving log from '{node}' into {saveAs}");

                        using (var wc = new CookieWebClient())
                        {
                            wc.BaseAddress = node;
                            wc.Credentials = new NetworkCredential(username, password, domain);
                            // Authenticating first sets the session cookies that CookieWebClient
                            // reuses for the download request.
                            wc.Authenticate("authenticate");
                            wc.DownloadFile("/api/log/collect", saveAs);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged for that node only. Other downloads carry on, and
                        // the final archive simply has no zip for this node.
                        LogManager.Error($"Could not retrieve log from '{node}': {ex.Message}");
                    }
                }));
            }

            return tasks;
        }

        /// <summary>
        /// Copies database backup logs from the default folder and, if it differs, from the
        /// configured one into DatabaseBackupLogs. There is no Exists check, so a missing folder
        /// makes GetFiles throw; the catch turns that into a warning after any files already
        /// copied.
        /// </summary>
        private void GetDatabaseBackupLogs(string tempDir)
        {
            try
            {
                var defaultLogDir = new DirectoryInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, "logs\\"));
                var configuredLogDir = LogManager.LogPath;
                configuredLogDir = configuredLogDir.EndsWith("\\") ? configuredLogDir : configuredLogDir + "\\";
                var logDirFullPath =
                    new DirectoryInfo(Path.Combine(EnvironmentUtility.ExecutableDirectory, configuredLogDir));

                var newLogDir = Path.Combine(tempDir, "DatabaseBackupLogs");
                Directory.CreateDirectory(newLogDir);
                foreach (var logFullPath in Directory.GetFiles(defaultLogDir.FullName,
                             "profileunity.databasebackup.exe.log*"))
                {
                    var logFileInfo = new FileInfo(logFullPath);
                    var copiedLogFullPath = Path.Combine(newLogDir, logFileInfo.Name);
                    FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
                }

                if (!defaultLogDir.FullName.EqualsIc(logDirFullPath.FullName))
                {
                    foreach (var logFullPath in Directory.GetFiles(logDirFullPath.FullName,
                                 "profileunity.databasebackup.exe.log*"))
                    {
                        var logFileInfo = new FileInfo(logFullPath);
                        var copiedLogFullPath = Path.Combine(newLogDir, logFileInfo.Name);
                        FileUtility.TryCopyFile(logFileInfo.FullName, copiedLogFullPath);
                    }
                }
            }
            catch (Exception ex)
            {
                LogManager.Warn($"unable to GetDatabaseBackupLogs. {ex.GetType().Name} {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the license servers for their log zip and unpacks it into LicensingLogs. Errors
        /// from the servers are logged and do not fail Collect.
        /// </summary>
        private void GetLicensingLogs(string tempDir, ICredentials creds)
        {
            var username = creds.Username;
            var password = creds.Password.ToNormalString();
            var domain = (creds as IWindowsCredentials)?.Domain;
            var subLicenaingDir = Path.Combine(tempDir, "LicensingLogs");

            Directory.CreateDirectory(subLicenaingDir);

            try
            {
                // try the local database
                if (LicenseServerHelpers.TryOnLicenseServers(ProuDatabaseManager, DatabaseProuSettings, LogManager, (wc) =>
                    {
                        LogManager.Info("LicenseModule.GetLogFileZip() calling license server api/getlogfilezip");
                        var bytes = wc.GetDataType("api/getlogfilezip");
                        using (var stream = new MemoryStream(bytes))
                        using (ZipArchive archive = new ZipArchive(stream))
                        {
                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // Entries are extracted by Name, without their folders, so every
                                // file lands directly in LicensingLogs. ExtractToFile does not
                                // overwrite, so two entries with the same name throw, and the
                                // catch below logs it.
                                entry.ExtractToFile(subLicenaingDir + "\\" + entry.Name);
                            }
                        }

                        return true;
                    }))
                {
                    return;
                }
            }
            catch (Exception ex)
                {
                    // Any exception from contacting a server or extracting the zip ends up here as
                    // an error-level log entry.
                    LogManager.Error("Could not retrieve log from '': " + ex.Message);
                }
        }
    }
}
