/*
 * Static entry points for Windows Installer custom actions. Each one wraps the given MSI handle
 * string in an MsiSession, reads installer properties or CustomActionData values, and reports back
 * in two ways: by setting session properties that installer conditions and dialogs can test, and
 * by returning a Windows Installer result code. The MongoDB-related actions create a MongoDbHelper
 * for the previous install directory, or for null, and dispose it when done. Several validation
 * and detection actions always return success and put their verdict into a property flag instead.
 * The remaining actions install or remove the service, test cluster membership through a
 * dependency-injection kernel, and merge appSettings from a legacy host config into the current
 * one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Ninject;
using ProfileUnity.Host.Setup.Installer;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Installer.CustomActions
{
    /// <summary>
    ///     Custom MSI installer actions for ProfileUnity installation and configuration.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Standard Windows Installer result codes: 0 lets the installation continue, 1602 reports
        /// a user cancel, and 1603 reports a fatal error that ends the installation.
        /// </summary>
        private const int ErrorSuccess = 0;
        private const int ErrorInstallUserExit = 1602;
        private const int ErrorInstallFailure = 1603;

        /// <summary>
        /// Only writes begin and end entries to the installer log and always returns success, so it
        /// never blocks the installation whatever account the process runs under.
        /// </summary>
        public static int IsProuRunningAsLocalSystem(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin IsProuRunningAsLocalSystem", MsiSession.InstallMessage.INFO);
            session.Log("End IsProuRunningAsLocalSystem", MsiSession.InstallMessage.INFO);
            return ErrorSuccess;
        }

        /// <summary>
        /// Enables a Windows feature through dism.exe and waits for it to finish. Failure is
        /// returned only when starting or waiting on the process throws; dism's own exit code is
        /// never read.
        /// </summary>
        public static int InstallGroupPolicyManagement(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            Utility.StatusMessage(session, "Installing Group Policy Management...");

            session.Log("Begin InstallGroupPolicyManagement", MsiSession.InstallMessage.INFO);
            try
            {
                Process process = new Process();
                // The executable is found through the System special folder rather than a relative
                // name, so the PATH variable has no effect on which dism.exe runs.
                process.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");
                process.StartInfo.Arguments = "/online /enable-feature /featurename:Microsoft-Windows-GroupPolicy-ServerAdminTools-Update /all";
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.ErrorDialog = true;
                // UseShellExecute must be false for CreateNoWindow to take effect, so dism runs
                // without a console window.
                process.StartInfo.UseShellExecute = false;
                process.Start();
                // Blocks the custom action until dism exits, so the End log entry and the success
                // code come only after the feature change has finished.
                process.WaitForExit();
            }
            catch (Exception e)
            {
                session.Log("InstallProUService-> The following error occurred trying to install ProfileUnity: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            session.Log("End InstallGroupPolicyManagement", MsiSession.InstallMessage.INFO);
            return ErrorSuccess;
        }

        /// <summary>
        /// Passes the previous install directory from CustomActionData to MongoDbHelper, which
        /// rewrites the license server file. Any exception from the helper or the property read
        /// turns into 1603.
        /// </summary>
        public static int SetLicenseServerXml(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            session.Log("SetLicenseServerXml-> Updating License Server config xml", MsiSession.InstallMessage.INFO);
            try
            {
                // GetProuDirectoryProperty returns null instead of throwing when the value can't
                // be read, and that null goes to the helper unchanged.
                string proUDirectory = GetProuDirectoryProperty(session, "SetLicenseServerXml");
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    mongoDbHelper.UpdateLicenseServerFile();
                }
            }
            catch (Exception e)
            {
                session.Log("SetLicenseServerXml-> The following error occurred trying to update License Server config: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }

            return ErrorSuccess;
        }

        /// <summary>
        /// Never fails the installation: every path returns success. The outcome reaches the
        /// installer only through CA_UPGRADENOTSUPPORTED_ERR_MSG, HOSTEXE_FOUND and AWS_FOUND,
        /// which later conditions must test.
        /// </summary>
        public static int CanUpgrade(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            session.Log("Begin CanUpgrade", MsiSession.InstallMessage.INFO);
            // Show status
            Utility.StatusMessage(session, "Verifying upgrade is available... Please Wait");
            // Initialize progress
            Utility.ResetProgressBar(session, 4);
            // The bar is reset to four steps and one step is taken at once, so the user sees
            // progress while the checks below run.
            Utility.IncrementProgressBar(session, 1);

            string proUDirectory = GetProuDirectoryProperty(session, "CanUpgrade");

            // A missing directory sets only the error message property. HOSTEXE_FOUND and
            // AWS_FOUND stay unset on this path.
            if (string.IsNullOrEmpty(proUDirectory))
            {
                session.SetProperty("CA_UPGRADENOTSUPPORTED_ERR_MSG", "There was a problem detecting the ProfileUnity service.  Please ensure Renvetor services are active and retry.");
                return ErrorSuccess;
            }
            string hostExe = Path.Combine(proUDirectory, "ProfileUnity.Host.exe");
            bool hasExe = System.IO.File.Exists(hostExe);

            session.Log($"Host exists: {hasExe}", MsiSession.InstallMessage.INFO);
            // The flag is always "TRUE" or "FALSE" in upper case, so conditions must compare
            // against those exact strings.
            session.SetProperty("HOSTEXE_FOUND", hasExe ? "TRUE" : "FALSE");

            // if we found a location, proceed with checks
            if (hasExe)
            {
                // see if the app.config has a setting telling us this is amazon
                bool isAmazon;
                try
                {
                    // open the host executable config setting
                    System.Configuration.Configuration exeConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(hostExe);
                    AppSettingsSection appSettings = (AppSettingsSection)exeConfig.GetSection("appSettings");
                    string awsCapable = appSettings.Settings["IsAmazonEnvironment"]?.Value;
                    // Example: a value of "true" or "True" gives true. A missing key gives null
                    // and then false. A value such as "yes" makes bool.Parse throw; the catch
                    // below logs it and also gives false.
                    isAmazon = (!string.IsNullOrEmpty(awsCapable)) && bool.Parse(awsCapable);
                }
                catch (Exception e)
                {
                    session.Log("Error attempting to read ProU App.Settings file. Error: " + e.Message, MsiSession.InstallMessage.INFO);
                    isAmazon = false;
                }

                session.Log($"Is AWS: {isAmazon}", MsiSession.InstallMessage.INFO);
                // AWS_FOUND is set only when the host executable exists. On the not-found branch
                // it keeps whatever value it had before.
                session.SetProperty("AWS_FOUND", isAmazon ? "TRUE" : "FALSE");

                if (isAmazon)
                {
                    session.Log("This is amazon - can upgrade", MsiSession.InstallMessage.INFO);
                }
            }
            else
            {
                // A missing host executable counts as a fresh install, so this path is logged as
                // upgradable as well.
                session.Log("Success - Unable to find previous instance of PROU - can upgrade", MsiSession.InstallMessage.INFO);
            }
            return ErrorSuccess;
        }

        /// <summary>
        /// Sets MONGO_HAS_CONFIG_FILE to "TRUE" only when a mongod.cfg file is found in the install
        /// folder reported by MongoDbHelper. Every path, errors included, returns success.
        /// </summary>
        public static int ProuMongoConfigExists(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("MongoConfigExists start", MsiSession.InstallMessage.INFO);
            try
            {
                string proUDirectory = GetProuDirectoryProperty(session, "ProuMongoConfigExists");
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    // The flag is reset to "FALSE" before any probing, so every early return and
                    // every caught exception leaves it at "FALSE".
                    session.SetProperty("MONGO_HAS_CONFIG_FILE", "FALSE");

                    // install doesn't exist - no configs exist
                    string mongoInstallDir = null;
                    try
                    {
                        mongoInstallDir = mongoDbHelper.GetInstallDir();
                        if (string.IsNullOrWhiteSpace(mongoInstallDir))
                        {
                            // Returning inside the using block still disposes the helper. A blank
                            // install folder means there is no configuration to find.
                            return ErrorSuccess;
                        }
                        string mongoConfigFile = Path.Combine(mongoInstallDir, "mongod.cfg");
                        bool exists = System.IO.File.Exists(mongoConfigFile);
                        if (exists)
                        {
                            session.SetProperty("MONGO_HAS_CONFIG_FILE", "TRUE");
                        }
                    }
                    catch (Exception)
                    {
                        session.Log($"ProuMongoConfigExists-> An error occurred trying to check for mongo; returning false.", MsiSession.InstallMessage.INFO);
                        // mongo probably doesn't exist
                        return ErrorSuccess;
                    }
                }
            }
            catch (Exception e)
            {
                session.Log($"Config Exists err: " + e.Message, MsiSession.InstallMessage.INFO);
            }

            return ErrorSuccess;
        }

        /// <summary>
        /// Moves the MongoDB configuration file location setting to the service's install folder,
        /// but only for service versions 4.4 and later. Nothing here catches exceptions, so a
        /// failure in the helper escapes the custom action instead of becoming a return code.
        /// </summary>
        public static int UpdateMongoConfigLocationSetting(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpdateMongoConfigLocationSetting", MsiSession.InstallMessage.INFO);

            string proUDirectory = GetProuDirectoryProperty(session, "UpdateMongoConfigLocationSetting");

            using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
            {
                System.Version mongoDbVersion = mongoDbHelper.GetServiceVersion();
                // A null version means the helper reported no usable service version. In that case
                // nothing is changed and the action still succeeds.
                if (mongoDbVersion != null)
                {
                    session.Log($"UpdateMongoConfigLocationSetting Version Check: {mongoDbVersion}", MsiSession.InstallMessage.INFO);
                    // System.Version compares field by field and treats a missing field as lower
                    // than zero. Example: 4.4.0 and 6.0.5 are both at least 4.4 and are updated,
                    // while 4.2.8 is skipped.
                    if (mongoDbVersion >= new System.Version(4, 4))
                    {
                        string installDir = mongoDbHelper.GetInstallDir();
                        session.Log("UpdateMongoConfigLocationSetting updating configuration setting for mongo to: " + installDir, MsiSession.InstallMessage.INFO);
                        mongoDbHelper.MongoUpdateConfigFileLocation(installDir);
                    }
                    else 
                    {
                        session.Log("UpdateMongoConfigLocationSetting skip updating configuration setting for mongo", MsiSession.InstallMessage.INFO);
                    }
                }
            }

            return ErrorSuccess;
        }

        /// <summary>
        /// Upgrades an existing MongoDB installation in place. The service must exist and must
        /// report an install folder, or the action returns 1603 before Upgrade is called.
        /// </summary>
        public static int UpgradeMongoAction(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpgradeMongoAction", MsiSession.InstallMessage.INFO);
            // The result starts as failure and becomes success only after Upgrade returns
            // normally.
            int result = ErrorInstallFailure;
            Utility.StatusMessage(session, "Upgrading MongoDB... Please Wait");

            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // The helper is created with a null directory, so this action depends only on the
                // service lookup and not on the previous install directory.
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, null))
                {
                    bool mongoDb = mongoDbHelper.DoesServiceExist;
                    if (!mongoDb)
                    {
                        session.Log("Upgrade-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        // Returning from inside the try still runs the finally block that stops
                        // the stopwatch. The completion log and the progress update below are
                        // skipped.
                        return ErrorInstallFailure;
                    }
                    string mongoInstallDir = mongoDbHelper.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallDir))
                    {
                        return ErrorInstallFailure;
                    }

                    mongoDbHelper.Upgrade(mongoInstallDir);

                    result = ErrorSuccess;
                }
            }
            catch (Exception e)
            {
                session.Log("Upgrade-> The following error occurred trying to setup MongoDB: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            finally
            {
                stopwatch.Stop();
            }
            // The elapsed time covers the helper's construction, the service checks and the
            // Upgrade call itself.
            session.Log($"== Completed MongoDB Upgrade at {DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);

            if (result == ErrorSuccess)
            {
                // Advances the bar by 100 steps only after a successful upgrade.
                Utility.IncrementProgressBar(session, 100);
            }

            session.Log("End UpgradeMongoAction", MsiSession.InstallMessage.INFO);
            return result;
        }

        /// <summary>
        /// Refreshes the MongoDB tools in the service's install folder. Unlike UpgradeMongoAction,
        /// it does not first check that the service exists; it only needs GetInstallDir to return a
        /// folder.
        /// </summary>
        public static int UpgradeMongoToolsAction(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpgradeMongoToolsAction", MsiSession.InstallMessage.INFO);
            int result = ErrorInstallFailure;

            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, null))
                {
                    string mongoInstallDir = mongoDbHelper.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallDir))
                    {
                        return ErrorInstallFailure;
                    }

                    // The second argument is passed as true. Its meaning is defined inside
                    // MongoDbHelper.
                    mongoDbHelper.UpdateMongoTools(mongoInstallDir, true);

                    result = ErrorSuccess;
                }
            }
            catch (Exception e)
            {
                session.Log("UpgradeMongoToolsAction-> The following error occurred trying to update MongoDB tools: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            finally
            {
                stopwatch.Stop();
            }
            session.Log($"== Completed UpgradeMongoToolsAction at {DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);

            if (result == ErrorSuccess)
            {
                Utility.IncrementProgressBar(session, 100);
            }

            session.Log("End UpgradeMongoToolsAction", MsiSession.InstallMessage.INFO);
            return result;
        }

        /// <summary>
        /// Reads the product version of the installed host executable from the previous install
        /// directory. It returns null for a new install: no directory, no executable, or no version
        /// resource.
        /// </summary>
        internal static System.Version GetProuVersion(MsiSession session)
        {
            string proUDirectory = GetProuDirectoryProperty(session, "GetProuVersion");
            if (string.IsNullOrEmpty(proUDirectory))
            {
                return null;
            }

            string hostExe = Path.Combine(proUDirectory, "ProfileUnity.Host.exe");
            bool hostExists = File.Exists(hostExe);
            if (!hostExists)
            {
                session.Log("ProfileUnity.Installer.Tools::GetProuVersion-> No existing ProfileUnity location found, assuming new installation.", MsiSession.InstallMessage.INFO);
                return null;
            }
            FileVersionInfo hostFileVersionInfo = FileVersionInfo.GetVersionInfo(hostExe);
            // ProductVersion is null when the file has no version resource. That case counts as an
            // unknown version, not as an error.
            if (hostFileVersionInfo.ProductVersion == null)
            {
                session.Log("ProfileUnity.Installer.Tools::GetProuVersion-> Version info not found.", MsiSession.InstallMessage.INFO);
                return null;
            }

            session.Log("ProfileUnity.Installer.Tools::GetProuVersion-> " + hostFileVersionInfo.ProductVersion, MsiSession.InstallMessage.INFO);
            // A ProductVersion that System.Version can't parse, such as one with a text suffix,
            // throws here. The exception goes to the caller.
            return new System.Version(hostFileVersionInfo.ProductVersion);
        }

        /// <summary>
        /// Follows one of two paths. If the mongohasconfig value is exactly "TRUE", only the IP
        /// settings of the existing config are refreshed. Otherwise the full first-time setup runs,
        /// using the user and pwd values from CustomActionData.
        /// </summary>
        public static int SetupMongoAction(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin SetupMongoAction", MsiSession.InstallMessage.INFO);
            string mongoHasConfig = GetSessionProperty(session, "SetupMongoAction", "mongohasconfig");
            // The comparison is ordinal and case-sensitive, so "true" or a null value (an
            // unreadable property) both take the first-time setup path.
            if (mongoHasConfig == "TRUE")
            {
                try
                {
                    string proUDirectory = GetProuDirectoryProperty(session, "SetupMongoAction");
                    using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                    {
                        // Passing false means the refresh here is the variant without the manual
                        // setting; UpdateMongoConfigIpSettingAction chooses true or false by
                        // installed version.
                        mongoDbHelper.UpdateConfigIpSettings(false);
                    }
                }
                catch (Exception e)
                {
                    session.Log($"SetupMongoAction-> Failed to update the mongo config file's IP config setting: " + e.Message, MsiSession.InstallMessage.INFO);
                    return ErrorInstallFailure;
                }
                return ErrorSuccess;
            }
            Utility.StatusMessage(session, "Checking for MongoDb configurations... Please Wait");
            // The first-time setup path uses an eight-step progress bar, and the first step is
            // taken at once.
            Utility.ResetProgressBar(session, 8);
            Utility.IncrementProgressBar(session, 1);

            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                string proUDirectory = GetProuDirectoryProperty(session, "SetupMongoAction");
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    session.Log("SetupMongoAction-> check for MongoDb service", MsiSession.InstallMessage.INFO);
                    bool mongoDb = mongoDbHelper.DoesServiceExist;
                    // A missing service fails the installation here. This differs from the
                    // config-refresh path above, which never checks for the service.
                    if (!mongoDb)
                    {
                        session.Log("SetupMongoAction-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        return ErrorInstallFailure;
                    }
                    Utility.StatusMessage(session, "Setting up MongoDB for the first time... Please Wait");
                    string mongoInstallDir = mongoDbHelper.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallDir))
                    {
                        return ErrorInstallFailure;
                    }
                    // The password is read through GetPasswordProperty, which masks its value in
                    // the installer log.
                    string user = GetUserProperty(session, "SetupMongoAction");
                    string pwd = GetPasswordProperty(session, "SetupMongoAction");
                    session.Log("SetupMongoAction-> calling newSetup...", MsiSession.InstallMessage.INFO);
                    // NewSetup receives the install folder and the credentials exactly as read. A
                    // null user or password is not checked here.
                    mongoDbHelper.NewSetup(mongoInstallDir, user, pwd);
                }
            }
            catch (Exception e)
            {
                session.Log("SetupMongoAction-> The following error occurred trying to setup MongoDB: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            finally
            {
                stopwatch.Stop();
            }

            session.Log($"End SetupMongoAction=> Completed MongoDB NewSetup at {DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);
            return ErrorSuccess;
        }

        /// <summary>
        /// Removes debug symbol files from the MongoDB install folder when one is found. There is
        /// no try/catch, so a helper exception escapes the custom action, while a missing folder
        /// simply gives success.
        /// </summary>
        public static int RemoveMongoPdbFiles(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);

            string proUDirectory = GetProuDirectoryProperty(session, "RemoveMongoPdbFilesAction");
            using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
            {
                string mongoInstallDir = mongoDbHelper.GetInstallDir();
                if (!string.IsNullOrWhiteSpace(mongoInstallDir))
                {
                    mongoDbHelper.RemovePdbFiles(mongoInstallDir, true);
                }
            }

            return ErrorSuccess;
        }

        /// <summary>
        /// Rewrites the IP settings in the MongoDB config and restarts the service only when
        /// UpdateConfigIpSettings returns true. The includeManual flag depends on the host version
        /// installed before this run.
        /// </summary>
        public static int UpdateMongoConfigIpSettingAction(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpdateMongoConfigIpSettingAction", MsiSession.InstallMessage.INFO);

            bool includeManual = true;
            try
            {
                System.Version existingVersion = GetProuVersion(session);
                session.Log("UpdateMongoConfigIpSettingAction - installed version: " + existingVersion?.ToString(), MsiSession.InstallMessage.INFO);
                if (existingVersion == null || existingVersion < new System.Version("6.8.6"))
                {
                    session.Log("UpdateMongoConfigIpSettingAction 2", MsiSession.InstallMessage.INFO);
                    includeManual = false;
                }

                session.Log("UpdateMongoConfigIpSettingAction include:" + includeManual.ToString(), MsiSession.InstallMessage.INFO);

                // The directory comes from the same proudirectory value used by every other
                // action; the label only changes the log text.
                string proUDirectory = GetProuDirectoryProperty(session, "SetupMongoAction");
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    session.Log("UpdateMongoConfigIpSettingAction 5", MsiSession.InstallMessage.INFO);
                    // The restart happens inside the using block, before the helper is disposed.
                    // If the update throws, no restart is tried and the action returns 1603.
                    if (mongoDbHelper.UpdateConfigIpSettings(includeManual))
                    {
                        mongoDbHelper.Restart();
                    }
                }
            }
            catch (Exception e)
            {
                session.Log($"UpdateMongoConfigIpSettingAction-> Failed to update the mongo config file's IP config setting: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }

            return ErrorSuccess;
        }

        /// <summary>
        /// Sets PATH_IS_DRIVELETTER to "1" when APPDIR is only a drive root. Example: "C:\" has the
        /// root "C:\" and is flagged; "C:\Apps" has the root "C:\" and is not. The action always
        /// returns success.
        /// </summary>
        public static int ValidateInstallPath(string aMsiHandle)
        {
            // if the path is a driveletter - do not allow it
            MsiSession session = new MsiSession(aMsiHandle);
            string prouDir = session.GetProperty("APPDIR");
            // The flag is reset to "0" first, so a value left from an earlier run of the dialog
            // can't survive a later valid path.
            session.SetProperty("PATH_IS_DRIVELETTER", "0");
            session.Log($"{nameof(ValidateInstallPath)}-> {prouDir}", MsiSession.InstallMessage.INFO);
            try
            {
                if (prouDir == Path.GetPathRoot(prouDir))
                {
                    session.SetProperty("PATH_IS_DRIVELETTER", "1");
                }
            }
            catch (Exception e)
            {
                // A path that makes GetPathRoot throw, for example because of invalid characters,
                // is logged and left flagged "0".
                session.Log($"{nameof(ValidateInstallPath)}-> The following error occurred trying to validate the path: " + e.Message, MsiSession.InstallMessage.INFO);
            }
            return ErrorSuccess;
        }

        /// <summary>
        /// Checks a folder chosen in the UI. When the folder is valid, MONGO_INSTALL_DIR is set to
        /// its MongoDB subfolder and the error text is cleared. Otherwise only MONGO_INSTALLDIR_ERR
        /// is set. The action always returns success.
        /// </summary>
        public static int ValidateMongoFolder(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin ValidateFolder", MsiSession.InstallMessage.INFO);
            string folderToValidate = GetSessionProperty(session, "ValidateFolder", "folderToValidate");
            session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> folder to validate: " + folderToValidate, MsiSession.InstallMessage.INFO);
            // verifyFilename is false, so the last path segment is not checked against invalid
            // file-name characters. Only the path-level checks in IsValidPath apply.
            if (IsValidPath(folderToValidate, false))
            {
                // Example: "D:\Data" becomes "D:\Data\MongoDB".
                var mongoInstallDir = Path.Combine(folderToValidate, "MongoDB");
                session.SetProperty("MONGO_INSTALL_DIR", mongoInstallDir);
                session.SetProperty("MONGO_INSTALLDIR_ERR", "");
                session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Mongo install folder: " + mongoInstallDir, MsiSession.InstallMessage.INFO);
            }
            else
            {
                // MONGO_INSTALL_DIR keeps its previous value on this branch, so dialogs must test
                // the error property, not the directory, to find out whether the folder was
                // accepted.
                session.SetProperty("MONGO_INSTALLDIR_ERR", "The folder specified is invalid; please enter a valid folder.");
                session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Folder is invalid.", MsiSession.InstallMessage.INFO);
            }
            // AI_PERSISTENCE is set to the name MONGO_INSTALL_DIR on both branches, whether or not
            // the folder was valid.
            session.SetProperty("AI_PERSISTENCE", "MONGO_INSTALL_DIR");
            session.Log("End ValidateFolder", MsiSession.InstallMessage.INFO);

            return ErrorSuccess;
        }

        /// <summary>
        /// Keeps a MONGO_INSTALL_DIR that already ends with "MongoDB". Otherwise it replaces the
        /// property with the running service's install folder. The service lookup only happens when
        /// that replacement is needed.
        /// </summary>
        public static int VerifyMongoInstallDir(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin VerifyMongoInstallDir", MsiSession.InstallMessage.INFO);
            string mongoInstallDir = session.GetProperty("MONGO_INSTALL_DIR");
            // EndsWith is case-sensitive here. Example: "D:\Data\MongoDB" is kept, but
            // "D:\Data\mongodb" or an empty value triggers the service lookup.
            if (mongoInstallDir == null || !mongoInstallDir.EndsWith("MongoDB"))
            {
                string proUDirectory = GetProuDirectoryProperty(session, "VerifyMongoInstallDir");
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    // ensure exists
                    bool mongoDb = mongoDbHelper.DoesServiceExist;
                    if (!mongoDb)
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        // Missing service or folder returns 1603 and leaves MONGO_INSTALL_DIR
                        // unchanged.
                        return ErrorInstallFailure;
                    }
                    string installDir = mongoDbHelper.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(installDir))
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service folder was invalid or empty.", MsiSession.InstallMessage.INFO);
                        return ErrorInstallFailure;
                    }
                    session.Log("VerifyMongoInstallDir-> MongoDb Install folder is " + installDir, MsiSession.InstallMessage.INFO);
                    session.SetProperty("MONGO_INSTALL_DIR", installDir);
                }
            }
            else
            {
                session.Log("VerifyMongoInstallDir-> MongoDb Install folder already set: " + mongoInstallDir, MsiSession.InstallMessage.INFO);
            }

            session.SetProperty("AI_PERSISTENCE", "MONGO_INSTALL_DIR");
            return ErrorSuccess;
        }

        /// <summary>
        /// Sets PWD_REQUIREMENT_MET to "1" only when every rule passes. The password must be 8 to
        /// 32 characters, must not contain the user name (ignoring case), must be ASCII, must use
        /// only letters, digits and the listed specials, and must cover at least three of four
        /// character classes. The action always returns success.
        /// </summary>
        public static int ValidatePasswordString(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                string password = session.GetProperty("USER_PASSWORD");
                string username = session.GetProperty("USER");
                // The flag is set to "0" before any check, so each early return below leaves it
                // failed without setting it again.
                session.SetProperty("PWD_REQUIREMENT_MET", "0");
                if (string.IsNullOrEmpty(password))
                {
                    session.Log("Password validation failed: Password is empty", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                // Both bounds are inclusive. Example: 7 characters fails, 8 and 32 pass, 33 fails.
                if (password.Length < 8 || password.Length > 32)
                {
                    session.Log($"Password validation failed: Length {password.Length} not in range 8-32", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                // Example: user "admin" with password "MyAdmin#1" fails, because "Admin" matches
                // under OrdinalIgnoreCase. An empty user name skips this rule.
                if (!string.IsNullOrEmpty(username) && password.IndexOf(username, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    session.Log("Password validation failed: Contains username", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                // The list ends with a space, so a space counts as a special character. Characters
                // such as '*', '/', ':' or a quote are not listed and are rejected.
                string allowedSpecial = "^&@{}[],$=!-#()%.+~_ ";
                bool hasUpper = false;
                bool hasLower = false;
                bool hasDigit = false;
                bool hasSpecial = false;

                foreach (char ch in password)
                {
                    // Rejecting anything above 127 first means the class checks below only ever
                    // see ASCII, so char.IsUpper and char.IsLower act as plain A-Z and a-z tests.
                    if (ch > 127)
                    {
                        session.Log("Password validation failed: Non-ASCII character found", MsiSession.InstallMessage.INFO);
                        return ErrorSuccess;
                    }
                    // The else-if chain puts each character into exactly one class. A character
                    // that fits none of them, a tab for instance, rejects the whole password at
                    // once.
                    if (char.IsUpper(ch))
                        hasUpper = true;
                    else if (char.IsLower(ch))
                        hasLower = true;
                    else if (char.IsDigit(ch))
                        hasDigit = true;
                    else if (allowedSpecial.Contains(ch))
                        hasSpecial = true;
                    else
                    {
                        session.Log("Password validation failed: Invalid character", MsiSession.InstallMessage.INFO);
                        return ErrorSuccess;
                    }
                }

                // Example: "Passw0rd" has upper, lower and digit, which is 3 classes and passes.
                // "password12" has only lower and digit, which is 2 classes and fails.
                int categoryCount = (hasUpper ? 1 : 0) + (hasLower ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSpecial ? 1 : 0);
                if (categoryCount < 3)
                {
                    session.Log($"Password validation failed: Only {categoryCount} categories met (need 3)", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                session.SetProperty("PWD_REQUIREMENT_MET", "1");
                session.Log("Password validation passed", MsiSession.InstallMessage.INFO);
                return ErrorSuccess;
            }
            catch (Exception e)
            {
                session.Log("Password validation error: " + e.Message, MsiSession.InstallMessage.INFO);
                // Any unexpected error forces the flag back to "0", so an exception can never
                // leave a passing result behind.
                session.SetProperty("PWD_REQUIREMENT_MET", "0");
                return ErrorSuccess;
            }
        }

        /// <summary>
        /// Sets USER_REQUIREMENT_MET to "1" for a 3 to 16 character user name made only of ASCII
        /// letters, digits, '-' and '_'. The action always returns success.
        /// </summary>
        public static int ValidateUsernameString(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                string username = session.GetProperty("USER");
                session.SetProperty("USER_REQUIREMENT_MET", "0");
                if (string.IsNullOrEmpty(username))
                {
                    session.Log("Username validation failed: Username is empty", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                // The regex below enforces the same length. This separate check lets the log tell
                // a length failure apart from a character failure.
                if (username.Length < 3 || username.Length > 16)
                {
                    session.Log($"Username validation failed: Length {username.Length} not in range 3-16", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                // Example: "ab" fails the length check, "john.doe" fails here because of the dot,
                // and "john_doe-1" passes.
                string allowedPattern = @"^[A-Za-z0-9\-_]{3,16}$";
                if (!System.Text.RegularExpressions.Regex.IsMatch(username, allowedPattern))
                {
                    session.Log("Username validation failed: Contains invalid characters", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                session.SetProperty("USER_REQUIREMENT_MET", "1");
                session.Log("Username validation passed", MsiSession.InstallMessage.INFO);
                return ErrorSuccess;
            }
            catch (Exception e)
            {
                session.Log("Username validation error: " + e.Message, MsiSession.InstallMessage.INFO);
                session.SetProperty("USER_REQUIREMENT_MET", "0");
                return ErrorSuccess;
            }
        }

        /// <summary>
        /// Sets MONGO_IS_44X to "true" for any 4.4.x service version and to "false" for any other
        /// version. When the version can't be found the property is left untouched. Only an
        /// exception returns 1603.
        /// </summary>
        public static int IsMongoVersion44(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin " + nameof(IsMongoVersion44), MsiSession.InstallMessage.INFO);

            string proUDirectory = GetProuDirectoryProperty(session, "IsMongoVersion44");

            try
            {
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, proUDirectory))
                {
                    System.Version mongoDbVersion = mongoDbHelper.GetServiceVersion();
                    if (mongoDbVersion != null)
                    {
                        session.Log($"{nameof(IsMongoVersion44)} Version Check: {mongoDbVersion}", MsiSession.InstallMessage.INFO);
                        // Example: 4.4 and 4.4.18 are inside the range. 4.5.0 is not below 4.5,
                        // because a build of 0 ranks above a missing build, so it counts as "no",
                        // as do 4.2.8 and 5.0.
                        if (mongoDbVersion >= new System.Version(4, 4) && mongoDbVersion < new System.Version(4, 5))
                        {
                            session.SetProperty("MONGO_IS_44X", "true");
                            session.Log(nameof(IsMongoVersion44) + ": yes", MsiSession.InstallMessage.INFO);
                        }
                        else
                        {
                            session.SetProperty("MONGO_IS_44X", "false");
                            session.Log(nameof(IsMongoVersion44) + ": no.", MsiSession.InstallMessage.INFO);
                        }
                    }
                }

                session.Log("Finished " + nameof(IsMongoVersion44), MsiSession.InstallMessage.INFO);
                return ErrorSuccess;
            }
            catch (Exception e)
            {
                session.Log("Exception encountered in IsMongoVersion44: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
        }

        /// <summary>
        /// Sets HAS_CLUSTERNODES from MongoDbHelper.GetHasClusterNodes. The service must exist and
        /// must report an install folder; otherwise 1603 is returned and the property is not set.
        /// </summary>
        public static int HasClusterNodes(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log($"{nameof(HasClusterNodes)}-> Begin", MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(session, "Checking for Cluster configuration... Please Wait");

            try
            {
                // The helper is created with a null directory, so only the MongoDB service is
                // consulted, not the previous install directory.
                using (MongoDbHelper mongoDbHelper = new MongoDbHelper(session, null))
                {
                    bool mongoDb = mongoDbHelper.DoesServiceExist;
                    if (!mongoDb)
                    {
                        session.Log($"{nameof(HasClusterNodes)}-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        return ErrorInstallFailure;
                    }
                    string mongoInstallDir = mongoDbHelper.GetInstallDir();
                    if (string.IsNullOrWhiteSpace(mongoInstallDir))
                    {
                        session.Log($"{nameof(HasClusterNodes)}-> The MongoDB folder was not found.", MsiSession.InstallMessage.INFO);
                        return ErrorInstallFailure;
                    }
                    bool hasClusterInfo = mongoDbHelper.GetHasClusterNodes();
                    session.SetProperty("HAS_CLUSTERNODES", hasClusterInfo ? "true" : "false");
                    session.Log($"{nameof(HasClusterNodes)}-> " + (hasClusterInfo ? "true" : "false"), MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
            }
            catch (Exception e)
            {
                session.Log($"{nameof(HasClusterNodes)}-> Failed: " + e.Message, MsiSession.InstallMessage.INFO);
            }
            // Reached only after an exception, because the try block returns on every other path.
            return ErrorInstallFailure;
        }

        /// <summary>
        /// Always returns 1603, after writing begin and end log entries, so running this action
        /// always stops the installation.
        /// </summary>
        public static int OSNotSupported(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                session.Log($"{nameof(OSNotSupported)}-> Begin", MsiSession.InstallMessage.INFO);
            }
            catch (Exception e)
            {
                session.Log("OS not supported: " + e.Message, MsiSession.InstallMessage.INFO);
            }
            finally
            {
                session.Log($"{nameof(OSNotSupported)}-> End", MsiSession.InstallMessage.INFO);
            }
            return ErrorInstallFailure;
        }

        /// <summary>
        /// Reads a value from CustomActionData, not a public property. Any exception from the read
        /// turns into null, so callers must handle null themselves.
        /// </summary>
        private static string GetSessionProperty(MsiSession session, string actionName, string propertyName, bool hideValueFromLog = false)
        {
            string propertyValue = null;
            try
            {
                propertyValue = session.GetCustomActionDataProperty(propertyName);
                // When hideValueFromLog is true the value is written as asterisks.
                // GetPasswordProperty relies on this so the password never reaches the installer
                // log.
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> {propertyName} variable: {(hideValueFromLog ? "*****" : propertyValue)}", MsiSession.InstallMessage.INFO);
            }
            catch (Exception)
            {
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> {propertyName} variable was empty or null.", MsiSession.InstallMessage.INFO);
                return null;
            }
            return propertyValue;
        }

        /// <summary>
        /// Parses the installer's ProductVersion property. A missing or unparsable value throws,
        /// and in this file only CheckIfInCluster calls it, inside its own exception handling.
        /// </summary>
        private static System.Version GetProductVersion(MsiSession session, string actionName)
        {
            var productVersion = session.GetProperty("ProductVersion");
            session.Log($"ProfileUnity.Installer.Tools::{actionName}-> ProductVersion: " + productVersion, MsiSession.InstallMessage.INFO);
            return new System.Version(productVersion);
        }

        private static string GetProuDirectoryProperty(MsiSession session, string actionName)
        {
            // The CustomActionData key names are fixed in these wrappers. The actionName argument
            // only labels the log entries.
            return GetSessionProperty(session, actionName, "proudirectory");
        }

        private static string GetUserProperty(MsiSession session, string actionName)
        {
            return GetSessionProperty(session, actionName, "user");
        }

        private static string GetPasswordProperty(MsiSession session, string actionName)
        {
            // The only wrapper that passes true for hideValueFromLog.
            return GetSessionProperty(session, actionName, "pwd", true);
        }

        /// <summary>
        /// For a 32-bit process on a 64-bit OS this returns the ProgramW6432 environment variable.
        /// Otherwise it returns the ProgramFiles special folder of the current process.
        /// </summary>
        private static string ProgramFilesx86()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                return Environment.GetEnvironmentVariable("ProgramW6432");
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        /// <summary>
        /// Runs its checks in order and returns false at the first one that fails. Any exception
        /// along the way also gives false, so callers never see a throw.
        /// </summary>
        private static bool IsValidPath(string path, bool verifyFilename = true)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }

                // GetInvalidPathChars covers control characters and characters such as '<', '>'
                // and '|'. They are tested before any call that could throw on them.
                if (path.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
                {
                    return false;
                }

                // Relative paths such as "Data\Mongo" are rejected, because the drive checks below
                // need a root.
                if (!System.IO.Path.IsPathRooted(path))
                {
                    return false;
                }

                // A bare drive such as "C:" is rooted but has no directory part. "C:\" is three
                // characters long and passes this check.
                if (path.Length == 2 && path[1] == ':')
                {
                    return false;
                }

                // Try to get the drive root
                string drive = System.IO.Path.GetPathRoot(path);
                // The root must exist right now. Example: "Q:\Data" fails when no Q: drive is
                // mounted.
                if (string.IsNullOrEmpty(drive) || !System.IO.Directory.Exists(drive))
                {
                    return false;
                }

                DriveInfo driveInfo = new DriveInfo(drive);
                // Only a ready CD-ROM drive is rejected. An empty, not-ready optical drive passes
                // this check.
                if (driveInfo.IsReady && driveInfo.DriveType == DriveType.CDRom)
                {
                    return false;
                }

                // The limit is the classic 260-character Windows path length. A 259-character path
                // passes, 260 fails.
                if (path.Length >= 260)
                {
                    return false;
                }

                // The file-name check applies only to the last segment and is skipped when it is
                // empty, as it is for a path ending in a separator.
                if (verifyFilename == true)
                {
                    string filename = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 1602 and sets IS_CLUSTER to "true" when the license manager of the previous
        /// install reports neither standalone mode. A new install, an existing version newer than
        /// this package, a non-cluster result or a FileNotFoundException all return success; any
        /// other error returns 1603.
        /// </summary>
        public static int CheckIfInCluster(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                session.Log($"{nameof(CheckIfInCluster)}-> Begin", MsiSession.InstallMessage.INFO);

                Utility.StatusMessage(session, "Checking if in cluster... Please Wait");

                string proUDirectory = GetProuDirectoryProperty(session, "CheckIfInCluster");
                // A missing directory fails before IS_CLUSTER is set, so the property keeps any
                // earlier value on this path.
                if (string.IsNullOrEmpty(proUDirectory))
                {
                    return ErrorInstallFailure;
                }

                // The flag defaults to "false" before the file checks, so every success path below
                // leaves it "false".
                session.SetProperty("IS_CLUSTER", "false");

                string hostExe = Path.Combine(proUDirectory, "ProfileUnity.Host.exe");
                bool hostExists = File.Exists(hostExe);
                if (!hostExists)
                {
                    session.Log("No existing ProfileUnity location found, assuming new installation.", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                FileVersionInfo hostFileVersionInfo = FileVersionInfo.GetVersionInfo(hostExe);
                session.Log($"{nameof(CheckIfInCluster)}-> Current Version: " + hostFileVersionInfo.FileVersion, MsiSession.InstallMessage.INFO);

                System.Version prevVersion = new System.Version(hostFileVersionInfo.FileVersion);
                if (prevVersion > GetProductVersion(session, nameof(CheckIfInCluster)))
                {
                    session.Log($"{nameof(CheckIfInCluster)}-> Existing Product Version is newer than the Installation Product; skipping Cluster check.", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                // Point the session log manager at the previously installed PROU dir
                EnvironmentUtility.ExecutableFullPathOverride = proUDirectory;

                // Create a kernel with the installer-only settings
                using (var kernel = new Ninject.StandardKernel(new ProfileUnity.Host.Setup.Installer.InstallerOnlySetup(true)))
                {
                    // The kernel binds ILogManager to the host's installer logger; this session's
                    // logger is resolved by its own type.
                    InstallerSessionLogManager logManager = kernel.Get<InstallerSessionLogManager>();
                    // The session is attached before the license manager is requested from the
                    // kernel.
                    logManager.Session = session;

                    // License Manager to determine if we're clustered
                    ILicenseManager license = kernel.Get<ILicenseManager>();
                    // Either standalone flag ends the check with IS_CLUSTER still "false".
                    if (license.IsStandalone || license.IsStandaloneHaMode)
                    {
                        session.Log($"{nameof(CheckIfInCluster)}-> Not in cluster", MsiSession.InstallMessage.INFO);
                        return ErrorSuccess;
                    }

                    session.SetProperty("IS_CLUSTER", "true");
                    session.Log($"{nameof(CheckIfInCluster)}-> Yes in cluster", MsiSession.InstallMessage.INFO);

                    // Returning the user-exit code stops the installation without reporting a
                    // fatal error. IS_CLUSTER has already been set to "true" for the UI to use.
                    return ErrorInstallUserExit;
                }
            }
            catch (FileNotFoundException e)
            {
                session.Log($"{nameof(CheckIfInCluster)}-> Could not find ProfileUnity.Host.exe. " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorSuccess;
            }
            catch (Exception e)
            {
                session.Log($"{nameof(CheckIfInCluster)}-> Failed: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            finally
            {
                session.Log($"{nameof(CheckIfInCluster)}-> End", MsiSession.InstallMessage.INFO);
            }
        }

        /// <summary>
        /// Probes a fixed list of HKLM registry keys in the 64-bit view. The first key whose
        /// DisplayName contains "mongo" sets MONGO_INSTALLED to "TRUE" and returns success. If none
        /// match, it sets "FALSE" and returns 1603.
        /// </summary>
        public static int IsMongoInstalled(string aMsiHandle)
        {
            MsiSession msiSession = new MsiSession(aMsiHandle);

            // The keys are tried in list order and the search stops at the first match. Keys that
            // don't exist are logged and skipped.
            var uninstallKeyPaths = new List<string>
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

            // Registry64 opens the 64-bit view even from a 32-bit process, so the lookups are not
            // redirected to the Wow6432Node branch.
            using (Microsoft.Win32.RegistryKey lmKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
            {
                foreach (string keyPath in uninstallKeyPaths)
                {
                    // The subkey is opened read-only, since only DisplayName is read.
                    using (Microsoft.Win32.RegistryKey subkey = lmKey.OpenSubKey(keyPath, false))
                    {
                        if (subkey is null)
                        {
                            msiSession.Log($"The key {lmKey}\\{keyPath} was null.", MsiSession.InstallMessage.INFO);
                            continue;
                        }

                        var displayName = subkey.GetValue("DisplayName");

                        // Lowercasing first makes the match case-insensitive. Example: a
                        // DisplayName of "MongoDB Server" matches. A key without a DisplayName
                        // value gives null and is skipped.
                        if (displayName != null && displayName.ToString().ToLowerInvariant().Contains("mongo"))
                        {
                            msiSession.SetProperty("MONGO_INSTALLED", "TRUE");
                            return ErrorSuccess;
                        }
                    }
                }
            }

            msiSession.SetProperty("MONGO_INSTALLED", "FALSE");
            return ErrorInstallFailure;
        }

        /// <summary>
        /// Installs the service through ProUService, using the previous install directory from
        /// CustomActionData. Any exception from the property read, construction, Install or
        /// disposal becomes 1603.
        /// </summary>
        public static int InstallProUService(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            Utility.StatusMessage(session, "Installing ProfileUnity service...");

            session.Log("Begin InstallProUService", MsiSession.InstallMessage.INFO);
            try
            {
                string proUDirectory = GetProuDirectoryProperty(session, "InstallProUService");
                using (ProUService proUService = new ProUService(session))
                {
                    proUService.Install(proUDirectory);
                }
            }
            catch (Exception e)
            {
                session.Log("InstallProUService-> The following error occurred trying to install ProfileUnity: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            session.Log("End InstallProUService", MsiSession.InstallMessage.INFO);
            return ErrorSuccess;
        }

        /// <summary>
        /// Removes the service through ProUService. This action needs no directory property, and
        /// any exception becomes 1603.
        /// </summary>
        public static int UninstallProUService(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            Utility.StatusMessage(session, "UnInstalling ProfileUnity service...");

            session.Log("Begin UninstallProUService", MsiSession.InstallMessage.INFO);
            try
            {
                using (ProUService proUService = new ProUService(session))
                {
                    proUService.Uninstall();
                }
            }
            catch (Exception e)
            {
                session.Log("UninstallProUService-> The following error occurred trying to uninstall ProfileUnity: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            session.Log("End UninstallProUService", MsiSession.InstallMessage.INFO);
            return ErrorSuccess;
        }

        /// <summary>
        /// Merges appSettings from ProfileUnity.Host.exe.config into ProfileUnity.Host.dll.config
        /// in the same directory, then renames the legacy file with an ".old" suffix. A missing
        /// directory or a missing file skips the merge with success; a read or write failure
        /// returns 1603.
        /// </summary>
        public static int MergeAppSettingsFromLegacyConfig(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin MergeAppSettingsFromLegacyConfig", MsiSession.InstallMessage.INFO);
            try
            {
                string proUDirectory = GetProuDirectoryProperty(session, "MergeAppSettingsFromLegacyConfig");
                if (string.IsNullOrEmpty(proUDirectory))
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> PROU directory not found, skipping merge", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                string legacyConfigFile = Path.Combine(proUDirectory, "ProfileUnity.Host.exe.config");
                string currentConfigFile = Path.Combine(proUDirectory, "ProfileUnity.Host.dll.config");
                if (!File.Exists(legacyConfigFile))
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> Old config file not found, skipping merge", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }
                if (!File.Exists(currentConfigFile))
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> New config file not found, skipping merge", MsiSession.InstallMessage.INFO);
                    return ErrorSuccess;
                }

                session.Log("MergeAppSettingsFromLegacyConfig-> Merging settings from " + legacyConfigFile + " to " + currentConfigFile, MsiSession.InstallMessage.INFO);
                Dictionary<string, string> legacySettings = ReadAppSettingsFromConfig(legacyConfigFile, session);
                Dictionary<string, string> currentSettings = ReadAppSettingsFromConfig(currentConfigFile, session);
                // Each reader returns null only when it fails to load or parse its file. An
                // appSettings section that is missing or empty gives an empty dictionary and still
                // merges.
                if (legacySettings == null || currentSettings == null)
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> Failed to read one or both config files", MsiSession.InstallMessage.INFO);
                    return ErrorInstallFailure;
                }

                // settings from the old config win over the defaults of the new one
                var mergedSettings = new Dictionary<string, string>(currentSettings);
                foreach (System.Collections.Generic.KeyValuePair<string, string> setting in legacySettings)
                {
                    if (mergedSettings.ContainsKey(setting.Key))
                    {
                        session.Log($"MergeAppSettingsFromLegacyConfig-> Overriding setting '{setting.Key}' from old config: '{mergedSettings[setting.Key]}' -> '{setting.Value}'", MsiSession.InstallMessage.INFO);
                    }
                    else
                    {
                        session.Log($"MergeAppSettingsFromLegacyConfig-> Adding new setting '{setting.Key}' = '{setting.Value}'", MsiSession.InstallMessage.INFO);
                    }
                    mergedSettings[setting.Key] = setting.Value;
                }

                // The write comes before the rename. A failed write therefore returns early and
                // leaves the legacy file in place, so a later run can merge again.
                if (!WriteAppSettingsToConfig(currentConfigFile, mergedSettings, session))
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> Failed to write merged config", MsiSession.InstallMessage.INFO);
                    return ErrorInstallFailure;
                }

                session.Log($"MergeAppSettingsFromLegacyConfig-> Successfully merged {legacySettings.Count} old settings into new config", MsiSession.InstallMessage.INFO);
                // A rename failure is only logged and the action still succeeds. The legacy file
                // then stays in place and will be merged again by any later run.
                try
                {
                    string renamedConfigFile = legacyConfigFile + ".old";
                    if (File.Exists(renamedConfigFile))
                    {
                        // File.Move throws when the target already exists, so an ".old" file left
                        // by an earlier run is deleted first.
                        File.Delete(renamedConfigFile);
                    }
                    File.Move(legacyConfigFile, renamedConfigFile);
                    session.Log("MergeAppSettingsFromLegacyConfig-> Renamed old config file to " + renamedConfigFile, MsiSession.InstallMessage.INFO);
                }
                catch (Exception e)
                {
                    session.Log("MergeAppSettingsFromLegacyConfig-> Warning: Failed to rename old config file: " + e.Message, MsiSession.InstallMessage.INFO);
                }
                return ErrorSuccess;
            }
            catch (Exception e)
            {
                session.Log("MergeAppSettingsFromLegacyConfig-> Exception occurred: " + e.Message, MsiSession.InstallMessage.INFO);
                return ErrorInstallFailure;
            }
            finally
            {
                session.Log("End MergeAppSettingsFromLegacyConfig", MsiSession.InstallMessage.INFO);
            }
        }

        /// <summary>
        /// Loads the XML file and collects key/value pairs from the add children of the first
        /// appSettings element found anywhere in the document. It returns null only when loading or
        /// parsing throws.
        /// </summary>
        private static Dictionary<string, string> ReadAppSettingsFromConfig(string configPath, MsiSession session)
        {
            try
            {
                var settings = new Dictionary<string, string>();
                XmlDocument document = new XmlDocument();
                document.Load(configPath);

                XmlNode appSettingsNode = document.SelectSingleNode("//appSettings");
                // SelectNodes("add") takes only direct add children, so remove and clear elements
                // are ignored. A document without appSettings gives a null list and an empty
                // dictionary.
                XmlNodeList addNodes = appSettingsNode?.SelectNodes("add");
                if (addNodes != null)
                {
                    foreach (XmlNode addNode in addNodes)
                    {
                        XmlAttribute keyAttribute = addNode.Attributes["key"];
                        XmlAttribute valueAttribute = addNode.Attributes["value"];
                        // An add element missing either attribute is skipped. Attribute lookup by
                        // name is case-sensitive, so "Key" doesn't match "key".
                        if (keyAttribute == null || valueAttribute == null)
                        {
                            continue;
                        }

                        // When a key appears twice, the later element's value wins.
                        settings[keyAttribute.Value] = valueAttribute.Value;
                        session.Log("ReadAppSettingsFromConfig-> Read setting: " + keyAttribute.Value + " = " + valueAttribute.Value, MsiSession.InstallMessage.INFO);
                    }
                }
                return settings;
            }
            catch (Exception e)
            {
                session.Log("ReadAppSettingsFromConfig-> Failed to read config from " + configPath + ": " + e.Message, MsiSession.InstallMessage.INFO);
                return null;
            }
        }

        /// <summary>
        /// Replaces every add child of the first appSettings element with one element per
        /// dictionary entry, then saves over the same file. It returns false, without writing, when
        /// the file can't be loaded or has no appSettings element.
        /// </summary>
        private static bool WriteAppSettingsToConfig(string configPath, Dictionary<string, string> settings, MsiSession session)
        {
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(configPath);

                XmlNode appSettingsNode = document.SelectSingleNode("//appSettings");
                if (appSettingsNode == null)
                {
                    session.Log("WriteAppSettingsToConfig-> appSettings node not found in config", MsiSession.InstallMessage.INFO);
                    return false;
                }

                // replace all existing entries with the given settings
                XmlNodeList existingNodes = appSettingsNode.SelectNodes("add");
                // Only add elements are removed. Other children of appSettings, such as clear or
                // remove elements and comments, stay where they were.
                if (existingNodes != null)
                {
                    foreach (XmlNode existingNode in existingNodes)
                    {
                        appSettingsNode.RemoveChild(existingNode);
                    }
                }

                // New elements are appended after whatever children remain, in the dictionary's
                // enumeration order, and each gets exactly the key and value attributes.
                foreach (System.Collections.Generic.KeyValuePair<string, string> setting in settings)
                {
                    XmlElement addElement = document.CreateElement("add");
                    XmlAttribute keyAttribute = document.CreateAttribute("key");
                    XmlAttribute valueAttribute = document.CreateAttribute("value");
                    keyAttribute.Value = setting.Key;
                    valueAttribute.Value = setting.Value;
                    addElement.Attributes.Append(keyAttribute);
                    addElement.Attributes.Append(valueAttribute);
                    appSettingsNode.AppendChild(addElement);
                }

                // Saving writes back to the path that was loaded. If Save throws, the catch below
                // returns false and the caller reports 1603.
                document.Save(configPath);
                session.Log($"WriteAppSettingsToConfig-> Successfully wrote {settings.Count} settings to {configPath}", MsiSession.InstallMessage.INFO);
                return true;
            }
            catch (Exception e)
            {
                session.Log("WriteAppSettingsToConfig-> Failed to write config to " + configPath + ": " + e.Message, MsiSession.InstallMessage.INFO);
                return false;
            }
        }
    }
}
