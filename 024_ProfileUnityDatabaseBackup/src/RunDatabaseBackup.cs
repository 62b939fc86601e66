/*
 * Takes one backup of the product's MongoDB database and its flex-disk data. A lock file in the
 * local backups folder stops overlapping runs. The mongod Windows service is stopped, its config
 * is saved without TLS, and it is restarted for the dump; the original config is then put back and
 * the service restarted again. The dump folder is zipped, and the archive is uploaded to the
 * cloud, moved to a custom folder, or kept locally with older backups pruned. Errors are logged
 * and never reach the caller.
 */
using System;
using System.IO;
using System.Text;
using ProfileUnity.Compression;
using ProfileUnity.WindowsManagement;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using Amazon.S3.Model;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.DatabaseBackup
{
    class RunDatabaseBackup
    {
        private ILogManager _logManager;
        private IProuDatabaseManager _prouDatabaseManager;
        private ICloudCredentialManager _cloudCredentialManager;
        private IFlexDiskDatabaseManager _flexDiskDatabaseManager;
        private IWindowsServiceManager _windowsServiceManager;
        private ICompressionManager _compressionManager;
        private ICloudManager _cloudManager;
        private IBackupScheduleProuSettings _backupScheduleProuSettings;
        /// <summary>
        /// Only stores the injected managers; nothing is started or queried until Run.
        /// </summary>
        public RunDatabaseBackup(
            ILogManager logManager,
            IProuDatabaseManager prouDatabaseManager,
            ICloudCredentialManager cloudCredentialManager,
            IBackupScheduleProuSettings backupScheduleProuSettings,
            IWindowsServiceManager windowsServiceManager,
            IFlexDiskDatabaseManager flexDiskDatabaseManager,
            ICompressionManager compressionManager,
            ICloudManager cloudManager)
        {
            Console.WriteLine("Loading RunDatabaseBackup object.");
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;
            _cloudCredentialManager = cloudCredentialManager;
            _windowsServiceManager = windowsServiceManager;
            _flexDiskDatabaseManager = flexDiskDatabaseManager;
            _compressionManager = compressionManager;
            _cloudManager = cloudManager;
            _backupScheduleProuSettings = backupScheduleProuSettings;
        }
        /// <summary>
        /// Any exception ends up in the outer catch, so callers never see a failure. A failure
        /// after the lock check also leaves a .failed marker.
        /// </summary>
        public void Run(DatabaseBackup databaseBackup)
        {
            try
            {
                Console.WriteLine($"RunDatabaseBackup starting. Path {databaseBackup.Path}");
                _logManager.Info($"RunDatabaseBackup starting. Path {databaseBackup.Path}");
                Public.Entities.CloudCredential credential = null;
                // An empty Path falls back to the local backups folder, which later selects the
                // pruning branch instead of a move.
                if (string.IsNullOrEmpty(databaseBackup.Path))
                {
                    databaseBackup.Path = @"backups\";
                }
                if(!string.IsNullOrEmpty(databaseBackup.CloudId))
                {
                    // The credential is stored in the product database, which nothing else
                    // starts in this tool.
                    _prouDatabaseManager.Start();
                    // CloudId may be stored encrypted or plain; if decryption fails, the raw value
                    // is used as the credential id.
                    if(SecurityExtensions.TryDecrypt(databaseBackup.CloudId, true, out string decryptedId))
                    {
                        credential = _cloudCredentialManager.GetById(null, decryptedId);
                    }
                    else
                    {
                        credential = _cloudCredentialManager.GetById(null, databaseBackup.CloudId);
                    }
                }
                // A non-null type marks Path as a cloud location, so backupPath switches to
                // forward slashes.
                var cloudCredentialType = DatabaseUtility.GetCloudCredentialType(databaseBackup.Path);
                var folderDate = DateTime.UtcNow.ToFilename();
                // The dump is always written locally first. For Path "D:\bk\" and folder name X,
                // userPath is "D:\bk\X" and path is "backups\X".
                var userPath = Path.Combine(databaseBackup.Path, folderDate);
                var path = Path.Combine(@"backups\", folderDate);

                var backupPath = userPath;
                if (cloudCredentialType != null)
                {
                    backupPath = backupPath.Replace(@"\", "/");
                }

                // The backups folder must exist before the lock file can be written in it.
                Directory.CreateDirectory(@"backups\");
                var lockFile = new FileInfo(Path.Combine(@"backups\", ".processing"));
                // A lock older than five minutes counts as stale. With a lock written at 10:00, a
                // run at 10:03 is rejected and a run at 10:06 goes ahead.
                if (lockFile.Exists && DateTime.Now < lockFile.LastWriteTime.AddMinutes(5))
                {
                    _logManager.Warn("Backup already running - please wait.");
                    Console.WriteLine("Backup already running - please wait.");
                    // This is thrown before the inner try, so the other run's lock is not deleted
                    // and no .failed marker is written.
                    throw new CommandPreflighCheckException("Backup already running - please wait.");
                }

                var compressionFilename = $"ProU-Backup-{folderDate}.zip";

                try
                {
                    Directory.CreateDirectory(path);
                    // Touching the lock after the check starts this run's five-minute window.
                    lockFile.Touch();

                    // The connection string is read before the service is stopped and its config
                    // changed.
                    var connectionString = _prouDatabaseManager.Settings.GetConnectionString();

                    // Get the service to look for its configuration file
                    var ntService = _windowsServiceManager.FindServiceByExecutablePath(new System.Text.RegularExpressions.Regex("mongod.exe", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                    var configPath = GetConfigurationPath(ntService);

                    var config = _prouDatabaseManager.GetConfigFile(configPath);
                    // The service is stopped before the config is saved, so mongod reads the
                    // edited file when it starts.
                    _windowsServiceManager.Stop(ntService.ServiceName);

                    // turn off tls for backup
                    var tlsBackup = config.Net.Tls;
                    config.Net.Tls = null;
                    try
                    {
                        // save backup changes
                        _prouDatabaseManager.SaveConfigFile(config, configPath);
                        // Start the service since we'll actually be talking to MongoDb at this point
                        _windowsServiceManager.Start(ntService.ServiceName);

                        // Both managers take path by ref, so either may change it; its final value
                        // is what gets zipped and where the markers go.
                        _prouDatabaseManager.BackupDatabase(connectionString, ref path);
                        _flexDiskDatabaseManager.BackupDatabase(connectionString, ref path);
                    }
                    catch (Exception)
                    {
                        _logManager.Warn("There was a problem creating the database backup.");
                        Console.WriteLine("There was a problem creating the database backup.");
                        throw;
                    }
                    finally
                    {
                        // This runs even after a failed dump, so the service always gets its
                        // original TLS settings back and is left running. The "complete" message
                        // is written in both cases.
                        _windowsServiceManager.Stop(ntService.ServiceName);

                        // restore to original config value
                        config.Net.Tls = tlsBackup;
                        _prouDatabaseManager.SaveConfigFile(config, configPath);

                        _windowsServiceManager.Start(ntService.ServiceName);
                        _logManager.Info("RunDatabaseBackup complete.");
                        Console.WriteLine("RunDatabaseBackup complete.");
                    }

                    // The archive is written inside the folder being compressed.
                    string name = Path.Combine(path, compressionFilename);
                    _compressionManager.CompressDirectory(path,
                        name,
                        OutArchiveFormat.Zip
                    );

                    if (credential != null)
                    {
                        // After upload, the local zip is deleted. A .cloud marker in the dump
                        // folder records the credential id, the remote path and the file name, one
                        // per line.
                        _cloudManager.FileUpload(credential, databaseBackup.Path, compressionFilename, name, true);
                        new FileInfo(name).Delete();

                        StringBuilder builder = new StringBuilder(credential.Id)
                            .AppendLine()
                            .AppendLine(databaseBackup.Path)
                            .Append(compressionFilename);
                        File.WriteAllText(Path.Combine(path, ".cloud"), builder.ToString());
                    }
                    else if (databaseBackup.Path.TrimEnd('\\') != @"backups\".TrimEnd('\\'))
                    {
                        Directory.CreateDirectory(databaseBackup.Path);
                        var fullName = Path.Combine(databaseBackup.Path, compressionFilename);
                        FileInfo info = new FileInfo(name);
                        info.MoveTo(fullName);

                        string text = databaseBackup.Path + Environment.NewLine + compressionFilename;
                        File.WriteAllText(Path.Combine(path, ".path"), text);
                    }
                    else
                    {
                        // On the default local folder, only the newest three backup directories
                        // are kept.
                        DirectoryUtility.KeepTheLatestDirectories(@"backups\", 3);
                    }
                }
                catch (Exception ex)
                {
                    _logManager.Error(ex);
                    Console.WriteLine(ex);

                    lockFile.Delete();
                    
                    // The error message is written as a .failed marker under the user-facing path.
                    File.WriteAllText(Path.Combine(userPath, ".failed"), ex.Message);
                }
                finally
                {
                    // The lock is released whether the backup succeeded or failed.
                    lockFile.Delete();
                }
            }
            catch (Exception ex)
            {
                _logManager.Error(ex);
                Console.WriteLine(ex);
            }

        }

        /// <summary>
        /// Both alternatives capture into the same cfg group. For `mongod.exe --config
        /// "C:\Mongo\mongod.cfg"` it yields C:\Mongo\mongod.cfg, and for `--config D:\m.cfg` it
        /// yields D:\m.cfg.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _cfgRegex = new System.Text.RegularExpressions.Regex(
            @"--config\s+(?:""(?<cfg>[^""]+)""|(?<cfg>\S+))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns an empty string when the service command line has no --config option; otherwise
        /// %VAR% references in the path are expanded.
        /// </summary>
        private string GetConfigurationPath(INtService ntService)
        {
            var match = _cfgRegex.Match(ntService.ExecutablePath);
            if (!match.Success)
                return string.Empty;
            return System.Environment.ExpandEnvironmentVariables(match.Groups["cfg"].Value);
        }
    }
}
