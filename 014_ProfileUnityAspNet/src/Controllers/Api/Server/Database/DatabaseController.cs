/*
 * Serves admin HTTP endpoints that back up and restore the application's MongoDB data and that
 * read or replace its stored connection string. A backup runs on a background thread. It stops
 * mongod, saves its config without the TLS block and restarts it. It then dumps the main and
 * FlexDisk databases into a timestamped folder under backups\, writes the TLS block back, restarts
 * mongod and compresses the folder into an archive. A static lock, a static list of backup threads
 * and a .processing marker file in backups\ are shared by the backup, list, connection-string and
 * restore endpoints, so a second backup or a restore is refused while one is in progress. A
 * restore unpacks an uploaded archive and feeds each top-level folder to the matching database
 * manager. It then reconciles cluster, license and FlexDisk server data with the local machine.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using GARRETEC.Public.Extensions;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using Environment = System.Environment;

namespace ProfileUnity.AspNet.Controllers.Api.Server.Database
{
    /// <summary>
    /// Database backup and restore, and the database connection string.
    /// </summary>
    [ApiController]
    [Route("api/database")]
    public class DatabaseController : ApiControllerBase
    {
        /// <summary>
        /// These are injected collaborators. The _logger used in this class is not declared here;
        /// it comes from the base class, which also receives the log, role, session and web message
        /// services.
        /// </summary>
        private readonly ICertificateManager _certificateManager;
        private readonly ICompressionManager _compressionManager;
        private readonly IFlexDiskDatabaseManager _flexDiskDatabaseManager;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly ILicenseManager _licenseManager;
        private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IProuMongoDbHelpers _prouMongoDbHelpers;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IWebServiceManager _webServiceManager;
        private readonly IWindowsServiceManager _windowsServiceManager;

        /// <summary>
        /// Pulls the mongod config path out of a service command line. For "C:\m\mongod.exe"
        /// --config "C:\m\mongod.cfg" the first alternative matches, and because .* is greedy it
        /// runs to the last quote, so cfg is C:\m\mongod.cfg. The other alternatives take a value
        /// ended by a space or by CRLF, and IgnoreCase lets --CONFIG match too.
        /// </summary>
        private static readonly Regex _cfgRegex = new Regex(@"(--config \""*(?<cfg>.*)\""|--config \""*(?<cfg>.*) |--config \""*(?<cfg>.*)\r\n)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Static, so one lock is shared by every controller instance even though ASP.NET Core
        /// creates a controller per request. It serialises backup start, listing, connection-string
        /// changes and restores.
        /// </summary>
        private static readonly object _backupLock = new object();
        /// <summary>
        /// Holds the thread started by the latest GetBackup. GetBackup clears it before adding and
        /// PostRestore clears it too, both under _backupLock, so it never holds more than one
        /// thread.
        /// </summary>
        private static readonly IList<Thread> _backupThreads = new List<Thread>();

        public DatabaseController(ICertificateManager certificateManager, ICompressionManager compressionManager, IFlexDiskDatabaseManager flexDiskDatabaseManager, IFlexDiskManager flexDiskManager, IHostProuSettings hostProuSettings, ILicenseManager licenseManager, ILogManager logManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouMongoDbHelpers, IRabbitMqManager rabbitMqManager, IRoleManager roleManager, ISessionManager sessionManager, IWebMessageFactory webMessageFactory, IWebServiceManager webServiceManager, IWindowsServiceManager windowsServiceManager) : base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _certificateManager = certificateManager;
            _compressionManager = compressionManager;
            _flexDiskDatabaseManager = flexDiskDatabaseManager;
            _flexDiskManager = flexDiskManager;
            _hostProuSettings = hostProuSettings;
            _licenseManager = licenseManager;
            _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
            _prouDatabaseManager = prouDatabaseManager;
            _prouMongoDbHelpers = prouMongoDbHelpers;
            _rabbitMqManager = rabbitMqManager;
            _webServiceManager = webServiceManager;
            _windowsServiceManager = windowsServiceManager;
        }

        [HttpGet("backup")]
        public WebMessage GetBackup()
        {
            // The authorisation check sits outside the try block, so whatever it throws is not
            // turned into an error message here.
            RequiresAdmin();
            var message = CreateSuccessMessage();
            try
            {
                lock (_backupLock)
                {
                    // The same timestamp names the backup folder and the archive inside it, which
                    // is the id GetBackupById expects.
                    string timestamp = DateTime.UtcNow.ToFilename();
                    string outputDir = Path.Combine(@"backups\", timestamp);
                    // The marker lives in backups\ itself rather than in the timestamped folder,
                    // so GetBackupList and PostRestore can find it without knowing the timestamp.
                    var processingFile = new FileInfo(Path.Combine(@"backups\", ".processing"));
                    // A .processing marker counts as a running backup only if it was written in
                    // the last 5 minutes. An older marker is treated as stale, but this runtime
                    // cannot abort a backup thread that is still alive, so that one is reported
                    // as running too rather than waited for under the lock.
                    if (processingFile.Exists && DateTime.Now < processingFile.LastWriteTime.AddMinutes(5) || _backupThreads.Any(thread => thread.IsAlive))
                    {
                        // Returning inside the lock releases it without starting a thread.
                        return CreateAlertMessage("Backup already running - please wait.");
                    }
                    // Any thread still listed here is no longer alive, so clearing only drops
                    // finished threads before the new one is added.
                    _backupThreads.Clear();
                    // The request returns its success message as soon as the thread starts.
                    // Progress is visible through GetBackupList, and failures only through the log
                    // and the .failed file.
                    _backupThreads.Add(ThreadUtility.Start(() =>
                    {
                        try
                        {
                            // The folder is created before the marker is written, and the
                            // five-minute window in the check above counts from the marker's last
                            // write.
                            Directory.CreateDirectory(outputDir);
                            processingFile.Touch();

                            // The connection string is read inside the thread when it runs, not
                            // when the request arrived.
                            string connStr = _prouDatabaseManager.Settings.GetConnectionString();
                            string backupProfileUnityFilename = string.Format("ProU-Backup-{0}.zip", timestamp);
                            // Looks up the Windows service whose executable path matches
                            // mongod.exe, ignoring case; its path is then parsed for the config
                            // file location.
                            INtService service = _windowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
                            // GetConfigurationPath returns an empty string when no --config
                            // argument is found.
                            string dbServerConfiguration = GetConfigurationPath(service);
                            var dbInstanceConfiguration = _prouDatabaseManager.GetConfigFile(dbServerConfiguration);
                            // Stops mongod before editing its config file; the rewritten file
                            // without TLS only takes effect when the service starts again.
                            _windowsServiceManager.Stop(service.ServiceName);
                            Tls tls = dbInstanceConfiguration.Net.Tls;
                            // TLS is cleared only in memory here, and the original object is kept
                            // so the finally block can write it back.
                            dbInstanceConfiguration.Net.Tls = null;

                            try
                            {
                                // The TLS-free config is saved and mongod started before the
                                // dumps, so the backup calls connect while TLS is off.
                                _prouDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                                _windowsServiceManager.Start(service.ServiceName);

                                // outputDir is passed by ref, so either backup call may change it.
                                _prouDatabaseManager.BackupDatabase(connStr, ref outputDir);
                                // Both dumps use the same outputDir variable, so the FlexDisk call
                                // receives whatever value the first call left in it.
                                _flexDiskDatabaseManager.BackupDatabase(connStr, ref outputDir);
                            }
                            catch (Exception)
                            {
                                // Logs a warning and rethrows, so the finally below still restores
                                // TLS and the outer catch records the error and writes .failed.
                                _logger.Warn("There was a problem creating the database backup.");
                                throw;
                            }
                            finally
                            {
                                // mongod is stopped, the saved TLS block is written back and the
                                // service is started, so it comes back with the TLS settings it
                                // had before.
                                _windowsServiceManager.Stop(service.ServiceName);
                                dbInstanceConfiguration.Net.Tls = tls;
                                _prouDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                                _windowsServiceManager.Start(service.ServiceName);
                            }

                            // The lambda captured outputDir, so this uses its value after the two
                            // ref calls, which need not be the original backups\{timestamp} path.
                            string sourceFolder = string.Format(@"{0}", outputDir);
                            string outputFile = string.Format(@"{0}\{1}", outputDir, backupProfileUnityFilename);

                            // The archive is written inside the folder it compresses. When
                            // outputDir was unchanged, it ends up at
                            // backups\{timestamp}\ProU-Backup-{timestamp}.zip.
                            _compressionManager.CompressDirectory(sourceFolder, outputFile, OutArchiveFormat.SevenZip);

                            // Older backup directories are pruned only on success.
                            DirectoryUtility.KeepTheLatestDirectories(@"backups\", 3);
                        }
                        catch (Exception e)
                        {
                            _logger.Error(e, "Get backup");
                            // Failed to make a backup; remove ".processing" file so a new backup can occur.
                            processingFile.Delete();
                            //create failed file...
                            System.IO.File.WriteAllText(Path.Combine(outputDir, ".failed"), e.Message);
                        }
                        finally
                        {
                            // Runs on success and failure alike, so the marker is gone once the
                            // thread ends. FileInfo.Delete does not throw for a missing file, so a
                            // repeat after the catch branch has no effect.
                            processingFile.Delete();
                            // Also removes a .processing file inside the backup folder itself, if
                            // one is there.
                            System.IO.File.Delete(Path.Combine(outputDir, ".processing"));
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                // Only errors in the locked start-up section land here; exceptions thrown inside
                // the backup thread never reach this catch.
                message = CreateErrorMessage(e);
            }
            return message;
        }

        [HttpGet("backup/{id}")]
        public FileStreamResult GetBackupById([FromRoute] string id)
        {
            RequiresAdmin();
            // For an id X the file looked up is backups\X\ProU-Backup-X.zip.
            string backupFilename = string.Format("ProU-Backup-{0}.zip", id);
            // The id is the timestamp folder name; the file is the one GetBackup wrote there.
            var file = new FileInfo(Path.Combine(@"backups\", id, backupFilename));
            // FileStreamResult disposes the stream once the response is written; a missing archive
            // yields null.
            return file.Exists
                ? File(new FileStream(file.FullName, FileMode.Open), "application/octet-stream", backupFilename)
                : null;
        }

        [HttpGet("backup/list")]
        public WebMessage GetBackupList()
        {
            RequiresAdmin();
            var message = CreateSuccessMessage();
            try
            {
                lock (_backupLock)
                {
                    // The archives are read under the lock, so the list is not taken while a
                    // backup is being started or a restore is running.
                    List<DatabaseUtility.BackupArchive> backups = DatabaseUtility.GetBackupArchives(@"backups\").ToList();
                    // An empty backups folder gives an alert instead of an empty list.
                    if (backups.Count < 1) return CreateAlertMessage("You have no backups.");
                    // Sorted oldest first, so the last entry is the newest; that one is marked
                    // Processing while the marker exists.
                    backups.Sort((a, b) => a.Created < b.Created ? -1 : (a.Created > b.Created ? 1 : 0));
                    // Only the marker's existence is checked here, not its age as in GetBackup.
                    bool processing = System.IO.File.Exists(Path.Combine(@"backups\", ".processing"));
                    if (processing)
                    {
                        // After the oldest-first sort, index Count - 1 is the newest archive. For
                        // archives created at times 3, 1, 2 the order becomes 1, 2, 3, and the one
                        // created at time 3 is marked.
                        backups[backups.Count - 1].State = "Processing";
                    }
                    message.Tag = backups;
                }
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }
            return message;
        }

        [HttpGet("connectionstatus")]
        public WebMessage GetConnectionStatus()
        {
            RequiresClaims("admin");
            var message = CreateSuccessMessage();
            try
            {
                // The payload is whatever HostConnectedTo reports; failures become an error
                // message.
                message.Tag = _prouDatabaseManager.HostConnectedTo;
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }
            return message;
        }

        [HttpGet("connectionstring")]
        public WebMessage GetConnectionString()
        {
            RequiresClaims("admin");
            var message = CreateSuccessMessage();
            try
            {
                // The password is masked; PostRestore relies on this exact masked form to
                // recognise that the current string was sent back.
                message.Tag = _prouDatabaseManager.Settings.GetConnectionString().MaskUri("<masked_pwd>");
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }
            return message;
        }

        [HttpGet("connectionstring/copy")]
        public WebMessage GetConnectionStringCopy()
        {
            RequiresClaims("admin");
            var message = CreateSuccessMessage();
            try
            {
                // Unlike GetConnectionString, this returns the full unmasked string, passed
                // through AesEncrypt.
                message.Tag = _prouDatabaseManager.Settings.GetConnectionString().AesEncrypt();
            }
            catch (Exception e)
            {
                message = CreateErrorMessage(e);
            }
            return message;
        }

        [HttpPost("connectionstring")]
        public WebMessage PostConnectionString([FromForm] string connectionString)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage("Connection string updated.");
            try
            {
                // Holding the lock stops a change from interleaving with a backup start or a
                // restore. It covers only verification and the thread start, not the save and
                // restarts.
                lock (_backupLock)
                {
                    //Mongo rev2 driver has an issue connecting to a database if the credential contains the '@' character.
                    //The workaround is to encode that '@'.
                    if (connectionString.StartsWith("mongodb:", true, System.Globalization.CultureInfo.InvariantCulture))
                    {
                        // LastIndexOf finds the @ that separates credentials from the host, so any
                        // earlier @ must belong to the user or password. A string with no @ is
                        // left unchanged, and a mongodb+srv: string does not pass the prefix
                        // check.
                        var atPos = connectionString.LastIndexOf("@", StringComparison.Ordinal);
                        if (atPos >= 0)
                        {
                            connectionString = connectionString.Substring(0, atPos).Replace("@", "%40") + connectionString.Substring(atPos);
                        }
                    }
                    // The mongod config file decides which client certificates are used for the
                    // test connection.
                    MongoConfigFile configFile = _prouMongoDbHelpers.GetConfigFile();
                    var mongoCertificates = _certificateManager.GetMongoCertificates(configFile);
                    // The string is verified against the current mongod certificates before
                    // anything is saved.
                    _mongoConnectionStringBuilder.VerifyConnectionString(connectionString, mongoCertificates);
                    // Saving, publishing the new string and restarting the database manager and
                    // the web service happen after the response has been returned.
                    ThreadUtility.Start(() =>
                    {
                        // This runs on a worker thread after the response is sent, so failures
                        // here are neither caught below nor reported to the caller.
                        _prouDatabaseManager.Settings.SetConnectionString(connectionString);
                        _prouDatabaseManager.Settings.Save(DatabaseKeyName.ConnectionString);
                        // The new string is published only after it is saved, and the database
                        // manager restarts before the web service.
                        _rabbitMqManager.PublishConnectionString();
                        _prouDatabaseManager.Restart();
                        _webServiceManager.Restart();
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Post connstr");
                // The caller gets a fixed failure text; the exception itself goes only to the log.
                message = CreateErrorMessage("Updating connection string failed.");
            }
            return message;
        }

        [HttpPost("restore")]
        public WebMessage PostRestore([FromForm] string connectionString, IFormFile file)
        {
            RequiresAdmin();
            var message = CreateSuccessMessage(Res.WmDatabaseRestored);
            try
            {
                lock (_backupLock)
                {
                    // restores\{timestamp} receives the extracted archive. It is outside the
                    // DisposableDirectory and is not removed by this method.
                    string timestamp = DateTime.UtcNow.ToFilename();
                    string extractedDir = Path.Combine(@"restores\", timestamp);
                    // This is the same marker path GetBackup writes.
                    var processingFile = new FileInfo(Path.Combine(@"backups\", ".processing"));
                    // A restore is refused while a recent backup marker exists or a backup thread
                    // is still alive, as GetBackup does.
                    if (processingFile.Exists && DateTime.Now < processingFile.LastWriteTime.AddMinutes(5) || _backupThreads.Any(thread => thread.IsAlive))
                    {
                        return CreateAlertMessage("Backup running - please wait.");
                    }
                    // A restore writes no marker of its own. It holds _backupLock for its whole
                    // run, which keeps GetBackup and GetBackupList waiting until it finishes.
                    _backupThreads.Clear();

                    var connStr = connectionString;
                    if (file != null)
                    {
                        // Make sure user is connecting to local database if they provide a connection string
                        if (connStr.IsNotEmpty())
                        {
                            // If the client sent back the masked string from GetConnectionString
                            // (compared case-insensitively), the real stored string is used
                            // instead, so verification has the true password.
                            if (connStr.ToLowerInvariant() == _prouDatabaseManager.Settings.GetConnectionString().MaskUri("<masked_pwd>").ToLowerInvariant()) connStr = _prouDatabaseManager.Settings.GetConnectionString();
                            X509Certificate2[] certs = null;
                            MongoConfigFile configFile = _prouMongoDbHelpers.GetConfigFile();
                            // Client certificates are loaded only when the mongod config has TLS
                            // or SSL settings.
                            if (configFile.Net.Tls != null || configFile.Net.Ssl != null)
                            {
                                certs = _certificateManager.GetMongoCertificates(configFile);
                            }
                            // Verification happens before the uploaded file is read, so a refused
                            // string ends the request before any data is touched.
                            _mongoConnectionStringBuilder.VerifyConnectionString(connStr, certs);
                        }

                        // The enabled license-server entry for this machine is read before the
                        // restore replaces the data; it is used when High Availability is removed.
                        var clusterInfo = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logger, true).FirstOrDefault(x =>
                            string.Equals(x.ServerAddress, EnvironmentUtility.Fqdn, StringComparison.CurrentCultureIgnoreCase) && !x.Disabled);

                        // These are declared outside the using block so the High Availability
                        // branch after it can reuse the service and its config.
                        INtService service;
                        string dbServerConfiguration;
                        MongoConfigFile dbInstanceConfiguration;
                        // The uploaded archive is copied into a DisposableDirectory that is
                        // disposed when this block ends; the extracted files live in extractedDir
                        // instead.
                        using (var tempDir = new DisposableDirectory())
                        {
                            var fileName = file.FileName;
                            if (fileName.IsEmpty())
                            {
                                // An upload without a file name gets a GUID-based .zip name.
                                fileName = String.Format("{0}.zip", Guid.NewGuid());
                            }
                            // GetFileName keeps only the last path segment, so a client name of
                            // C:\tmp\b.zip becomes b.zip and the copy lands directly in tempDir.
                            fileName = Path.GetFileName(fileName);
                            _logger.Info(String.Format("Database restore filename: {0}", fileName));

                            string filename = Path.Combine(tempDir.FullName, fileName);

                            //Save file for backup processing
                            using (Stream fileOut = System.IO.File.OpenWrite(filename))
                            {
                                file.CopyTo(fileOut);
                            }

                            // With no connection string supplied, the restore targets the
                            // database that is currently configured.
                            if (connStr.IsEmpty()) connStr = _prouDatabaseManager.Settings.GetConnectionString();
                            try
                            {
                                // A decompression failure is logged at debug level and rethrown to
                                // the outer catch, which reports the generic restore error.
                                _compressionManager.DecompressAllFiles(filename, extractedDir);
                            }
                            catch (Exception e)
                            {
                                _logger.Debug("Failed to decompress file: {0}", e.Message);
                                throw;
                            }

                            // The archive must hold at least one directory; each top-level
                            // directory is restored on its own.
                            string[] dirs = Directory.GetDirectories(extractedDir);
                            if (dirs.Length < 1)
                            {
                                throw new DatabaseRestoreException("Backup file does not appear to be valid.");
                            }

                            // This uses the same mongod service lookup and config path as
                            // GetBackup.
                            service = _windowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
                            // temporarily remove TLS config to allow connect and then restore TLS config after restore
                            dbServerConfiguration = GetConfigurationPath(service);
                            dbInstanceConfiguration = _prouDatabaseManager.GetConfigFile(dbServerConfiguration);
                            Tls tls = null;
                            // Unlike GetBackup, mongod is stopped and reconfigured only when its
                            // config has a TLS block. tls stays null otherwise, which tells the
                            // finally whether to put it back.
                            if (dbInstanceConfiguration.Net.Tls != null)
                            {
                                _windowsServiceManager.Stop(service.ServiceName);
                                tls = dbInstanceConfiguration.Net.Tls;
                                dbInstanceConfiguration.Net.Tls = null;
                                _prouDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                                _windowsServiceManager.Start(service.ServiceName);
                            }

                            try
                            {
                                // Folders are handled in the order Directory.GetDirectories
                                // returns them. An exception in one skips the rest but still
                                // reaches the finally.
                                foreach (string dir in dirs)
                                {
                                    var dirInfo = new DirectoryInfo(dir);
                                    // For backwards-compatibility
                                    if (dirInfo.Name.Contains("flexdisk"))
                                    {
                                        // Contains is ordinal and case-sensitive, so only folder
                                        // names with a lowercase "flexdisk" go to the FlexDisk
                                        // manager.
                                        _flexDiskDatabaseManager.RestoreDatabase(connStr, dirInfo.FullName, true);
                                    }
                                    else
                                    {
                                        _prouDatabaseManager.RestoreDatabase(connStr, dirInfo.FullName, true);
                                    }
                                }
                            }
                            finally
                            {
                                // Runs only when TLS was removed above, and writes it back even if
                                // a restore threw.
                                if (tls != null)
                                {
                                    _windowsServiceManager.Stop(service.ServiceName);
                                    dbInstanceConfiguration.Net.Tls = tls;
                                    _prouDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                                    _windowsServiceManager.Start(service.ServiceName);
                                }
                            }
                        }

                        // If user provided a connection string, then save it
                        if (connStr.IsNotEmpty())
                        {
                            // connStr was filled from the current settings when empty, so it holds
                            // either the verified supplied string or the current one.
                            _prouDatabaseManager.Settings.SetConnectionString(connStr);
                            _prouDatabaseManager.Settings.Save(DatabaseKeyName.ConnectionString);
                        }

                        // The version check runs against the restored data after the connection
                        // string is saved.
                        _prouDatabaseManager.ValidateDatabaseVersion();

                        _hostProuSettings.Refresh(false, false, false);
                        // Refresh loaded the settings from the restored data, so this compares the
                        // local mongod replication config with the restored cluster configuration.
                        if (dbInstanceConfiguration.Replication == null)
                        {
                            _logger.Debug("The restored database was part of a cluster, but this machine is not; removing cluster information.");
                            // The local mongod config has no replication section, so any cluster
                            // configuration loaded from the restored data is cleared in
                            // _hostProuSettings.
                            _hostProuSettings.Cluster.ClusterConfiguration = null;
                        }
                        else if (_hostProuSettings.Cluster.ClusterConfiguration == null)
                        {
                            _logger.Debug("The restored database does not include a cluster configuration, but this machine is configured for High Availability; turning off High Availability.");

                            // The FlexDisk service, the database manager and mongod are stopped,
                            // in that order, before the replication settings are removed. mongod
                            // is started again before the connection string is rebuilt.
                            _flexDiskManager.StopFlexDiskNtService();

                            _prouDatabaseManager.Stop(false);
                            _windowsServiceManager.Stop(service.ServiceName);

                            //remove ReplicaSet From MongoDB Config File File
                            dbInstanceConfiguration.Replication = null;
                            dbInstanceConfiguration.Security.KeyFile = null;
                            _logger.Debug("Removed replica inforation from the Mongo configuration.");
                            _prouDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                            _windowsServiceManager.Start(service.ServiceName);

                            //remove ReplicaSetName= From Conn Str
                            string currentConnStr = _hostProuSettings.Database.GetConnectionString();
                            // The current string is parsed, its replica set name set to null and
                            // the string rebuilt, so a string with replicaSet=rs0 loses that
                            // option.
                            IMongoConnectionStringParams connectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(currentConnStr);
                            connectionStringParams.ReplicaSetName = null;
                            string newConnStr = _mongoConnectionStringBuilder.BuildConnectionString(connectionStringParams);
                            _logger.Debug("Updating the connection string information.");
                            _hostProuSettings.Database.SetConnectionString(newConnStr);
                            _hostProuSettings.Database.Save(DatabaseKeyName.ConnectionString);

                            // FlexDisk
                            _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();

                            // License Server
                            LicenseServerHelpers.SetMongoConnStrForLicenseServer(_logger, _hostProuSettings.Database, clusterInfo.ServerAddress, clusterInfo.Port, newConnStr);

                            // The FlexDisk service starts again only after its settings and the
                            // license server string use the rebuilt connection string.
                            _flexDiskManager.StartFlexDiskNtService();
                        }

                        //Restore License Keys
                        long count;
                        // count is the total reported by GetAll; licenses are deleted one by one
                        // only when it is above zero.
                        IList<ILicense> licenses = _licenseManager.GetAll(null, out count, null);
                        // Licenses from the restored database are cleared, together with the
                        // activation key, the license contact addresses and the license users.
                        _licenseManager.Settings.ActivationKey = string.Empty;
                        _licenseManager.Settings.Save(DatabaseKeyName.ConnectionString);
                        if (count > 0)
                        {
                            foreach (var license in licenses)
                            {
                                _logger.Debug("DatabaseController::PostRestore => about to delete license " + license.Id);
                                _licenseManager.Delete(null, license.Id);
                            }
                        }

                        // License contact addresses, license users and failed license users from
                        // the restored data are all removed.
                        _prouDatabaseManager.DeleteAll<LicenseServerContactAddress>();
                        _prouDatabaseManager.DeleteAll<LicenseUser>();
                        _prouDatabaseManager.DeleteAll<FailedLicenseUser>();

                        // fqdnHost is the host part of the local FQDN read as a URI. FlexDisk
                        // servers whose Address matches it, ignoring case, are kept; every other
                        // server is removed.
                        string fqdnHost = EnvironmentUtility.Fqdn.ToUri().Host;
                        var flexDiskServers = _prouDatabaseManager.GetAll<FlexDiskServer>().Where(x => !x.Address.Equals(fqdnHost, StringComparison.InvariantCultureIgnoreCase)).ToList();
                        if (flexDiskServers.Any())
                        {
                            _logger.Info("DatabaseController::PostRestore => Remove non-Local FlexDiskServers: " + string.Join(",", flexDiskServers.Select(x => x.Address)));
                            _prouDatabaseManager.BulkDeleteAsync(flexDiskServers);
                        }

                        // Refresh ProU and License settings
                        ThreadUtility.Start(() => _hostProuSettings.Refresh(true, false, false), 2000);
                    }
                    else
                    {
                        // Reached when no file was uploaded; the outer catch turns this into the
                        // generic restore error.
                        throw new DatabaseRestoreException("File is not in proper format.");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Post rest");
                // Every restore failure, from a refused connection string to a bad archive,
                // returns the same localized message; the details go only to the log.
                message = CreateErrorMessage(Res.WmCouldNotRestoreDatabase);
            }
            return message;
        }

        private string GetConfigurationPath(INtService ntService)
        {
            // Applies _cfgRegex to the service's ExecutablePath and reads the cfg group of the
            // first match.
            var m = _cfgRegex.Match(ntService.ExecutablePath);
            if (!m.Success) return "";
            string path = m.Groups["cfg"].Value;
            // ExpandEnvironmentVariables replaces %NAME% tokens with their values and leaves
            // undefined names as they are.
            return Environment.ExpandEnvironmentVariables(path);
        }
    }
}
