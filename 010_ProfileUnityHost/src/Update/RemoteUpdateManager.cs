/*
 * Downloads and applies a newer installer package. RunUpdate fetches a JSON descriptor through the
 * configured proxy and compares its version with the running assembly. It then reuses or downloads
 * update.msi, checks its SHA1 hash and launches msiexec. Progress goes into one static
 * UpdateProgress shared by every instance, which StartUpdateProgress replaces at the start of each
 * run and which UpdateStatus reads. Every failure inside a run is recorded as a Failed state with
 * its message and then rethrown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using MongoDB.Driver.Linq;
using ProfileUnity.Host.Exceptions;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Host.Update
{
    /// <summary>
    /// Remote update manager class.
    /// </summary>
    public class RemoteUpdateManager : IRemoteUpdateManager
    {
        /// <summary>
        /// Static, so any instance's UpdateStatus sees a run started through another instance.
        /// Until the first run it holds only the Unknown state.
        /// </summary>
        private static IUpdateProgress _updateProgress = new UpdateProgress
        {
            ProgressState = UpdateProgressState.Unknown
        };

        private readonly ILogManager _logManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        /// <summary>
        /// The path is fixed, so a file left by an earlier run can be reused when its hash still
        /// matches.
        /// </summary>
        private readonly string _updateLocalLocation = Path.Combine(EnvironmentUtility.ExecutableDirectory, "update", "update.msi");

        /// <summary>
        /// Default constructor.
        /// </summary>
        public RemoteUpdateManager(ILogManager logManager, IProuDatabaseManager prouDatabaseManager)
        {
            _logManager = logManager;
            _prouDatabaseManager = prouDatabaseManager;

            // Creating the update folder up front lets the download write update.msi there without
            // a missing-directory error.
            var directory = Path.GetDirectoryName(_updateLocalLocation);
            if (directory != null)
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Check the remote url for the *.ini file. 
        /// </summary>
        public string CheckStatus()
        {
            var proxy = _prouDatabaseManager.GetKeyValue<ProxySettings>("proxy-settings");

            using (var client = new WebClient())
            {
                // When the stored settings give no proxy, the WebClient keeps its default proxy.
                client.Proxy = proxy.GetWebProxy() ?? client.Proxy;
                var json = client.DownloadString(EnvironmentUtility.ProuUpdateUrl);
                return json;
            }
        }

        /// <summary>
        /// Run run check and run the update.
        /// </summary>
        public void RunUpdate()
        {
            // Lock local object to ensure only one update at time.
            lock (_updateProgress)
            {
                // A call made while the shared state is Running is refused. Complete, Failed and
                // Unknown all allow a new run.
                if (_updateProgress != null &&
                    _updateProgress.ProgressState == UpdateProgressState.Running)
                {
                    throw new UpdateAlreadyRunningException();
                }
            }

            try
            {
                _logManager.Info("** ProfileUnity Run Initiated **");
                StartUpdateProgress();

                UpdateProgress("Checking update status.", -1, UpdateProgressState.Running);
                var updateJson = CheckStatus();

                _logManager.Info("Downloaded INI file containing update information.");

                var update = JsonSerializer<UpdateIniFile>.Deserialize(updateJson);

                _logManager.Info("Run text deserialized properly.");
                _logManager.Info("Link: {0}", update.Link);
                _logManager.Info("Hash: {0}", update.Hash);
                _logManager.Info("Version: {0}", update.Version);
                _logManager.Info("Arguments: {0}", update.Args);

                // Example: descriptor 2.1.0 against assembly 2.0.5 goes on to download, while
                // 2.0.5 against 2.0.5 stops as not needed. A malformed version string throws,
                // which the catch block records as Failed.
                if (new Version(update.Version) <= new Version(EnvironmentUtility.AssemblyVersion))
                {
                    UpdateProgress("Run is not needed.", -1, UpdateProgressState.Complete);
                    return;
                }

                // The flag means a download is still needed. It becomes false only for an
                // existing, non-empty file whose hash matches, so a zero-length file is always
                // downloaded again.
                var checkDownloadedFile = true;
                if (File.Exists(_updateLocalLocation))
                {
                    var fileInfo = new FileInfo(_updateLocalLocation);
                    if (fileInfo.Length > 0)
                    {
                        UpdateProgress("File already downloaded.", -1, UpdateProgressState.Complete);

                        try
                        {
                            ValidateHash(_updateLocalLocation, update.Hash);
                            checkDownloadedFile = false;
                        }
                        catch (Exception)
                        {
                            UpdateProgress("Checksum did not match. Redownloading.", -1, UpdateProgressState.Complete);
                            checkDownloadedFile = true;
                        }
                    }
                }

                // A freshly downloaded file must also pass the hash check. A mismatch throws
                // SelfUpdateException, which marks the run Failed and leaves the file in place for
                // the next run's check.
                if (checkDownloadedFile)
                {
                    _logManager.Info("** ProfileUnity Downloading Updates **");
                    
                    UpdateProgress("Downloading update.", -1, UpdateProgressState.Running);

                    // Download file
                    DownloadUpdate(update.Link, _updateLocalLocation);

                    _logManager.Debug("Downloaded update setup file.");

                    UpdateProgress("Download completed.", -1, UpdateProgressState.Running);

                    // Check hash
                    if (File.Exists(_updateLocalLocation))
                    {
                        // Validate hash of file
                        ValidateHash(_updateLocalLocation, update.Hash);
                    }
                    else
                    {
                        throw new SelfUpdateException("Downloaded file could not be found.");
                    }
                }

                _logManager.Info("** ProfileUnity Run Download Completed **");

                var logFilename = "/lv msi_update_{0}.log".F(DateTime.Now.ToFilename());
                // By default msiexec installs quietly with no restart and writes a verbose log.
                // Only the file name is passed, and it resolves against the working directory set
                // below.
                var arguments = "/i {0} /qn /norestart {1}".F(Path.GetFileName(_updateLocalLocation), logFilename).Trim();
                // Any non-null Args, even an empty string, replaces the whole command line,
                // including the package name and the log switch.
                if (update.Args != null)
                {
                    arguments = update.Args;
                }

                var processStartInfo = new ProcessStartInfo("msiexec.exe", arguments);
                var directory = Path.GetDirectoryName(_updateLocalLocation);
                if (directory != null)
                {
                    processStartInfo.WorkingDirectory = directory;
                }

                // Nothing here waits for msiexec to exit. The using block only releases the
                // process handle, so Complete is recorded right after the launch.
                using (Process.Start(processStartInfo))
                {
                    _logManager.Info("Executing update setup file.");
                    UpdateProgress("Executing update.  Please wait.", -1, UpdateProgressState.Running);
                    
                    _logManager.Info("Finished executing update setup file.");
                    UpdateProgress("Run completed.  Service will restart.", -1, UpdateProgressState.Complete);
                }
            }
            catch (Exception e)
            {
                // The exception message is appended to the shared messages, so status callers can
                // see why the run failed.
                UpdateProgress(e.Message, -1, UpdateProgressState.Failed);
                throw;
            }
        }

        /// <summary>
        /// Returns hosts update status for run.
        /// </summary>
        public IUpdateProgress UpdateStatus()
        {
            return _updateProgress.MapTo<UpdateProgress>();
        }

        /// <summary>
        /// Download the update.
        /// </summary>
        private void DownloadUpdate(string url, string localFilename)
        {
            using (var client = new WebClient())
            {
                // A manual-reset event that starts unsignalled. Only the completion callback sets
                // it, turning the asynchronous download into a blocking call.
                var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
                waitHandle.Reset();

                var throwException = false;

                // The lambda is passed as the user state of DownloadFileAsync.
                // OnDownloadFileCompleted finds it through e.UserState, which ties each completion
                // to this call's own wait handle and failure flag.
                Action<bool> complete = (bool failed) =>
                {
                    _logManager.Debug("Marking download complete and continuing on.");

                    throwException = failed;
                    waitHandle.Set();
                };

                client.DownloadFileCompleted += OnDownloadFileCompleted;
                client.DownloadProgressChanged += OnDownloadProgressChanged;
                client.DownloadFileAsync(new Uri(url), localFilename, complete);
                // The wait lasts at most 600000 ms (ten minutes). If it times out, the failure
                // flag is still false, and the caller's existence and hash checks decide the
                // outcome.
                waitHandle.WaitOne(600000);
                // The handlers are detached after the wait so this client raises no further
                // progress updates.
                client.DownloadFileCompleted -= OnDownloadFileCompleted;
                client.DownloadProgressChanged -= OnDownloadProgressChanged;

                if (throwException)
                {
                    throw new SelfUpdateException("Download failed.");
                }

                UpdateProgress("", 100, UpdateProgressState.Running);
            }
        }

        /// <summary>
        /// On download file completed.
        /// </summary>
        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            _logManager.Debug("Download Completed Event.");

            // Get the unhandled async complete function from the user state.  
            var complete = (Action<bool>) e.UserState;
            // A cancelled download and one that ended with an error both count as failed.
            complete(e.Cancelled || e.Error != null);
        }

        /// <summary>
        /// On download progress changed.
        /// </summary>
        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // WebClient reports whole percentages. The rule in UpdateProgress lets them only raise
            // the stored value, never lower it.
            UpdateProgress("", e.ProgressPercentage, UpdateProgressState.Running);
        }

        /// <summary>
        /// Starts updating global update progress.
        /// </summary>
        private void StartUpdateProgress()
        {
            lock (_updateProgress)
            {
                // Each run gets a new Id, an empty message list and zero progress, so messages
                // from the previous run are dropped.
                _updateProgress = new UpdateProgress
                {
                    Messages = [],
                    DownloadProgress = 0,
                    Id = Guid.NewGuid(),
                    ProgressState = UpdateProgressState.Running
                };
            }
        }

        /// <summary>
        /// Updates global run progress.
        /// </summary>
        private void UpdateProgress(string message, int progress, UpdateProgressState state)
        {
            lock (_updateProgress)
            {
                // Progress-only calls pass an empty message, and this check keeps them out of the
                // message list.
                if (message.IsNotEmpty())
                {
                    _updateProgress.Messages.Add(message);
                }

                // A value of -1 never passes this check once progress is 0, so -1 means "leave the
                // percentage as it is". Example: 40 followed by 35 keeps 40.
                if (progress >= _updateProgress.DownloadProgress)
                {
                    _updateProgress.DownloadProgress = progress;
                }

                _updateProgress.ProgressState = state;
            }
        }

        /// <summary>
        /// Validate the hash sum.
        /// </summary>
        private void ValidateHash(string localFilename, string hash)
        {
            UpdateProgress("Validating hash checksum of file.", -1, UpdateProgressState.Running);
            // The SHA1 is computed over the whole local file.
            var updateFileHash = FileUtility.CalculateSha1SumHashSumForFile(localFilename);

            _logManager.Debug("Hash of downloaded file: {0}", updateFileHash.Trim().ToUpper());
            _logManager.Debug("Hash of remote file: {0}", hash.Trim().ToUpper());

            // The comparison ignores surrounding whitespace and letter case, so " ab12" matches
            // "AB12".
            if (updateFileHash.Trim().ToUpper() != hash.Trim().ToUpper())
            {
                throw new SelfUpdateException("Checksum did not match.");
            }

            UpdateProgress("Checksum has passed successfully.", -1, UpdateProgressState.Running);
        }
    }
}
