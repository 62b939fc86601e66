/*
 * Serves the "database" API routes for backing up and restoring the MongoDB data and for reading,
 * copying and replacing its connection string, with every route passed through RerouteOrRun.
 * Backup, backup list, connection-string update and restore all lock on the static _backupLock.
 * Backup and restore also share the static _backupThreads list and a ".processing" marker under
 * backups\, so a fresh backup blocks new work and an older running backup thread is aborted. Both
 * find the mongod service, read its config path from the service command line with
 * GetConfigurationPath, and strip TLS from that config while they work. They then put TLS back and
 * restart the service.
 */
using GARRETEC.Public.Extensions;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Security;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.LicenseKeyApi;
using ProfileUnity.Web.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Web;
using Environment = System.Environment;

namespace ProfileUnity.Web.Modules.Main.Api {
  /// <summary>
  /// Route handlers return a WebMessage, an alert message, a stream download or null. Except for
  /// the three admin-claim endpoints, each handler runs ThrowErrorIfNotAuthorized inside its try,
  /// so an authorization failure comes back as an error message.
  /// </summary>
  public class DatabaseModule : AuthenticatedApiModule {
    private readonly ICompressionManager _compressionManager;
    private readonly IHostProuSettings _hostProuSettings;
    private readonly IFlexDiskDatabaseManager _flexDiskDatabaseManager;
    private readonly IFlexDiskManager _flexDiskManager;
    private readonly IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
    private readonly IProuMongoDbHelpers _prouMongoDbHelpers;
    private readonly IRabbitMqManager _rabbitMqManager;
    private readonly IWindowsServiceManager _windowsServiceManager;
    private readonly ICertificateManager _certificateManager;

    /// <summary>
    /// Pulls the value after "--config" out of a service command line into the "cfg" group; the
    /// three alternatives end it at a quote, a space or CRLF. For example, mongod.exe --config
    /// "C:\mongo\mongod.cfg" --service gives cfg = C:\mongo\mongod.cfg.
    /// </summary>
    private static readonly Regex _cfgRegex = new Regex(@"(--config \""*(?<cfg>.*)\""|--config \""*(?<cfg>.*) |--config \""*(?<cfg>.*)\r\n)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Static, so one lock covers every instance of the module and every request.
    /// </summary>
    private static readonly object _backupLock = new object();
    /// <summary>
    /// Holds the background backup threads; GetBackup and PostRestore abort, join and clear the
    /// live ones before doing their own work.
    /// </summary>
    private static readonly IList<Thread> _backupThreads = new List<Thread>();

    public DatabaseModule(ILogManager logManager,
      IWebMessageFactory webMessageFactory,
      IWebServiceManager webServiceManager,
      ISessionManager sessionManager,
      IProuDatabaseManager prouDatabaseManager,
      IProuMongoDbHelpers prouMongoDbHelpers,
      IRoleManager roleManager,
      IHostProuSettings hostProuSettings,
      IFlexDiskDatabaseManager flexDiskDatabaseManager,
      ICompressionManager compressionManager,
      IRabbitMqManager rabbitMqManager,
      IMongoConnectionStringBuilder mongoConnectionStringBuilder,
      ILicenseManager licenseManager,
      IWindowsServiceManager windowsServiceManager,
      ICertificateManager certificateManager,
      IFlexDiskManager flexDiskManager) : base(
      logManager, webMessageFactory, webServiceManager, sessionManager, prouDatabaseManager, roleManager, licenseManager, prouMongoDbHelpers, "database") {
      _hostProuSettings = hostProuSettings;
      _flexDiskDatabaseManager = flexDiskDatabaseManager;
      _mongoConnectionStringBuilder = mongoConnectionStringBuilder;
      _prouMongoDbHelpers = prouMongoDbHelpers;
      _compressionManager = compressionManager;
      _rabbitMqManager = rabbitMqManager;
      _windowsServiceManager = windowsServiceManager;
      _certificateManager = certificateManager;
      _flexDiskManager = flexDiskManager;

      // Points the compression manager at the 7z.dll library used by CompressDirectory and
      // DecompressAllFiles below.
      _compressionManager.SetLibraryPath("7z.dll");

      Get["backup"] = o => RerouteOrRun(GetBackup);
      Get["backup/{id}"] = o => RerouteOrRun(() => GetBackupById(o));
      Get["backup/list"] = o => RerouteOrRun(GetBackupList);
      Get["connectionstatus"] = o => RerouteOrRun(GetConnectionStatus);
      Get["connectionstring"] = o => RerouteOrRun(GetConnectionString);
      Get["connectionstring/copy"] = o => RerouteOrRun(GetConnectionStringCopy);
      Post["connectionstring"] = o => RerouteOrRun(PostConnectionString);
      Post["restore"] = o => RerouteOrRun(PostRestore);
    }

    /// <summary>
    /// Starts the backup on a background thread and returns a success message at once, so later
    /// backup failures never reach the caller. They are only logged and written to a ".failed" file
    /// in the backup directory.
    /// </summary>
    private object GetBackup() {
      WebMessage message = CreateSuccessMessage();
      try {
        lock (_backupLock) {
          ThrowErrorIfNotAuthorized();
          // The same timestamp names the output directory and the zip file, which is how
          // GetBackupById finds an archive from its id.
          string timestamp = DateTime.UtcNow.ToFilename();
          string outputDir = @"backups\" + timestamp;
          FileInfo processingFile = new FileInfo(Path.Combine(@"backups\", ".processing"));
          // A marker older than five minutes is treated as stale and ignored. Example: a marker
          // written at 10:00 makes a request at 10:03 get the alert, while a request at 10:06 goes
          // ahead.
          if (processingFile.Exists && DateTime.Now < processingFile.LastWriteTime.AddMinutes(5)) {
            return CreateAlertMessage("Backup already running - please wait.");
          }
          // Any live earlier backup thread is aborted and joined before the list is cleared, so
          // the list then holds only the thread started here.
          foreach (Thread thread in _backupThreads.Where(thread => thread.IsAlive)) {
            thread.Abort();
            thread.Join();
          }
          _backupThreads.Clear();
          _backupThreads.Add(ThreadUtility.Start(() => {
            try {
              Directory.CreateDirectory(outputDir);
              // The marker's write time starts the five-minute window checked above and is what
              // GetBackupList looks for.
              processingFile.Touch();


              string connStr = ProuDatabaseManager.Settings.GetConnectionString();
              string backupProfileUnityFilename = string.Format("ProU-Backup-{0}.zip", timestamp);
              // The mongod service is found by its executable path; its command line supplies the
              // config file that is edited below.
              INtService service = _windowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
              string dbServerConfiguration = GetConfigurationPath(service);
              var dbInstanceConfiguration = ProuDatabaseManager.GetConfigFile(dbServerConfiguration);
              // The service must be stopped before its config is rewritten. The TLS section is
              // kept in tls and nulled, so the restarted server accepts the backup connection
              // without TLS.
              _windowsServiceManager.Stop(service.ServiceName);
              Tls tls = dbInstanceConfiguration.Net.Tls;
              dbInstanceConfiguration.Net.Tls = null;

              try {
                ProuDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                _windowsServiceManager.Start(service.ServiceName);

                // Both backups take outputDir by ref, so the later archive paths use whatever
                // directory they leave in it.
                ProuDatabaseManager.BackupDatabase(connStr, ref outputDir);
                _flexDiskDatabaseManager.BackupDatabase(connStr, ref outputDir);
              }
              catch (Exception) {
                LogManager.Warn("There was a problem creating the database backup.");
                throw;                
              }
              finally {
                // Runs whether or not the backup succeeded: TLS is put back and the service
                // restarted. The catch above only logs a warning and rethrows to the outer
                // handler.
                _windowsServiceManager.Stop(service.ServiceName);
                dbInstanceConfiguration.Net.Tls = tls;
                ProuDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                _windowsServiceManager.Start(service.ServiceName);
              }

              // The archive is written inside the same directory that is being compressed.
              string sourceFolder = string.Format(@"{0}", outputDir);
              string outputFile = string.Format(@"{0}\{1}", outputDir, backupProfileUnityFilename);
                            
              _compressionManager.CompressDirectory(sourceFolder, outputFile, OutArchiveFormat.SevenZip);

              // Prunes older backup directories once the new archive exists.
              DirectoryUtility.KeepTheLatestDirectories(@"backups\");
            }
            catch (Exception e) {
              // Any failure inside the thread lands here and never reaches the HTTP response.
              LogManager.Error(e, "Get backup");
              // Failed to make a backup; remove ".processing" file so a new backup can occur.
              processingFile.Delete();
              //create failed file...
              File.WriteAllText(Path.Combine(outputDir, ".failed"), e.Message);
            }
            finally {
              // Removes the marker on every path so the next backup or restore is not blocked for
              // five minutes, and also deletes a ".processing" file inside outputDir.
              processingFile.Delete();
              File.Delete(Path.Combine(outputDir, ".processing"));
            }
          }));
        }
      }
      catch (Exception e) {
        // Only failures before the thread starts, such as authorization, are reported to the
        // caller.
        message = CreateErrorMessage(e);
      }
      return message;
    }

    /// <summary>
    /// Maps an id, the timestamp directory name, to backups\{id}\ProU-Backup-{id}.zip and streams
    /// it as a download, or returns null when it does not exist. It does not take _backupLock.
    /// </summary>
    private object GetBackupById(dynamic o) {
      ThrowErrorIfNotAuthorized();
      string id = (string)o.id;
      string backupFilename = string.Format("ProU-Backup-{0}.zip", id);
      FileInfo file = new FileInfo(Path.Combine(@"backups\", id, backupFilename));
      return file.Exists
        ? Response.AsStream(new FileStream(file.FullName, FileMode.Open)).AsDownload(backupFilename)
        : null;
    }

    /// <summary>
    /// Lists backup archives oldest first by Created, or returns an alert when there are none.
    /// </summary>
    private object GetBackupList() {
      WebMessage message = CreateSuccessMessage();
      try {
        lock (_backupLock) {
          ThrowErrorIfNotAuthorized();
          List<DatabaseUtility.BackupArchive> backups = DatabaseUtility.GetBackupArchives(@"backups\");
          if (backups.Count < 1) return CreateAlertMessage("You have no backups.");
          // Ascending comparer: a negative result puts a before b when a was created earlier.
          backups.Sort((a, b) => a.Created < b.Created ? -1 : (a.Created > b.Created ? 1 : 0));
          bool processing = File.Exists(Path.Combine(@"backups\", ".processing"));
          if (processing) {
            // When the marker exists, the newest entry is taken to be the running backup and
            // labelled "Processing".
            backups[backups.Count - 1].State = "Processing";
          }
          message.Tag = backups;
        }
      }
      catch (Exception e) {
        message = CreateErrorMessage(e);
      }
      return message;
    }

    /// <summary>
    /// Requires the "admin" claim and reports which host the database manager is connected to.
    /// </summary>
    private object GetConnectionStatus() {
      this.RequiresClaims("admin");
      WebMessage message = CreateSuccessMessage();
      try {
        message.Tag = ProuDatabaseManager.HostConnectedTo;
      }
      catch (Exception e) {
        message = CreateErrorMessage(e);
      }
      return message;
    }

    /// <summary>
    /// The password is replaced with "&lt;masked_pwd&gt;"; PostRestore recognises this exact masked
    /// form and swaps in the real string.
    /// </summary>
    private object GetConnectionString() {
      this.RequiresClaims("admin");
      WebMessage message = CreateSuccessMessage();
      try {
        message.Tag = ProuDatabaseManager.Settings.GetConnectionString().MaskUri("<masked_pwd>");
      }
      catch (Exception e) {
        message = CreateErrorMessage(e);
      }
      return message;
    }

    /// <summary>
    /// Returns the full connection string AES-encrypted instead of masked.
    /// </summary>
    private object GetConnectionStringCopy() {
      this.RequiresClaims("admin");
      WebMessage message = CreateSuccessMessage();
      try {
        message.Tag = ProuDatabaseManager.Settings.GetConnectionString().AesEncrypt();
      }
      catch (Exception e) {
        message = CreateErrorMessage(e);
      }
      return message;
    }

    /// <summary>
    /// Validates the new connection string synchronously, so an invalid one is rejected and nothing
    /// is saved. Saving and restarting happen on a background thread after the response. Any error
    /// is logged and replaced by a generic message.
    /// </summary>
    private object PostConnectionString() {
      WebMessage message = CreateSuccessMessage("Connection string updated.");
      try {
        lock (_backupLock) {
          ThrowErrorIfNotAuthorized();
          string connectionString = ((string)Request.Form.ConnectionString);
          //Mongo rev2 driver has an issue connecting to a database if the credential contains the '@' character.
          //The workaround is to encode that '@'.
          if (connectionString.StartsWith("mongodb:", true, System.Globalization.CultureInfo.InvariantCulture)) {
            var atPos = connectionString.LastIndexOf("@", StringComparison.Ordinal);
            if (atPos >= 0) {
              connectionString = connectionString.Substring(0, atPos).Replace("@", "%40") + connectionString.Substring(atPos);
            }
          }
          // Certificates from the local mongod config are passed in so that a TLS connection can
          // be verified.
          MongoConfigFile configFile = _prouMongoDbHelpers.GetConfigFile();
          var mongoCertificates = _certificateManager.GetMongoCertificates(configFile);
          _mongoConnectionStringBuilder.VerifyConnectionString(connectionString, mongoCertificates);
          // The thread saves the string, publishes it, and restarts the database manager and the
          // web service, in that order; the lock is released as soon as the thread has started.
          ThreadUtility.Start(() => {
            ProuDatabaseManager.Settings.SetConnectionString(connectionString);
            ProuDatabaseManager.Settings.Save(DatabaseKeyName.ConnectionString);
            _rabbitMqManager.PublishConnectionString();
            ProuDatabaseManager.Restart();
            WebServiceManager.Restart();
          });
        }
      }
      catch (Exception e) {
        LogManager.Error(e, "Post connstr");
        message = CreateErrorMessage("Updating connection string failed.");
      }
      return message;
    }

    /// <summary>
    /// Restores from an uploaded archive. Each top-level folder is restored into the main or the
    /// flex-disk database, and afterwards cluster settings, licence data and remote FlexDiskServer
    /// entries are reconciled with this machine. Every failure becomes one localised error message.
    /// </summary>
    private object PostRestore() {
      WebMessage message = CreateSuccessMessage(Res.WmDatabaseRestored);
      try {
        lock (_backupLock) {
          ThrowErrorIfNotAuthorized();

          string timestamp = DateTime.UtcNow.ToFilename();
          string extractedDir = Path.Combine(@"restores\", timestamp);
          FileInfo processingFile = new FileInfo(Path.Combine(@"backups\", ".processing"));
          // The same five-minute marker check as GetBackup, so a restore is refused while a fresh
          // backup runs; stale backup threads are then aborted.
          if (processingFile.Exists && DateTime.Now < processingFile.LastWriteTime.AddMinutes(5)) {
            return CreateAlertMessage("Backup running - please wait.");
          }
          foreach (Thread thread in _backupThreads.Where(thread => thread.IsAlive)) {
            thread.Abort();
            thread.Join();
          }
          _backupThreads.Clear();

          // The connection string is optional. Only the first uploaded file is used, and with no
          // file the restore fails with "File is not in proper format".
          var connStr = (string)Request.Form.connectionString;
          var file = Request.Files.FirstOrDefault();
          if (file != null) {
            // Make sure user is connecting to local database if they provide a connection string
            if (connStr.IsNotEmpty()) {
              // The masked string from GetConnectionString is compared case-insensitively and, if
              // it matches, replaced by the real string. Certificates are only loaded when the
              // config has a Tls or Ssl section.
              if (connStr.ToLowerInvariant() == ProuDatabaseManager.Settings.GetConnectionString().MaskUri("<masked_pwd>").ToLowerInvariant()) connStr = ProuDatabaseManager.Settings.GetConnectionString();
              X509Certificate2[] certs = null;
              MongoConfigFile configFile = _prouMongoDbHelpers.GetConfigFile();
              if (configFile.Net.Tls != null || configFile.Net.Ssl != null) {
                certs = _certificateManager.GetMongoCertificates(configFile);
              }
              _mongoConnectionStringBuilder.VerifyConnectionString(connStr, certs);
            }

            // The enabled licence-server entry for this machine's FQDN is read before the restore
            // overwrites the data, because the cluster-removal branch needs its address and port.
            var clusterInfo = LicenseServerHelpers.GetLicenseServersFromMongo(ProuDatabaseManager, LogManager, true).FirstOrDefault(x =>
                string.Equals(x.ServerAddress, EnvironmentUtility.Fqdn, StringComparison.CurrentCultureIgnoreCase) && !x.Disabled);

            INtService service;
            string dbServerConfiguration;
            MongoConfigFile dbInstanceConfiguration;
            // The uploaded archive is saved inside the DisposableDirectory; the extracted files go
            // to restores\{timestamp}, which is outside it.
            using (DisposableDirectory tempDir = new DisposableDirectory()) {
              var fileName = file.Name;
              if (fileName.IsEmpty())
                {
                // A nameless upload gets a GUID .zip name.
                fileName = String.Format("{0}.zip",Guid.NewGuid());
              }
              // Strips any directory part so the file lands in tempDir; for example, C:\x\b.zip
              // becomes b.zip.
              fileName = Path.GetFileName(fileName);
              LogManager.Info(String.Format("Database restore filename: {0}", fileName));

              string filename = Path.Combine(tempDir.FullName, fileName);

              //Save file for backup processing          
              using (Stream fileOut = File.OpenWrite(filename)) {
                file.Value.CopyTo(fileOut);
              }

              // With no connection string supplied, the current one is used for the restore and
              // for the save below.
              if (connStr.IsEmpty()) connStr = ProuDatabaseManager.Settings.GetConnectionString();
              try {
                _compressionManager.DecompressAllFiles(filename, extractedDir);
              }
              catch (Exception e) {
                LogManager.Debug("Failed to decompress file: {0}", e.Message);
                throw;
              }

              // Each top-level folder of the archive is one database dump, and at least one is
              // required.
              string[] dirs = Directory.GetDirectories(extractedDir);
              if (dirs.Length < 1) {
                throw new DatabaseRestoreException("Backup file does not appear to be valid.");
              }

              service = _windowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
              // temporarily remove TLS config to allow connect and then restore TLS config after restore
              dbServerConfiguration = GetConfigurationPath(service);
              dbInstanceConfiguration = ProuDatabaseManager.GetConfigFile(dbServerConfiguration);
              Tls tls = null;
              // Unlike the backup path, TLS is only stripped when the config has a Tls section;
              // otherwise tls stays null and the finally block does nothing.
              if (dbInstanceConfiguration.Net.Tls != null) {
                _windowsServiceManager.Stop(service.ServiceName);
                tls = dbInstanceConfiguration.Net.Tls;
                dbInstanceConfiguration.Net.Tls = null;
                ProuDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                _windowsServiceManager.Start(service.ServiceName);
              }

              try {
                foreach (string dir in dirs) {
                  var dirInfo = new DirectoryInfo(dir);
                  // For backwards-compatibility
                  if (dirInfo.Name.Contains("flexdisk")) {
                    _flexDiskDatabaseManager.RestoreDatabase(connStr, dirInfo.FullName, true);
                  }
                  else {
                    ProuDatabaseManager.RestoreDatabase(connStr, dirInfo.FullName, true);
                  }
                }
              }
              finally {
                // TLS is restored and the service restarted even when a restore throws.
                if (tls != null) {
                  _windowsServiceManager.Stop(service.ServiceName);
                  dbInstanceConfiguration.Net.Tls = tls;
                  ProuDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
                  _windowsServiceManager.Start(service.ServiceName);
                }
              }
            }

            // If user provided a connection string, then save it
            if (connStr.IsNotEmpty()) {
              ProuDatabaseManager.Settings.SetConnectionString(connStr);
              ProuDatabaseManager.Settings.Save(DatabaseKeyName.ConnectionString);
            }

            // The version is checked only after the connection string is saved, so it runs against
            // the database the manager now uses.
            ProuDatabaseManager.ValidateDatabaseVersion();

            _hostProuSettings.Refresh(false, false, false);
            // Compares the local mongod Replication section with the refreshed cluster
            // configuration. Without replication, the cluster configuration is cleared. With
            // replication but no cluster configuration, the replica set is removed from the mongod
            // config and the connection string, and services are updated.
            if (dbInstanceConfiguration.Replication == null) {
              LogManager.Debug("The restored database was part of a cluster, but this machine is not; removing cluster information.");
              _hostProuSettings.Cluster.ClusterConfiguration = null;
            }
            else if (_hostProuSettings.Cluster.ClusterConfiguration == null) {
              LogManager.Debug("The restored database does not include a cluster configuration, but this machine is configured for High Availability; turning off High Availability.");

              // The flex-disk service is stopped before the database and restarted only after
              // every setting points at the new connection string.
              _flexDiskManager.StopFlexDiskNtService();

              // The database manager stops first so the service can be stopped and its config
              // rewritten.
              ProuDatabaseManager.Stop(createCopy: false);
              _windowsServiceManager.Stop(service.ServiceName);

              //remove ReplicaSet From MongoDB Config File File
              dbInstanceConfiguration.Replication = null;
              // The key file is cleared along with Replication.
              dbInstanceConfiguration.Security.KeyFile = null;
              LogManager.Debug("Removed replica inforation from the Mongo configuration.");
              ProuDatabaseManager.SaveConfigFile(dbInstanceConfiguration, dbServerConfiguration);
              _windowsServiceManager.Start(service.ServiceName);

              //remove ReplicaSetName= From Conn Str
              string currentConnStr = _hostProuSettings.Database.GetConnectionString();
              // Parsing and rebuilding the string drops only ReplicaSetName and keeps the other
              // parameters.
              IMongoConnectionStringParams connectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(currentConnStr);
              connectionStringParams.ReplicaSetName = null;
              string newConnStr = _mongoConnectionStringBuilder.BuildConnectionString(connectionStringParams);
              LogManager.Debug("Updating the connection string information.");
              _hostProuSettings.Database.SetConnectionString(newConnStr);
              _hostProuSettings.Database.Save(DatabaseKeyName.ConnectionString);

              // FlexDisk
              _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();

              // License Server
              LicenseServerHelpers.SetMongoConnStrForLicenseServer(LogManager, _hostProuSettings.Database, clusterInfo.ServerAddress, clusterInfo.Port, newConnStr);

              _flexDiskManager.StartFlexDiskNtService();
            }

            //Restore License Keys
            long count;
            // Licence state is not carried over from the restored data: every licence is deleted
            // and the activation key is cleared, along with contact addresses, licence users and
            // failed licence users.
            IList<ILicense> licenses = LicenseManager.GetAll(null, out count);
            LicenseManager.Settings.ActivationKey = string.Empty;
            LicenseManager.Settings.Save(DatabaseKeyName.ConnectionString);
            if (count > 0) {
              foreach (var license in licenses) {
                LogManager.Debug("DatabaseModule::PostRestore => about to delete license " + license.Id);
                LicenseManager.Delete(null, license.Id);
              }
            }

            ProuDatabaseManager.DeleteAll<LicenseServerContactAddress>();
            ProuDatabaseManager.DeleteAll<LicenseUser>();
            ProuDatabaseManager.DeleteAll<FailedLicenseUser>();

            // FlexDiskServer entries whose Address differs from this host, compared
            // case-insensitively, are deleted.
            string fqdnHost = EnvironmentUtility.Fqdn.ToUri().Host;
            var flexDiskServers = ProuDatabaseManager.GetAll<FlexDiskServer>().Where(x => !x.Address.Equals(fqdnHost, StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (flexDiskServers.Any()) {
              LogManager.Info("DatabaseModule::PostRestore => Remove non-Local FlexDiskServers: " + string.Join(",", flexDiskServers.Select(x => x.Address)));
              ProuDatabaseManager.BulkDeleteAsync(flexDiskServers);
            }

            // Refresh ProU and License settings
            ThreadUtility.Start(() => _hostProuSettings.Refresh(true, false, false), 2000);
          }
          else {
            // Reached when no file was uploaded.
            throw new DatabaseRestoreException("File is not in proper format.");
          }
        }
      }
      catch (Exception e) {
        // The details are only logged; the caller gets the localised failure text.
        LogManager.Error(e, "Post rest");
        message = CreateErrorMessage(Res.WmCouldNotRestoreDatabase);
      }
      return message;
    }

    /// <summary>
    /// Returns the expanded --config path from the service command line, or an empty string when
    /// there is none. For example, --config "%ProgramData%\db\mongod.cfg" has %ProgramData%
    /// replaced by its value.
    /// </summary>
    private string GetConfigurationPath(INtService ntService) {
      var m = _cfgRegex.Match(ntService.ExecutablePath);
      if (!m.Success) return "";
      string path = m.Groups["cfg"].Value;
      return Environment.ExpandEnvironmentVariables(path);
    }
  }
}
