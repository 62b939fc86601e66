/*
 * Windows Installer custom actions, each taking the installer handle string and wrapping it in an
 * MsiSession for logging, reading and writing properties, and finding the owner window for message
 * boxes. Return codes follow installer conventions: 0 lets the install continue, 1602 means the
 * user cancelled and 1603 is a fatal error. Several actions report their outcome through session
 * properties instead: MONGO_INSTALL_DIR, MONGO_INSTALLDIR_ERR and CA_UPGRADENOTSUPPORTED_ERR_MSG.
 * MONGO_INSTALL_DIR is shared state: ValidateMongoFolder sets it to a path ending in the service
 * name, and CleanupMongoUpgrades and VerifyMongoInstalledDir keep such a value but otherwise fill
 * it in themselves. The license check queries an HTTPS endpoint on the local host, parses the JSON
 * into a LicenseInfo, and compares its support end date with a build date taken from the product
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;
using ProfileUnity.Installer.CustomActions;
namespace ProfileUnity.NetFramework.CustomActions
{
    public class CustomActions
    {
        #region constants

        /// <summary>
        /// Serves as the Windows service name, as the folder name that marks MONGO_INSTALL_DIR as
        /// already resolved, and as the case-insensitive substring searched for in uninstall
        /// display names.
        /// </summary>
        private const string MONGODB_SERVICE_NAME = "MongoDB";
        /// <summary>
        /// Name of the key under the services registry hive whose ObjectName value holds the
        /// account the service runs as.
        /// </summary>
        private const string PROU_SERVICE_NAME = "ProfileUnity";
        #endregion
        #region Custom action entrypoints
        #region UpgradeProU
        /// <summary>
        /// Prompts only when the service account is not LocalSystem. Returns 0 to continue, 1602
        /// when the user answers No, and 1603 when reading the registry or showing the prompt
        /// throws.
        /// </summary>
        public static int IsProuRunningAsLocalSystem(string aMsiHandle)
        {
            var prouSession = new MsiSession(aMsiHandle);
            prouSession.Log($"Begin IsProuRunningAsLocalSystem", MsiSession.InstallMessage.INFO);
            try
            {
                // Get the ObjectName value (contains the service account)
                var objName = Registry.LocalMachine.OpenSubKey($"SYSTEM\\CurrentControlSet\\Services\\{PROU_SERVICE_NAME}")?.GetValue("ObjectName")?.ToString();
                // A missing service key or ObjectName value leaves objName null, so isLocalSystem
                // is false and the prompt still appears, with an empty account name in its text.
                var isLocalSystem = objName?.ToLowerInvariant() == "localsystem";
                prouSession.Log($"IsProuRunningAsLocalSystem-> {isLocalSystem} -> {objName}", MsiSession.InstallMessage.INFO);
                if (!isLocalSystem)
                {
                    // Parenting the message box to the installer's window keeps it in front of the
                    // installer UI rather than behind it.
                    Win32Window ownerWindow = new Win32Window(prouSession.GetMsiWindowHandle());
                    var message = $"The upgrade has detected a custom service account ({objName}) has been set for the Renvetor Labs ProfileUnity Service.\r\n" +
                        "\r\nThis upgrade will cause the service account to be reverted back to Local System.\r\n" +
                        "\r\nDO NOT PROCEED unless you know the service account credentials and are prepared to put them back in place when the install has completed.\r\n" +
                        "\r\nShould the upgrade continue?";
                    var response = MessageBox.Show(ownerWindow, message, "ProfileUnity Service Account", MessageBoxButtons.YesNo);
                    if (response == DialogResult.Yes)
                    {
                        return 0; //success
                    }
                    return 1602; //User cancelled
                }
            }
            catch (Exception ex)
            {
                prouSession.Log("IsProu Local: " + ex.Message, MsiSession.InstallMessage.INFO);
                return 1603; // Fatal Error
            }

            // Reached only on the LocalSystem path, because the prompt branch returns earlier.
            prouSession.Log($"End IsProuRunningAsLocalSystem", MsiSession.InstallMessage.INFO);
            return 0; //success
        }
        #endregion
        #region MongoDb

        /// <summary>
        /// Settles MONGO_INSTALL_DIR first, then deletes every uninstall registry entry whose
        /// display name mentions the service name. Failures during the scan are logged and never
        /// change the 0 result.
        /// </summary>
        public static int CleanupMongoUpgrades(string aMsiHandle)
        {
            var mongoSession = new MsiSession(aMsiHandle);
            mongoSession.Log($"Begin CleanupMongoUpgrades", MsiSession.InstallMessage.INFO);

            //The installer packs dll's in the same installation folder as the exe.  We need to distinguish the
            //install folder for mongodb from the extract folder of the installer (where the temp dll is located)
            var folder = mongoSession.GetProperty("MONGO_INSTALL_DIR");
            // EndsWith is case-sensitive. For example, "C:\Program Files\MongoDB" is kept, while
            // an extract folder such as "C:\Temp\x" is replaced by the default.
            if (folder == null || !folder.EndsWith(MONGODB_SERVICE_NAME))
            {
                // ProgramW6432 names the 64-bit Program Files folder even when read from a 32-bit
                // process.
                folder = Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432"), MONGODB_SERVICE_NAME);
                mongoSession.SetProperty("MONGO_INSTALL_DIR", folder);
            }

            mongoSession.Log("VerifyMongoPreReqInstallDir-> MongoDb Install folder: " + folder, MsiSession.InstallMessage.INFO);

            try
            {
                // Both the native and the 32-bit redirected uninstall hives are scanned, so
                // entries of either bitness are found.
                var registryPaths = new string[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };
                // Only used to build the summary written to the log after the scan.
                var removedProducts = new List<string>();

                foreach (var regPath in registryPaths)
                {
                    try
                    {
                        // Opened writable because DeleteSubKey is called on this parent key.
                        using (var uninstallKey = Registry.LocalMachine.OpenSubKey(regPath, true))
                        {
                            if (uninstallKey == null)
                            {
                                mongoSession.Log($"Registry path not found: {regPath}", MsiSession.InstallMessage.INFO);
                                continue;
                            }
                            // GetSubKeyNames returns an array snapshot, so deleting subkeys inside
                            // the loop does not disturb the iteration.
                            string[] subkeyNames = uninstallKey.GetSubKeyNames();

                            foreach (var subkeyName in subkeyNames)
                            {
                                try
                                {
                                    using (var subkey = uninstallKey.OpenSubKey(subkeyName))
                                    {
                                        if (subkey == null) continue;

                                        var displayName = subkey.GetValue("DisplayName");
                                        if (displayName != null)
                                        {
                                            // Matching is a case-insensitive substring test, so
                                            // any entry whose name contains the service name is
                                            // removed, whatever its version.
                                            string name = displayName as string;

                                            // Check if it's any version of MongoDB Server
                                            if (name.IndexOf(MONGODB_SERVICE_NAME, StringComparison.OrdinalIgnoreCase) >= 0)
                                            {
                                                // DisplayVersion may be absent, in which case
                                                // version is null and the log lines show nothing
                                                // after the "v".
                                                string version = subkey.GetValue("DisplayVersion") as string;

                                                mongoSession.Log($"Found MongoDB entry: {name} v{version}", MsiSession.InstallMessage.INFO);
                                                mongoSession.Log($"Removing old MongoDB entry: {name} v{version}", MsiSession.InstallMessage.INFO);
                                                // Delete the registry key to remove the product
                                                subkey.Close();
                                                // The subkey handle is closed just before this call
                                                // so the key is not held open while it is deleted.
                                                // DeleteSubKey throws for an entry that has child
                                                // keys, and the per-key catch below logs that
                                                // failure.
                                                uninstallKey.DeleteSubKey(subkeyName);

                                                removedProducts.Add($"{name} v{version}");
                                                mongoSession.Log($"Successfully removed: {name} v{version}", MsiSession.InstallMessage.INFO);
                                            }
                                        }
                                    }
                                }
                                catch (Exception keyEx)
                                {
                                    // A failing entry is skipped so that the remaining subkeys are
                                    // still examined.
                                    mongoSession.Log($"Error processing subkey {subkeyName}: {keyEx.Message}", MsiSession.InstallMessage.INFO);
                                    // Continue with other keys
                                }
                            }
                        }
                    }
                    catch (Exception pathEx)
                    {
                        // A hive that cannot be opened writable ends up here, and the other hive
                        // is still processed.
                        mongoSession.Log($"Error accessing registry path {regPath}: {pathEx.Message}", MsiSession.InstallMessage.INFO);
                        // Continue with other paths
                    }
                }

                // Log summary
                mongoSession.Log($"MongoDB registry cleanup completed. Removed {removedProducts.Count} entries.", MsiSession.InstallMessage.INFO);

                foreach (var product in removedProducts)
                {
                    mongoSession.Log($"  - {product}", MsiSession.InstallMessage.INFO);
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged only; the action still returns 0.
                mongoSession.Log($"Critical error in MongoDB registry cleanup: {ex.Message}", MsiSession.InstallMessage.INFO);
                mongoSession.Log($"Stack trace: {ex.StackTrace}", MsiSession.InstallMessage.INFO);
            }



            return 0;//success
        }

        /// <summary>
        /// Validates the folder the user entered, taken from CustomActionData. Returns 0 in both
        /// outcomes, so the result reaches the installer only through MONGO_INSTALL_DIR and
        /// MONGO_INSTALLDIR_ERR.
        /// </summary>
        public static int ValidateMongoFolder(string aMsiHandle)
        {
            var Session = new MsiSession(aMsiHandle);
            var owner = new Win32Window(Session.GetMsiWindowHandle());

            Session.Log("Begin ValidateFolder", MsiSession.InstallMessage.INFO);
            // GetSessionProperty returns null when the read throws, and IsValidPath rejects null.
            var folder = GetSessionProperty(Session, "ValidateFolder", "folderToValidate");

            Session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> folder to validate: " + folder, MsiSession.InstallMessage.INFO);

            // The filename check is off because the last path segment is a folder name, not a
            // file.
            if (IsValidPath(folder, false))
            {
                // For example, "D:\Data" becomes "D:\Data\MongoDB". That value ends with the
                // service name, so the EndsWith checks in the other actions keep it.
                var mongoDir = Path.Combine(folder, MONGODB_SERVICE_NAME);

                Session.SetProperty("MONGO_INSTALL_DIR", mongoDir);
                // An empty error value marks the validation as passed; the invalid branch fills
                // the same property with text instead.
                Session.SetProperty("MONGO_INSTALLDIR_ERR", "");
                Session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Mongo install folder: " + mongoDir, MsiSession.InstallMessage.INFO);
            }
            else
            {
                //invalid path name/path - show
                string message = "The folder location that was provided is invalid; please enter a valid folder path.";
                MessageBox.Show(owner, message, "Invalid Folder");
                // Any earlier MONGO_INSTALL_DIR is left unchanged here; only the error property
                // and the message box report the rejection.
                Session.SetProperty("MONGO_INSTALLDIR_ERR", "The folder specified is invalid; please enter a valid folder.");
                Session.Log("ProfileUnity.Installer.Tools::ValidateFolder-> Folder is invalid.", MsiSession.InstallMessage.INFO);
            }

            Session.Log("End ValidateFolder", MsiSession.InstallMessage.INFO);
            return 0;//success
        }

        /// <summary>
        /// Unlike CleanupMongoUpgrades, which falls back to a default path, this derives the folder
        /// from the existing service registration. It returns 1603 when the service or its folder
        /// cannot be found.
        /// </summary>
        public static int VerifyMongoInstalledDir(string aMsiHandle)
        {
            var mongoSession = new MsiSession(aMsiHandle);

            mongoSession.Log($"Begin VerifyMongoInstallDir", MsiSession.InstallMessage.INFO);

            //The installer packs dll's in the same installation folder as the exe.  We need to distinguish the
            //install folder for mongodb from the extract folder of the installer (where the temp dll is located)
            var folder = mongoSession.GetProperty("MONGO_INSTALL_DIR");
            // A folder that was already resolved, for example by ValidateMongoFolder, skips the
            // service lookup entirely.
            if (folder == null || !folder.EndsWith(MONGODB_SERVICE_NAME))
            {
                // Check if the MongoDB service exists
                if (!ServiceExists(MONGODB_SERVICE_NAME))
                {
                    mongoSession.Log("VerifyMongoInstallDir-> The MongoDB service could not be found.", MsiSession.InstallMessage.INFO);
                    return 1603; // Fatal Error, no point in installing
                }

                // Get the MongoDB service folder
                var serviceDir = GetServiceInstallDir(MONGODB_SERVICE_NAME, mongoSession);
                if (string.IsNullOrWhiteSpace(serviceDir))
                {
                    mongoSession.Log("VerifyMongoInstallDir-> The MongoDB service folder was invalid or empty.", MsiSession.InstallMessage.INFO);
                    return 1603; // Fatal Error, no point in installing
                }

                mongoSession.Log("VerifyMongoInstallDir-> MongoDb Install folder is " + serviceDir, MsiSession.InstallMessage.INFO);
                // The folder stored here comes from the service's ImagePath and does not
                // necessarily end with the service name.
                mongoSession.SetProperty("MONGO_INSTALL_DIR", serviceDir);
            }
            else
            {
                mongoSession.Log("VerifyMongoInstallDir-> MongoDb Install folder already set: " + folder, MsiSession.InstallMessage.INFO);
            }

            return 0; // no error
        }
        #endregion
        #region OS Not Supported
        /// <summary>
        /// Shows an explanation and then returns 1603 so the install stops. Exceptions while
        /// showing the message are only logged and do not change that result.
        /// </summary>
        public static int OSNotSupported(string aMsiHandle)
        {
            MsiSession session = new MsiSession(aMsiHandle);
            try
            {
                session.Log("OSNotSupported-> Begin", MsiSession.InstallMessage.INFO);
                var msg = "ProfileUnity Console and its dependencies require a 64-bit operating system, version 2016 or newer. " +
                    " \r\n                 " +
                    "\r\nPlease download a database backup from the Administration section of your current ProfileUnity Console version, deploy a new Windows Server running at least version 2016, install the ProfileUnity Console and restore the backup.  " +
                    " \r\n                 " +
                    "\r\nPlease contact licensing@vendor.example to have your license reset so that it can be re-activated on the new ProfileUnity Console server after the database has been restored.";
                var owner = new Win32Window(session.GetMsiWindowHandle());
                MessageBox.Show(owner, msg, "Operating System Not Supported");
            }
            catch (Exception e)
            {
                session.Log("OS not supported: " + e.Message, MsiSession.InstallMessage.INFO);
            }
            finally
            {
                session.Log("OSNotSupported-> End", MsiSession.InstallMessage.INFO);
            }
            return 1603; // Fatal Error, no point in installing
        }
        #endregion
        #region ValidateFolder
        /// <summary>
        /// Compares against each service's short ServiceName, not its display name, ignoring case.
        /// </summary>
        private static bool ServiceExists(string serviceName)
        {
            return ServiceController.GetServices()
                .Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the service's ImagePath command line, expands environment variables, and returns
        /// the text before the first "bin" with a leading quote removed. For example,
        /// "\"C:\Svc\bin\svc.exe\" --opt" gives "C:\Svc\", with the trailing separator kept.
        /// </summary>
        private static string GetServiceInstallDir(string serviceName, MsiSession session)
        {
            string executablePath = "";

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
                {
                    if (key != null)
                    {
                        // A missing key or value leaves executablePath empty. An empty path
                        // contains no "bin", so the method returns an empty string.
                        executablePath = key.GetValue("ImagePath")?.ToString() ?? "";
                    }
                }
            }
            catch (Exception ex)
            {
                session.Log("GetExecutablePath-> exception: " + ex.Message, MsiSession.InstallMessage.INFO);
            }

            session.Log("GetExecutablePath-> CA finished registry check - value is " + executablePath, MsiSession.InstallMessage.INFO);

            // Expand environment variables like %PROGRAMFILES%
            executablePath = Environment.ExpandEnvironmentVariables(executablePath);

            // This finds the first case-insensitive "bin" anywhere in the command line, which need
            // not be a folder name.
            var binIndex = executablePath.IndexOf("bin", StringComparison.OrdinalIgnoreCase);
            if (binIndex < 0)
            {
                return "";
            }

            return executablePath.Substring(0, binIndex).TrimStart('\"');
        }

        /// <summary>
        /// Applies the checks in order and returns false at the first failure; any exception also
        /// yields false. The only caller passes verifyFilename as false.
        /// </summary>
        private static bool IsValidPath(string path, bool verifyFilename = true)
        {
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

                // Must be a fully qualified path
                if (!Path.IsPathRooted(path))
                {
                    // Relative input such as "data\x" fails here.
                    return false;
                }

                // must contain a drive or root path
                // must not just be C:
                if (path.Length == 2 && path[1] == ':')
                {
                    // "C:" counts as rooted, so it passes the previous check and is rejected here.
                    // "C:\" is three characters long and continues.
                    return false;
                }

                var pathRoot = Path.GetPathRoot(path);

                // The root must exist on this machine; an unmapped drive letter such as "Z:\"
                // fails here.
                if (string.IsNullOrEmpty(pathRoot) || !Directory.Exists(pathRoot))
                {
                    return false;
                }
                var drive = new DriveInfo(pathRoot);
                // Optical drives are rejected only when ready, that is when media is inserted. A
                // not-ready optical drive passes this check.
                if (drive.IsReady && drive.DriveType == DriveType.CDRom)
                {
                    return false;
                }

                // 260 is the classic Windows MAX_PATH limit, so any path of 260 characters or more
                // is rejected.
                if (path.Length >= 260)
                {
                    return false;
                }

                if (verifyFilename)
                {
                    // Verify filename (if any) is valid
                    var filename = Path.GetFileName(path);
                    // GetFileName returns the last segment, and an empty segment, as in a path
                    // ending with a separator, skips the check.
                    if (!string.IsNullOrEmpty(filename) && filename.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // any exception means the path is not valid
                return false;
            }
        }
        #endregion
        #region Get License Information
        /// <summary>
        /// Reads the named value from the deferred action's CustomActionData, not from ordinary
        /// session properties. Logs the value, or asterisks when hideValueFromLog is set, and
        /// returns null if the read throws.
        /// </summary>
        private static string GetSessionProperty(MsiSession session, string actionName, string propertyName, bool hideValueFromLog = false)
        {
            string propVal;
            try
            {
                propVal = session.GetCustomActionDataProperty(propertyName);
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> " + propertyName + " variable: " + (hideValueFromLog ? "*****" : propVal), MsiSession.InstallMessage.INFO);
            }
            catch (Exception)
            {
                session.Log($"ProfileUnity.Installer.Tools::{actionName}-> " + propertyName + " variable was empty or null.", MsiSession.InstallMessage.INFO);
                return null;
            }
            return propVal;
        }
        #endregion
        #region CustomActions1
        /// <summary>
        /// Pauses on a message box so a debugger can be attached to the process. It then logs
        /// CustomActionData and MY_PROPERTY, and sets MY_SECOND_PROPERTY according to whether
        /// MY_PROPERTY was empty.
        /// </summary>
        public static int CustomAction1(string aMsiHandle)
        {
            var session = new MsiSession(aMsiHandle);

            var ourMessage = "Attach your debugger now!";
            var owner = new Win32Window(session.GetMsiWindowHandle());
            MessageBox.Show(owner, ourMessage, "Advanced Installer custom action");

            // The CustomActionData is the same as this deferred custom action is getting
            string message = string.Format("User data: \"{0}\"", session.CustomActionData);
            session.Log(message, MsiSession.InstallMessage.INFO);

            // This property is set for both sequences
            const string prop1 = "MY_PROPERTY";
            var val1 = session.GetProperty(prop1);
            message = string.Format("Property \"{0}\" has value: \"{1}\"", prop1, val1);
            session.Log(message, MsiSession.InstallMessage.INFO);

            // This property is set for the install sequence
            const string prop2 = "MY_SECOND_PROPERTY";
            // An empty or missing MY_PROPERTY selects the first literal; any other value selects
            // the second.
            var val2 = string.IsNullOrEmpty(val1) ? "Advanced" : "Installer";
            session.SetProperty(prop2, val2);
            message = string.Format("Property \"{0}\" was set as \"{1}\"", prop2, val2);
            session.Log(message, MsiSession.InstallMessage.INFO);

            return 0;//success
        }
        #endregion
        #region Called from PUInstaller CA dll's
        /// <summary>
        /// Decides whether an upgrade is allowed under the installed license. Every path through
        /// its try/catch returns 0. An ineligible or unverifiable result is reported only by
        /// setting CA_UPGRADENOTSUPPORTED_ERR_MSG; the passing paths leave that property untouched.
        /// </summary>
        public static int GetLicenseInfo(string aMsiHandle)
        {
            var session = new MsiSession(aMsiHandle);
            session.Log($"Begin Checking license via Api", MsiSession.InstallMessage.INFO);

            try
            {
                var message = "Checking ProfileUnity license...";
                session.Log(message, MsiSession.InstallMessage.INFO);
                Utility.StatusMessage(session, message );

                // Synchronous wrapper for async method
                var licenseInfo = GetLicenseDataAsync(session).GetAwaiter().GetResult();
                if (licenseInfo != null)
                {
                    Utility.StatusMessage(session, "Successfully retrieved ProfileUnity license information; processing...");
                    session.Log("Successfully retrieved license data.  Mode: " + licenseInfo.LicenseMode, MsiSession.InstallMessage.INFO);

                    // The comparison is exact and case-sensitive; trial licenses skip the date
                    // comparison.
                    if (licenseInfo.LicenseMode == "Trial")
                    {
                        session.Log("This is a trial - can upgrade", MsiSession.InstallMessage.INFO);
                        return 0;
                    }

                    //parse product version to determine born on date
                    var productVersion = session.GetProperty("ProductVersion");
                    session.Log("ProfileUnity.Installer.Tools::GetLicenseInfo-> ProductVersion: " + productVersion, MsiSession.InstallMessage.INFO);
                    var version = new Version(productVersion);
                    var dayTimeStart = new System.DateTime(2000, 1, 1);
                    var dayTimeTotal = dayTimeStart.AddDays(version.Revision);
                    // The start date has unspecified kind, so ToUniversalTime treats it as local
                    // time and shifts it by the local offset.
                    var productBornOn = dayTimeTotal.ToUniversalTime();
                    session.Log($"Born on: {productBornOn}", MsiSession.InstallMessage.INFO);

                    //parse support ends date to determine if can upgrade or not
                    var supportEnds = System.DateTime.Parse(licenseInfo.SupportEnds, System.Globalization.CultureInfo.GetCultureInfo("en-US")).ToUniversalTime();
                    session.Log($"Support Ends: {supportEnds}", MsiSession.InstallMessage.INFO);
                    // A negative result means support ended before the build date. Equal or later
                    // passes; for example, a support end one day before the born-on date gives -1
                    // and sets the message.
                    var result = System.DateTime.Compare(supportEnds, productBornOn);
                    session.Log($"Support Ends: {supportEnds}, Born on: {productBornOn}, Compared: {result}", MsiSession.InstallMessage.INFO);
                    if (result < 0)
                    {
                        session.Log("Failure - can't upgrade - License support expired", MsiSession.InstallMessage.INFO);
                        session.SetProperty("CA_UPGRADENOTSUPPORTED_ERR_MSG", "A previous installation of ProfileUnity was detected as having a license with an expired support end date. ProfileUnity can't be upgraded until the existing installation has a non-expired license applied to it. Please contact licensing@vendor.example to confirm you're using the most recent license available to you or to renew your expired support contract.");
                        return 0;
                    }

                    session.Log("Success - can upgrade", MsiSession.InstallMessage.INFO);
                    return 0;
                }
                else
                {
                    // Handle invalid response
                    session.Log("No license information found in the response", MsiSession.InstallMessage.INFO);
                    session.SetProperty("CA_UPGRADENOTSUPPORTED_ERR_MSG", "There was a problem accessing the service in order to verify upgrade eligibility.  Please ensure Renvetor services are active and retry.");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                session.Log("Error retrieving license data: " + ex.Message, MsiSession.InstallMessage.INFO);
                session.SetProperty("CA_UPGRADENOTSUPPORTED_ERR_MSG", "There was a problem accessing the service in order to verify upgrade eligibility.  Please ensure Renvetor services are active and retry.");
                return 0; //can't communicate, don't fail the upgrade
            }
        }

        /// <summary>
        /// Calls the licenseinfo path on port 8000 of this machine's own hostname over HTTPS and
        /// maps the first license object into a LicenseInfo. Returns null when the reply does not
        /// match the expected shape, and wraps every failure in a new exception with a descriptive
        /// message.
        /// </summary>
        private static async Task<LicenseInfo> GetLicenseDataAsync(MsiSession session)
        {
            try
            {
                var hostname = Dns.GetHostName();
                session.Log("GetLicense information for: " + hostname, MsiSession.InstallMessage.INFO);

                //the following line is to ignore ssl errors
                var httpClientHandler = new HttpClientHandler
                {
                    ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => true
                };

                using (var client = new HttpClient(httpClientHandler))
                {
                    var uri = "https://" + hostname + ":8000/";
                    client.BaseAddress = new Uri(uri);
                    // When the timeout expires, the request surfaces as a TaskCanceledException,
                    // which is handled below.
                    client.Timeout = TimeSpan.FromSeconds(10); // Set timeout to 10 seconds

                    // The numbered log markers trace progress; the last marker in the log shows
                    // how far the request got.
                    session.Log(" 1", MsiSession.InstallMessage.INFO);
                    var response = await client.GetAsync("licenseinfo");
                    response.EnsureSuccessStatusCode();

                    session.Log(" 2", MsiSession.InstallMessage.INFO);
                    var responseString = await response.Content.ReadAsStringAsync();

                    // The full response body is written to the installer log.
                    session.Log(" 3   " + responseString, MsiSession.InstallMessage.INFO);
                    JObject responseObject = JObject.Parse(responseString);

                    session.Log(" 4", MsiSession.InstallMessage.INFO);
                    // The expected reply is an object whose Type is "success" and whose Tag is an
                    // array; only the array's first element is used.
                    if (responseObject["Type"]?.ToString() == "success")
                    {
                        session.Log(" 5  SUCCESS", MsiSession.InstallMessage.INFO);
                        if (responseObject["Tag"] is JArray tagArray && tagArray.Count > 0)
                        {
                            // If the first element is not an object, licenseObject is null and the
                            // next block throws, ending in the final catch as a parse failure.
                            JObject licenseObject = tagArray[0] as JObject;

                            // Missing string fields become empty strings, and the flag fields go
                            // through ConvertToBool. The remaining properties are fixed defaults
                            // and are not read from the reply.
                            var licenseInfo = new LicenseInfo
                            {
                                RegisteredTo = licenseObject["RegisteredTo"]?.ToString() ?? string.Empty,
                                LicenseMode = licenseObject["LicenseMode"]?.ToString() ?? string.Empty,
                                LicenseProduct = licenseObject["LicenseProduct"]?.ToString() ?? string.Empty,
                                SupportEnds = licenseObject["SupportEnds"]?.ToString() ?? string.Empty,
                                TotalLicenses = licenseObject["TotalLicenses"]?.ToString() ?? string.Empty,
                                UsedLicenses = licenseObject["UsedLicenses"]?.ToString() ?? string.Empty,
                                Evaluation = licenseObject["Evaluation"]?.ToString() ?? string.Empty,
                                IsTrial = ConvertToBool(licenseObject["IsTrial"]?.ToString()),
                                IsTrialExpired = ConvertToBool(licenseObject["IsTrialExpired"]?.ToString()),
                                IsProUOnly = ConvertToBool(licenseObject["IsProUOnly"]?.ToString()),
                                IsFlexOnly = ConvertToBool(licenseObject["IsFlexOnly"]?.ToString()),
                                IsLegacyLicense = false,
                                LegacyLicenseBanner = string.Empty,
                                IsLicenseExpiring = false,
                                LicenseExpiringBanner = string.Empty,
                                IsEphemeralExpired = false,
                                Expires = string.Empty
                            };

                            return licenseInfo;
                        }
                    }
                    // Reached when Type is not "success" or when Tag is not a non-empty array.
                    session.Log(" 6", MsiSession.InstallMessage.INFO);
                    return null;
                }
            }
            catch (HttpRequestException ex)
            {
                // EnsureSuccessStatusCode throws HttpRequestException for non-2xx replies, so HTTP
                // error statuses end up here as well as connection failures.
                throw new Exception("Failed to connect to license service: " + ex.Message, ex);
            }
            catch (TaskCanceledException)
            {
                // Catching this before the general catch keeps a timeout from being reported as a
                // parse failure.
                throw new Exception("Connection to license service timed out.");
            }
            catch (Exception ex)
            {
                // JSON parse errors and any other failure end up here, with the original exception
                // kept as the inner exception.
                throw new Exception("Failed to parse license data: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Case-insensitive: "True", "YES" and "1" give true, while null, empty or any other text
        /// gives false.
        /// </summary>
        private static bool ConvertToBool(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            
            string lowerValue = value.ToLower();
            return lowerValue == "true" || lowerValue == "yes" || lowerValue == "1";
        }
        #endregion
        #endregion
    }
}
