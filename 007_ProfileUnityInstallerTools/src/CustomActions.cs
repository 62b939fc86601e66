/*
 * Windows Installer custom actions for installing, upgrading and checking a host product and its
 * MongoDB store. Each static method marked CustomAction receives the installer session and reads
 * its inputs either from CustomActionData, through GetSessionProperty and its wrappers, or from
 * ordinary session properties. Results go back through properties such as BREAKING_ERROR,
 * MONGO_INSTALL_DIR or IS_CLUSTER and through the returned ActionResult: Success lets the install
 * go on, UserExit ends it as a cancellation and Failure aborts it. Most Mongo work goes through a
 * MongoDbService that is built per call from the session and install folder and disposed in a
 * using block. Service install and removal go through ProUService, while the license and cluster
 * checks build a Ninject kernel against the existing install.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using WindowsInstaller = Microsoft.Deployment.WindowsInstaller;
using System.Windows.Forms;
using ProfileUnity.Host.Setup.Installer;
using ProfileUnity.Public.Interfaces.License;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using Ninject;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using System.Configuration;
using Process = System.Diagnostics.Process;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json;
using ClusterUpdateStatus = ProfileUnity.Installer.CustomActions.ClusterUpdateStatus;
using MsiSession = ProfileUnity.Installer.CustomActions.MsiSession;
using ProUService = ProfileUnity.Installer.CustomActions.ProUService;

namespace ProfileUnity.Installer.Tools
{
    /// <summary>
    /// Every member is static and each action builds and disposes its own services, so actions
    /// share nothing except the installer session and its properties.
    /// </summary>
    public class CustomActions
    {
        private const string DEBUG_MIN_VERSION_ALLOWED = "6.8.1";
        private const string MIN_VERSION_ALLOWED = "6.8.1";

        /// <summary>
        /// Diagnostic action that resolves the Mongo install folder from the proudirectory entry
        /// and passes it to TestThumb after logging a marker line. Nothing here catches exceptions,
        /// so a throw from the service reaches the installer directly; otherwise the action returns
        /// Success.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult TestThumber(WindowsInstaller.Session session)
        {
            var proudir = GetProuDirectoryProperty(session, "TestThumber");
            using (var mongoService = new MongoDbService(session, proudir))
            {
                var mongoInstallLocation = mongoService.GetInstallDir();

                session.Log("TestThumber-> TEST");

                mongoService.TestThumb(mongoInstallLocation);
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Exit the installer; used to halt CostFinalize; can be used with Can* checks
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult ExitEarly(WindowsInstaller.Session session)
        {
            session.Log("ExitEarly CA triggered.");

            // Returning UserExit rather than Failure makes the installer treat the stop as a user
            // cancellation, not as an error.
            return WindowsInstaller.ActionResult.UserExit;
        }

        /// <summary>
        /// Pre-upgrade gate that always returns Success and reports any problem through
        /// BREAKING_ERROR and BREAKING_MESSAGE. The checks run in a fixed order: the host service,
        /// then the Mongo service, then the install folder, then the certificate. The first check
        /// that fails sets the flag and returns, so a later check only runs once every earlier one
        /// has passed.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult CanUpgradeCluster_CheckMongoCertificate(WindowsInstaller.Session session)
        {
            session.Log("Begin CheckMongoCertificate");
            try
            {
                var proudir = GetProuDirectoryProperty(session, "CheckMongoCertificate");
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    // Reset before any check, so the flag reads "false" unless one of the checks
                    // below sets it to "true".
                    session["BREAKING_ERROR"] = "false";
                    if (!mongoService.DoesProuServiceExist)
                    {
                        session.Log("Upgrade-> The ProfileUnity service could not be found.");
                        session["BREAKING_ERROR"] = "true";
                        session["BREAKING_MESSAGE"] = "The ProfileUnity MongoDB Upgrade tool cannot continue; ProfileUnity was not detected.";
                        return WindowsInstaller.ActionResult.Success;
                    }
                    if (!mongoService.DoesServiceExist)
                    {
                        session.Log("Upgrade-> The MongoDB service could not be found.");
                        session["BREAKING_ERROR"] = "true";
                        session["BREAKING_MESSAGE"] = "The ProfileUnity MongoDB Upgrade tool cannot continue; MongoDb was not detected.";
                        return WindowsInstaller.ActionResult.Success;
                    }

                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        session.Log("Upgrade-> The MongoDB config was not be found.");
                        session["BREAKING_ERROR"] = "true";
                        session["BREAKING_MESSAGE"] = "The ProfileUnity MongoDB Upgrade tool cannot continue; the MongoDb configuration file was not found.";
                        return WindowsInstaller.ActionResult.Success;
                    }

                    // The return value is the verdict. The out value hasMongoCert only matters
                    // when the verdict is false: it separates a certificate that lacks the
                    // required data from having no certificate at all.
                    var hasMongoCertWithClientAuth = mongoService.IsConfiguredMongoCert_WithClientAuthSetting(mongoInstallLocation, out var hasMongoCert);
                    session.Log($"Upgrade-> Existing Mongo Certificate has required data : {hasMongoCertWithClientAuth}");

                    if (!hasMongoCertWithClientAuth)
                    {
                        // Cluster membership is queried only when the certificate falls short,
                        // because a certificate with the required data needs no blocking message.
                        var hasClusterNodes = mongoService.GetHasClusterNodes();
                        session.Log($"Upgrade-> Completed MongoDB Cluster check; is node clustered:{hasClusterNodes}");

                        // There are three outcomes here. A clustered node gets a blocking message
                        // asking for every node to leave the cluster first. A standalone node with
                        // a certificate gets a blocking message asking for Client Authentication.
                        // A standalone node with no certificate sets no flag, and the upgrade goes
                        // on.
                        if (hasClusterNodes)
                        {
                            session.Log("Upgrade-> The MongoDB Certificate is missing required properties; Cluster cannot be updated in its current state.");
                            session["BREAKING_ERROR"] = "true";
                            session["BREAKING_MESSAGE"] = "The ProfileUnity MongoDB Upgrade tool cannot continue; This machine is part of a cluster and requires updates to the MongoDb certificate.[NEWLINE_PROP][NEWLINE_PROP]In order to upgrade MongoDB, please remove each node from the cluster, run the MongoDB upgrade tool on each node and then rebuild the cluster.[NEWLINE_PROP][NEWLINE_PROP]All nodes must be upgraded to the same version before rejoining the cluster.";
                        }
                        else if (hasMongoCert)
                        {
                            session.Log("Upgrade-> The MongoDB Certificate is missing required properties; this machine cannot be updated in its current state.");
                            session["BREAKING_ERROR"] = "true";
                            session["BREAKING_MESSAGE"] = "The ProfileUnity MongoDB Upgrade tool cannot continue; This machine requires an updated MongoDb certificate.[NEWLINE_PROP][NEWLINE_PROP]In order to upgrade MongoDB, please update the certificate to include Client Authentication and then run the MongoDB upgrade tool again.";
                        }

                        return WindowsInstaller.ActionResult.Success;
                    }
                }
            }
            catch (Exception ex)
            {
                // On any exception BREAKING_MESSAGE is filled while BREAKING_ERROR is written as
                // "false", and the action still ends with Success.
                session["BREAKING_ERROR"] = "false";
                session["BREAKING_MESSAGE"] = "MongoDb Certificate check failed; exiting.";
                session.Log($"CheckMongoCertificate encountered an error: {ex}");
            }

            session.Log("Finished CheckMongoCertificate");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Asks the service whether the installed cluster can be updated in place. The boolean
        /// answer is only logged; the outcome goes out through MSG_VERSION and, depending on the
        /// status, at most one of two flags. Every path returns Success, including the one after an
        /// exception.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult CanUpgradeClusterInPlace(WindowsInstaller.Session session)
        {
            session.Log("Begin CanUpgradeClusterInPlace");
            try
            {
                var proudir = GetProuDirectoryProperty(session, "CanUpgradeClusterInPlace");
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    var mongoInstallLocation = mongoService.GetInstallDir();
                    var resultIsClusterInPlaceUpgrade = mongoService.HasAvailableClusterUpdates(mongoInstallLocation, out var displayVersion, out var statusResult);
                    session.Log($"CanUpgradeClusterInPlace result: {displayVersion}: {resultIsClusterInPlaceUpgrade}, Status: {statusResult}");

                    // Written before the status branches, so the version text is present whatever
                    // status comes back.
                    session["MSG_VERSION"] = displayVersion;
                    // Only AlreadyAtLatest and CannotUpgrade set a flag. Any other status leaves
                    // both flag properties as they were.
                    if (statusResult == ClusterUpdateStatus.AlreadyAtLatest)
                    {
                        session["MONGO_IS_CLUSTER_UPGRADEABLE_MAX_VERSION"] = "true";
                    }
                    else if (statusResult == ClusterUpdateStatus.CannotUpgrade)
                    {
                        session["MONGO_IS_CLUSTER_UPGRADEABLE_RESTRICTED_VERSION"] = "true";
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch writes MONGO_IS_CLUSTER_UPGRADEABLE, which the normal path never sets,
                // together with a BREAKING_MESSAGE.
                session["MONGO_IS_CLUSTER_UPGRADEABLE"] = "false";
                session["BREAKING_MESSAGE"] = "Cluster Update check failed; exiting.";
                session.Log($"CanUpgradeClusterInPlace encountered an error: {ex}");
            }

            session.Log("Finished CanUpgradeClusterInPlace");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Moves the Mongo config location setting, but only when the running service reports
        /// version 4.4 or later. A null version skips all work. Nothing here catches exceptions, so
        /// a failure inside the service reaches the installer.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult UpdateMongoConfigLocationSetting(WindowsInstaller.Session session)
        {
            session.Log("Begin UpdateMongoConfigLocationSetting");
            var proudir = GetProuDirectoryProperty(session, "UpdateMongoConfigLocationSetting");
            using (var mongoService = new MongoDbService(session, proudir))
            {
                var desiredVersion = mongoService.GetServiceVersion();
                if (desiredVersion != null)
                {
                    session.Log($"UpdateMongoConfigLocationSetting Version Check: {desiredVersion}");
                    // For example, 4.2.x is logged and skipped, while 4.4.0 or 5.0 goes on to
                    // MongoUpdateConfigFileLocation with the folder from GetInstallDir.
                    if (desiredVersion >= new Version(4, 4))
                    {
                        var mongoInstallLocation = mongoService.GetInstallDir();
                        session.Log("UpdateMongoConfigLocationSetting updating configuration setting for mongo to: " + mongoInstallLocation);
                        mongoService.MongoUpdateConfigFileLocation(mongoInstallLocation);
                    }
                    else
                    {
                        session.Log("UpdateMongoConfigLocationSetting skip updating configuration setting for mongo");
                    }
                }
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Calls RemovePdbFiles only when an install folder was found. An empty or whitespace
        /// folder turns the action into a no-op that still returns Success.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult RemoveMongoPdbFiles(WindowsInstaller.Session session)
        {
            var proudir = GetProuDirectoryProperty(session, "RemoveMongoPdbFilesAction");
            using (var mongoService = new MongoDbService(session, proudir))
            {
                var mongoInstallLocation = mongoService.GetInstallDir();
                if (!string.IsNullOrWhiteSpace(mongoInstallLocation))
                {
                    mongoService.RemovePdbFiles(mongoInstallLocation);
                }
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Takes one of two paths, chosen by the mongohasconfig CustomActionData entry. Exactly
        /// "TRUE" (case-sensitive) means a config file already exists, so only the IP settings are
        /// rewritten, with no restart. Any other value, including a missing entry that comes back
        /// as null, runs a first-time NewSetup with the user and password from CustomActionData.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult SetupMongoAction(WindowsInstaller.Session session)
        {
            session.Log("Begin SetupMongoAction");

            if (GetSessionProperty(session, "SetupMongoAction", "mongohasconfig") == "TRUE")
            {
                try
                {
                    var proudir = GetProuDirectoryProperty(session, "SetupMongoAction");
                    using (var mongoService = new MongoDbService(session, proudir))
                    {
                        // false is passed as the restart argument, unlike
                        // UpdateMongoConfigIpSettingAction, which works out the restart from the
                        // installed version.
                        mongoService.UpdateConfigIpSettings(false);
                    }
                }
                catch (Exception ex)
                {
                    session.Log("SetupMongoAction-> Failed to update the mongo config file's IP config setting: " + ex.Message);
                    // The short path returns here without disposing the session, unlike the
                    // NewSetup path below.
                    return WindowsInstaller.ActionResult.Failure;
                }

                return WindowsInstaller.ActionResult.Success;
            }

            Utility.StatusMessage(session, "Checking for MongoDb configurations... Please Wait");
            // The progress bar is reset with a total of 8 and advanced by 1 before the slow setup
            // work starts.
            Utility.ResetProgressBar(session, 8);
            Utility.IncrementProgressBar(session, 1);

            // The finally block stops the timer on every path out of the try, but the elapsed time
            // is logged only after a successful setup.
            var timer = Stopwatch.StartNew();
            try
            {
                var proudir = GetProuDirectoryProperty(session, "SetupMongoAction");
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    session.Log("SetupMongoAction-> check for MongoDb service");
                    // Missing service and missing folder both return Failure before NewSetup runs;
                    // only the missing-service case writes a log line.
                    if (!mongoService.DoesServiceExist)
                    {
                        session.Log("SetupMongoAction-> The MongoDB service could not be found.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    Utility.StatusMessage(session, "Setting up MongoDB for the first time... Please Wait");

                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    // The password entry is read with log masking, so the log shows ***** for it,
                    // while the user name is logged in full.
                    var user = GetUserProperty(session, "SetupMongoAction");
                    var pwd = GetPasswordProperty(session, "SetupMongoAction");

                    mongoService.NewSetup(mongoInstallLocation, user, pwd);
                }
            }
            catch (Exception ex)
            {
                session.Log("NewSetup-> The following error occurred trying to setup MongoDB: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }
            finally
            {
                timer.Stop();
            }

            session.Log($"== Completed MongoDB NewSetup at {DateTime.Now} in {timer.Elapsed.TotalSeconds} seconds. ==");

            session.Log("End SetupMongoAction");

            // The session is disposed only on the success path and only after the last log call,
            // so nothing may touch it after this point. The earlier Failure returns leave it open.
            session.Dispose();
            session = null;

            return WindowsInstaller.ActionResult.Success;

        }

        /// <summary>
        /// Rewrites the IP settings in the Mongo config and restarts the service when the update
        /// asks for it. Whether a restart is allowed depends on PROU_CURRENT_VERSION, an ordinary
        /// session property rather than a CustomActionData entry.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult UpdateMongoConfigIpSettingAction(WindowsInstaller.Session session)
        {
            session.Log("Begin UpdateMongoConfigIpSettingAction");

            var shouldRestart = true;

            // installer does not go from 6.5 to 6.8.3.2260912 (b/c they stopped counting) but x.x.5 to x.x.6 is fine
            var installedPROUversion = session["PROU_CURRENT_VERSION"];
            session.Log("UpdateMongoConfigIpSettingAction - installed version: " + installedPROUversion);

            // An empty or missing version keeps shouldRestart true. For example, "6.8.5" is below
            // 6.8.6 and gives false, while "6.8.6" or "6.9.0" keeps it true. A string that
            // System.Version cannot parse throws here, outside the try, so the exception leaves
            // the action.
            if (!string.IsNullOrEmpty(installedPROUversion))
            {
                if (new Version(installedPROUversion) < new Version("6.8.6"))
                {
                    shouldRestart = false;
                }
            }

            try
            {
                // The action name only labels the log lines; the value read is always the
                // proudirectory entry.
                var proudir = GetProuDirectoryProperty(session, "SetupMongoAction"); // not a type-o, reuse property
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    // Restart is called only when UpdateConfigIpSettings returns true. That
                    // decision is made inside the service, which receives shouldRestart.
                    if (mongoService.UpdateConfigIpSettings(shouldRestart))
                    {
                        mongoService.Restart();
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("UpdateMongoConfigIpSettingAction-> Failed to update the mongo config file's IP config setting: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Sets MONGO_HAS_CONFIG_FILE to "TRUE" only when mongod.cfg exists directly inside the
        /// Mongo install folder. The property is first forced to "FALSE", so a missing folder or
        /// any exception leaves "FALSE". Every path returns Success.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult ProuMongoConfigExists(WindowsInstaller.Session session)
        {
            var proudir = GetProuDirectoryProperty(session, "ProuMongoConfigExists");
            using (var mongoService = new MongoDbService(session, proudir))
            {
                session["MONGO_HAS_CONFIG_FILE"] = "FALSE";
                try
                {
                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        return WindowsInstaller.ActionResult.Success;
                    }

                    if (File.Exists(Path.Combine(mongoInstallLocation, "mongod.cfg")))
                    {
                        session["MONGO_HAS_CONFIG_FILE"] = "TRUE";
                    }
                }
                catch (Exception)
                {
                    session.Log("ProuMongoConfigExists-> An error occurred trying to check for mongo; returning false.");
                    return WindowsInstaller.ActionResult.Success;
                }
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Upgrades Mongo in its current install folder. returnState starts as Failure and becomes
        /// Success only after Upgrade returns, so the progress bar jump at the end happens only
        /// after a completed upgrade.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult UpgradeMongoAction(WindowsInstaller.Session session)
        {
            session.Log("Begin UpgradeMongoAction");

            var returnState = WindowsInstaller.ActionResult.Failure;
            Utility.StatusMessage(session, "Upgrading MongoDB... Please Wait");

            var timer = Stopwatch.StartNew();
            try
            {
                // The service is built with null instead of the proudirectory entry.
                using (var mongoService = new MongoDbService(session, null))
                {
                    // A missing service or an empty folder returns Failure before Upgrade is
                    // called. These early returns, like the catch, still pass through the finally
                    // that stops the timer.
                    if (!mongoService.DoesServiceExist)
                    {
                        session.Log("Upgrade-> The MongoDB service could not be found.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    mongoService.Upgrade(mongoInstallLocation);
                    returnState = WindowsInstaller.ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                session.Log("Upgrade-> The following error occurred trying to setup MongoDB: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }
            finally
            {
                timer.Stop();
            }

            session.Log($"== Completed MongoDB Upgrade at {DateTime.Now} in {timer.Elapsed.TotalSeconds} seconds. ==");

            if (returnState == WindowsInstaller.ActionResult.Success)
            {
                // The progress bar is advanced by 100 only when the upgrade finished.
                Utility.IncrementProgressBar(session, 100);
            }

            session.Log("End UpgradeMongoAction");

            return returnState;
        }

        /// <summary>
        /// Installs the host service from the folder in CustomActionData. ProUService gets a
        /// MsiSession built from the string form of the session handle, not the session object
        /// itself. Any exception is logged and becomes Failure; on success the session is disposed
        /// as the last step.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult InstallProUService(WindowsInstaller.Session session)
        {
            Utility.StatusMessage(session, "Installing ProfileUnity service...");
            session.Log("Begin InstallProUService");
            try
            {
                var proudir = GetProuDirectoryProperty(session, "InstallProUService");
                using (var proUService = new ProUService(new MsiSession(session.Handle.ToString())))
                {
                    proUService.Install(proudir);
                }
            }
            catch (Exception ex)
            {
                session.Log("InstallProUService-> The following error occurred trying to install ProfileUnity: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }

            session.Log("End InstallProUService");

            session.Dispose();
            session = null;

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Removes the host service through ProUService. Unlike the install action it needs no
        /// folder entry. Exceptions become Failure, and the session is disposed only after a
        /// successful removal.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult UninstallProUService(WindowsInstaller.Session session)
        {
            Utility.StatusMessage(session, "UnInstalling ProfileUnity service...");
            session.Log("Begin UninstallProUService");
            try
            {
                using (var proUService = new ProUService(new MsiSession(session.Handle.ToString())))
                {
                    proUService.Uninstall();
                }
            }
            catch (Exception ex)
            {
                session.Log("UninstallProUService-> The following error occurred trying to uninstall ProfileUnity: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }

            session.Log("End UninstallProUService");

            session.Dispose();
            session = null;

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// If the host service does not run under the local account, a dialog shows the identity it
        /// does use. OK continues with Success; any other dialog result, such as closing the window
        /// (Cancel), ends the install with UserExit. A service under the local account returns
        /// Success with no dialog, and any exception gives Failure.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult IsProuRunningAsLocalSystem(WindowsInstaller.Session session)
        {
            session.Log("Begin IsProuRunningAsLocalSystem");
            try
            {
                using (var proUService = new ProUService(new MsiSession(session.Handle.ToString())))
                {
                    var isLocal = proUService.IsRunningAsLocalService(out var identity);
                    session.Log($"IsProuRunningAsLocalSystem-> {isLocal} -> {identity}");
                    if (!isLocal)
                    {
                        DialogResult result;
                        using (var notLocalMsgBox = new NotLocalSystemMsgBox(identity))
                        {
                            result = notLocalMsgBox.ShowDialog();
                        }

                        if (result == DialogResult.OK) return WindowsInstaller.ActionResult.Success;
                        return WindowsInstaller.ActionResult.UserExit;
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("IsProu Local: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }
            session.Log("End IsProuRunningAsLocalSystem");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Fills MONGO_INSTALL_DIR from the service only when the property is missing or does not
        /// end in "MongoDB". The test is case-sensitive, so a value ending in "mongodb" is replaced
        /// as well. For example, "D:\Data\MongoDB" is kept, while "D:\Data" is replaced by whatever
        /// GetInstallDir returns.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult VerifyMongoInstallDir(WindowsInstaller.Session session)
        {
            session.Log("Begin VerifyMongoInstallDir");
            var mongoLocation = session["MONGO_INSTALL_DIR"];
            if (mongoLocation == null || !mongoLocation.EndsWith("MongoDB"))
            {
                var proudir = GetProuDirectoryProperty(session, "VerifyMongoInstallDir");
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    // In the lookup branch a missing service or an empty folder gives Failure. The
                    // already-set branch returns Success without contacting the service.
                    if (!mongoService.DoesServiceExist)
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service could not be found.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service folder was invalid or empty.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    session.Log("VerifyMongoInstallDir-> MongoDb Install folder is " + mongoInstallLocation);
                    session["MONGO_INSTALL_DIR"] = mongoInstallLocation;
                }
            }
            else
            {
                session.Log("VerifyMongoInstallDir-> MongoDb Install folder already set: " + mongoLocation);
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Checks the folder the user picked (the folderToValidate entry) with IsValidPath,
        /// skipping the file-name test. It returns Success either way, so the outcome lives only in
        /// MONGO_INSTALL_DIR and MONGO_INSTALLDIR_ERR.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult ValidateMongoFolder(WindowsInstaller.Session session)
        {
            session.Log("Begin ValidateFolder");
            var folderToValidate = GetSessionProperty(session, "ValidateFolder", "folderToValidate");

            session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> folder to validate: " + folderToValidate);

            var validFolder = IsValidPath(folderToValidate, false);
            if (validFolder)
            {
                // The Mongo folder is always a MongoDB subfolder of the chosen path; for example
                // "E:\Apps" becomes "E:\Apps\MongoDB".
                var installFolder = Path.Combine(folderToValidate, "MongoDB");
                session["MONGO_INSTALL_DIR"] = installFolder;
                // Clearing the error property marks the folder as accepted. The invalid branch
                // below fills it with a message after showing a dialog.
                session["MONGO_INSTALLDIR_ERR"] = "";
                session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Mongo install folder: " + installFolder);
            }
            else
            {
                using (var invalidFolderMsgBox = new InvalidFolderMsgBox())
                {
                    invalidFolderMsgBox.ShowDialog();
                }

                session["MONGO_INSTALLDIR_ERR"] = "The folder specified is invalid; please enter a valid folder.";
                session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Folder is invalid.");
            }

            session.Log("End ValidateFolder");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Returns true only when every check passes, and turns any exception from the path or
        /// drive APIs into false. The checks run in this order: empty, invalid characters, not
        /// rooted, bare drive, missing root, a ready CD/DVD drive, length of 260 or more, and then,
        /// when verifyFilename is set, the characters of the last path segment.
        /// </summary>
        public static bool IsValidPath(string path, bool verifyFilename = true)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return false;
                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
                // Rooted paths include "C:\Data" and also "\Data"; a relative "Data" fails here.
                if (!Path.IsPathRooted(path)) return false;
                // For example, "C:" alone is rejected, while "C:\" has length 3 and passes this
                // step.
                if (path.Length == 2 && path[1] == ':') return false; // Path C: is current directory on drive C but we don't want to use that.
                var pathRoot = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(pathRoot) || !Directory.Exists(pathRoot)) return false;
                var driveInfo = new DriveInfo(pathRoot);
                // A drive that is not ready passes this step, because DriveType is only checked
                // when IsReady is true.
                if (driveInfo.IsReady && driveInfo.DriveType == DriveType.CDRom) return false; // Do not allow burning (DVD, CD) because the burn process accompanying the service is particularly undesirable.
                // For example, a 259-character path passes and a 260-character one fails.
                if (path.Length >= 260) return false; // Number of characters total.

                if (verifyFilename)
                {
                    var filename = Path.GetFileName(path);
                    // An empty file name, as in a path that ends in a separator, skips this check.
                    if (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the ProductVersion of the existing host executable, followed by a newline, to a
        /// ".upgrade" file in the install folder, overwriting any earlier one. An empty folder
        /// entry gives Failure, and a missing executable gives Success with nothing written. I/O
        /// errors are not caught here.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult StampUpgradeFile(WindowsInstaller.Session session)
        {
            Utility.StatusMessage(session, "Stamping file for upgrade...");
            session.Log("Begin StampUpgradeFile");
            var proudir = GetProuDirectoryProperty(session, "StampUpgradeFile");
            if (string.IsNullOrEmpty(proudir)) return WindowsInstaller.ActionResult.Failure;

            var pathToProUhost = Path.Combine(proudir, "ProfileUnity.Host.exe");

            //No existing install, so no need to stamp it
            if (!File.Exists(pathToProUhost))
            {
                session.Log("ProfileUnity.Installer.Tools::StampUpgradeFile-> No existing ProfileUnity location found, assuming new installation.");
                return WindowsInstaller.ActionResult.Success;
            }
            var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(pathToProUhost);

            string upgradeFileContents = versionInfo.ProductVersion + Environment.NewLine;
            session.Log("ProfileUnity.Installer.Tools::StampUpgradeFile-> Contents: " + upgradeFileContents);
            File.WriteAllText(Path.Combine(proudir, ".upgrade"), upgradeFileContents);
            session.Log("End StampUpgradeFile");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        ///     This custom action will launch a message box informing the user that their operating system is not supported by the current version on ProfileUnity.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult OSNotSupported(WindowsInstaller.Session session)
        {
            try
            {
                session.Log("OSNotSupported-> Begin");
                using (var upgradeOsVersionMsgBox = new UpgradeOSVersionMsgBox())
                {
                    upgradeOsVersionMsgBox.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                session.Log("OS not supported: " + ex.Message);
            }
            finally
            {
                session.Log("OSNotSupported-> End");
            }
            return WindowsInstaller.ActionResult.Failure;
        }

        /// <summary>
        /// Writes HAS_CLUSTERNODES as "true" or "false" and returns Success only when the service
        /// and its folder were found and the cluster query finished. A missing piece or an
        /// exception gives Failure and leaves the property as it was. The service is built with
        /// null instead of the proudirectory entry.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult HasClusterNodes(WindowsInstaller.Session session)
        {
            session.Log("HasClusterNodes-> Begin");
            var returnState = WindowsInstaller.ActionResult.Failure;
            Utility.StatusMessage(session, "Checking for Cluster configuration... Please Wait");

            var timer = Stopwatch.StartNew();
            try
            {
                using (var mongoService = new MongoDbService(session, null))
                {
                    if (!mongoService.DoesServiceExist)
                    {
                        session.Log("HasClusterNodes-> The MongoDB service could not be found.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    var mongoInstallLocation = mongoService.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallLocation))
                    {
                        session.Log("HasClusterNodes-> The MongoDB folder was not found.");
                        return WindowsInstaller.ActionResult.Failure;
                    }

                    session["HAS_CLUSTERNODES"] = mongoService.GetHasClusterNodes() ? "true" : "false";
                    returnState = WindowsInstaller.ActionResult.Success;
                }
            }
            catch (Exception ex)
            {
                session.Log("HasClusterNodes-> Failed: " + ex.Message);
            }

            return returnState;
        }

        /// <summary>
        /// Stops an install over an existing clustered install. It returns Success when there is no
        /// existing executable, when the existing version is newer than the package, when licensing
        /// is standalone or standalone HA, and when a FileNotFoundException is thrown. After the
        /// dialog in the clustered case it returns UserExit. An empty folder entry or any other
        /// exception gives Failure. The finally logs the end line on every path.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult CheckIfInCluster(WindowsInstaller.Session session)
        {
            try
            {
                session.Log("CheckIfInCluster-> Begin");
                Utility.StatusMessage(session, "Checking if in cluster... Please Wait");

                var proUinstallFolder = GetProuDirectoryProperty(session, "CheckIfInCluster");
                if (string.IsNullOrEmpty(proUinstallFolder)) return WindowsInstaller.ActionResult.Failure;

                // Set only after the folder check, so IS_CLUSTER reads "false" on every later path
                // except the clustered one.
                session["IS_CLUSTER"] = "false";

                var pathToProUhost = Path.Combine(proUinstallFolder, @"ProfileUnity.Host.exe");

                if (!File.Exists(pathToProUhost))
                {
                    session.Log("No existing ProfileUnity location found, assuming new installation.");
                    return WindowsInstaller.ActionResult.Success;
                }

                var versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(pathToProUhost);
                session.Log("CheckIfInCluster-> Current Version: " + versionInfo.FileVersion);
                if (new Version(versionInfo.FileVersion) > GetProductVersion(session, "CheckIfInCluster"))
                {
                    session.Log("CheckIfInCluster-> Existing Product Version is newer than the Installation Product; skipping Cluster check.");
                    return WindowsInstaller.ActionResult.Success;
                }

                // Points at the existing install folder and is set before the kernel is built and
                // the license manager resolved.
                EnvironmentUtility.ExecutableFullPathOverride = proUinstallFolder;

                // The kernel's log manager is cast to InstallerSessionLogManager and given this
                // session. If the kernel returned another type, the assignment would throw into
                // the generic catch.
                using (var kernel = new StandardKernel(new InstallerOnlySetup(true)))
                {
                    (kernel.Get<ILogManager>() as InstallerSessionLogManager).Session = session;

                    var licenseManager = kernel.Get<ILicenseManager>();
                    if (licenseManager.IsStandalone || licenseManager.IsStandaloneHaMode)
                    {
                        // Not in a cluster
                        session.Log("CheckIfInCluster-> Not in cluster");
                        return WindowsInstaller.ActionResult.Success;
                    }

                    session["IS_CLUSTER"] = "true";
                    session.Log("CheckIfInCluster-> Yes in cluster");

                    // The dialog result is not read; the clustered case ends in UserExit however
                    // the dialog is closed.
                    using (var customMsgBox = new CustomMsgBox())
                    {
                        customMsgBox.ShowDialog();
                    }

                    return WindowsInstaller.ActionResult.UserExit;
                }
            }
            catch (FileNotFoundException fex)
            {
                session.Log("CheckIfInCluster-> Could not find ProfileUnity.Host.exe. " + fex.Message);
                return WindowsInstaller.ActionResult.Success;
            }
            catch (Exception ex)
            {
                session.Log("CheckIfInCluster-> Failed: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }
            finally
            {
                session.Log("CheckIfInCluster-> End");
            }
        }

        /// <summary>
        /// Reports the verdict both in MONGO_INSTALLED and in the return value: "TRUE" with Success
        /// on a match, or "FALSE" with Failure once the list is used up. The 64-bit registry view
        /// is opened explicitly, so the same keys are read whether the process is 32- or 64-bit.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult IsMongoInstalled(WindowsInstaller.Session session)
        {
            // A fixed set of HKLM subkeys, some under the Uninstall key and some under
            // Classes\Installer\Products. Any match gives the same result, so the order only
            // changes how many keys are read before a match.
            var list = new List<string>
        {
            @"SOFTWARE\Classes\Installer\Products\{DBC9487D8DC57EE4E88642E8558F1E7B}",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{D7849CBD-5CD8-4EE7-8E68-248E55F8E1B7}",
            @"SOFTWARE\Classes\Installer\Products\{092B47E4888ED5141929353DC18A823E}",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4E74B290-E888-415D-9192-53D31CA828E3}",
            @"SOFTWARE\Classes\Installer\Products\1AB8673834EF07548A2CCF6D04ABE7C6",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{83768BA1-FE43-4570-A8C2-FCD640BA7E6C}",
            @"SOFTWARE\Classes\Installer\Products\D5B139559EE68524EA2FCAED0AB4DAB6",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{55931B5D-6EE9-4258-AEF2-ACDEA04BAD6B}",
            @"SOFTWARE\Classes\Installer\Products\42012E09AC346164893638D54BAAEE6B",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{90E21024-43CA-4616-9863-835DB4AAEEB6}",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B154F11F-E23D-481B-B03C-BD7FCD8AB28A}",
            @"SOFTWARE\Classes\Installer\Products\F11F451BD32EB1840BC3DBF7DCA82BA8",
        };

            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // The first key whose DisplayName contains "mongo", ignoring case, settles the
                // result. Keys that are missing are logged and skipped. The keys are opened
                // read-only.
                foreach (var keyValue in list)
                {
                    using (var regkey = baseKey.OpenSubKey(keyValue, false))
                    {
                        if (regkey == null)
                        {
                            session.Log($"The key {baseKey}\\{keyValue} was null.");
                            continue;
                        }

                        var displayName = regkey.GetValue("DisplayName");
                        var displayVersion = regkey.GetValue("DisplayVersion");

                        // The match is lower-cased with ToLowerInvariant first, so "MongoDB" and
                        // "MONGO" both match. A key with no DisplayName value is passed over.
                        if (displayName != null && displayName.ToString().ToLowerInvariant().Contains("mongo"))
                        {
                            session["MONGO_INSTALLED"] = "TRUE";
                            return WindowsInstaller.ActionResult.Success;
                        }
                    }
                }
            }

            session["MONGO_INSTALLED"] = "FALSE";
            return WindowsInstaller.ActionResult.Failure;
        }

        /// <summary>
        /// Decides whether the existing install may be upgraded. Every return is Success except
        /// when the folder entry is empty; a refusal goes out through
        /// CA_UPGRADENOTSUPPORTED_ERR_MSG instead. The checks run in order: no existing executable
        /// allows the upgrade, a true IsAmazonEnvironment setting allows it, no license info sets a
        /// message, a Trial license allows it, support ending before the package build date sets a
        /// message, and otherwise the upgrade is allowed.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult CanUpgrade(WindowsInstaller.Session session)
        {
            session.Log("Begin CanUpgrade");
            var msg = "Verifying upgrade is available... Please Wait";
            Utility.StatusMessage(session, msg);
            Utility.ResetProgressBar(session, 4);
            Utility.IncrementProgressBar(session, 1);

            var proUinstallFolder = GetProuDirectoryProperty(session, "CanUpgrade");
            if (string.IsNullOrEmpty(proUinstallFolder)) return WindowsInstaller.ActionResult.Failure;

            var pathToProUhost = Path.Combine(proUinstallFolder, @"ProfileUnity.Host.exe");

            //No existing install, so we're not upgrading
            if (File.Exists(pathToProUhost))
            {
                session.Log("Exists: Yes");
                try
                {
                    // The config next to the host executable is opened through
                    // ConfigurationManager. A missing section or a value Boolean.Parse rejects,
                    // such as "yes", is only logged, and the license check below still runs.
                    var exeConfig = ConfigurationManager.OpenExeConfiguration(pathToProUhost);
                    var appSettings = (AppSettingsSection)exeConfig.GetSection("appSettings");
                    string isAmazonEnv = appSettings.Settings["IsAmazonEnvironment"]?.Value;
                    
                    //Don't check standalone
                    if (!String.IsNullOrEmpty(isAmazonEnv) && Boolean.Parse(isAmazonEnv))
                    {
                        session.Log("This is amazon - can upgrade");
                        return WindowsInstaller.ActionResult.Success;
                    }
                }
                catch (Exception e)
                {
                    session.Log("Error attempting to read ProU App.Settings file. Error: " + e.Message);
                }

                EnvironmentUtility.ExecutableFullPathOverride = proUinstallFolder;

                // The kernel is disposed when this block ends, on every return inside it.
                using (var kernel = new StandardKernel(new InstallerOnlySetup(true)))
                {
                    var logManager = kernel.Get<ILogManager>() as InstallerSessionLogManager;
                    logManager.Session = session;
                    var logMessage = "Checking ProfileUnity license...";
                    session.Log(logMessage);
                    Utility.StatusMessage(session, logMessage);

                    var licenseManager = kernel.Get<ILicenseManager>();
                    licenseManager.StartNoValidation();
                    var info = licenseManager.GetInfo();

                    // Only the first entry of info is consulted below. An empty list stops here
                    // with a message, yet the action still returns Success.
                    if (info.Count == 0)
                    {
                        session["CA_UPGRADENOTSUPPORTED_ERR_MSG"] = "There was a problem accessing the license service in order to verify upgrade eligibility.  Please ensure Renvetor services are active and retry.";
                        return WindowsInstaller.ActionResult.Success;
                    }

                    session.Log("License Mode: " + info[0].LicenseMode);

                    if (info[0].LicenseMode == "Trial")
                    {
                        session.Log("This is a trial - can upgrade");
                        return WindowsInstaller.ActionResult.Success;
                    }

                    // GetProductVersion throws on a ProductVersion that System.Version cannot
                    // parse, and nothing around this call catches it.
                    var productVersion = GetProductVersion(session, "CanUpgrade");

                    //Convert our product build date to a readable string
                    var date = new DateTime(2000, 1, 1).AddDays(productVersion.Revision);
                    var productBuildDate = date.ToUniversalTime();
                    logManager.Info($"Born on: {productBuildDate}");

                    //Convert our license expiration date to UTC
                    var supportEndsString = info[0].SupportEnds;
                    // SupportEnds is parsed with en-US rules, so the month comes before the day,
                    // and is then converted to UTC the same way. DateTime.Parse throws on text it
                    // cannot read, and nothing here catches it.
                    var supportEndsDate = DateTime.Parse(supportEndsString, CultureInfo.GetCultureInfo("en-US")).ToUniversalTime();
                    logManager.Info($"Support Ends: {supportEndsDate}");

                    var compareDates = DateTime.Compare(supportEndsDate, productBuildDate);
                    session.Log($"Support Ends: {supportEndsDate}, Born on: {productBuildDate}, Compared: {compareDates}");
                    // A negative comparison means support ended before the package was built.
                    // Equal dates count as still supported.
                    if (compareDates < 0)
                    {
                        session.Log("Failure - can't upgrade - License support expired");
                        session["CA_UPGRADENOTSUPPORTED_ERR_MSG"] = "A previous installation of ProfileUnity was detected as having a license with an expired support end date. ProfileUnity can't be upgraded until the existing installation has a non-expired license applied to it. Please contact licensing@vendor.example to confirm you're using the most recent license available to you or to renew your expired support contract.";
                        return WindowsInstaller.ActionResult.Success;
                    }

                    session.Log("Success - can upgrade");
                    return WindowsInstaller.ActionResult.Success;
                }
            }

            session.Log("Success - Unable to find previous instance of PROU - can upgrade");
            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Enables the Group Policy server admin tools feature by running dism.exe from the System
        /// folder with no window and waiting for it to exit. Only an exception from starting or
        /// waiting the process turns into Failure. On success the session is disposed last.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult InstallGroupPolicyManagement(WindowsInstaller.Session session)
        {
            Utility.StatusMessage(session, "Installing Group Policy Management...");
            session.Log("Begin InstallGroupPolicyManagement");
            try
            {
                var process = new Process
                {
                    StartInfo =
                    {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe"),
                        Arguments = "/online /enable-feature /featurename:Microsoft-Windows-GroupPolicy-ServerAdminTools-Update /all",
                        CreateNoWindow = true,
                        ErrorDialog = true,
                        UseShellExecute = false
                    }
                };
                process.Start();
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                session.Log("InstallProUService-> The following error occurred trying to install ProfileUnity: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }

            session.Log("End InstallGroupPolicyManagement");

            session.Dispose();
            session = null;

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Hands the license server config update to a Mongo service built on the install folder.
        /// Any exception is logged and becomes Failure.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult SetLicenseServerXml(WindowsInstaller.Session session)
        {
            session.Log("SetLicenseServerXml-> Updating License Server config xml");
            try
            {
                var proudir = GetProuDirectoryProperty(session, "SetLicenseServerXml");
                using (var mongoService = new MongoDbService(session, proudir))
                {
                    mongoService.UpdateLicenseServerFile();
                }
            }
            catch (Exception ex)
            {
                session.Log("SetLicenseServerXml-> The following error occurred trying to update License Server config: " + ex.Message);
                return WindowsInstaller.ActionResult.Failure;
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Flags an APPDIR that is only a drive root: PATH_IS_DRIVELETTER becomes "1" when the path
        /// equals its own root. For example, "C:\" (root "C:\") and "C:" (root "C:") give "1",
        /// while "C:\Apps" (root "C:\") stays "0". An exception leaves "0", and the action returns
        /// Success either way.
        /// </summary>
        [WindowsInstaller.CustomAction]
        public static WindowsInstaller.ActionResult ValidateInstallPath(WindowsInstaller.Session session)
        {
            var folderToValidate = session["APPDIR"];
            session["PATH_IS_DRIVELETTER"] = "0";
            session.Log("ValidateInstallPath-> " + folderToValidate);
            try
            {
                if (folderToValidate == Path.GetPathRoot(folderToValidate))   
                {
                    session["PATH_IS_DRIVELETTER"] = "1";
                }
            }
            catch (Exception ex)
            {
                session.Log("ValidateInstallPath-> The following error occurred trying to validate the path: " + ex.Message);
            }

            return WindowsInstaller.ActionResult.Success;
        }

        /// <summary>
        /// Reads one entry of CustomActionData, the data string given to a deferred action, and
        /// logs it under the action name; hideValueFromLog puts ***** in the log instead of the
        /// value. Any exception while reading is logged and turned into null, so every caller must
        /// cope with null.
        /// </summary>
        private static string GetSessionProperty(WindowsInstaller.Session session, string actionName, string propertyName, bool hideValueFromLog = false)
        {
            try
            {
                var propertyValue = session.CustomActionData[propertyName];
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> {propertyName} variable: {(hideValueFromLog ? "*****" : propertyValue)}");
                return propertyValue;
            }
            catch (Exception)
            {
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> {propertyName} variable was empty or null.");
                return null;
            }
        }

        /// <summary>
        /// Reads the standard ProductVersion property and parses it with System.Version, which
        /// needs two to four numeric parts. Anything else throws to the caller.
        /// </summary>
        private static Version GetProductVersion(WindowsInstaller.Session session, string actionName)
        {
            var productVersion = session["ProductVersion"];
            session.Log($"ProfileUnity.Installer.Tools::{actionName}-> ProductVersion: {productVersion}");
            return new Version(productVersion);
        }

        /// <summary>
        /// This wrapper and the two below it fix the CustomActionData key: proudirectory, user and
        /// pwd.
        /// </summary>
        private static string GetProuDirectoryProperty(WindowsInstaller.Session session, string actionName)
        {
            return GetSessionProperty(session, actionName, "proudirectory");
        }

        private static string GetUserProperty(WindowsInstaller.Session session, string actionName)
        {
            return GetSessionProperty(session, actionName, "user");
        }

        private static string GetPasswordProperty(WindowsInstaller.Session session, string actionName)
        {
            // Only the pwd entry is read with log masking turned on.
            return GetSessionProperty(session, actionName, "pwd", true);
        }

        /// <summary>
        /// In a 32-bit process on 64-bit Windows this returns the ProgramW6432 environment
        /// variable. Otherwise it returns the ProgramFiles special folder for the current process.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return Environment.GetEnvironmentVariable("ProgramW6432");
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
    }
}
