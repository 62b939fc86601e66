/*
 * Provides the static entry points a Windows Installer package calls as custom actions to check,
 * set up, upgrade and configure ProfileUnity's MongoDB service, its certificate, its config files
 * and the user's input. Each public method wraps the integer MSI handle in an MsiSession and reads
 * its inputs from CustomActionData through GetSessionProperty or from installer properties. It
 * reports results by setting session properties and by returning Error.SUCCESS or Error.FAILURE.
 * Most Mongo work is handed to a MongoDbHelper built from the proudirectory value and disposed by
 * a using block. Many checks return SUCCESS even when they find a problem, leaving the decision to
 * the installer through properties such as BREAKING_ERROR, PWD_REQUIREMENT_MET or HOSTEXE_FOUND.
 */
namespace ProfileUnity.Core.CustomActions
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Xml;
    using System.Linq;
    using System.ServiceProcess;
    using ProfileUnity.Installer.CustomActions;

    /* Custom actions must always Trace the start and end of the function.
     * Explicit Trace statements should be liberally sprinkled throughout to diagnose custom action issues.
     */
    public class CustomActions
    {
        /// <summary>
        /// Moves MongoDB's configuration location to the folder MongoDbHelper reports as the
        /// install directory, but only when the running service is version 4.4 or later. It returns
        /// SUCCESS on every path that completes. Exceptions from the helper are not caught here, so
        /// they leave the method.
        /// </summary>
        public static int UpdateMongoConfigLocationSetting(String aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log($"Begin UpdateMongoConfigLocationSetting", MsiSession.InstallMessage.INFO);

            // proudirectory comes from CustomActionData and may be null; it is handed to the
            // helper as is.
            string prouFolder = GetProuDirectoryProperty(session, "UpdateMongoConfigLocationSetting");

            using (MongoDbHelper mongoHelper = new MongoDbHelper(session, prouFolder))
            {
                // A null version skips the whole update, including the install directory lookup.
                Version mongoVersion = mongoHelper.GetServiceVersion();

                if (mongoVersion != null)
                {
                   session.Log($"UpdateMongoConfigLocationSetting Version Check: {mongoVersion}", MsiSession.InstallMessage.INFO);

                    // Versions compare component by component: 4.2.x is logged and skipped, while
                    // 4.4.x or 5.0 move the config location to the install folder.
                    if (mongoVersion >= new Version(4, 4))
                    {
                        string installFolder = mongoHelper.GetInstallDir();

                        session.Log("UpdateMongoConfigLocationSetting updating configuration setting for mongo to: " + installFolder, MsiSession.InstallMessage.INFO);
                        mongoHelper.MongoUpdateConfigFileLocation(installFolder);
                    }
                    else
                    {
                        session.Log($"UpdateMongoConfigLocationSetting skip updating configuration setting for mongo", MsiSession.InstallMessage.INFO);
                    }
                }
            }

            return (int)Error.SUCCESS;
        }

        #region Public CustomAction Methods

        /// <summary>
        /// Verify the environment can be upgraded.
        /// Called before BeginInstall to verify sufficient environment for install.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns>ActionResult</returns>
        public static int CanUpgrade(String aMsiHandle)
        {
            // The return value never blocks the upgrade, because every path returns SUCCESS.
            // Outcomes reach the installer through HOSTEXE_FOUND, AWS_FOUND and
            // CA_UPGRADENOTSUPPORTED_ERR_MSG instead.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin CanUpgrade", MsiSession.InstallMessage.INFO);

            bool isAmazon;

            //If there is no PROU install(Directory) then return
            const string statusMessage = "Verifying upgrade is available... Please Wait";
            Utility.StatusMessage(session, statusMessage);
            // The bar is reset to four steps and one is used at once, so the user sees movement
            // while the checks run.
            Utility.ResetProgressBar(session, 4);
            Utility.IncrementProgressBar(session, 1);

            string prouFolder = GetProuDirectoryProperty(session, "CanUpgrade");

            // Without a ProfileUnity folder there is nothing to inspect. The error message
            // property is set, HOSTEXE_FOUND and AWS_FOUND are left unset, and the method still
            // returns SUCCESS.
            if (string.IsNullOrEmpty(prouFolder))
            {
                session.SetProperty("CA_UPGRADENOTSUPPORTED_ERR_MSG", "There was a problem detecting the ProfileUnity service.  Please ensure Renvetor services are active and retry.");
                return (int)Error.SUCCESS;
            }

            //check for PROU exe
            string hostExe = Path.Combine(prouFolder, "ProfileUnity.Host.exe");
            // HOSTEXE_FOUND gets the literal strings TRUE or FALSE. A missing host executable is
            // logged as a case where the upgrade can proceed.
            bool hostExists = File.Exists(hostExe);
            session.Log($"Host exists: {hostExists}", MsiSession.InstallMessage.INFO);
            session.SetProperty("HOSTEXE_FOUND", hostExists ? "TRUE" : "FALSE");

            if (hostExists)
            {
                //Check if version is AWS - host.exe.config is a proper config (and
                //later merged into ProfileUnity.Host.dll.config), so use ConfigurationManager
                //to read the appSettings rather than parsing raw text.
                try
                {
                    // OpenExeConfiguration takes the executable path and loads the .config file
                    // beside it, which is why this runs only after the host exe is known to exist.
                    System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(hostExe);
                    System.Configuration.AppSettingsSection localAppSettings = (System.Configuration.AppSettingsSection)config.GetSection("appSettings");
                    string localAmazonSetting = localAppSettings.Settings["IsAmazonEnvironment"]?.Value;
                    // A missing or empty IsAmazonEnvironment value gives false. True or true gives
                    // true. A value Boolean.Parse cannot read, such as yes, throws, and the catch
                    // below also yields false.
                    isAmazon = !string.IsNullOrEmpty(localAmazonSetting) && Boolean.Parse(localAmazonSetting);
                }
                catch (Exception e)
                {
                    session.Log("Error attempting to read ProU App.Settings file. Error: " + e.Message, MsiSession.InstallMessage.INFO);
                    isAmazon = false;
                }

                session.Log($"Is AWS: {isAmazon}", MsiSession.InstallMessage.INFO);
                // AWS_FOUND is written only on the host-found branch, so a fresh install leaves it
                // unset.
                session.SetProperty("AWS_FOUND", isAmazon ? "TRUE" : "FALSE");

                if (isAmazon)
                {
                    session.Log("This is amazon - can upgrade", MsiSession.InstallMessage.INFO);
                }
            }
            else
            {
                session.Log("Success - Unable to find previous instance of PROU - can upgrade", MsiSession.InstallMessage.INFO);
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Verify there is an existing mongo config folder.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns>ActionResult</returns>
        public static int ProuMongoConfigExists(String aMsiHandle)
        {
            // Reports through MONGO_HAS_CONFIG_FILE whether mongod.cfg exists in the MongoDB
            // install directory. Every path, including errors, returns SUCCESS.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("MongoConfigExists start", MsiSession.InstallMessage.INFO);

            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "ProuMongoConfigExists");

                using (var mongoHelper = new MongoDbHelper(session, prouFolder))
                {
                    // The property is set to FALSE before any check, so an empty install
                    // directory, a missing file or an exception in the inner try all leave it at
                    // FALSE.
                    session.SetProperty("MONGO_HAS_CONFIG_FILE", "FALSE");

                    try
                    {
                        string installDir = mongoHelper.GetInstallDir();

                        // Without an install directory MongoDB cannot be located, so the early
                        // return leaves the property at FALSE.
                        if (string.IsNullOrWhiteSpace(installDir))
                        {
                            return (int)Error.SUCCESS;
                        }

                        var configFilePath = Path.Combine(installDir, "mongod.cfg");
                        bool fileExists = File.Exists(configFilePath);

                        if (fileExists)
                        {
                            session.SetProperty("MONGO_HAS_CONFIG_FILE", "TRUE");
                        }
                    }
                    catch (Exception)
                    {
                        // Covers failures from GetInstallDir and the file check. The property has
                        // already been set to FALSE.
                        session.Log("ProuMongoConfigExists-> An error occurred trying to check for mongo; returning false.", MsiSession.InstallMessage.INFO);
                        return (int)Error.SUCCESS;
                    }
                }
            }
            catch (Exception e)
            {
                // Covers failures outside the inner try, such as building or disposing the helper.
                // If the constructor throws, MONGO_HAS_CONFIG_FILE is never written.
                session.Log("Config Exists err: " + e.Message, MsiSession.InstallMessage.INFO);
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Installs MongoDb and its service
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int UpgradeMongoToolsAction(String aMsiHandle)
        {
            //Create MsiSession
            MsiSession session = new MsiSession(aMsiHandle);
            // returnStatus starts as FAILURE, and only the end of the using block sets it to
            // SUCCESS. Every early exit returns FAILURE directly.
            session.Log("Begin UpgradeMongoToolsAction", MsiSession.InstallMessage.INFO);
            int returnStatus = (int)Error.FAILURE;

            //Create stopwatch to calculate execution time
            Stopwatch stopwatch = Stopwatch.StartNew();

            string miFolder;
            string configFilePath;
            bool fileExists;

            try
            {
                // The helper gets no ProfileUnity folder. Every step here works from the MongoDB
                // install directory returned by GetInstallDir.
                using (MongoDbHelper helper = new MongoDbHelper(session, null))
                {
                    // Check for Mongodb config file.
                    miFolder = helper.GetInstallDir();

                    // Returning here still runs the finally block, so the stopwatch stops, but the
                    // completion log and the progress increment below are skipped.
                    if (string.IsNullOrWhiteSpace(miFolder))
                    {
                        return (int)Error.FAILURE;
                    }

                    configFilePath = Path.Combine(miFolder, "mongod.cfg");
                    fileExists = File.Exists(configFilePath);

                    // Both version-gated steps need an existing mongod.cfg. Without it, only the
                    // tools update runs.
                    if (fileExists)
                    {
                        // If this comes back null, Version's >= operator yields false against a
                        // non-null version, so neither gated step runs.
                        Version mongoVersion = helper.GetMongoDbVersion(null);

                        if (mongoVersion >= new Version(4, 4))
                        {
                            session.Log("UpdateMongoConfigLocationSetting updating configuration setting for mongo to: " + miFolder, MsiSession.InstallMessage.INFO);
                            helper.MongoUpdateConfigFileLocation(miFolder);
                        }
                        else
                        {
                            session.Log($"UpdateMongoConfigLocationSetting skip updating configuration setting for mongo", MsiSession.InstallMessage.INFO);
                        }

                        // Upgrade update must occur after config update is finished.
                        const string statusMessage = "Checking MongoDB Configuration... Please Wait";
                        Utility.StatusMessage(session, statusMessage);

                        // The certificate is rebuilt only for 7.0.25 and later. 7.0.24 skips it,
                        // and so does 7.0, which sorts below 7.0.25 because its unset build is
                        // lower. 7.0.25 and 8.0 rebuild it.
                        if (mongoVersion >= new Version(7, 0, 25))
                        {
                            helper.RecreateMongoCertificateWithClientAuthSetting(miFolder);
                        }
                    }

                    // Runs on every path that reaches here, after the optional config move and
                    // certificate rebuild, with true as the second argument.
                    helper.UpdateMongoTools(miFolder, true);

                    returnStatus = (int)Error.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                session.Log($"UpgradeMongoToolsAction-> The following error occurred trying to update MongoDB tools: {ex.Message}", MsiSession.InstallMessage.INFO);
                // Like the empty-folder exit, an exception returns FAILURE directly and skips the
                // completion log and progress increment.
                return (int)Error.FAILURE;
            }
            finally
            {
                //Stop stopwatch.
                stopwatch.Stop();
            }

            // Reached only when the try finished without returning, which in this method means
            // every step succeeded.
            session.Log($"== Completed UpgradeMongoToolsAction at {System.DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);

            if (returnStatus == (int)Error.SUCCESS)
            {
                Utility.IncrementProgressBar(session, 100);
            }

            session.Log("End UpgradeMongoToolsAction", MsiSession.InstallMessage.INFO);

            return returnStatus;
        }

        //Procedure to get prou version
        internal static System.Version GetProuVersion(MsiSession session)
        {
            // Returns null for a missing folder, a missing ProfileUnity.Host.exe or an exe without
            // a file version, and callers treat null as no existing install. Otherwise the
            // FileVersion string is parsed: 6.8.6.1234 becomes Version 6.8.6.1234.
            string localProuFolder = GetProuDirectoryProperty(session, "GetProuVersion");

            if (string.IsNullOrEmpty(localProuFolder))
            {
                return null;
            }

            string localHostExe = Path.Combine(localProuFolder, "ProfileUnity.Host.exe");
            bool localHostExists = File.Exists(localHostExe);

            if (!localHostExists)
            {
                session.Log("GetProuVersion-> No existing ProfileUnity location found, assuming new installation.", MsiSession.InstallMessage.INFO);
                return null;
            }

            FileVersionInfo localProuVersion = FileVersionInfo.GetVersionInfo(localHostExe);
            if (localProuVersion.FileVersion == null)
            {
                session.Log("GetProuVersion-> Version info not found.", MsiSession.InstallMessage.INFO);
                return null;
            }

            session.Log("GetProuVersion-> " + localProuVersion.FileVersion, MsiSession.InstallMessage.INFO);
            // new Version throws for a FileVersion that is not two to four dot-separated numbers.
            // The exception is not caught here and reaches the caller.
            return new System.Version(localProuVersion.FileVersion);
        }

        /// <summary>
        /// Updates MongoDB certificate to include Client Authentication EKU.
        /// This must run after the mongofiles.dll is loaded (deferred CA).
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int UpdateMongoCertificateAction(String aMsiHandle)
        {
            // Errors are logged with their type, stack trace and inner exception, but SUCCESS is
            // returned on every path, so a failed certificate rebuild does not stop the install.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpdateMongoCertificateAction", MsiSession.InstallMessage.INFO);
            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "UpdateMongoCertificateAction");
                session.Log("UpdateMongoCertificateAction: ProuDirectory = " + (prouFolder ?? "(null)"), MsiSession.InstallMessage.INFO);
                
                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    const string statusMessage = "Checking MongoDB Configuration... Please Wait";
                    Utility.StatusMessage(session, statusMessage);

                    // Uses the same 7.0.25 threshold as UpgradeMongoToolsAction. A null version
                    // fails the comparison, so nothing is rebuilt.
                    Version mongoVersion = helper.GetMongoDbVersion(null);
                    if (mongoVersion >= new Version(7, 0, 25))
                    {
                        string installFolder = helper.GetInstallDir();
                        session.Log("UpdateMongoCertificateAction-> MongoDB install directory: " + (installFolder ?? "(null)"), MsiSession.InstallMessage.INFO);
                        helper.RecreateMongoCertificateWithClientAuthSetting(installFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("UpdateMongoCertificateAction-> The following error occurred trying to setup MongoDB: " + ex.GetType().Name + ": " + ex.Message, MsiSession.InstallMessage.INFO);
                session.Log("UpdateMongoCertificateAction-> StackTrace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                if (ex.InnerException != null)
                {
                    session.Log("UpdateMongoCertificateAction-> InnerException: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, MsiSession.InstallMessage.INFO);
                }
            }
            session.Log("UpdateMongoCertificateAction: Returning Success", MsiSession.InstallMessage.INFO);
            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Check if the settings file exists for upgrade precheck
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ProuSettingsFileExists(String aMsiHandle)
        {
            // Sets SETTINGS_FILE_EXISTS to TRUE only when settings.json is found in the
            // ProfileUnity folder. The folder comes from CustomActionData, or failing that from
            // the executable path of the ProfileUnity service.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("SettingsFileExists start", MsiSession.InstallMessage.INFO);

            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "SettingsFileExists");

                // Set as the default first, so every early exit and every exception leaves FALSE.
                session.SetProperty("SETTINGS_FILE_EXISTS", "FALSE");

                if (string.IsNullOrEmpty(prouFolder))
                {
                    session.Log("Get prouDirectory value from service info", MsiSession.InstallMessage.INFO);
                    // Group 1 takes everything before ProfileUnity.Host.exe, skipping an optional
                    // leading quote. For a quoted "C:\Program
                    // Files\ProfileUnity\ProfileUnity.Host.exe" it yields C:\Program
                    // Files\ProfileUnity\ with its trailing backslash, which Path.Combine accepts.
                    Regex clean = new Regex("\"{0,1}(.*)(ProfileUnity.Host.exe)\"{0,1}", RegexOptions.IgnoreCase);
                    Match match = clean.Match(Utility.GetExecutablePath("ProfileUnity", session));
                    if (match.Success)
                    {
                        prouFolder = match.Groups[1].Value;
                    }
                }

                session.Log("SetupMongoAction: ProuDirectory = " + (prouFolder ?? "(null)"), MsiSession.InstallMessage.INFO);
                // If neither source gave a folder, the property stays FALSE and the action ends
                // with SUCCESS.
                if (string.IsNullOrEmpty(prouFolder))
                {
                    return (int)Error.SUCCESS;
                }

                var settingsPath = Path.Combine(prouFolder, "settings.json");
                bool fileExists = File.Exists(settingsPath);

                session.SetProperty("SETTINGS_FILE_EXISTS", fileExists ? "TRUE" : "FALSE");
            }
            catch (Exception e)
            {
                session.Log("SettingsFileExists err: " + e.Message, MsiSession.InstallMessage.INFO);
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Installs MongoDb and its service
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int SetupMongoAction(String aMsiHandle)
        {
            // Takes one of two paths. If the mongohasconfig flag and settings.json are both
            // present, it only rewrites the mongo config's IP settings. Otherwise it runs a
            // first-time setup with the user and password from CustomActionData. Any exception, a
            // missing service or a blank install directory returns FAILURE.
            MsiSession session = null;

            // Create MsiSession
            session = new MsiSession(aMsiHandle);
            session.Log("Begin SetupMongoAction", MsiSession.InstallMessage.INFO);

            // Check for existing MongoDB config, indicating this is an intra-version upgrade
            session.Log("SetupMongoAction: Checking for existing MongoDB config", MsiSession.InstallMessage.INFO);
            // Compared below against the exact, case-sensitive string TRUE. Null or any other
            // value sends the action down the first-time setup path.
            var hasMongoConfigRaw = GetSessionProperty(session, "SetupMongoAction", "mongohasconfig");
            session.Log("SetupMongoAction: mongohasconfig = " + hasMongoConfigRaw, MsiSession.InstallMessage.INFO);

            string prouFolder = GetProuDirectoryProperty(session, "SetupMongoAction");
            session.Log("SetupMongoAction: ProuDirectory = " + (prouFolder ?? "(null)"), MsiSession.InstallMessage.INFO);

            // If there's an existing mongo connection, we just need to update the config file and restart ProU
            var hasSettingsFile = false;
            try
            {
                // Path.Combine throws on a null prouFolder. The catch turns that, and any other
                // failure, into hasSettingsFile false, which forces the first-time setup path.
                var settingsPath = Path.Combine(prouFolder, "settings.json");
                hasSettingsFile = File.Exists(settingsPath);
            }
            catch (Exception)
            {
                session.Log("SetupMongoAction: hasSettingsFile path check failed; treating as false.", MsiSession.InstallMessage.INFO);
            }

            // Both conditions are required. A TRUE flag without settings.json, or the file without
            // the flag, falls through to the first-time setup.
            if (hasMongoConfigRaw == "TRUE" && hasSettingsFile)
            {
                session.Log("SetupMongoAction: Config exists, updating IP settings", MsiSession.InstallMessage.INFO);
                try
                {
                    using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                    {
                        session.Log("SetupMongoAction: MongoDbHelper created, calling UpdateConfigIpSettings", MsiSession.InstallMessage.INFO);
                        // false is passed here. Unlike UpdateMongoConfigIpSettingAction, no
                        // restart follows on this path.
                        helper.UpdateConfigIpSettings(false);
                        session.Log("SetupMongoAction: UpdateConfigIpSettings completed", MsiSession.InstallMessage.INFO);
                    }
                    session.Log("SetupMongoAction: Config update completed successfully", MsiSession.InstallMessage.INFO);
                }
                catch (Exception ex)
                {
                    session.Log("SetupMongoAction-> Failed to update the mongo config file's IP config setting: " + ex.GetType().Name + ": " + ex.Message, MsiSession.InstallMessage.INFO);
                    session.Log("SetupMongoAction-> StackTrace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                    return (int)Error.FAILURE;
                }
                
                session.Log("SetupMongoAction: Returning Success (config update path)", MsiSession.InstallMessage.INFO);
                // Returns before the status message, progress bar and stopwatch are set up, so
                // none of them apply to the config-update path.
                return (int)Error.SUCCESS;
            }

            const string statusMessage = "Checking for MongoDb configurations... Please Wait";
            Utility.StatusMessage(session, statusMessage);
            // Eight steps are reserved for first-time setup, and one is used at once.
            Utility.ResetProgressBar(session, 8);
            Utility.IncrementProgressBar(session, 1);

            // Create stopwatch to calculate execution time
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                session.Log("SetupMongoAction: Starting new MongoDB setup", MsiSession.InstallMessage.INFO);
                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    session.Log("SetupMongoAction-> MongoDbHelper created, checking for MongoDb service", MsiSession.InstallMessage.INFO);
                    bool doesServiceExist = helper.DoesServiceExist;
                    session.Log($"SetupMongoAction-> MongoDB service exists: {doesServiceExist}", MsiSession.InstallMessage.INFO);

                    // Without the service there is nothing to set up, so FAILURE is returned. The
                    // finally block still logs the elapsed time.
                    if (!doesServiceExist)
                    {
                        session.Log("SetupMongoAction-> The MongoDB service could not be found. Returning Failure.", MsiSession.InstallMessage.INFO);
                        return (int)Error.FAILURE;
                    }

                    Utility.StatusMessage(session, "Setting up MongoDB for the first time... Please Wait");

                    session.Log("SetupMongoAction-> Getting MongoDB install directory", MsiSession.InstallMessage.INFO);
                    string installPath = helper.GetInstallDir();
                    session.Log("SetupMongoAction-> MongoDB install directory: " + (installPath ?? "(null)"), MsiSession.InstallMessage.INFO);

                    if (string.IsNullOrWhiteSpace(installPath))
                    {
                        session.Log("SetupMongoAction-> MongoDB install directory is null or empty. Returning Failure.", MsiSession.InstallMessage.INFO);
                        return (int)Error.FAILURE;
                    }

                    // Get user properties
                    session.Log("SetupMongoAction-> Getting user credentials", MsiSession.InstallMessage.INFO);
                    // Both credentials come from CustomActionData. The password is fetched with
                    // its value masked in the property log, and the line below shows only (empty)
                    // or ***.
                    string user = GetUserProperty(session, "SetupMongoAction");
                    string password = GetPasswordProperty(session, "SetupMongoAction");

                    session.Log("SetupMongoAction-> User: " + (user ?? "(null)") + ", Password: " + (string.IsNullOrEmpty(password) ? "(empty)" : "***"), MsiSession.InstallMessage.INFO);
                    session.Log("SetupMongoAction-> calling newSetup...", MsiSession.InstallMessage.INFO);
                    // Any exception from NewSetup is caught below, logged with its stack and inner
                    // exception, and turned into FAILURE.
                    helper.NewSetup(installPath, user, password);

                    session.Log("SetupMongoAction-> newSetup completed successfully", MsiSession.InstallMessage.INFO);
                }
                session.Log("SetupMongoAction-> MongoDbHelper disposed successfully", MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                session.Log("SetupMongoAction-> The following error occurred trying to setup MongoDB: " + ex.GetType().Name + ": " + ex.Message, MsiSession.InstallMessage.INFO);
                session.Log("SetupMongoAction-> StackTrace: " + ex.StackTrace, MsiSession.InstallMessage.INFO);
                if (ex.InnerException != null)
                {
                    session.Log("SetupMongoAction-> InnerException: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message, MsiSession.InstallMessage.INFO);
                }
                return (int)Error.FAILURE;
            }
            finally
            {
                // Stop stopwatch
                stopwatch.Stop();
                // The finally runs on every exit from the try, including the early FAILURE
                // returns, so the setup path always logs its execution time.
                session.Log($"SetupMongoAction-> Execution time: {stopwatch.Elapsed.TotalSeconds} seconds", MsiSession.InstallMessage.INFO);
            }

            session.Log($"End SetupMongoAction=> Completed MongoDB NewSetup at {System.DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);
            session.Log("SetupMongoAction: Returning Success", MsiSession.InstallMessage.INFO);
            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Stamp the supplied upgrade file.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int StampUpgradeFile(String aMsiHandle)
        {
            // Writes the previous version to a .upgrade file in the ProfileUnity folder. Every
            // path returns SUCCESS, because a missing stamp is treated as non-fatal.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin StampUpgradeFile", MsiSession.InstallMessage.INFO);

            Utility.StatusMessage(session, "Stamping file for upgrade...");

            // CustomActionData contains proudirectory and old version
            string parameters = session.CustomActionData;
            session.Log($"StampUpgradeFile-> ActionData: {parameters}", MsiSession.InstallMessage.INFO);

            // A deferred action sees only CustomActionData, so an empty value means no inputs
            // arrived. This is logged and skipped.
            if (string.IsNullOrEmpty(parameters))
            {
                session.Log("StampUpgradeFile-> ERROR: CustomActionData is empty; this is non-fatal - skip.", MsiSession.InstallMessage.INFO);
                return (int)Error.SUCCESS;
            }

            // Parse ActionData: proudirectory=X;oldversion=Y
            string prouDirectory = null;
            string oldVersion = null;
            // Parses semicolon-separated key=value pairs: proudirectory=C:\Prou;oldversion=6.8.5
            // yields C:\Prou and 6.8.5. Splitting on the first = keeps any later = in the value.
            // Parts without = are skipped, and keys match in any case. Unknown keys are ignored,
            // and a repeated key keeps its last value.
            foreach (var part in parameters.Split(new[] { ';' }, StringSplitOptions.None))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;
                switch (kv[0].ToLowerInvariant())
                {
                    case "proudirectory": prouDirectory = kv[1]; break;
                    case "oldversion": oldVersion = kv[1]; break;
                }
            }

            if (string.IsNullOrEmpty(prouDirectory))
            {
                session.Log("StampUpgradeFile-> ERROR: proudirectory not provided; this is non-fatal - skip.", MsiSession.InstallMessage.INFO);
                return (int)Error.SUCCESS;
            }

            // Normalize oldVersion to avoid "null" in output
            if (oldVersion == null) oldVersion = string.Empty;

            // Build desired content: version string followed by a newline
            string upgradeFileContents = oldVersion + Environment.NewLine;
            // The contents are the old version plus Environment.NewLine. A missing oldversion was
            // turned into an empty string above, so the file then holds only a line break.
            session.Log($"StampUpgradeFile-> Contents: {upgradeFileContents}", MsiSession.InstallMessage.INFO);
            var upgradePath = Path.Combine(prouDirectory, ".upgrade");
            try
            {
                // WriteAllText creates the file or overwrites an existing one. A write failure is
                // logged and still returns SUCCESS.
                File.WriteAllText(upgradePath, upgradeFileContents);
            }
            catch (Exception ex)
            {
                session.Log($"StampUpgradeFile-> ERROR: Failed to write .upgrade file: {ex.Message}; treating as non-fatal - install continues.", MsiSession.InstallMessage.INFO);
                return (int)Error.SUCCESS;
            }

            session.Log("End StampUpgradeFile", MsiSession.InstallMessage.INFO);
            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Recursively remove PDB files from the MongoDB installation directory.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int RemoveMongoPdbFiles(String aMsiHandle)
        {
            // There is no catch here, so an exception from the helper propagates out of the custom
            // action after the finally logs Finish. When the install directory is blank, nothing
            // is removed and SUCCESS is returned.
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                session.Log("Start RemoveMongoPdbFiles", MsiSession.InstallMessage.INFO);

                string prouFolder = GetProuDirectoryProperty(session, "RemoveMongoPdbFilesAction");

                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    string installDir = helper.GetInstallDir();

                    if (!string.IsNullOrWhiteSpace(installDir))
                    {
                        helper.RemovePdbFiles(installDir, true);
                    }
                }
            }
            finally
            {
                session.Log("Finish RemoveMongoPdbFiles", MsiSession.InstallMessage.INFO);
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Install Group Policy Management
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int InstallGroupPolicyManagement(String aMsiHandle)
        {
            // Runs DISM to enable the Group Policy server admin tools feature. FAILURE is returned
            // only when the process cannot be started or awaited.
            MsiSession session = new MsiSession(aMsiHandle);

            const string statusMessage = "Installing Group Policy Management...";
            Utility.StatusMessage(session, statusMessage);

            session.Log("Begin InstallGroupPolicyManagement", MsiSession.InstallMessage.INFO);

            try
            {
                // Create installation process
				var p = new Process(); 
                // SpecialFolder.System resolves to the Windows system directory, so dism.exe is
                // launched by full path rather than found through the search path.
                p.StartInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "dism.exe");
                // /online targets the running operating system, and /all also enables any parent
                // features the named feature depends on.
                p.StartInfo.Arguments = "/online /enable-feature /featurename:Microsoft-Windows-GroupPolicy-ServerAdminTools-Update /all";
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.ErrorDialog = true;
                // UseShellExecute must be false for CreateNoWindow to take effect, so dism runs
                // without a console window.
                p.StartInfo.UseShellExecute = false;

                // Run installation process and wait for it to finish
                p.Start();
                // Blocks until dism exits, so this action does not return while the feature is
                // still being enabled.
                p.WaitForExit();
            }
            catch (Exception ex)
            {
                session.Log($"InstallProUService-> The following error occurred trying to install ProfileUnity: {ex.Message}", MsiSession.InstallMessage.INFO);
                return (int)Error.FAILURE;
            }

            session.Log("End InstallGroupPolicyManagement", MsiSession.InstallMessage.INFO);

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Set Renvetor License Server Config in ProfileUnity.Host.dll.config
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int SetLicenseServerXml(String aMsiHandle)
        {
            // Hands the license server config update to the helper built with the ProfileUnity
            // folder. An exception from building, using or disposing the helper returns FAILURE.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("SetLicenseServerXml-> Updating License Server config xml", MsiSession.InstallMessage.INFO);

            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "SetLicenseServerXml");

                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    helper.UpdateLicenseServerFile();
                }
            }
            catch (Exception ex)
            {
                session.Log($"SetLicenseServerXml-> The following error occurred trying to update License Server config: {ex.Message}", MsiSession.InstallMessage.INFO);
                return (int)Error.FAILURE;
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Resets the mongo settings
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int UpdateMongoConfigIpSettingAction(String aMsiHandle)
        {
            // Decides from the installed ProfileUnity version whether IPv6 belongs in the mongo
            // config, then rewrites the IP settings through MongoDbHelper. The service restarts
            // only when UpdateConfigIpSettings returns true.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin UpdateMongoConfigIpSettingAction", MsiSession.InstallMessage.INFO);
            bool includeIpv6 = true;

            try
            {
                // A FileVersion that cannot be parsed makes GetProuVersion throw, which lands in
                // the catch below as FAILURE.
                Version prouVersion = GetProuVersion(session);

                session.Log($"UpdateMongoConfigIpSettingAction - installed version: {prouVersion}", MsiSession.InstallMessage.INFO);

                // Set the settings to not include when installed version is below 6.8.6
                if (prouVersion == null || prouVersion < new Version("6.8.6"))
                {
                    session.Log($"UpdateMongoConfigIpSettingAction 2", MsiSession.InstallMessage.INFO);
                    includeIpv6 = false;                    
                }

                session.Log($"UpdateMongoConfigIpSettingAction include:" + includeIpv6.ToString(), MsiSession.InstallMessage.INFO);

                //If MongoDB service is installed set the ip settings
                string prouFolder = GetProuDirectoryProperty(session, "SetupMongoAction");

                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    session.Log($"UpdateMongoConfigIpSettingAction 5", MsiSession.InstallMessage.INFO);

                    // The restart happens inside the using block, while the helper is still alive.
                    if (helper.UpdateConfigIpSettings(includeIpv6))
                    {
                        helper.Restart();
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log($"UpdateMongoConfigIpSettingAction-> Failed to update the mongo config file's IP config setting: {ex.Message}", MsiSession.InstallMessage.INFO);
                return (int)Error.FAILURE;
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Validate install directory
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateInstallPath(String aMsiHandle)
        {
            // Flags an install path that is only a drive root by setting PATH_IS_DRIVELETTER to 1.
            // Otherwise the flag stays 0, and SUCCESS is returned either way.
            MsiSession session = new MsiSession(aMsiHandle);
            String path = session.GetProperty("APPDIR");
            session.SetProperty("PATH_IS_DRIVELETTER", "0");

            session.Log($"ValidateInstallPath-> {path}", MsiSession.InstallMessage.INFO);

            //Check if Install path is drive letter. 
            //When the Install path directory/folder is incomplete (only the drive letter), 
            //a system crash occurs during installation phase.
            try
            {
                // C:\ and C: are both their own root, so they set the flag. C:\ProfileUnity has
                // the root C:\, which differs from the path, so the flag stays 0.
                if (path == Path.GetPathRoot(path))
                {
                    //Path is a letter drive
                    session.SetProperty("PATH_IS_DRIVELETTER", "1");
                }
            }
            catch (Exception ex)
            {
                // If GetPathRoot throws, for example on characters it rejects, the error is logged
                // and the flag keeps its default of 0.
                session.Log($"ValidateInstallPath-> The following error occurred trying to validate the path: {ex.Message}", MsiSession.InstallMessage.INFO);
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Validate folder
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateMongoFolder(String aMsiHandle)
        {
            // Checks the folderToValidate value with IsValidPath, skipping the file name test. On
            // success it stores the folder with MongoDB appended as MONGO_INSTALL_DIR and clears
            // MONGO_INSTALLDIR_ERR. On failure only the error text is set, and MONGO_INSTALL_DIR
            // keeps its previous value.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin ValidateFolder", MsiSession.InstallMessage.INFO);

            string folderToValidate = GetSessionProperty(session, "ValidateFolder", "folderToValidate");
            session.Log($"ValidateFolder-> folder to validate: {folderToValidate}", MsiSession.InstallMessage.INFO);
            
            // Validate the folder and append the MongoDB name, on success.
            if (IsValidPath(folderToValidate, false))
            {
                // D:\Data becomes D:\Data\MongoDB. VerifyMongoInstallDir checks for this trailing
                // MongoDB name.
                string mongoFolder = Path.Combine(folderToValidate, "MongoDB");
                session.SetProperty("MONGO_INSTALL_DIR", mongoFolder);
                session.SetProperty("MONGO_INSTALLDIR_ERR", "");
                session.Log($"ValidateFolder-> Mongo install folder: {mongoFolder}", MsiSession.InstallMessage.INFO);
            }
            else
            {
                session.SetProperty("MONGO_INSTALLDIR_ERR", "The folder specified is invalid; please enter a valid folder.");
                session.Log("ValidateFolder-> Folder is invalid.", MsiSession.InstallMessage.INFO);
            }

            session.SetProperty("AI_PERSISTENCE", "MONGO_INSTALL_DIR"); // Remembers value for this MsiExec session

            session.Log("End ValidateFolder", MsiSession.InstallMessage.INFO);
            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Verifies mongo install dir is valid
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int VerifyMongoInstallDir(String aMsiHandle)
        {
            // Keeps MONGO_INSTALL_DIR when it already ends in MongoDB, as values from
            // ValidateMongoFolder do. Otherwise it replaces the property with the directory of the
            // existing MongoDB service.
            MsiSession session = new MsiSession(aMsiHandle);

            session.Log("Begin VerifyMongoInstallDir", MsiSession.InstallMessage.INFO);

            // The null test guards EndsWith. D:\Data\MongoDB passes, while D:\Data or an unset
            // property falls through to the service lookup.
            if (session.GetProperty("MONGO_INSTALL_DIR") != null && session.GetProperty("MONGO_INSTALL_DIR").EndsWith("MongoDB"))
            {
                session.Log($"VerifyMongoInstallDir-> MongoDb Install folder already set: {session.GetProperty("MONGO_INSTALL_DIR")}", MsiSession.InstallMessage.INFO);
            }
            else
            {
                string prouFolder = GetProuDirectoryProperty(session, "VerifyMongoInstallDir");

                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    bool doesServiceExist = helper.DoesServiceExist;

                    if (!doesServiceExist)
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        // Returns from inside the using block, so the helper is still disposed.
                        // AI_PERSISTENCE is set only when the method reaches its end.
                        return (int)Error.FAILURE;
                    }

                    string installPath = helper.GetInstallDir();

                    if (string.IsNullOrWhiteSpace(installPath))
                    {
                        session.Log("VerifyMongoInstallDir-> The MongoDB service folder was invalid or empty.", MsiSession.InstallMessage.INFO);
                        return (int)Error.FAILURE;
                    }

                    session.Log($"VerifyMongoInstallDir-> MongoDb Install folder is {installPath}", MsiSession.InstallMessage.INFO);
                    session.SetProperty("MONGO_INSTALL_DIR", installPath);
                }
            }

            session.SetProperty("AI_PERSISTENCE", "MONGO_INSTALL_DIR"); // Remembers value for this MsiExec session

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Validates password format matches MongoDB requirements in FeatureMongoRccd.wxs.
        /// Sets PWD_REQUIREMENT_MET to 1 if password meets requirements, 0 otherwise.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidatePasswordString(String aMsiHandle)
        {
            // Applies the password rules and reports the result only through PWD_REQUIREMENT_MET
            // as 1 or 0. SUCCESS is returned on every path, so the installer must read the
            // property.
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string password = session.GetProperty("USER_PASSWORD");
                string username = session.GetProperty("USER");

                // Set to 0 before any check, so every early return leaves the password marked as
                // failing.
                session.SetProperty("PWD_REQUIREMENT_MET", "0");

                // Check if password is null or empty
                if (string.IsNullOrEmpty(password))
                {
                    session.Log("Password validation failed: Password is empty", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Check length: 8-32 characters
                if (password.Length < 8 || password.Length > 32)
                {
                    // Both bounds are inclusive: 8 and 32 characters pass, 7 and 33 fail.
                    session.Log($"Password validation failed: Length {password.Length} not in range 8-32", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Check for username inclusion (case-insensitive)
                if (!string.IsNullOrEmpty(username) && password.IndexOf(username, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Reached when the username appears anywhere in the password, ignoring case:
                    // with user Admin, myADMIN#99x fails. The empty-username guard matters because
                    // IndexOf with an empty string returns 0, which would reject every password.
                    session.Log("Password validation failed: Contains username", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Define allowed ASCII special characters (matching regex set in FeatureMongoRccd.wxs)
                const string allowedSpecialChars = "^&@{}[],$=!-#()%.+~_ ";

                // Count character categories present in password and validate all characters
                bool hasUppercase = false;
                bool hasLowercase = false;
                bool hasDigit = false;
                bool hasSpecial = false;

                // The allowed specials are listed literally and include the space. Any other
                // punctuation, such as * or ?, fails the whole password.
                foreach (char c in password)
                {
                    // Check if character is non-ASCII
                    if (c > 127)
                    {
                        // This test runs first, so the IsUpper, IsLower and IsDigit checks below
                        // only ever see ASCII. Letters like é or digits from other scripts can
                        // never count toward a category.
                        session.Log("Password validation failed: Non-ASCII character found", MsiSession.InstallMessage.INFO);
                        return (int)Error.SUCCESS;
                    }

                    // Categorize character
                    if (char.IsUpper(c))
                    {
                        hasUppercase = true;
                    }
                    else if (char.IsLower(c))
                    {
                        hasLowercase = true;
                    }
                    else if (char.IsDigit(c))
                    {
                        hasDigit = true;
                    }
                    else if (allowedSpecialChars.Contains(c))
                    {
                        hasSpecial = true;
                    }
                    else
                    {
                        // Character is not in any allowed category
                        session.Log("Password validation failed: Invalid character found", MsiSession.InstallMessage.INFO);
                        // A character matching none of upper, lower, digit or allowed special
                        // fails the whole password, for example a tab.
                        return (int)Error.SUCCESS;
                    }
                }

                // Count how many categories are present
                int categoriesCount = (hasUppercase ? 1 : 0) + (hasLowercase ? 1 : 0) + (hasDigit ? 1 : 0) + (hasSpecial ? 1 : 0);

                // All characters passed validation; must have at least 3 of the 4 categories
                if (categoriesCount < 3)
                {
                    // Reached with fewer than three categories: abcdefgh has only lowercase and
                    // fails. Abcdefg1 (upper, lower, digit) and abcdefg1! (lower, digit, special)
                    // each reach 3 and pass.
                    session.Log($"Password validation failed: Only {categoriesCount} categories met (need 3)", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // All checks passed
                session.SetProperty("PWD_REQUIREMENT_MET", "1");
                session.Log("Password validation passed", MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                // Any exception resets the flag to 0, so an error never leaves a passing result
                // behind.
                session.Log($"Password validation error: {ex.Message}", MsiSession.InstallMessage.INFO);
                session.SetProperty("PWD_REQUIREMENT_MET", "0");
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Validates username format matches MongoDB requirements in FeatureMongoRccd.wxs.
        /// Sets USER_REQUIREMENT_MET to 1 if username meets requirements, 0 otherwise.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int ValidateUsernameString(String aMsiHandle)
        {
            // Follows the same reporting pattern as ValidatePasswordString, using
            // USER_REQUIREMENT_MET and always returning SUCCESS.
            MsiSession session = new MsiSession(aMsiHandle);

            try
            {
                string username = session.GetProperty("USER");

                // Defaults to failing before any check, so each early return leaves 0.
                session.SetProperty("USER_REQUIREMENT_MET", "0");

                // Check if username is null or empty
                if (string.IsNullOrEmpty(username))
                {
                    session.Log("Username validation failed: Username is empty", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Check length: 3-16 characters
                if (username.Length < 3 || username.Length > 16)
                {
                    // This repeats the regex's {3,16} bound but gives a log message with the
                    // actual length: ab fails here with length 2.
                    session.Log($"Username validation failed: Length {username.Length} not in range 3-16", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Check that username matches allowed characters: A-Z, a-z, 0-9, and special characters - and _
                const string usernameRegex = @"^[A-Za-z0-9\-_]{3,16}$";
                // The pattern is anchored at both ends, so every character must be a letter,
                // digit, hyphen or underscore. svc_mongo-1 passes, and john.doe fails on the dot.
                if (!System.Text.RegularExpressions.Regex.IsMatch(username, usernameRegex))
                {
                    session.Log("Username validation failed: Contains invalid characters", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // All checks passed
                session.SetProperty("USER_REQUIREMENT_MET", "1");
                session.Log("Username validation passed", MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                session.Log($"Username validation error: {ex.Message}", MsiSession.InstallMessage.INFO);
                session.SetProperty("USER_REQUIREMENT_MET", "0");
            }

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Merges appSettings from the old ProfileUnity.Host.exe.config (or .config.old) into the new ProfileUnity.Host.dll.config.
        /// This preserves custom settings from the previous installation while allowing new settings to be added.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns>SUCCESS if merge completes, FAILURE if error occurs</returns>
        public static int MergeAppSettingsFromLegacyConfig(String aMsiHandle)
        {
            // Copies appSettings entries from the legacy host config into
            // ProfileUnity.Host.dll.config, with legacy values winning. It then renames the legacy
            // file with a .merged suffix, so a later run finds no legacy file and skips. A missing
            // folder or file is a skip that returns SUCCESS. Read or write failures and exceptions
            // return FAILURE.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin MergeAppSettingsFromLegacyConfig", MsiSession.InstallMessage.INFO);

            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "MergeAppSettingsFromLegacyConfig");
                
                if (string.IsNullOrEmpty(prouFolder))
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> PROU directory not found, skipping merge", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                // Look for old config file - check for .config.old first (preserved copy), then .config
                string oldConfigPath = Path.Combine(prouFolder, "ProfileUnity.Host.exe.config");
                string preserveConfigPath = oldConfigPath + ".old";
                string newConfigPath = Path.Combine(prouFolder, "ProfileUnity.Host.dll.config");

                // The preserved .old copy is used when it exists, even if the plain .config is
                // also there. Only the chosen file is renamed later, so a plain .config beside a
                // .old one stays in place.
                if (File.Exists(preserveConfigPath))
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> Found preserved config at {preserveConfigPath}", MsiSession.InstallMessage.INFO);
                    oldConfigPath = preserveConfigPath;
                }
                else if (!File.Exists(oldConfigPath))
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> Old config file not found (neither .config nor .config.old), skipping merge", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                if (!File.Exists(newConfigPath))
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> New config file not found, skipping merge", MsiSession.InstallMessage.INFO);
                    return (int)Error.SUCCESS;
                }

                session.Log($"MergeAppSettingsFromLegacyConfig-> Merging settings from {oldConfigPath} to {newConfigPath}", MsiSession.InstallMessage.INFO);

                // Read appSettings from both config files using XmlDocument
                var oldSettings = ReadAppSettingsFromConfig(oldConfigPath, session);
                var newSettings = ReadAppSettingsFromConfig(newConfigPath, session);

                // null signals that loading or parsing failed. A file without appSettings gives an
                // empty dictionary and does not stop the merge.
                if (oldSettings == null || newSettings == null)
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> Failed to read one or both config files", MsiSession.InstallMessage.INFO);
                    return (int)Error.FAILURE;
                }

                // Merge old settings into new settings (old settings take precedence)
                var mergedSettings = new System.Collections.Generic.Dictionary<string, string>(newSettings);
                // The copy starts from newSettings, so keys only the new config has survive. For
                // example, new {A=1, B=2} and old {B=9, C=3} merge to {A=1, B=9, C=3}, with B
                // logged as overridden and C as added. The write then replaces every add element
                // with this set.
                foreach (var key in oldSettings.Keys)
                {
                    if (mergedSettings.ContainsKey(key))
                    {
                        session.Log($"MergeAppSettingsFromLegacyConfig-> Overriding setting '{key}' from old config: '{mergedSettings[key]}' -> '{oldSettings[key]}'", MsiSession.InstallMessage.INFO);
                    }
                    else
                    {
                        session.Log($"MergeAppSettingsFromLegacyConfig-> Adding new setting '{key}' = '{oldSettings[key]}'", MsiSession.InstallMessage.INFO);
                    }
                    mergedSettings[key] = oldSettings[key];
                }

                // Write merged settings back to new config
                if (WriteAppSettingsToConfig(newConfigPath, mergedSettings, session))
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> Successfully merged {oldSettings.Count} old settings into new config", MsiSession.InstallMessage.INFO);
                    
                    // Rename old config file to mark as merged, preventing duplicate merges on repair
                    try
                    {
                        if (File.Exists(oldConfigPath))
                        {
                            string mergedConfigPath = oldConfigPath + ".merged";
                            // File.Move throws when the destination exists, so a .merged file left
                            // by an earlier run is deleted first.
                            if (File.Exists(mergedConfigPath))
                            {
                                File.Delete(mergedConfigPath);
                            }
                            File.Move(oldConfigPath, mergedConfigPath);
                            session.Log($"MergeAppSettingsFromLegacyConfig-> Renamed old config file to: {mergedConfigPath}", MsiSession.InstallMessage.INFO);
                        }
                    }
                    catch (Exception renameEx)
                    {
                        // The merge still returns SUCCESS. The legacy file stays where it was, so
                        // a later run would merge it again and reapply its values.
                        session.Log($"MergeAppSettingsFromLegacyConfig-> Warning: Failed to rename old config file: {renameEx.Message}", MsiSession.InstallMessage.INFO);
                        // Don't fail the merge operation, just log the warning
                    }
                    
                    return (int)Error.SUCCESS;
                }
                else
                {
                    session.Log($"MergeAppSettingsFromLegacyConfig-> Failed to write merged config", MsiSession.InstallMessage.INFO);
                    return (int)Error.FAILURE;
                }
            }
            catch (Exception ex)
            {
                session.Log($"MergeAppSettingsFromLegacyConfig-> Exception occurred: {ex.Message}", MsiSession.InstallMessage.INFO);
                return (int)Error.FAILURE;
            }
            finally
            {
                // Runs on every return above, so the End line is logged for skips, failures and
                // success alike.
                session.Log("End MergeAppSettingsFromLegacyConfig", MsiSession.InstallMessage.INFO);
            }
        }

        /// <summary>
        /// Reads appSettings from a config file using XmlDocument
        /// </summary>
        /// <param name="configPath">Path to config file</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>Dictionary of key-value pairs or null if failed</returns>
        private static System.Collections.Generic.Dictionary<string, string> ReadAppSettingsFromConfig(string configPath, MsiSession session)
        {
            // Loads the XML file and collects key/value pairs from the add children of the first
            // appSettings element. It returns null only when loading or reading throws.
            try
            {
                var settings = new System.Collections.Generic.Dictionary<string, string>();
                var doc = new XmlDocument();
                doc.Load(configPath);

                // //appSettings matches at any depth and SelectSingleNode takes the first match in
                // document order, so any second appSettings block is ignored.
                var appSettingsNode = doc.SelectSingleNode("//appSettings");
                if (appSettingsNode != null)
                {
                    var addNodes = appSettingsNode.SelectNodes("add");
                    if (addNodes != null)
                    {
                        foreach (XmlNode addNode in addNodes)
                        {
                            var keyAttr = addNode.Attributes["key"];
                            var valueAttr = addNode.Attributes["value"];
                            // An add element missing either attribute is skipped, and a repeated
                            // key keeps its last value. Only add elements are read, so clear and
                            // remove elements have no effect on the result.
                            if (keyAttr != null && valueAttr != null)
                            {
                                settings[keyAttr.Value] = valueAttr.Value;
                                // Values are written to the log in plain text.
                                session.Log($"ReadAppSettingsFromConfig-> Read setting: {keyAttr.Value} = {valueAttr.Value}", MsiSession.InstallMessage.INFO);
                            }
                        }
                    }
                }

                return settings;
            }
            catch (Exception ex)
            {
                session.Log($"ReadAppSettingsFromConfig-> Failed to read config from {configPath}: {ex.Message}", MsiSession.InstallMessage.INFO);
                return null;
            }
        }

        /// <summary>
        /// Writes appSettings to a config file using XmlDocument
        /// </summary>
        /// <param name="configPath">Path to config file</param>
        /// <param name="settings">Settings to write</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if successful</returns>
        private static bool WriteAppSettingsToConfig(string configPath, System.Collections.Generic.Dictionary<string, string> settings, MsiSession session)
        {
            // Rewrites the appSettings element in place. All of its add children are removed and
            // one add per dictionary entry is appended, while everything else in the file is kept
            // and saved back to the same path. Returns false when no appSettings element exists or
            // anything throws.
            try
            {
                var doc = new XmlDocument();
                doc.Load(configPath);

                var appSettingsNode = doc.SelectSingleNode("//appSettings");
                if (appSettingsNode == null)
                {
                    session.Log($"WriteAppSettingsToConfig-> appSettings node not found in config", MsiSession.InstallMessage.INFO);
                    return false;
                }

                // Remove existing add nodes
                var existingAddNodes = appSettingsNode.SelectNodes("add");
                if (existingAddNodes != null)
                {
                    foreach (XmlNode addNode in existingAddNodes)
                    {
                        // Only direct add children are removed. Any clear or remove elements stay,
                        // and they end up before the newly appended add elements.
                        appSettingsNode.RemoveChild(addNode);
                    }
                }

                // Add new settings
                foreach (var setting in settings)
                {
                    // New elements follow the dictionary's enumeration order and carry only key
                    // and value attributes.
                    var newElement = doc.CreateElement("add");
                    var keyAttr = doc.CreateAttribute("key");
                    var valueAttr = doc.CreateAttribute("value");
                    keyAttr.Value = setting.Key;
                    valueAttr.Value = setting.Value;
                    newElement.Attributes.Append(keyAttr);
                    newElement.Attributes.Append(valueAttr);
                    appSettingsNode.AppendChild(newElement);
                }

                // Saving to the path it was loaded from overwrites the original file.
                doc.Save(configPath);
                session.Log($"WriteAppSettingsToConfig-> Successfully wrote {settings.Count} settings to {configPath}", MsiSession.InstallMessage.INFO);
                return true;
            }
            catch (Exception ex)
            {
                session.Log($"WriteAppSettingsToConfig-> Failed to write config to {configPath}: {ex.Message}", MsiSession.InstallMessage.INFO);
                return false;
            }
        }

        /// <summary>
        /// Upgrades MongoDb and its service to newer version
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int UpgradeMongoAction(String aMsiHandle)
        {
            //Create MsiSession
            MsiSession session = new MsiSession(aMsiHandle);
            // Upgrades MongoDB in its current install directory through MongoDbHelper.Upgrade. It
            // returns FAILURE when the service or directory is missing or an exception occurs. The
            // completion log and the progress increment run only after a successful upgrade.
            session.Log("Begin UpgradeMongoAction", MsiSession.InstallMessage.INFO);
            int returnStatus = (int)Error.FAILURE;
            const string statusMessage = "Upgrading MongoDB... Please Wait";
            Utility.StatusMessage(session, statusMessage);

            //Create stopwatch to calculate execution time
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // As in UpgradeMongoToolsAction, the helper is built without a ProfileUnity
                // folder.
                using(MongoDbHelper helper = new MongoDbHelper(session, null))
                {
                    //If MongoDB service is installed check the version and upgrade if necessary
                    bool mongoDbInstalled = helper.DoesServiceExist;

                    if (!mongoDbInstalled)
                    {
                        session.Log("Upgrade-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        return (int)Error.FAILURE;
                    }

                    string installPath = helper.GetInstallDir();

                    if(string.IsNullOrWhiteSpace(installPath))
                    {
                        return (int)Error.FAILURE;
                    }

                    helper.Upgrade(installPath);

                    returnStatus = (int)Error.SUCCESS;
                }
            }
            catch (Exception ex)
            {
                session.Log($"Upgrade-> The following error occurred trying to setup MongoDB: {ex.Message}", MsiSession.InstallMessage.INFO);
                return (int)Error.FAILURE;
            }
            finally
            {
                //Stop stopwatch.
                stopwatch.Stop();
            }

            session.Log($"== Completed MongoDB Upgrade at {System.DateTime.Now} in {stopwatch.Elapsed.TotalSeconds} seconds. ==", MsiSession.InstallMessage.INFO);

            if (returnStatus == (int)Error.SUCCESS)
            {
                Utility.IncrementProgressBar(session, 100);
            }

            session.Log("End UpgradeMongoAction", MsiSession.InstallMessage.INFO);
            return returnStatus;
        }

        /// <summary>
        /// Check MongoDB certificate for required properties.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int CanUpgradeCluster_CheckMongoCertificate(String aMsiHandle)
        {
            // Always returns SUCCESS. The verdict travels in BREAKING_ERROR, as the strings true
            // or false, and in BREAKING_MESSAGE, for the installer to read.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin CheckMongoCertificate", MsiSession.InstallMessage.INFO);
            // The messages below embed [NEWLINE_PROP]. Windows Installer expands bracketed
            // property names in formatted text, so setting this property to a newline gives the
            // messages their line breaks.
            session.SetProperty("NEWLINE_PROP", "\n");
            try
            { 
                string prouFolder = GetProuDirectoryProperty(session, "CheckMongoCertificate");

                using(MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    // Reset before any check, so the success path leaves false.
                    session.SetProperty("BREAKING_ERROR", "false");

                    // The helper's own ProuDirectory decides whether ProfileUnity was detected,
                    // not the raw prouFolder value passed in.
                    if (string.IsNullOrWhiteSpace(helper.ProuDirectory))
                    {
                        session.Log("Upgrade-> The ProfileUnity service could not be found.", MsiSession.InstallMessage.INFO);
                        session.SetProperty("BREAKING_ERROR", "true");
                        session.SetProperty("BREAKING_MESSAGE", "The ProfileUnity MongoDB Upgrade tool cannot continue; ProfileUnity was not detected.");
                        return (int)Error.SUCCESS;
                    }

                    bool mongoDbInstalled = helper.DoesServiceExist;

                    if (!mongoDbInstalled)
                    {
                        session.Log("Upgrade-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                        session.SetProperty("BREAKING_ERROR", "true");
                        session.SetProperty("BREAKING_MESSAGE", "The ProfileUnity MongoDB Upgrade tool cannot continue; MongoDb was not detected.");
                        return (int)Error.SUCCESS;
                    }

                    string installPath = helper.GetInstallDir();

                    if (string.IsNullOrWhiteSpace(installPath))
                    {
                        session.Log("Upgrade-> The MongoDB config was not be found.", MsiSession.InstallMessage.INFO);
                        session.SetProperty("BREAKING_ERROR", "true");
                        session.SetProperty("BREAKING_MESSAGE", "The ProfileUnity MongoDB Upgrade tool cannot continue; the MongoDb configuration file was not found.");
                        return (int)Error.SUCCESS;
                    }

                    // Determine if an existing mongo certificate can be used or needs to be regenerated.
                    var mongoCertVersionValid = helper.IsConfiguredMongoCert_WithClientAuthSetting(installPath, out var breakingError);
                    // breakingError is filled by the helper along with the validity result. It is
                    // consulted only when the certificate is not valid.
                    session.Log($"Upgrade-> Existing Mongo Certificate has required data : {mongoCertVersionValid}", MsiSession.InstallMessage.INFO);

                    // An invalid certificate has three outcomes. A clustered node gets the cluster
                    // message. A non-clustered node with breakingError gets the update-certificate
                    // message. Otherwise no error is set and the method returns SUCCESS.
                    if (!mongoCertVersionValid)
                    {
                        // Not valid; we will need to scrap and regenerate the mongo cert. Do some basic check to tell the user if that feature will be supported in their situation and, if
                        // not, present them some recovery options.
                        var isClusterNode = helper.GetHasClusterNodes();
                        session.Log($"Upgrade-> Completed MongoDB Cluster check; is node clustered:{isClusterNode}", MsiSession.InstallMessage.INFO);
                        if (isClusterNode)
                        {
                            session.Log("Upgrade-> The MongoDB Certificate is missing required properties; Cluster cannot be updated in its current state.", MsiSession.InstallMessage.INFO);
                            session.SetProperty("BREAKING_ERROR", "true");
                            session.SetProperty("BREAKING_MESSAGE", "The ProfileUnity MongoDB Upgrade tool cannot continue; This machine is part of a cluster and requires updates to the MongoDb certificate." +
                                                                    "[NEWLINE_PROP][NEWLINE_PROP]In order to upgrade MongoDB, please remove each node from the cluster, run the MongoDB upgrade tool on each node and then rebuild the cluster." +
                                                                    "[NEWLINE_PROP][NEWLINE_PROP]All nodes must be upgraded to the same version before rejoining the cluster.");
                        }
                        else if (breakingError)
                        {
                            session.Log("Upgrade-> The MongoDB Certificate is missing required properties; this machine cannot be updated in its current state.", MsiSession.InstallMessage.INFO);
                            session.SetProperty("BREAKING_ERROR", "true");
                            session.SetProperty("BREAKING_MESSAGE", "The ProfileUnity MongoDB Upgrade tool cannot continue; This machine requires an updated MongoDb certificate." +
                                                                    "[NEWLINE_PROP][NEWLINE_PROP]In order to upgrade MongoDB, please update the certificate to include Client Authentication and then run the MongoDB upgrade tool again.");
                        }

                        return (int)Error.SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                session.SetProperty("BREAKING_ERROR", "false");
                session.SetProperty("BREAKING_MESSAGE", "MongoDb Certificate check failed; exiting.");
                session.Log($"CheckMongoCertificate encountered an error: {ex}", MsiSession.InstallMessage.INFO);
            }

            session.Log("Finished CheckMongoCertificate", MsiSession.InstallMessage.INFO);

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Check if cluster upgrade is available.
        /// </summary>
        /// <param name="aMsiHandle"></param>
        /// <returns></returns>
        public static int CanUpgradeClusterInPlace(String aMsiHandle)
        {
            // Asks the helper whether the cluster can be upgraded in place and maps the status to
            // UI properties. AlreadyAtLatest sets the MAX_VERSION flag, CannotUpgrade sets the
            // RESTRICTED_VERSION flag, and other statuses set neither. SUCCESS is returned on
            // every path.
            MsiSession session = new MsiSession(aMsiHandle);
            session.Log("Begin CanUpgradeClusterInPlace", MsiSession.InstallMessage.INFO);
            try
            {
                string prouFolder = GetProuDirectoryProperty(session, "CanUpgradeClusterInPlace");

                using (MongoDbHelper helper = new MongoDbHelper(session, prouFolder))
                {
                    string installPath = helper.GetInstallDir();

                    bool canUpgrade = helper.HasAvailableClusterUpdates(installPath, out string msgVersion, out ClusterUpdateStatus updateStatus);
                    session.Log($"CanUpgradeClusterInPlace result: {msgVersion}: {canUpgrade}, Status: {updateStatus}", MsiSession.InstallMessage.INFO);

                    // On the success path MSG_VERSION always receives the helper's message text,
                    // whatever the status.
                    session.SetProperty("MSG_VERSION", msgVersion);

                    // Set properties based on cluster update status for UI checkbox control
                    if (updateStatus == ClusterUpdateStatus.AlreadyAtLatest)
                    {
                        session.SetProperty("MONGO_IS_CLUSTER_UPGRADEABLE_MAX_VERSION", "true");
                    }
                    else if (updateStatus == ClusterUpdateStatus.CannotUpgrade)
                    {
                        session.SetProperty("MONGO_IS_CLUSTER_UPGRADEABLE_RESTRICTED_VERSION", "true");
                    }
                }
            }
            catch (Exception ex)
            {
                // On an exception only the general flag is set to false and a failure message is
                // stored. MSG_VERSION and the status flags are left as they were.
                session.SetProperty("MONGO_IS_CLUSTER_UPGRADEABLE", "false");
                session.SetProperty("BREAKING_MESSAGE", "Cluster Update check failed; exiting.");
                session.Log($"CanUpgradeClusterInPlace encountered an error: {ex}", MsiSession.InstallMessage.INFO);
            }

            session.Log("Finished CanUpgradeClusterInPlace", MsiSession.InstallMessage.INFO);
            return (int)Error.SUCCESS;
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Gets the session property
        /// </summary>
        /// <param name="session"></param>
        /// <param name="actionName"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        private static string GetSessionProperty(MsiSession session, string actionName, string propertyName, bool hideValueFromLog = false)
        {
            // Reads a value from the deferred CustomActionData by key and logs it unless
            // hideValueFromLog is set. Any exception from the lookup becomes null, so callers must
            // treat null as absent.
            string propertyString;
            try
            {
                propertyString = session.GetCustomActionDataProperty(propertyName);
                // With hideValueFromLog true, the log shows ***** in place of the value.
                session.Log($"GetSessionProperty:{actionName}-> {propertyName} variable: {(hideValueFromLog ? "*****" : propertyString)}", MsiSession.InstallMessage.INFO);
            }
            catch (Exception)
            {
                session.Log($"GetSessionProperty:{actionName}-> {propertyName} variable was empty or null.", MsiSession.InstallMessage.INFO);
                return null;
            }

            return propertyString;
        }

        /// <summary>
        /// Get proudirectory folder path property.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        private static string GetProuDirectoryProperty(MsiSession session, string actionName)
        {
            // Every action that needs the ProfileUnity folder reads the same proudirectory key.
            // actionName only labels the log line.
            return GetSessionProperty(session, actionName, "proudirectory");
        }

        /// <summary>
        /// Get user property.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="actionName"></param>
        /// <returns></returns>
        private static string GetUserProperty(MsiSession session, string actionName)
        {
            return GetSessionProperty(session, actionName, "user");
        }

        /// <summary>
        /// Get password property.
        /// </summary>
        /// <param name="session"></param>
        /// <param name="actionName"></param>
        /// <returns></returns>
        private static string GetPasswordProperty(MsiSession session, string actionName)
        {
            // The true flag keeps the password out of the log.
            return GetSessionProperty(session, actionName, "pwd", true);
        }

        /// <summary>
        /// Validate that the path is valid.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="verifyFilename"></param>
        /// <returns></returns>
        private static bool IsValidPath(string path, bool verifyFilename = true)
        {
            // Returns true only when every check passes, and false for any exception thrown by
            // Path or DriveInfo. D:\Data on a fixed drive passes. Data\MongoDB fails as unrooted,
            // and a path on a ready CD-ROM fails.
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return false;
                }

                if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    return false;
                }

                if (!Path.IsPathRooted(path))
                {
                    return false;
                }

                // Reject drive-letter-only paths (e.g. "C:") that GetPathRoot alone would accept
                if (path.Length == 2 && path[1] == ':')
                {
                    return false;
                }

                string pathRoot = Path.GetPathRoot(path);

                // The root must exist, so a path on an unassigned drive letter fails here.
                if (string.IsNullOrEmpty(pathRoot) || !Directory.Exists(pathRoot))
                {
                    return false;
                }

                DriveInfo driveInfo = new DriveInfo(pathRoot);

                // Optical drives are rejected, but this check only applies when DriveInfo reports
                // the drive as ready.
                if (driveInfo.IsReady && driveInfo.DriveType == DriveType.CDRom)
                {
                    return false;
                }

                // 260 is the classic Windows MAX_PATH, so paths of 260 characters or more are
                // refused.
                if (path.Length >= 260)
                {
                    return false;
                }

                // ValidateMongoFolder passes false, so the file name test is skipped for folder
                // names. The earlier invalid path character test still applies.
                if (verifyFilename)
                {
                    string filename = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
