/*
 * Drives the local MongoDB Windows service for an installer session. It covers four jobs: fresh
 * setup with users, a TLS certificate and mongod.cfg; a staged binary upgrade through 4.2, 4.4 and
 * 5.0, and optionally 6.0 and 7.0, with feature compatibility steps; certificate refresh; and
 * edits to the license server XML settings. Each entry point builds a Ninject kernel for the
 * certificate, connection string and database managers, then sets the shared ConnectionString and
 * _cfgFile fields that the helpers read. Most helpers locate mongod through the parent folder of
 * _cfgFile and run shell commands through _commandFactory, so _cfgFile, ConnectionString and
 * _mongoConnectionStringBuilder must be set before them. The ProU-side services are stopped around
 * database work and started again afterwards.
 */
using ProfileUnity.Settings;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using ProfileUnity.Host.Setup.Installer;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using System.Text.RegularExpressions;
using System.Net;
using ProfileUnity.Installer.Tools.Commands;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.Xml.Linq;
using GARRETEC.Public.Extensions;
using Ninject;
using ProfileUnity.Public.Extensions;
using YamlDotNet.Serialization.NamingConventions;
using YamlDotNet.Serialization;
using System.Xml.Serialization;
using ProfileUnity.Setting;
using ClusterUpdateStatus = ProfileUnity.Installer.CustomActions.ClusterUpdateStatus;

namespace ProfileUnity.Installer.Tools
{
    /// <summary>
    /// Owns four ServiceController instances plus the most recently built kernel, and Dispose
    /// releases them all. One instance serves a single installer session, held in _session.
    /// </summary>
    internal class MongoDbService : IDisposable
    {
        private const string SERVICE_NAME = "MongoDB";
        private const string DATABASE_NAME = "ProfileUnityDotNet";
        /// <summary>
        /// Seconds handed to every WaitForStatus call in the start and stop helpers, so each
        /// service transition may block for up to 90 seconds before a TimeoutException.
        /// </summary>
        private const int WAIT_TIMEOUT = 90; // Seconds
        private const string MONGODB4_2_1INSTALLER = "mongodb-win32-x86_64-2012plus-4.2.12-signed.msi";
        /// <summary>
        /// Written as replication.replSetName only when ReCreateConfiguration is called with
        /// includeReplication true.
        /// </summary>
        public const string REPLICA_SET_NAME = "ProuDb0";
        private const string CFG_FILE_NAME = "mongod.cfg";
        private const string CFG_UPGRADE_FILE_NAME = "mongod.cfg_upgrade";
        private const string PROU_SERVICE_NAME = "ProfileUnity";
        private const string FLEXDISK_SERVICE_NAME = "FlexDiskService";
        /// <summary>
        /// File name that CheckForLegacyDatabaseConnection combines with _prouDirectory to recover
        /// a connection string from older XML settings.
        /// </summary>
        private const string LEGACY_HOST_SETTINGS = "ProfileUnity.Host.exe.settings";
        private const string PROU_LICENSE_SERVICE_NAME = "ProfileUnity.LicenseServer";

        /// <summary>
        /// Third version component of the 5.0 and 7.0 targets used by Upgrade, GetAvailableVersions
        /// and the registry display strings. With these values the 5.0 target reads 5.0.34 and the
        /// 7.0 target reads 7.0.48.
        /// </summary>
        private const int MONGO_5_0_BuildVersion = 34;
        private const int MONGO_7_0_BuildVersion = 48;
        /// <summary>
        /// Set in the constructor and nulled by Dispose. Every method logs through it, so none may
        /// run after disposal.
        /// </summary>
        private Session _session;
        private readonly ServiceController _prouLicenseService;
        private readonly ServiceController _flexDiskService;
        private readonly ServiceController _prouService;
        /// <summary>
        /// Controller for the service named by SERVICE_NAME. Constructing a ServiceController does
        /// not check that the service exists. A missing service shows up later as an
        /// InvalidOperationException on Status, which Restart, MongoDbInitialSetup and
        /// MongoUpdateConfigFileLocation catch.
        /// </summary>
        private readonly ServiceController _service;
        /// <summary>
        /// Filled by whichever entry point builds a kernel. MongoConnectionParams dereferences it
        /// on each read, so it must be set before any helper that talks to mongod with credentials.
        /// </summary>
        protected IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        /// <summary>
        /// Either the directory passed in or the folder parsed from the ProU service's executable
        /// path. The license server XML, legacy settings, backups and the saved settings file are
        /// all resolved under it.
        /// </summary>
        private readonly string _prouDirectory;
        /// <summary>
        /// Replaced by each entry point that builds a kernel; Dispose releases only the one held at
        /// that moment.
        /// </summary>
        private StandardKernel _kernel;
        private InstallerSessionLogManager _log;
        private IWebServiceManager _webServiceManager;
        private ICertificateManager _certManager;
        private bool disposedValue;
        private readonly CommandFactory _commandFactory = new CommandFactory();
        /// <summary>
        /// Full path of mongod.cfg, overwritten by GetConfigFile, ReCreateConfiguration, Upgrade
        /// and others. Install, GetMongoDbVersion, SetFeatureCompatibilityVersion, AddMongoDbUser
        /// and similar helpers use its parent folder as the directory hint for locating mongod, so
        /// its value at call time decides which installation they act on.
        /// </summary>
        private string _cfgFile;

        /// <summary>
        /// In .NET numbering the unnamed groups come first: 1 is the scheme with its two slashes, 2
        /// the whole user:pwd pair, 3 the colon, and 4 the '@' with everything after it, followed
        /// by the named user and pwd groups. Because pwd is greedy, it backtracks only to the last
        /// '@', so a password containing '@' stays whole.
        /// </summary>
        private static readonly Regex _urlReplaceRegex = new Regex("(.*:/{2})((?<user>[^:]*)(:)(?<pwd>.*))(@.*)");

        internal ClusterConfiguration Configuration { get; } = new ClusterConfiguration();

        /// <summary>
        /// Each controller is created in its own try block, so a failure on one service does not
        /// stop the others from being bound; failures are only logged.
        /// </summary>
        internal MongoDbService(Session session, string prouDirectory)
        {
            _session = session;

            try
            {
                _service = new ServiceController(SERVICE_NAME);

            }
            catch (Exception ex)
            {
                _session.Log($"Error trying to retrieve the MongoDB service. Message: {ex.Message}");
            }

            try
            {
                _prouService = new ServiceController(PROU_SERVICE_NAME);
                if (string.IsNullOrEmpty(prouDirectory))
                {
                    _session.Log("Get prouDirectory value from service info");
                    // Group 1 captures everything before the host executable file name, after an
                    // optional opening quote. For a quoted path such as "C:\App\<that exe>" it
                    // yields C:\App\ with the trailing backslash. If the path does not match,
                    // _prouDirectory stays null.
                    var rx = new Regex("\"{0,1}(.*)(ProfileUnity.Host.exe)\"{0,1}", RegexOptions.IgnoreCase);
                    var match = rx.Match(Utility.GetExecutablePath(_prouService, session));

                    if (match.Success)
                    {
                        _prouDirectory = match.Groups[1].Value;
                        // The same directory is published to
                        // EnvironmentUtility.ExecutableFullPathOverride in both branches.
                        EnvironmentUtility.ExecutableFullPathOverride = _prouDirectory;
                    }
                }
                else
                {
                    _prouDirectory = prouDirectory;
                    EnvironmentUtility.ExecutableFullPathOverride = prouDirectory;
                }
                _session.Log("ProfileUnity path to use: " + _prouDirectory);
            }
            catch (Exception ex)
            {
                // Nulling the field makes DoesProuServiceExist report false. StartProU and
                // StopProU dereference it, so callers that reach them need the ProU service to
                // have been bound.
                _prouService = null;
                _session.Log($"Error trying to retrieve the ProfileUnity service. Message: {ex.Message}");
            }

            try
            {
                _flexDiskService = new ServiceController(FLEXDISK_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log($"Error trying to retrieve the Flexdisk service. Message: {ex.Message}");
            } 
            
            try
            {
                _prouLicenseService = new ServiceController(PROU_LICENSE_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log($"Error trying to retrieve the ProfileUnity License service. Message: {ex.Message}");
            }
        }

        #region Dispose functions
        /// <summary>
        /// Releases only managed resources, and disposedValue turns any second call into a no-op.
        /// Dispose() always passes true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _prouLicenseService?.Dispose();
                    _flexDiskService?.Dispose();
                    _prouService?.Dispose();
                    _service?.Dispose();
                    _kernel?.Dispose();
                    _log = null;
                    _session = null;
                    _webServiceManager = null;
                    _certManager = null;
                    _mongoConnectionStringBuilder = null;
                    _kernel = null;
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        /// <summary>
        /// Shared connection string read by MongoConnectionParams. It is loaded from the settings
        /// file (GetHasClusterNodes, Upgrade, UpdateLicenseServerFile), from legacy XML
        /// (CheckForLegacyDatabaseConnection), or built fresh (SetupConnectionString,
        /// SetupConnectionStringFirstTime). It is later persisted by UpdateDbConnectionString and
        /// SetLicenseServerFile.
        /// </summary>
        internal string ConnectionString
        {
            get; set;
        }

        /// <summary>
        /// Parsed again on every access, so a change to ConnectionString takes effect at the next
        /// read, and helpers that read it several times parse it several times.
        /// </summary>
        private IMongoConnectionStringParams MongoConnectionParams => _mongoConnectionStringBuilder.GetConnectionStringParams(ConnectionString);

        /// <summary>
        /// True when a MongoDB executable path can be resolved for the bound service; an empty or
        /// null path means no usable service registration.
        /// </summary>
        internal bool DoesServiceExist => !string.IsNullOrEmpty(Utility.GetExecutablePath(_service, _session));

        internal bool DoesProuServiceExist => _prouService != null;

        /// <summary>
        /// Reads the file version of the mongod binary the service points at. A null controller, an
        /// unresolvable path, or a missing or non-numeric FileVersion all end in null rather than
        /// an exception, because new Version throws inside the try.
        /// </summary>
        internal Version GetServiceVersion()
        {
            _session.Log("GetServiceVersion Begin");
            if (_service == null)
            {
                return null;
            }

            try
            {
                var servicePath = Utility.GetMongoPath(_service, _session);
                // The service image path is stored with quotes, which FileVersionInfo cannot open,
                // so "C:\M\bin\mongod.exe" with quotes becomes C:\M\bin\mongod.exe.
                servicePath = servicePath.Replace("\"", "");
                _session.Log("GetServiceVersion Service path: " + servicePath);
                var version = FileVersionInfo.GetVersionInfo(servicePath).FileVersion;
                _session.Log("GetServiceVersion Service version found: " + version);
                return new Version(version);
            }
            catch (Exception e)
            {
                _session.Log($"GetServiceVersion failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Uses a local controller that shadows the field and resolves the configured config path
        /// from the service. Answers true only if that path is non-empty and the file exists.
        /// </summary>
        internal bool IsDbConfigured()
        {
            ServiceController _service = null;
            string configPath;

            try
            {
                _service = new ServiceController(SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log($"Error trying to retrieve the MongoDB service. Message: {ex.Message}");
            }
            configPath = Utility.GetConfigurationPath(_service, _session);
            _session.Log("IsDbConfigured-> configpath = " + configPath);

            if (Utility.IsEmpty(configPath) || !File.Exists(configPath))
                return false;

            return true;
        }

        /// <summary>
        /// Same lookup as IsDbConfigured, but returns the path instead of a flag, or null when the
        /// path is empty or the file is absent; its log line keeps the IsDbConfigured prefix.
        /// </summary>
        internal string GetDbConfigPath()
        {
            ServiceController _service = null;
            string configPath;

            try
            {
                _service = new ServiceController(SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log($"Error trying to retrieve the MongoDB service. Message: {ex.Message}");
            }
            configPath = Utility.GetConfigurationPath(_service, _session);
            _session.Log("IsDbConfigured-> configpath = " + configPath);

            if (Utility.IsEmpty(configPath) || !File.Exists(configPath))
                return null;

            return configPath;
        }

        /// <summary>
        /// Fresh installation path. ProU is stopped first so nothing holds database connections
        /// while MongoDB is reinstalled. It is started again only after the license server file
        /// holds the new connection string.
        /// </summary>
        internal void NewSetup(string mongoDirectory, string user, string pwd)
        {
            StopProU();

            // The kernel, logger, certificate manager and connection string builder must all exist
            // before MongoDbInitialSetup, which pulls the compression manager from _kernel and
            // relies on _mongoConnectionStringBuilder through MongoConnectionParams.
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _log = _kernel.Get<ILogManager>() as InstallerSessionLogManager;
            _log.Session = _session;

            _certManager = _kernel.Get<ICertificateManager>();
            _session.Log($"NewSetup-> Is CertManager Null {_certManager == null}");

            _session.Log("NewSetup-> Removing any old LW Certificates");
            _certManager.RemoveAllBrisaTecCertificates(false);

            _session.Log("NewSetup-> Ensuring certificate installed");
            _webServiceManager = _kernel.Get<IWebServiceManager>();
            _certManager.EnsureCertificateInstalled(true);

            _session.Log("NewSetup-> Ensuring Mongo certificate installed");
            // The new thumbprint is copied from the My store to Root and passed on as certHash, so
            // ReCreateConfiguration writes it into mongod.cfg directly instead of searching for
            // the current certificate.
            var thumbprint = _certManager.CreateAndAddNewCertificateForMongo();
            _certManager.CopyCertificate(thumbprint, "My", "Root");

            // connection string builder
            _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();

            MongoDbInitialSetup(mongoDirectory, false, user, pwd, thumbprint);

            // Runs after MongoDbInitialSetup because SetLicenseServerFile stores ConnectionString,
            // which only then holds the newly created credentials.
            SetLicenseServerFile();

            StartProU();
        }

        /// <summary>
        /// Rebuilds the kernel, reloads ConnectionString from the stored settings and counts the
        /// servers in it. A string listing hosts a, b and c has three servers and returns true; a
        /// single host returns false. If kernel setup throws, the error is only logged and the
        /// check runs on whatever ConnectionString and builder were set before.
        /// </summary>
        internal bool GetHasClusterNodes()
        {
            try
            {
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                var prouDbMgr = _kernel.Get<IProuDatabaseManager>();
                ConnectionString = prouDbMgr.Settings.GetConnectionString();
                (_kernel.Get<ILogManager>() as InstallerSessionLogManager).Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            }
            catch (Exception ex)
            {
                _session.Log(@"Error setting up dependency injection - 1. Message: " + ex.Message);
            }
            return MongoConnectionParams != null && MongoConnectionParams.Servers.Length > 1;
        }

        internal bool HasAvailableClusterUpdates(string mongoDirectory, out string latestVersion, out ClusterUpdateStatus status)
        {
            latestVersion = null;
            status = ClusterUpdateStatus.CannotUpgrade;
            // Outcomes, given the list from GetAvailableVersions. A standalone always gets
            // UpdatesAvailable. A cluster on 5.0.20 finds 5.0.34 and gets UpdatesAvailable. One on
            // 5.0.34 is at its major.minor entry but below 7.0.48, so it gets CannotUpgrade. One
            // on 7.0.48 gets AlreadyAtLatest. One on 4.0.x has no entry and gets CannotUpgrade.
            // Any exception also yields CannotUpgrade, with latestVersion "Unknown".
            try
            {
                // First check if this is actually a cluster
                if (!GetHasClusterNodes())
                {
                    _session.Log("HasAvailableClusterUpdates-> Not a cluster, updates are always available for standalone");
                    // Standalone installations can always upgrade
                    latestVersion = "N/A (standalone)";
                    status = ClusterUpdateStatus.UpdatesAvailable;
                    return true;
                }

                // Cluster detected, check if updates are available
                Version currentMongoVersion = GetMongoDbVersion(mongoDirectory);
                _session.Log($"HasAvailableClusterUpdates-> Cluster detected. Current version: {currentMongoVersion}");

                // Get only versions with the same MAJOR.MINOR as the currently running version for cluster upgrades
                Version latestAvailableForMajorMinor = GetLatestVersionForMajorMinor(currentMongoVersion);

                // Null when no embedded entry shares the major.minor of the running version, for
                // instance 4.0 or 3.6.
                if (latestAvailableForMajorMinor == null)
                {
                    _session.Log($"HasAvailableClusterUpdates-> No installer available for major.minor {currentMongoVersion.Major}.{currentMongoVersion.Minor}");
                    latestVersion = currentMongoVersion.ToString();
                    status = ClusterUpdateStatus.CannotUpgrade; // Cannot find a suitable version to upgrade to
                    return false;
                }

                // Entries without a build number compare below any x.y.z of the same major.minor,
                // because Version treats a missing build as -1. A cluster on 4.2.12 gets 4.2 here,
                // is not below it, and ends in the cross-version branch below.
                latestVersion = latestAvailableForMajorMinor.ToString();

                // Check if there's an update available within the same MAJOR.MINOR version
                if (currentMongoVersion < latestAvailableForMajorMinor)
                {
                    status = ClusterUpdateStatus.UpdatesAvailable;
                    _session.Log($"HasAvailableClusterUpdates-> Latest version for {currentMongoVersion.Major}.{currentMongoVersion.Minor}: {latestAvailableForMajorMinor}, Updates available");
                    return true;
                }

                //Special case, if at latest major.minor but there is an absolute latest version in a different major.minor
                Version absoluteLatestVersion = GetAbsoluteLatestVersion();
                // Reached when the running version already equals or exceeds its major.minor
                // entry. Only a newer entry in another major.minor turns that into CannotUpgrade;
                // otherwise the result is AlreadyAtLatest.
                if (absoluteLatestVersion != null && currentMongoVersion < absoluteLatestVersion)
                {
                    //You are at the latest available for your major.minor but there are newer versions in a different major.minor - cannot upgrade in clusters
                    status = ClusterUpdateStatus.CannotUpgrade;
                    _session.Log($"HasAvailableClusterUpdates-> At latest for {currentMongoVersion.Major}.{currentMongoVersion.Minor} ({latestAvailableForMajorMinor}), but newer major.minor available ({absoluteLatestVersion}). Cannot upgrade in cluster.");
                    return false;
                }

                status = ClusterUpdateStatus.AlreadyAtLatest;
                _session.Log($"HasAvailableClusterUpdates-> Already at absolute latest version {latestAvailableForMajorMinor}");
                return false;

            }
            catch (Exception e)
            {
                _session.Log($"HasAvailableClusterUpdates-> Error: {e.Message}");
                latestVersion = "Unknown";
                status = ClusterUpdateStatus.CannotUpgrade;
                return false;
            }
        }

        /// <summary>
        /// Takes the first list entry with matching major and minor. Each major.minor appears once,
        /// so list order does not matter here.
        /// </summary>
        private Version GetLatestVersionForMajorMinor(Version currentVersion)
        {
            return GetAvailableVersions()
                .FirstOrDefault(v => v.Major == currentVersion.Major && v.Minor == currentVersion.Minor);
        }

        /// <summary>
        /// With the current list this yields 7.0 with build MONGO_7_0_BuildVersion.
        /// </summary>
        private Version GetAbsoluteLatestVersion()
        {
            return GetAvailableVersions().OrderByDescending(v => v).FirstOrDefault();
        }

        // Mongo versions 4.2 and later are embedded here
        private List<Version> GetAvailableVersions()
        {
            // The versions the installer carries archives for, in ascending order.
            // HasAvailableClusterUpdates bases its verdict on this list, and it has to agree with
            // the step sequence in Upgrade.
            return new List<Version>
            {
                new Version(4,2),
                new Version(4,4),
                new Version(5,0,MONGO_5_0_BuildVersion),
                new Version(6,0),
                new Version(7,0,MONGO_7_0_BuildVersion)
            };
        }

        /// <summary>
        /// Rewrites a bindIpAll line in the installed mongod.cfg into an explicit bindIp list, only
        /// when the service binary is 4.2 or newer. Returns true only when such a line was found
        /// and the file rewritten; a config without bindIpAll is left untouched and returns false.
        /// </summary>
        internal bool UpdateConfigIpSettings(bool includeIpv6 = false)
        {
            bool result = false;
            var installationDir = GetInstallDir();
            Version serviceVersion = GetServiceVersion();
            if (serviceVersion != null && serviceVersion >= new Version("4.2"))
            {
                _session.Log("UpdateConfigIpSettings-> checking if mongo config needs an update...");
                string configFilePath = Path.Combine(installationDir, CFG_FILE_NAME);
                string replacementBindLine = "bindIp: " + (includeIpv6 ? "::," : "") + "0.0.0.0";
                List<string> lines = new List<string>(File.ReadAllLines(configFilePath));
                // Case-insensitive search; only the first line containing bindIpAll is replaced.
                int indexToReplace = lines.FindIndex(line => line.Contains("bindIpAll", StringComparison.InvariantCultureIgnoreCase));
                if (indexToReplace != -1)
                {
                    // The prefix is everything before the first lowercase 'b', which keeps the
                    // YAML indentation. "    bindIpAll: true" gives a four-space prefix, so the
                    // new line and the inserted "ipv6: true" sit at the same nesting level.
                    string prefix = lines[indexToReplace].Substring(0, lines[indexToReplace].IndexOf('b'));
                    _session.Log("UpdateConfigIpSettings-> detected BindIpAll setting - resetting to BindIp");
                    lines[indexToReplace] = prefix + replacementBindLine;
                    if (includeIpv6)
                    {
                        _session.Log("UpdateConfigIpSettings-> adding ipv6 setting");
                        // Insert the ipv6 property after the bindIp setting
                        lines.Insert(indexToReplace + 1, prefix + "ipv6: true");
                    }
                    File.WriteAllLines(configFilePath, lines);
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Swaps the hex thumbprint in every certificateSelector line of mongod.cfg, keeping the
        /// "certificateSelector: thumbprint=" text captured in group 1. Returns false without
        /// writing when the file is missing, when the new value is not exactly 40 hex characters,
        /// or when no selector line exists.
        /// </summary>
        internal bool UpdateMongoThumbprintForMongoConfigFile(string mongoDirectory, string newThumbprint)
        {
            string configFilePath = Path.Combine(mongoDirectory, CFG_FILE_NAME);
            if (!File.Exists(configFilePath))
            {
                _session.Log($"Mongo Thumbprint update failed: Configuration file not found: {configFilePath}");
                return false;
            }

            // Validate that the new thumbprint is a valid hex string (40 chars for SHA1)
            if (!Regex.IsMatch(newThumbprint, "^[A-Fa-f0-9]{40}$"))
            {
                _session.Log("Mongo Thumbprint update failed: Invalid thumbprint format. Expected 40 hex characters.");
                return false;
            }

            string configContent = File.ReadAllText(configFilePath);
            // Matches hex of any length after "thumbprint=", so an old value of any length is
            // replaced; the new one has already been checked to be 40 characters.
            string pattern = @"(certificateSelector:\s*thumbprint=)[A-Fa-f0-9]+";

            // Check if the certificateSelector line exists
            if (!Regex.IsMatch(configContent, pattern))
            {
                _session.Log("Mongo Thumbprint update failed: certificateSelector thumbprint line not found in config file.");
                return false;
            }

            // The evaluator inserts newThumbprint literally, so a value starting with a digit is
            // never read as part of a "$1" group reference, as a plain replacement string could
            // be.
            string updatedContent = Regex.Replace(configContent, pattern,
                m => m.Groups[1].Value + newThumbprint);
            
            File.WriteAllText(configFilePath, updatedContent);
            _session.Log($"Mongo Thumbprint updated content: {updatedContent}");
            return true;
        }

        /// <summary>
        /// Restarts the MongoDB service.
        /// </summary>
        internal void Restart()
        {
            _session.Log("MongoRestart-> Restarting MongoDB service...");
            // Stop Service
            try
            {
                // Reading Status on a service that is not registered throws
                // InvalidOperationException. Catching it lets Start still be attempted, and Start
                // then needs the service to exist.
                if (_service.Status != ServiceControllerStatus.Stopped)
                {
                    Stop();
                }
            }
            catch (InvalidOperationException)
            {
                _session.Log("MongoRestart-> No MongoDB service exists.");
            }

            _session.Log("MongoRestart-> Starting MongoDB service...");
            Start();
        }

        internal void Upgrade(string mongoDirectory)
        {
            // The progress bar is reset to 20 ticks. Upgrade adds 1, then 2+2+2+3, plus 3+3 when
            // the 6.0 and 7.0 steps run.
            Utility.StatusMessage(_session, "Upgrading MongoDB... Please Wait");
            Utility.ResetProgressBar(_session, 20);
            Utility.IncrementProgressBar(_session, 1);

            IProuDatabaseManager prouDbMgr = null;
            IFlexDiskDatabaseManager flexDiskDatabaseManager = null;
            try
            {
                // Loads the stored connection string through a fresh kernel. A DI failure is only
                // logged, and the credential check just below then decides whether the legacy
                // settings file must supply the string.
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                prouDbMgr = _kernel.Get<IProuDatabaseManager>();
                flexDiskDatabaseManager = _kernel.Get<IFlexDiskDatabaseManager>();
                ConnectionString = prouDbMgr.Settings.GetConnectionString();
                (_kernel.Get<ILogManager>() as InstallerSessionLogManager).Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            }
            catch (Exception ex)
            {
                _session.Log(@"Error setting up dependency injection - 1. Message: " + ex.Message);
            }

            // A missing or credential-less connection string falls back to the legacy XML
            // settings, and if that file is absent the upgrade stops with an exception. Otherwise
            // a second kernel, built with InstallerOnlySetup(false), receives the recovered string
            // through SetConnectionString before the builder is fetched again.
            if (MongoConnectionParams == null ||
                (string.IsNullOrEmpty(MongoConnectionParams.Username)
                && string.IsNullOrEmpty(MongoConnectionParams.Password)))
            {
                if (!CheckForLegacyDatabaseConnection())
                {
                    throw new Exception("Unable to resolve database connection string.");
                }
                // The first kernel is disposed before being replaced, so its services are
                // released.
                _kernel?.Dispose();
                _kernel = new StandardKernel(new InstallerOnlySetup(false));
                prouDbMgr = _kernel.Get<IProuDatabaseManager>();
                flexDiskDatabaseManager = _kernel.Get<IFlexDiskDatabaseManager>();
                prouDbMgr.Settings.SetConnectionString(ConnectionString);
                (_kernel.Get<ILogManager>() as InstallerSessionLogManager).Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            }

            // _cfgFile must point into mongoDirectory before GetMongoDbVersion below, which uses
            // its parent folder when no directory is passed.
            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);
            _certManager = _kernel.Get<ICertificateManager>();
            
            //tmp local variables only while we perform the upgrades
            Version currentMongoVersion = GetMongoDbVersion();
            _session.Log($"Current Mongo version: {currentMongoVersion}");
            // Anything below 4.0 ends the upgrade here with an exception and a status message,
            // before any service is stopped.
            if (currentMongoVersion < new Version(4, 0))
            {
                // we only support upgrades starting with mongo 4.0+
                
                Utility.StatusMessage(_session, $"The minimum version of MongoDB supported for upgrade is 4.0; MongoDB Upgrade Setup will exit.");
                var error = $"Minimum MongoDB version of 4.0 missing (MongoDB current version: {currentMongoVersion}).";
                _session.Log(error);
                throw new Exception(error);
            }

            //we  need to stop ProU so the connection to Mongo wont cause problems with the upgrade
            StopProU();

            // The value under "zip" is handed to SevenZipCompressor.SetLibraryPath, and must be
            // set before any DecompressAllFiles call in the step helpers.
            string zipFile = _session.CustomActionData["zip"];
            var compressionManager = _kernel.Get<ICompressionManager>();
            SevenZip.SevenZipCompressor.SetLibraryPath(zipFile);

            // Need to make sure we have mongod.cfg
            if (GetConfigFile(mongoDirectory) == null)
            {
                // GetConfigFile returns null for a missing or unparsable mongod.cfg, so either
                // case regenerates it with authorization on, no replication, TLS set from the
                // connection string, and the currently selected Mongo certificate.
                ReCreateConfiguration(mongoDirectory, true, false, MongoConnectionParams.UseSsl, null);
            }

            // Returns true without a query for 4.2 and newer. Older installations are converted by
            // a backup, an emptied data folder and a restore.
            if (!IsWiredTigerStorageSystem())
            {
                UpgradeToWiredTiger(prouDbMgr, flexDiskDatabaseManager, mongoDirectory);
            }

            // Check cluster before upgrading
            bool hasClusterNodes = GetHasClusterNodes();
            // GetHasClusterNodes builds another kernel and reloads ConnectionString, replacing
            // what was set above. Only AlreadyAtLatest ends the upgrade here. CannotUpgrade
            // continues, and every step outside the running major.minor is then skipped inside
            // UpgradeMongoVersion.
            if (hasClusterNodes)
            {
                _session.Log("Upgrade-> Cluster detected. Only same major.minor version upgrades will be allowed.");
                HasAvailableClusterUpdates(mongoDirectory, out var latestVersion, out var status);
                if (status == ClusterUpdateStatus.AlreadyAtLatest)
                {
                    Utility.StatusMessage(_session, $"Mongo is already at the latest allowable version {latestVersion}");
                    _session.Log($"Upgrade-> Mongo is already at the latest allowable version {latestVersion} for cluster. Exiting upgrade process.");
                    return;

                }
            }

            //now we can start upgrading mongo!
            var canUpgradeMongoPast5 = false;
            try
            {
                // The ProU host binary must be 6.8.7 or newer for the 6.0 and 7.0 steps, and any
                // failure reading its version leaves the flag false. With host 6.8.6 the chain
                // stops at 5.0, mongo.exe is preserved, and the 5.0 FCV is not set.
                canUpgradeMongoPast5 = new Version(FileVersionInfo.GetVersionInfo(Utility.GetExecutablePath(_prouService, _session).TrimStart('\"').TrimEnd('\"')).FileVersion) >= 
                                       new Version("6.8.7");
            }
            catch (Exception e)
            {
                _session.Log($"CanContinueUpgrade Error: {e.Message}");
            }
            _session.Log($"CanContinueUpgrade - {canUpgradeMongoPast5}");

            Utility.IncrementProgressBar(_session, 2);

            Version mongo42Version = new Version(4, 2);
            // Steps run in ascending order, and each is a no-op when currentMongoVersion is
            // already at or above its target. The ref argument carries the version read after each
            // step into the next. From 4.0.x a standalone runs every step; from 5.0.20 the 4.2 and
            // 4.4 steps do nothing; a cluster on 5.0.20 runs only the 5.0 step.
            UpgradeMongoVersion( compressionManager, mongoDirectory, mongo42Version, "zip42", ref currentMongoVersion, false, hasClusterNodes);
            Utility.IncrementProgressBar(_session, 2);

            Version mongo44Version = new Version(4, 4);
            UpgradeMongoVersion( compressionManager, mongoDirectory, mongo44Version, "zip44", ref currentMongoVersion, false, hasClusterNodes);
            Utility.IncrementProgressBar(_session, 2);

            Version mongo50Version = new Version(5, 0, MONGO_5_0_BuildVersion);
            // preserveMongoExe is the inverse of the gate: when the later steps are blocked, the
            // old mongo.exe is kept and the 5.0 FCV is left unchanged.
            UpgradeMongoVersion( compressionManager, mongoDirectory, mongo50Version, "zip50", ref currentMongoVersion, !canUpgradeMongoPast5, hasClusterNodes);
            Utility.IncrementProgressBar(_session, 3);

            if (canUpgradeMongoPast5)
            {
                Version mongo60Version = new Version(6, 0);
                UpgradeMongoVersion( compressionManager, mongoDirectory, mongo60Version, "zip60", ref currentMongoVersion, isCluster: hasClusterNodes);
                Utility.IncrementProgressBar(_session, 3);
                
                //Both 6.0 and 7.0 require the cert be "kosher" for client auth as server auth for the "new" (mar 2025?) 6,7 mongo build

                RecreateMongoCertificateWithClientAuthSetting(mongoDirectory);

                // The certificate refresh just above runs between the 6.0 and 7.0 steps. It throws
                // when a custom certificate lacks client authentication, which stops the upgrade
                // before 7.0 is installed.
                Version mongo70Version = new Version(7, 0, MONGO_7_0_BuildVersion);
                UpgradeMongoVersion( compressionManager, mongoDirectory, mongo70Version, "zip70", ref currentMongoVersion, isCluster: hasClusterNodes);
                Utility.IncrementProgressBar(_session, 3);

                //we must  restart the ProULicense so it can pick up any certificate changes
                try
                {
                    // Any failure while restarting the license service is only logged and does not
                    // stop the upgrade.
                    StopProULicenseService();
                    StartProULicenseService();
                }
                catch (Exception ex)
                {
                    _session.Log($"Upgrade-> There was a problem restarting the license service: {ex.Message}");
                }
                
            }

            
            // Cleanup after all version steps: debug symbol files are removed first, then the
            // installer registry entries are rewritten.
            RemovePdbFiles(mongoDirectory);

            // UpgradeRegistryEntries writes 7.0 or 5.0 display data depending on the gate, not on
            // the version actually reached.
            UpgradeRegistryEntries( canUpgradeMongoPast5);

            // install the new tools
            UpgradeAdd_MongoTools( compressionManager, mongoDirectory);
            // the mongo shell is only required for 6.x 
            if (canUpgradeMongoPast5)
            {
                // The tools archive above is installed on every upgrade; the shell archive only
                // when the 6.0 and 7.0 steps were allowed.
                UpgradeAdd_MongoShell( compressionManager, mongoDirectory);
            }
            // ProU is restarted only after binaries, registry and tools are in place.
            StartProU();
        }

        internal bool IsConfiguredMongoCert_WithClientAuthSetting(string mongoDirectory, out bool isCaCert)
        {
            // Builds its own kernel and certificate manager, then reads the certificate that
            // mongod.cfg selects. isCaCert is set when the subject lacks the installer's default
            // marker, meaning a user-supplied certificate. The return value only says whether the
            // client authentication EKU is present, for either kind of certificate.
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _log = _kernel.Get<ILogManager>() as InstallerSessionLogManager;
            _log.Session = _session;

            _certManager = _kernel.Get<ICertificateManager>();
            _session.Log($"Check for EKU in Mongo Cert-> Is CertManager Null {_certManager == null}");
            
            isCaCert = false;
            
            MongoConfigFile config = GetConfigFile(mongoDirectory);
            X509Certificate2 mongoCert = _certManager.GetMongoCurrentCertificate(config);

            if (!mongoCert.Subject.Contains("ProfileUnity-Mongo"))
            {
                isCaCert = true;
                _session.Log($"Check for EKU in Mongo Cert-> Custom certificate is configured.");
            }
            if (CertificateHasClientAuthEKU(mongoCert))
            {
                _session.Log($"Check for EKU in Mongo Cert-> The Mongo certificate contains the required extension; continue.");
                return true;
            }
            else
            {
                _session.Log($"Check for EKU in Mongo Cert-> The Mongo certificate is missing the necessary EKU setting.");
                return false;
            }
        }

        /// <summary>
        /// Scans every Enhanced Key Usage extension and returns true if any lists the OID held in
        /// ClientAuthOid. A certificate with only server authentication, or with no EKU extension
        /// at all, yields false.
        /// </summary>
        internal bool CertificateHasClientAuthEKU(X509Certificate2 cert)
        {
            const string ClientAuthOid = "1.3.6.1.5.5.7.3.2";
            
            return cert.Extensions
                .OfType<X509EnhancedKeyUsageExtension>()
                .Any(eku => eku.EnhancedKeyUsages
                    .Cast<Oid>()
                    .Any(oid => oid.Value == ClientAuthOid));
        }

        /// <summary>
        /// Ensures the certificate MongoDB uses carries client authentication. A default
        /// certificate that already has it is left alone. A default one without it is removed and
        /// recreated, copied to Root and written into mongod.cfg; MongoDB is then restarted and the
        /// license file updated. For a custom certificate, its thumbprint is first written to the
        /// license file and the default certificate in the local machine Root store is checked
        /// instead. That default certificate is replaced if it lacks the EKU, and a custom
        /// certificate without the EKU then ends in an exception.
        /// </summary>
        internal void RecreateMongoCertificateWithClientAuthSetting(string mongoDirectory)
        {
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _log = _kernel.Get<ILogManager>() as InstallerSessionLogManager;
            _log.Session = _session;

            _certManager = _kernel.Get<ICertificateManager>();
            _session.Log($"RecreateMongoCert-> Is CertManager Null {_certManager == null}");
            
            MongoConfigFile config = GetConfigFile(mongoDirectory);
            X509Certificate2 mongoCert = _certManager.GetMongoCurrentCertificate(config);

            // isDefaultCertificate and isCASigned record what was found before mongoCert is
            // switched to the default certificate below.
            bool isDefaultCertificate = true;
            bool isCASigned = false;
            if (mongoCert != null && !mongoCert.Subject.Contains("ProfileUnity-Mongo"))
            {
                //if  the mongo cert is not the default cert we created - leave it and  modify the license server file - we should try ot verify the insert was successful
                isDefaultCertificate = false;
                isCASigned = CertificateHasClientAuthEKU(mongoCert);
                string mongoCertThumbPrint = mongoCert.GetCertHashString();
                // silent true suppresses only the status message; the license service is still
                // stopped and restarted.
                UpdateMongoThumbprintForLicenseServerFile(mongoCertThumbPrint, true);
                mongoCert = _certManager.GetCertificates("localmachine", "root").FirstOrDefault(c => c.Subject.Contains("ProfileUnity-Mongo"));
                
            }
            // Null here means either no certificate was found at all or, for a custom certificate,
            // no default certificate sits in the Root store. Both cases end without change.
            if (mongoCert != null)
            {
                if (CertificateHasClientAuthEKU(mongoCert))
                {
                    _session.Log($"RecreateMongoCert-> The Mongo certificate contains the required extension; no update needed at this time.");
                    return;
                }

                string mongoCertThumbPrint = mongoCert.GetCertHashString();
                // Removal comes before creation so the store never holds both the old and the new
                // default certificate.
                _certManager.RemoveCertificate(mongoCertThumbPrint, true);

                _session.Log($"RecreateMongoCert-> Creating Mongo certificate");
                var thumbprint = _certManager.CreateAndAddNewCertificateForMongo();
                _certManager.CopyCertificate(thumbprint, "My", "Root");

                if (isDefaultCertificate)
                {
                    //Write the new  certificate into the mongo config file, restart mongo, and retrieve and update the license manager file with the  new thumb
                    UpdateMongoThumbprintForMongoConfigFile(mongoDirectory, thumbprint);
                    // Order matters: mongod.cfg gets the new thumbprint, MongoDB restarts to load
                    // it, and only then does the license server file switch to the same
                    // thumbprint.
                    Restart();
                    UpdateMongoThumbprintForLicenseServerFile(thumbprint, false);
                    _session.Log($"RecreateMongoCert-> The Mongo configuration was updated with a new certificate ({mongoCertThumbPrint}).");
                }
                else //if no default cert is found, tell the user that they need to manually create the mongo cert
                {
                    // With a custom certificate, the recreated default certificate is not written
                    // to mongod.cfg. The upgrade proceeds only if the custom certificate itself
                    // had client authentication.
                    if (!isCASigned)
                    {
                        _session.Log($"RecreateMongoCert-> The User specified certificate for MongoDb is missing Client Authentication; MongoDb requires this property as of 7.0.25; the update cannot continue.");
                        throw new Exception("The update cannot continue: please apply a valid certificate for MongoDb.");
                    }
                }
            }
        }

        /// <summary>
        /// Takes the image path text before the first "bin", case-insensitive, and strips a leading
        /// quote, so a quoted "C:\Mongo\bin\mongod.exe" gives C:\Mongo\. Returns null for an empty
        /// path; a path without "bin" makes Substring throw.
        /// </summary>
        internal string GetInstallDir()
        {
            var mongoPath = Utility.GetMongoPath(_service, _session);
            if (string.IsNullOrWhiteSpace(mongoPath))
            {
                return null;
            }

            return mongoPath.Substring(0, mongoPath.IndexOf("bin", StringComparison.OrdinalIgnoreCase)).TrimStart('"');
        }

        /// <summary>
        /// Full first-time provisioning of the service. mongod first runs without authorization so
        /// the admin user can be created. The config is then rewritten with authorization enabled,
        /// plus TLS when this is not an upgrade, and the service is restarted to load it. Tools and
        /// shell are unpacked first because later steps run mongo and mongod commands from the bin
        /// folder.
        /// </summary>
        private void MongoDbInitialSetup(string mongoDirectory, bool isUpgrade = false, string user = null, string pwd = null, string certHash = null)
        {
            _session.Log("MongoDBInitialSetup-> Start");
            string username = null;
            string password = null;
            // Only a fresh setup takes credentials from the arguments; an upgrade reuses those in
            // the current ConnectionString through SetupConnectionString.
            if (!isUpgrade)
            {
                username = user;
                password = pwd;
                // Either value empty is refused, since AddMongoDbUser needs both to create the
                // user.
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    const string error = "Username and/or Password was not found.";
                    _session.Log(error);
                    throw new Exception(error);
                }
            }

            // The 7-Zip library path must be set before the tools and shell archives are unpacked
            // just below.
            string zipFile = _session.CustomActionData["zip"];
            _session.Log("zip field for archives: " + zipFile);
            var compressionManager = _kernel.Get<ICompressionManager>();
            SevenZip.SevenZipCompressor.SetLibraryPath(zipFile);

            //Add mongo tools (one time op)
            UpgradeAdd_MongoTools(compressionManager, mongoDirectory);
            //Add mongo shell
            UpgradeAdd_MongoShell(compressionManager, mongoDirectory);

            //get path for config
            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);
            // Any existing mongod.cfg is removed so the service is never registered again against
            // stale settings.
            if (File.Exists(_cfgFile))
            {
                _session.Log("MongoDBInitialSetup-> The MongoDB mongod.cfg file already exists, deleting it.");
                File.Delete(_cfgFile);
            }
            // The connection string is built before the service starts, because AddMongoDbUser
            // reads the user name and password from it.
            if (!isUpgrade)
            {
                SetupConnectionStringFirstTime(username, password);
            }
            else
            {
                SetupConnectionString();
            }

            // Stop Service
            try
            {
                // Stop and Uninstall share one try: if the service is not registered, Status
                // throws InvalidOperationException and both are skipped.
                if (_service.Status != ServiceControllerStatus.Stopped)
                {
                    Stop();
                }

                Uninstall();
            }
            catch (InvalidOperationException)
            {
                _session.Log("MongoDBInitialSetup-> No MongoDB service exists.");
            }

            // Sets up the templated configuration for mongo
            string message = "Setting up MongoDB configuration...";
            // The first configuration written below has no security section, no replication and no
            // TLS, and binds all interfaces, so the shell can create the admin user without
            // credentials.
            _session.Log(message);
            Utility.StatusMessage(_session, message);

            //mongo 4.2 - early  stages
            ReCreateConfiguration(mongoDirectory, false, false, false, certHash);

            // Install
            message = "Installing MongoDB service...";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            // Install registers the service against _cfgFile, which ReCreateConfiguration has just
            // pointed at mongoDirectory.
            Install();

            // Start
            message = "Starting MongoDB service first time...";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            Start(); // First time

            // Add Roles
            message = "Adding MongoDB users...";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            // Needs the unauthenticated configuration written above to still be the one mongod is
            // running with.
            AddMongoDbUser();
            
            message = $"Configuring MongoDB... useSsl={!isUpgrade}";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            // Rewrites mongod.cfg with authorization enabled, adding TLS only for a fresh setup
            // and reusing the certHash from NewSetup. mongod keeps running with the old settings
            // until the stop and start below.
            ReCreateConfiguration(mongoDirectory, true, false, !isUpgrade, certHash);

            message = "Stopping MongoDB service...";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            Stop();

            
            if (!isUpgrade)
            {
                _session.Log("Updating database connection string");
                Utility.StatusMessage(_session, "Updating database connection string...");
                // Only a fresh setup persists the new connection string to the settings file and
                // pushes it to Flexdisk, and this happens while MongoDB is stopped.
                UpdateDbConnectionString();
            }

            message = "Starting MongoDB service second time...";
            _session.Log(message);
            Utility.StatusMessage(_session, message);
            // The second start loads the secured configuration.
            Start();

            Utility.IncrementProgressBar(_session, 2);
            _session.Log("MongoDBInitialSetup-> Done");
        }

        /// <summary>
        /// Re-registers the MongoDB service so it reads mongod.cfg from mongoDirectory: stop,
        /// delete the registration, install against the new _cfgFile, start. The file itself is
        /// neither created nor moved here.
        /// </summary>
        internal void MongoUpdateConfigFileLocation(string mongoDirectory)
        {
            _session.Log("MongoUpdateConfigFileLocation-> Start");
            // Stop Service
            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);

            // A missing service makes Status throw InvalidOperationException, which skips Stop and
            // Uninstall and goes on to Install.
            try
            {
                if (_service.Status != ServiceControllerStatus.Stopped)
                {
                    Stop();
                }

                Uninstall();
            }
            catch (InvalidOperationException)
            {
                _session.Log("MongoUpdateConfigFileLocation-> No MongoDB service exists.");
            }



            // Install
            string message = "Updating MongoDB service configuration...";
            _session.Log("MongoUpdateConfigFileLocation-> " + message);
            Utility.StatusMessage(_session, message);
            Install();

            message = "Starting MongoDB service...";
            _session.Log("MongoUpdateConfigFileLocation-> " + message);
            Utility.StatusMessage(_session, message);
            Start();

            Utility.IncrementProgressBar(_session, 2);
            _session.Log("MongoUpdateConfigFileLocation-> Done");
        }

        /// <summary>
        /// Returns false only when the legacy settings file is absent. When deserialization throws
        /// InvalidOperationException, the method still returns true with ConnectionString
        /// unchanged. Otherwise ConnectionString receives the decrypted value from the file.
        /// </summary>
        private bool CheckForLegacyDatabaseConnection()
        {
            string path = Path.Combine(_prouDirectory, LEGACY_HOST_SETTINGS);
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                var ser = new XmlSerializer(typeof(LegacyHostSettingsFile));
                ser.UnknownElement += HandleLegacyElements;

                // FileShare.ReadWrite lets the file be read while another process has it open for
                // writing.
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var legacySettings = (LegacyHostSettingsFile)ser.Deserialize(file);
                    ConnectionString = legacySettings.DatabaseConnectionString.Decrypt(true);
                }
            }
            catch (InvalidOperationException)
            {
                Console.WriteLine("Settings file does not need to be updated from XML at this time.");
            }
            return true;
        }

        /// <summary>
        /// Called for each XML element without a matching member. It only writes the element name
        /// to the console, and deserialization continues.
        /// </summary>
        private void HandleLegacyElements(object sender, XmlElementEventArgs e)
        {
            Console.Write("Legacy Setting Found [" + e.Element.Name + "]: ");
        }

        /// <summary>
        /// Converts an older storage engine. Every database is backed up to a time-stamped folder
        /// under _prouDirectory\backups, data\db is emptied, mongod starts on the empty folder, the
        /// admin user is recreated and each database is restored. Once the data folder is cleared,
        /// the data exists only in that backup until the restore completes.
        /// </summary>
        private string UpgradeToWiredTiger(IProuDatabaseManager prouDbManager, IFlexDiskDatabaseManager flexDiskDatabaseManager, string mongoDirectory)
        {

            Utility.StatusMessage(_session, "Upgrading MongoDB storage engine to WiredTiger, backing up db...");
            string connectionString = prouDbManager.Settings.GetConnectionString();

            var packageFileName = DateTime.UtcNow.ToFilename();
            var backupFilePath = Path.Combine(_prouDirectory, "backups\\" + packageFileName);
            _session.Log($"Performing backup of db to {backupFilePath}");
            // BackupDatabase takes the path by ref, so the restore below reads whichever folder it
            // hands back.
            prouDbManager.BackupDatabase(connectionString, ref backupFilePath);

            var dbDirectory = Path.Combine(mongoDirectory, "data\\db");
            // mongod must be stopped before its data files can be deleted.
            Stop();
            DirectoryInfo di = new DirectoryInfo(dbDirectory);

            // Only the contents are removed; the data\db folder itself stays.
            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }
            foreach (DirectoryInfo dir in di.GetDirectories())
            {
                dir.Delete(true);
            }
            if (!File.Exists(dbDirectory)) Directory.CreateDirectory(dbDirectory);

            Utility.StatusMessage(_session, "Upgrading MongoDB storage engine to WiredTiger, Restoring db...");
            Start();

            _session.Log("Adding MongoDB user...");
            // The emptied data folder has no users, so the admin user is created again before the
            // restore.
            AddMongoDbUser();

            // Restore with new storage engine
            _session.Log($"Performing restore of db from {backupFilePath}");
            // Each subfolder of the backup is treated as one database. An empty backup throws
            // DatabaseRestoreException, with the data folder already emptied.
            var dbs = System.IO.Directory.GetDirectories(backupFilePath);
            if (dbs.Length < 1)
            {
                throw new DatabaseRestoreException("Backup file does not appear to be valid.");
            }

            foreach (var db in dbs)
            {
                var dbDir = new DirectoryInfo(db);
                // Folders whose name contains "flexdisk" go to the Flexdisk manager with the flag
                // true; all others go to the ProU manager with false.
                if (dbDir.Name.Contains("flexdisk"))
                {
                    flexDiskDatabaseManager.RestoreDatabase(connectionString, dbDir.FullName, true);
                }
                else
                {
                    prouDbManager.RestoreDatabase(ConnectionString, dbDir.FullName, false);
                }
            }

            return backupFilePath;
        }

        /// <summary>
        /// Moves the installation one step, to versionToInstall. Cluster nodes skip any step
        /// outside their current major.minor, and any node skips when it is already at or above the
        /// target. A step stops mongod, unpacks the archive named by customActionDataId into bin
        /// and copies its binaries over the old ones. It then registers the service again when
        /// needed, starts mongod and raises the feature compatibility version. currentMongoVersion
        /// is updated through ref to what mongod reports afterwards.
        /// </summary>
        private void UpgradeMongoVersion(ICompressionManager compressionManager, string mongoDirectory, Version versionToInstall, string customActionDataId, ref Version currentMongoVersion, bool preserveMongoExe = false , bool isCluster = false)
        {
            _session.Log($"UpgradeMongoVersion Current Mongo version: {currentMongoVersion}; Mongo version to install: {versionToInstall}");
            _session.Log($"UpgradeMongoVersion preserve: {preserveMongoExe}");

            // Chosen from the version before the step, and true for every version up to 7.0. For
            // example, 6.0.x gives true, while 7.0.48 compares above 7.0 and gives false.
            Boolean useLegacy = currentMongoVersion <= new Version(7, 0);
            _session.Log($"UpgradeMongoVersion UseLegacy: {useLegacy}");

            // Check cluster upgrade restrictions
            if (isCluster)
            {
                // For clusters, only allow upgrades within the same major.minor version
                if (currentMongoVersion.Major != versionToInstall.Major ||
                    currentMongoVersion.Minor != versionToInstall.Minor)
                {
                    _session.Log($"UpgradeMongoVersion-> Skipping upgrade from {currentMongoVersion} to {versionToInstall} - cluster nodes can only upgrade within the same major.minor version");
                    return;
                }
            }

            // Equal versions count as done: 5.0.34 against target 5.0.34 is skipped. 4.2.12
            // against target 4.2 is also skipped, because 4.2 without a build number compares
            // lower.
            if (currentMongoVersion < versionToInstall)
            {
                //we need to set this as the fcv setting is implicit, and must be explicitly set now
                if (currentMongoVersion.Major == 5 && versionToInstall.Major == 6)
                {
                    _session.Log($"UpgradeMongoVersion Setting feature compatibility version for 5");
                    SetFeatureCompatibilityVersion(new Version(5,0), useLegacy);
                }

                //the 4.4 step leaves the fcv at 4.2, and 5.0 needs it at 4.4 before the binaries are swapped
                if (currentMongoVersion.Major == 4 && currentMongoVersion.Minor == 4 && versionToInstall.Major == 5)
                {
                    _session.Log($"UpgradeMongoVersion Setting feature compatibility version for 4.4");
                    SetFeatureCompatibilityVersion(new Version(4,4), useLegacy);
                }

                Utility.StatusMessage(_session, $"Upgrading to MongoDB {versionToInstall}, Please wait...");
                //need to stop  the server to upgrade the bin files
                Stop();

                // The archive path comes from the custom action data under the given key, such as
                // "zip50" for the 5.0 step.
                var mongoZip = _session.CustomActionData[customActionDataId];
                _session.Log("UpgradeMongoVersion archive: " + mongoZip);
                var mongoBinDirectory = Path.Combine(mongoDirectory, "bin");
                // Extraction is expected to create bin\<archive name>\bin, and the copy below
                // reads from exactly that folder.
                compressionManager.DecompressAllFiles(mongoZip, mongoBinDirectory);
                _session.Log($"UpgradeMongoVersion Decompressed {versionToInstall} files");

                // Copy and delete the files
                //if we chose to preserve the mongo.exe, we copy that one out first, and replace it after the copy and delete operation
                var mongoExePath = Path.Combine(mongoBinDirectory, "mongo.exe");
                if (preserveMongoExe)
                {
                    // The current mongo.exe is parked as tmpmongo.exe before the copy and moved
                    // back afterwards, replacing the extracted one. File.Move requires that
                    // tmpmongo.exe does not already exist.
                    File.Move(mongoExePath, Path.Combine(mongoBinDirectory, "tmpmongo.exe"));
                }

                // For an archive at C:\x\pkg.zip, fileName is pkg and the source folder is
                // <mongoDirectory>\bin\pkg\bin.
                var fileName = Path.GetFileNameWithoutExtension(mongoZip);
                var sourcePath = Path.Combine(mongoBinDirectory, fileName, "bin");
                _session.Log("UpgradeMongoVersion moving extracted files from: " + sourcePath);
                CopyAndDeleteFiles(sourcePath, mongoBinDirectory);

                if (preserveMongoExe)
                {
                    if (File.Exists(mongoExePath))
                        File.Delete(mongoExePath);//delete  the mongo.exe we extracted
                    File.Move(Path.Combine(mongoBinDirectory, "tmpmongo.exe"), mongoExePath);//  put the original mongo.exe back
                }

                // Reads the version from the newly copied mongod. That value decides the
                // re-registration below and is handed back to Upgrade.
                currentMongoVersion = GetMongoDbVersion();
                // From 5.0.25 on, the service is deleted and registered again so its command line
                // carries tlsUseSystemCA=true. A service whose image path already contains it is
                // left alone.
                if (currentMongoVersion >= new Version("5.0.25") &&
                    !Utility.ContainsIc(Utility.GetExecutablePath(_service, _session), "tlsUseSystemCA=true"))
                {
                    _session.Log($"UpgradeMongoVersion Setting mongo service to UseSystemCA");
                    Uninstall();
                    Install();
                }

                // Rewrites the service binPath with quoted paths; failures there are only logged.
                ConfigureMongoDbServiceBinPath(mongoDirectory, currentMongoVersion);

                // Start the server with upgraded mongod binaries
                Start();

                // Set the new FCV
                //this is weird with 4.2 and 4.4, as they both set the FCV to 4.2 by default,  and therefore think there is an incompatibility between the running version  and upgrade version
                //we should skip the step for 4.2 and 4.4
                if (currentMongoVersion.Major != 4 || currentMongoVersion.Minor != 4 ||
                    versionToInstall.Major != 4 || versionToInstall.Minor != 4)
                {
                    //if preserveMongoExe is set, we do not actually want to set the FCV
                    if (!preserveMongoExe)
                    {
                        // The FCV is raised unless the step was 4.4 to 4.4 or mongo.exe was
                        // preserved. After the 5.0 step current is 5.0.34, so "5.0" is set; after
                        // the 4.2 step from 4.0, "4.2" is set. SetFeatureCompatibilityVersion
                        // itself skips when the FCV already meets the target.
                        _session.Log($"UpgradeMongoVersion Setting feature compatibility version");
                        SetFeatureCompatibilityVersion(versionToInstall, useLegacy);
                    }
                }

                _session.Log($"UpgradeMongoVersion Upgraded MongoDB to {currentMongoVersion}");
            }
        }

        private void UpgradeRegistryEntries(bool CanUpgradePast5)
        {
            // Installer product and uninstall keys under HKEY_LOCAL_MACHINE, read in the 64-bit
            // view. Keys that do not exist are logged and skipped.
            var registryEntries = new List<string>
            {
                "SOFTWARE\\Classes\\Installer\\Products\\092B47E4888ED5141929353DC18A823E",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{4E74B290-E888-415D-9192-53D31CA828E3}",
                "SOFTWARE\\Classes\\Installer\\Products\\9E01EB59C7E96394DA45B0584A6FBA45",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{95BE10E9-9E7C-4936-AD54-0B85A4F6AB54}",
                "SOFTWARE\\Classes\\Installer\\Products\\1AB8673834EF07548A2CCF6D04ABE7C6",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{83768BA1-FE43-4570-A8C2-FCD640BA7E6C}",
                "SOFTWARE\\Classes\\Installer\\Products\\D5B139559EE68524EA2FCAED0AB4DAB6",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{55931B5D-6EE9-4258-AEF2-ACDEA04BAD6B}",
                "SOFTWARE\\Classes\\Installer\\Products\\42012E09AC346164893638D54BAAEE6B",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{90E21024-43CA-4616-9863-835DB4AAEEB6}",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B154F11F-E23D-481B-B03C-BD7FCD8AB28A}",
                "SOFTWARE\\Classes\\Installer\\Products\\F11F451BD32EB1840BC3DBF7DCA82BA8",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{7682020B-706C-4C51-9CB0-240677E0EF20}",
                "SOFTWARE\\Classes\\Installer\\Products\\B0202867C60715C4C90B4260770EFE02",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{ECB80A24-70B6-4AAC-88D3-962AF6F231B7}",
                "SOFTWARE\\Classes\\Installer\\Products\\42A08BCE6B07CAA4883D69A26F2F137B",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{E73A4E6A-B6C2-42DF-9206-F4E455980D57}",
                "SOFTWARE\\Classes\\Installer\\Products\\A6E4A37E2C6BFD2429604F4E5589D075",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{C24B63E8-463C-4A12-903C-C103B371F841}",
                "SOFTWARE\\Classes\\Installer\\Products\\8E36B42CC36421A409C31C303B178F14",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{98E88535-A7E4-4C12-8C9C-95A98B0A954E}",
                "SOFTWARE\\Classes\\Installer\\Products\\53588E894E7A21C4C8C9599AB8A059E4",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{9F52D35F-A8EE-41B4-A434-D93792E6F8AA}",
                "SOFTWARE\\Classes\\Installer\\Products\\F53D25F9EE8A4B144A439D73296E8FAA",
                "SOFTWARE\\Classes\\Installer\\Products\\A900B928CA4C9F94C9127643DBA84AA9",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{829B009A-C4AC-49F9-9C21-6734BD8AA49A}",
                "SOFTWARE\\Classes\\Installer\\Products\\AA0E65728EB46884297BD48BB25CE568",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{2756E0AA-4BE8-4886-92B7-4DB82BC55E86}",
                "SOFTWARE\\Classes\\Installer\\Products\\B5D6C0540BDD15246977284B6801662D",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{450C6D5B-DDB0-4251-9677-82B4861066D2}",
                "SOFTWARE\\Classes\\Installer\\Products\\0991A7455A8DE07409E3FA9E2ACB08FA",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{547A1990-D8A5-470E-903E-AFE9A2BC80AF}",
                "SOFTWARE\\Classes\\Installer\\Products\\D004C10F7D699A9439DF908B79E520DA",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F01C400D-96D7-49A9-93FD-09B8975E02AD}",
                "SOFTWARE\\Classes\\Installer\\Products\\98592FDFE5F8C2546953565F73F9E5C2",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{FDF29589-8F5E-452C-9635-65F5379F5E2C}",
                "SOFTWARE\\Classes\\Installer\\Products\\4F17500F129FCCC4788B9BD0FF852453",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{F00571F4-F921-4CCC-87B8-B90DFF584235}",
                "SOFTWARE\\Classes\\Installer\\Products\\650CC86C262D94A4C9FAF515C54C774C",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{C68CC056-D262-4A49-9CAF-5F515CC477C4}",
                "SOFTWARE\\Classes\\Installer\\Products\\1A56AB196507ABD4AA555D050C2BECD2",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{91BA65A1-7056-4DBA-AA55-D550C0B2CE2D}",
                "SOFTWARE\\Classes\\Installer\\Products\\92D8BF0366C62A2408F69A7923E5E831",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{30FB8D29-6C66-42A2-806F-A997325E8E13}",
                "SOFTWARE\\Classes\\Installer\\Products\\C357B41255D58C3479A083152216A467",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{214B753C-5D55-43C8-970A-385122614A76}",
                "SOFTWARE\\Classes\\Installer\\Products\\F0778AE38F6D7274686E1EF5E4F4EFCD",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{3EA8770F-D6F8-4727-86E6-E15F4E4FFEDC}",
                "SOFTWARE\\Classes\\Installer\\Products\\7B384DAC1BBDCB846A43668848AADBAC",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{CAD483B7-DBB1-48BC-A634-668884AABDCA}",
                "SOFTWARE\\Classes\\Installer\\Products\\8F94CE1A5F68B7A4EA042D8B2A24DACF",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{A1EC49F8-86F5-4A7B-AE40-D2B8A242ADFC}",
                "SOFTWARE\\Classes\\Installer\\Products\\86F99AB015CDEC94385ED9FD2B98C29A",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{0BA99F68-DC51-49CE-83E5-9DDFB2892CA9}",
                "SOFTWARE\\Classes\\Installer\\Products\\B3E837D3825E37B44AFBE6EC805C9A49",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{3D738E3B-E528-4B73-A4BF-6ECE08C5A994}",
                "SOFTWARE\\Classes\\Installer\\Products\\03F356FE9C7BE324F8162E4C1C71BE89",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{EF653F30-B7C9-423E-8F61-E2C4C117EB98}",
                "SOFTWARE\\Classes\\Installer\\Products\\79BBB1B3259C4654EB9627F3D50F093C",
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{3B1BBB97-C952-4564-BE69-723F5DF090C3}"
            };

            // Every key gets the same target strings. When CanUpgradePast5 is true these are
            // DisplayName "MongoDB 7.0.48 2008R2Plus SSL (64 bit)" and DisplayVersion "7.0.48";
            // otherwise the 5.0.34 equivalents.
            foreach (var entry in registryEntries)
            {
                _session.Log(Environment.NewLine + $"Checking registry key: {entry}");
                if (CanUpgradePast5)
                {
                    EditMongoLocalKeyInstallerRegistry(entry, $"MongoDB 7.0.{MONGO_7_0_BuildVersion} 2008R2Plus SSL (64 bit)", $"7.0.{MONGO_7_0_BuildVersion}");
                }
                else
                {
                    EditMongoLocalKeyInstallerRegistry(entry, $"MongoDB 5.0.{MONGO_5_0_BuildVersion} 2008R2Plus SSL (64 bit)", $"5.0.{MONGO_5_0_BuildVersion}");
                }

            }
        }

        /// <summary>
        /// Unpacks the archive under "zip44tools" into bin and copies its binaries over the
        /// existing ones, using the same layout as the version steps. Used both on fresh setup and
        /// on each upgrade.
        /// </summary>
        private void UpgradeAdd_MongoTools(ICompressionManager compressionManager, string mongoDirectory)
        {
            _session.Log("Upgrading MongoDB to lastest tools");
            Utility.StatusMessage(_session, "Upgrading MongoDB Tools, Please wait...");

            var mongoZip = _session.CustomActionData["zip44tools"];
            var mongoBinDirectory = Path.Combine(mongoDirectory, "bin");
            compressionManager.DecompressAllFiles(mongoZip, mongoBinDirectory);
            var fileName = Path.GetFileNameWithoutExtension(mongoZip);
            _session.Log($"Decompressed tools ({fileName})");

            // Copy and delete the files
            var sourcePath = Path.Combine(mongoBinDirectory, fileName + "\\bin");
            CopyAndDeleteFiles(sourcePath, mongoBinDirectory);
            _session.Log($"Upgraded MongoDB to lastest tools");
        }

        private void UpgradeAdd_MongoShell(ICompressionManager compressionManager, string mongoDirectory)
        {
            _session.Log("Upgrading MongoDB shell");
            Utility.StatusMessage(_session, "Upgrading MongoDB Shell, Please wait...");

            // Same procedure as the tools, with the archive under "zipmongosh".
            var mongoZip = _session.CustomActionData["zipmongosh"];
            var mongoBinDirectory = Path.Combine(mongoDirectory, "bin");
            compressionManager.DecompressAllFiles(mongoZip, mongoBinDirectory);
            string fileName = Path.GetFileNameWithoutExtension(mongoZip);
            _session.Log($"Decompressed shell ({fileName})");

            // Copy and delete the files
            string sourcePath = Path.Combine(mongoBinDirectory, fileName + "\\bin");
            CopyAndDeleteFiles(sourcePath, mongoBinDirectory);
            _session.Log($"Upgraded MongoDB shell");
        }

        /// <summary>
        /// Opens the key writable in the 64-bit registry view. Values change only when the existing
        /// DisplayName, or separately ProductName, contains "mongo" in any case, so entries for
        /// other products at these paths keep their values. Returns false only when the key is
        /// missing, and true otherwise, even if nothing changed.
        /// </summary>
        private bool EditMongoLocalKeyInstallerRegistry(string subKeyName, string newDisplayName, string newDisplayVersion)
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (RegistryKey subKey = key.OpenSubKey(subKeyName, true))
                {
                    if (subKey == null)
                    {
                        _session.Log($"The key {key}\\{subKeyName} was null.");
                        return false;
                    }

                    object displayName = subKey.GetValue("DisplayName");
                    object displayVersion = subKey.GetValue("DisplayVersion");
                    object installDate = subKey.GetValue("InstallDate");
                    
                    if (displayName != null && displayName.ToString().ToLowerInvariant().Contains("mongo"))
                    {

                        _session.Log($"Changing MongoDB installer registry entry DisplayName from {displayName} to {newDisplayName}");
                        subKey.SetValue("DisplayName", newDisplayName, RegistryValueKind.String);
                        _session.Log($"Changing MongoDB installer registry entry DisplayVersion from {displayVersion} to {newDisplayVersion}");
                        subKey.SetValue("DisplayVersion", newDisplayVersion, RegistryValueKind.String);
                        // InstallDate is written as eight digits in year, month, day order, using
                        // local time.
                        string currentDate = DateTime.Now.ToString("yyyyMMdd");
                        _session.Log($"Changing MongoDb installer registry entry InstallDate from {installDate} to {currentDate}");
                        subKey.SetValue("InstallDate", currentDate, RegistryValueKind.String);
                    }
                    
                    var productName = subKey.GetValue("ProductName");
                    
                    if (productName != null && productName.ToString().ToLowerInvariant().Contains("mongo"))
                    {
                        _session.Log($"Changing MongoDB installer registry entry ProductName from {productName} to {newDisplayName}");
                        subKey.SetValue("ProductName", newDisplayName, RegistryValueKind.String);
                    }

                    return true;
                }
            }
        }

        /// <summary>
        /// Diagnostic that logs the thumbprint of the certificate mongod.cfg selects, or an empty
        /// value when none is found. Errors are logged and rethrown.
        /// </summary>
        public void TestThumb(string mongoDirectory)
        {
            try
            {
                // Sets _cfgFile as a side effect, as GetConfigFile below also does.
                _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);

                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                _session.Log("TestThumb-> Directory hint to find mongod: " + prouDirectory);

                string thumbprint = null;
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                _log = _kernel.Get<ILogManager>() as InstallerSessionLogManager;
                _log.Session = _session;

                _certManager = _kernel.Get<ICertificateManager>();
                _session.Log($"NewSetup-> Is CertManager Null {_certManager == null}");
                // The certificate is the one mongod.cfg selects.
                thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(mongoDirectory))?.Thumbprint;

                _session.Log("TestThumb-> ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
            }
            catch (Exception e)
            {
                _session.Log($"TestThumb->An error occurred attempting to retrieve the thumb. Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Asks mongod for its storage engine when the version is below 4.2; 4.2 and newer return
        /// true without a query. The shell output is parsed as JSON, and only a name of
        /// "wiredTiger" returns true. "mmapv1", a missing or empty name, or any other engine gives
        /// false. Any exception is logged and rethrown, which aborts Upgrade.
        /// </summary>
        private bool IsWiredTigerStorageSystem()
        {
             try
            {
                Version currentVersion = GetMongoDbVersion();
                if (currentVersion >= new Version(4,2))
                {
                    // Default is WiredTiger with version 4.2.
                    _session.Log("IsWiredTigerStorageSystem-> MongoVersion > 4.2; skipping check.");
                    return true;
                }
                // Depends on _cfgFile, which Upgrade sets before calling this.
                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                _session.Log("IsWiredTigerStorageSystem-> Directory hint to find mongod: " + prouDirectory);

                string thumbprint = null;
                // With TLS on, the thumbprint comes from the certificate that mongod.cfg selects;
                // without TLS, null goes to UseTls.
                if (MongoConnectionParams.UseSsl)
                {
                    thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(prouDirectory))?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
                }
                // Always true on this path, since only versions below 4.2 reach it.
                bool useLegacy = currentVersion <= new Version(7, 0);
                string results;
                using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory, useLegacy))
                {
                    results = mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Use("admin")
                        .Evaluate((useLegacy? "db.serverStatus().storageEngine" : "db.serverStatus().storageEngine --tlsAllowInvalidCertificates"))
                        .ExpectOutput()
                        .Run();
                }
                _session.Log("IsWiredTigerStorageSystem => " + results);
                
                // Output such as {"name":"wiredTiger","supportsCommittedReads":true} gives the
                // name wiredTiger and returns true.
                var obj = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(results);
                var nameLine = obj.FirstOrDefault(x => x.Key == "name");
                if (string.IsNullOrEmpty(nameLine.Value))
                {
                    return false;
                }

                if (nameLine.Value == "mmapv1")
                {
                    return false;
                }

                if (nameLine.Value == "wiredTiger")
                {
                    return true;
                }

                return false;
            }
            catch (Exception e)
            {
                _session.Log($"An error occurred attempting to retrieve WiredTiger information. Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Copies only the top-level files of sourcePath into destinationPath, overwriting existing
        /// ones, then deletes the parent of sourcePath recursively. For sourcePath
        /// &lt;bin&gt;\pkg\bin that removes &lt;bin&gt;\pkg, so sourcePath must sit one level
        /// inside a throwaway folder, never directly in the destination.
        /// </summary>
        private void CopyAndDeleteFiles(string sourcePath, string destinationPath)
        {
            // Iterate and copy all files in the source directory
            var files = Directory.GetFiles(sourcePath);
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                var destinationFilePath = Path.Combine(destinationPath, fileName);
                File.Copy(file, destinationFilePath, true);
            }

            // Delete the source directory
            Directory.Delete(Directory.GetParent(sourcePath).FullName, true);
        }

        /// <summary>
        /// Writes a fresh mongod.cfg as YAML: port 27017, IPv6 on, data\db and log\mongod.log under
        /// mongoDirectory, and optional security, replication and TLS sections. With replication
        /// the bind list is loopback plus this machine's FQDN; without it, mongod binds every IPv4
        /// and IPv6 interface.
        /// </summary>
        private void ReCreateConfiguration(string mongoDirectory, bool includeSecurity = true, bool includeReplication = true, bool useSsl = false, string certHash = null)
        {
            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);
            _session.Log("CreateConfig-> Config location: " + _cfgFile);
            // The old config is read before deletion so the current certificate can still be
            // looked up from it when no certHash is supplied.
            MongoConfigFile currentConfig = File.Exists(_cfgFile) ? GetConfigFile(mongoDirectory) : null;
            if (File.Exists(_cfgFile))
            {
                _session.Log("CreateConfig-> Config file exists: delete it.");
                File.Delete(_cfgFile);
            }

            string dbpath = Path.Combine(mongoDirectory, "data\\db");
            _session.Log("CreateConfig-> DB location: " + dbpath);
            if (!File.Exists(dbpath))
            {
                _session.Log("CreateConfig-> Creating DB location");
                Directory.CreateDirectory(dbpath);
            }

            Tls tlsConfig = null;
            // The TLS section requires TLS, refuses clients without certificates and disables TLS
            // 1.0 and 1.1. A given certHash wins; otherwise the certificate selected by the old
            // config is used. If that certificate is missing, the method throws after the old file
            // was deleted and before a new one is written.
            if (useSsl)
            {
                string thumbprint;
                if (string.IsNullOrEmpty(certHash))
                {
                    X509Certificate2 mongoCert = _certManager.GetMongoCurrentCertificate(currentConfig);
                    if (mongoCert == null) throw new Exception("Mongo Certificate NOT Found!");
                    // The stored selector has the form "thumbprint=" followed by the hex value.
                    thumbprint = "thumbprint=" + mongoCert.Thumbprint;
                }
                else
                {
                    thumbprint = "thumbprint=" + certHash;
                }

                _session.Log("CreateConfig-> ** Mongo Certificate Thumbprint: " + thumbprint);

                tlsConfig = new Tls()
                {
                    Mode = "requireTLS",
                    CertificateSelector = thumbprint,
                    AllowConnectionsWithoutCertificates = false,
                    DisabledProtocols = "TLS1_0,TLS1_1"
                };
            }

            MongoConfigFile mongoConfig = new MongoConfigFile()
            {
                Net = new Net()
                {
                    BindIp = includeReplication ? $"127.0.0.1,localhost,{EnvironmentUtility.Fqdn}" : "::,0.0.0.0",
                    Ipv6 = true,
                    Port = 27017,
                    Tls = tlsConfig
                },
                Storage = new Storage()
                {
                    DbPath = dbpath
                },
                SystemLog = new SystemLog()
                {
                    Destination = "file",
                    Path = Path.Combine(mongoDirectory, "log\\mongod.log") ?? "",
                    LogAppend = true
                }
            };

            // Authorization is enabled only when requested, so the first start in
            // MongoDbInitialSetup runs without it.
            if (includeSecurity)
            {
                mongoConfig.Security = new Security()
                {
                    Authorization = "enabled"
                };
            }

            if (includeReplication)
            {
                mongoConfig.Replication = new Replication()
                {
                    ReplSetName = REPLICA_SET_NAME
                };
            }

            SaveConfigFile(mongoConfig);
        }

        /// <summary>
        /// The camelCase convention turns DbPath into dbPath and SystemLog into systemLog, the key
        /// names mongod reads. The file at _cfgFile is overwritten.
        /// </summary>
        private void SaveConfigFile(MongoConfigFile config)
        {
            var serializer = new SerializerBuilder()
                .WithNamingConvention(new CamelCaseNamingConvention())
                .Build();

            var yaml = serializer.Serialize(config);
            File.WriteAllText(_cfgFile, yaml);
        }

        /// <summary>
        /// Parses the mongod.cfg in mongoDirectory and, as a side effect, points _cfgFile at it.
        /// Returns null instead of throwing for a missing file or invalid YAML. Unknown keys are
        /// ignored, so only the properties MongoConfigFile models are read.
        /// </summary>
        private MongoConfigFile GetConfigFile(string mongoDirectory)
        {
            MongoConfigFile config = null;
            try
            {
                _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);
                if (!File.Exists(_cfgFile))
                {
                    throw new FileNotFoundException(CFG_FILE_NAME);
                }

                StringReader sr = new StringReader(File.ReadAllText(_cfgFile));
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(new CamelCaseNamingConvention())
                    .IgnoreUnmatchedProperties()
                    .Build();

                config = deserializer.Deserialize<MongoConfigFile>(sr);
            }
            catch (Exception e)
            {
                _session.Log("Exception occurred attempting to deserialize config file as yaml, Reason: " + e.Message);
            }

            return config;
        }

        /// <summary>
        /// Runs mongod's version command from the given directory, or from the parent of _cfgFile
        /// when none is given, and extracts the first x.y or x.y.z in the output: "db version
        /// v4.4.18" gives 4.4.18. Output without a number yields null, since the TryParse result is
        /// not checked. Command failures are logged and rethrown.
        /// </summary>
        internal Version GetMongoDbVersion(string mongoDirectory = null)
        {
            try
            {
                var prouDirectory = mongoDirectory ?? Path.GetDirectoryName(_cfgFile);
                _session.Log("GetMongoDbVersion-> Directory hint to find mongod: " + prouDirectory);
                string results;
                using (var mongo = _commandFactory.CreateMongoDCommand(_session,prouDirectory))
                {
                    results = mongo.Version().ExpectOutput().Run();
                }
                _session.Log("GetMongoDbVersion => " + results);
                TryParse(results, out Version parsedVersion);
                return parsedVersion;
            }
            catch (Exception e)
            {
                _session.Log($"An error occurred attempting to retrieve the MongoDB version. Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Queries the current feature compatibility version with an admin getParameter call and
        /// returns the version string, for example "4.4" from
        /// {"featureCompatibilityVersion":{"version":"4.4"},"ok":1}. A reply whose ok is anything
        /// other than 1 throws with the raw output.
        /// </summary>
        private string GetFeatureCompatibilityVersion(string directoryToSearch, bool useLegacyMongoShell = false)
        {
            try
            {
                _session.Log($"Attempting to Get Compatibility Version");
                string results;
                string thumbprint = null;
                // Every authenticated shell call in this class uses the same credentials, TLS flag
                // and certificate lookup.
                if (MongoConnectionParams.UseSsl)
                {
                    thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(directoryToSearch))?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
                }
                using (var mongo = _commandFactory.CreateMongoCommand(_session,directoryToSearch, useLegacyMongoShell))
                {
                    // The newer shell gets --tlsAllowInvalidCertificates after the script text;
                    // the legacy shell gets nothing extra.
                    results = mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Use("admin")
                        .Evaluate("db.adminCommand({getParameter:0,featureCompatibilityVersion:''}) " + (useLegacyMongoShell ? "" : "--tlsAllowInvalidCertificates "))
                        .ExpectOutput()
                        .Run();
                }

                _session.Log("GetFeatureCompatibilityVersion output: " + results);
                var obj = results.ParseJson<dynamic>();
                if (obj.errmsg != null)
                {
                    _session.Log($"Mongo Error Response: {obj.errmsg}");
                }
                if(obj.ok == 1)
                {
                    string mongoCfv_string = obj.featureCompatibilityVersion.version.ToString();
                    _session.Log($"GetFeatureCompatibilityVersion parsed output: {mongoCfv_string}");
                    return mongoCfv_string;
                }
                throw new Exception("GetFeatureCompatibilityVersion failed, Reason: " + results);
            }
            catch (Exception e)
            {
                _session.Log($"An error occurred attempting to GetFeatureCompatibilityVersion. Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Raises the feature compatibility version to the major.minor of versionToSet, unless the
        /// current value already meets it. Success means the output contains "ok" and no "errmsg";
        /// anything else throws.
        /// </summary>
        private bool SetFeatureCompatibilityVersion(Version versionToSet, bool useLegacyMongoShell = false)
        {
            try
            {
                // Only two components are used, so 5.0.34 becomes "5.0".
                string version = versionToSet.ToString(2);
                _session.Log($"Attempting to SetFeatureCompatibilityVersion: {version}");
                string results;
                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                _session.Log("SetFeatureCompatibilityVersion-> Directory hint to find mongod: " + prouDirectory);

                var existingVersion_string = GetFeatureCompatibilityVersion(prouDirectory, useLegacyMongoShell);
                var existingVersion = new Version(existingVersion_string);
                var versionToSetTo = new Version(version);
                // Both sides are two-part versions. A current "6.0" against target "7.0" proceeds;
                // a current "5.0" against "5.0" returns true without running a command.
                if (existingVersion >= versionToSetTo)
                {
                    _session.Log($"SetFeatureCompatibilityVersion-> The current compatibility version ({existingVersion_string}) is already up to date; no need to set it.");
                    return true;
                }

                string thumbprint = null;
                if (MongoConnectionParams.UseSsl)
                {
                    thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(prouDirectory))?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
                }
                using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory, useLegacyMongoShell))
                {
                    // For 7.0 and later the command carries confirm:true, giving
                    // db.adminCommand({setFeatureCompatibilityVersion:'7.0',confirm:true}).
                    results = mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Use("admin")
                        .Evaluate("db.adminCommand({setFeatureCompatibilityVersion:'" + version + "'"
                                  + (versionToSet >= new Version(7, 0) ? ",confirm:true" : "") + "}) "
                                  + (useLegacyMongoShell ? "" : "--tlsAllowInvalidCertificates "))
                        .ExpectOutput()
                        .Run();
                }

                _session.Log("SetFeatureCompatibilityVersion output: " + results);
                if (results.Contains("ok") && !results.Contains("errmsg"))
                {
                    return true;
                }
                throw new Exception("SetFeatureCompatibilityVersion failed, Reason: " + results);
            }
            catch (Exception e)
            {
                _session.Log($"An error occurred attempting to SetFeatureCompatibilityVersion. Error: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Accepts the first major.minor with an optional patch anywhere in the text, and builds a
        /// three-part Version with patch 0 when the patch is absent. "4.2.12-rc1" gives 4.2.12 and
        /// "6.0" gives 6.0.0. Empty text or no match returns false with a null result. Because a
        /// two-part input becomes x.y.0, it compares above new Version(x,y).
        /// </summary>
        private static bool TryParse(string value, out Version result)
        {
            if (!string.IsNullOrEmpty(value))
            {
                string pattern = @"(?<major>\d+)\.(?<minor>\d+)(\.(?<patch>\d+)(-(?<preRelease>.*))?)?";
                Match m = Regex.Match(value, pattern);
                if (m.Success)
                {
                    int major = int.Parse(m.Groups["major"].Value);
                    int minor = int.Parse(m.Groups["minor"].Value);
                    int patch = m.Groups["patch"].Success ? int.Parse(m.Groups["patch"].Value) : 0;
                    string preRelease = m.Groups["preRelease"].Success ? m.Groups["preRelease"].Value : null;
                    result = new Version(major, minor, patch);
                    return true;
                }
            }

            result = null;
            return false;
        }

        private void SetupConnectionString()
        {
            // The only server is the host part of this machine's FQDN, so any other servers in the
            // old string are dropped.
            var servers = new string[] { Utility.ToUri(Utility.Fqdn).Host };

            // Credentials are carried over from the current ConnectionString. The TLS setting is
            // whatever a new MongoConnectionStringBuilder uses by default.
            var newConnectionStringParams = new MongoConnectionStringParams()
            {
                Username = MongoConnectionParams.Username,
                Password = MongoConnectionParams.Password,
                Servers = servers
            };

            var connStrBuilder = new MongoConnectionStringBuilder();
            ConnectionString = connStrBuilder.BuildConnectionString(newConnectionStringParams);
            _session.Log("SetupConnectionString:: " + Utility.MaskUri(ConnectionString, "<masked_pwd>"));
        }

        private void SetupConnectionStringFirstTime(string username, string password)
        {
            var servers = new string[] { Utility.ToUri(Utility.Fqdn).Host };

            var newConnectionStringParams = new MongoConnectionStringParams()
            {
                Username = username,
                Password = password,
                Servers = servers
            };

            var connStrBuilder = new MongoConnectionStringBuilder();
            // Unlike SetupConnectionString, the first-time string turns SSL on, matching the TLS
            // configuration MongoDbInitialSetup writes for a fresh setup.
            connStrBuilder.UseSsl = true;
            ConnectionString = connStrBuilder.BuildConnectionString(newConnectionStringParams);
            _session.Log("Created mongo connection string for first time " + Utility.MaskUri(ConnectionString, "<masked_pwd>"));
        }

        /// <summary>
        /// Reads rs.conf() and, when the replica set has more than one member, forces a
        /// reconfiguration that keeps only the member whose host contains this machine's name. A
        /// single member, or no matching member, returns without change. Every failure is logged
        /// and swallowed.
        /// </summary>
        private void EnsureOnlySingleNode()
        {
            try
            {
                // Lower-cased here and matched case-insensitively against each member host.
                var address = Utility.MachineName.ToLower();
                var nodeIndex = -1;
                var json = string.Empty;
                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                _session.Log("EnsureOnlySingleNode-> Directory hint to find mongod: " + prouDirectory);
                string thumbprint = null;
                if (MongoConnectionParams.UseSsl)
                {
                    thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(prouDirectory))?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
                }
                using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                {
                    json = Utility.ToJsonFromMongo(mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.conf())")
                        .ExpectOutput()
                        .Run());
                }

                var conf = json.ParseJson<dynamic>();
                if (conf.members.Count == 1)
                {
                    _session.Log("Only 1 member exists in configuration. This is a single node cluster.");
                    return;
                }

                // For example, members with _id 0 at host a:27017 and _id 1 at host
                // box.corp:27017, on machine BOX, give nodeIndex 1, which becomes the index in the
                // reconfiguration script.
                foreach (var member in conf.members)
                {
                    if (Utility.ContainsIc(member.host.Value as string, address))
                    {
                        nodeIndex = (int)member._id.Value;
                        break;
                    }
                }

                if (nodeIndex == -1)
                {
                    _session.Log("Could not locate node by address: {0}", address);
                    return;
                }

                using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                {
                    // The reconfiguration is forced with force:1, so it applies even when there is
                    // no primary.
                    mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Evaluate(
                            Utility.F("cfg=rs.config();cfg.members=[cfg.members[{0}]];rs.reconfig(cfg,{{force:1}});",
                                nodeIndex))
                        .ExpectOutput()
                        .Run();
                }

                // The updated configuration is read back only for logging.
                using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                {
                    json = mongo.MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                        .AuthenticationDb("admin")
                        .Evaluate("printjson(rs.conf())")
                        .ExpectOutput()
                        .Run();
                }

                _session.Log("Newest rs.conf():\r\n {0}", json);
            }
            catch (Exception e)
            {
                _session.Log(e.Message);
                _session.Log(
                    "Failed to ensure there is only one node present in configuration.  May need manual intervention.");
            }
        }

        /// <summary>
        /// Removes the files matching local.* in the data folder, taking the folder from the
        /// service when dbPath is empty. Returns quietly when no folder can be resolved or it does
        /// not exist.
        /// </summary>
        private void RemoveLocalDatabase(string dbPath, ServiceController ntService)
        {
            // Delete the database
            dbPath = (Utility.IsEmpty(dbPath) ? Utility.GetDbPath(ntService, _session) : dbPath).Trim();

            if (Utility.IsEmpty(dbPath))
            {
                return;
            }

            if (!Directory.Exists(dbPath))
            {
                return;
            }

            // Need to delete each file first since doing recursive may fail
            Utility.DeleteAll(dbPath, "local.*", _session);
            _session.Log("Local database files cleaned.");
        }

        /// <summary>
        /// Runs rs.initiate() until mongod reports ok 1 or "already initialized". Each failure
        /// waits 10 seconds, and retryCount grows in the finally block on every pass, so the fourth
        /// failed attempt throws. An error message other than "already initialized" is thrown
        /// inside the try and retried like any other failure.
        /// </summary>
        private void InitiateMongoReplSet()
        {
            var retryCount = 0;
            while (true)
            {
                try
                {
                    var prouDirectory = Path.GetDirectoryName(_cfgFile);
                    _session.Log("InitiateMongoReplSet-> Directory hint to find mongod: " + prouDirectory);
                    string thumbprint = null;
                    if (MongoConnectionParams.UseSsl)
                    {
                        thumbprint = _certManager.GetMongoCurrentCertificate(GetConfigFile(prouDirectory))?.Thumbprint;
                        _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + thumbprint);
                    }
                    string results;
                    using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                    {
                        results = mongo.MongoUsername(MongoConnectionParams.Username)
                            .MongoPassword(MongoConnectionParams.Password)
                            .UseTls(MongoConnectionParams.UseSsl, thumbprint)
                            .AuthenticationDb("admin")
                            .Evaluate("printjson(rs.initiate())")
                            .ExpectOutput()
                            .Run();
                    }

                    var obj = results.ParseJson<dynamic>();
                    if (obj.errmsg != null)
                    {
                        _session.Log("Mongo Error Response: {0}", obj.errmsg);
                        if (obj.errmsg == "already initialized")
                        {
                            break; // We good
                        }

                        throw new Exception("Failed to initiate single node.");
                    }

                    if (obj.ok == 1)
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    _session.Log("Mongo failed to initiate replica set. => " + e.Message);

                    if (retryCount > 2)
                    {
                        throw new Exception("Mongo failed to initiate replica set.");
                    }
                    //If we got here, it means we got an invalid response from mongo, so delay then retry
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    retryCount++;
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes are not doubled
        /// again. Single quotes become \' for the JavaScript string literals, and double quotes
        /// become \x22 so they cannot close the outer double-quoted script argument. O'Brien
        /// becomes O\'Brien; null stays null.
        /// </summary>
        private static string EscapeJsString(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\x22");
        }

        /// <summary>
        /// Creates the admin user named in ConnectionString with the four admin roles. An existing
        /// user of that name is dropped first, so a rerun resets the password and roles. Both shell
        /// calls run without credentials, so mongod has to accept them, as it does under the
        /// security-free configuration in MongoDbInitialSetup. Makes up to four attempts with
        /// 10-second pauses, then throws.
        /// </summary>
        private void AddMongoDbUser()
        {
            // A connection string without a user or password skips user creation entirely, leaving
            // no admin user.
            if (Utility.IsEmpty(MongoConnectionParams.Username) || Utility.IsEmpty(MongoConnectionParams.Password))
            {
                _session.Log("No user detected in connection string.  ProU will skip adding user to database.");
                return;
            }

            var user = EscapeJsString(MongoConnectionParams.Username);
            var pass = EscapeJsString(MongoConnectionParams.Password);
            var retryCount = 0;
            while (true)
            {
                try
                {
                    var prouDirectory = Path.GetDirectoryName(_cfgFile);
                    _session.Log("AddMongoDbUser-> Directory hint to find mongod: " + prouDirectory);
                    string results;

                    using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                    {
                        // getUsers acts as a probe: empty output counts as mongod not being ready
                        // and goes to the retry path.
                        results = mongo.Use("admin").Evaluate("printjson(db.getUsers())").ExpectOutput().Run();
                    }

                    if (string.IsNullOrEmpty(results) || results.Length == 0)
                    {
                        throw new Exception("Failed to read response from Mongo.");
                    }

                    using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                    {
                        // The whole script is wrapped in double quotes as one shell argument,
                        // which is why EscapeJsString turns double quotes into \x22.
                        results = mongo.Use("admin")
                            .Evaluate("\"if (db.getUser('" + user + "')) { db.dropUser('" + user + "') };" +
                                      "db.createUser({user:'" + user + "',pwd:'" + pass + "',roles:[{role:'dbAdminAnyDatabase',db:'admin'},{role:'userAdminAnyDatabase',db:'admin'},{role:'readWriteAnyDatabase',db:'admin'},{role:'clusterAdmin',db:'admin'}]});\"")
                            .ExpectOutput()
                            .Run();
                    }
                    break;
                }
                catch (Exception e)
                {
                    _session.Log("Mongo failed to create a user. => " + e.Message);

                    if (retryCount > 2)
                    {
                        throw new Exception("Mongo failed to create a user.");
                    }
                    //If we got here, it means we got an invalid response from mongo, so delay then retry
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    retryCount++;
                }
            }
        }

        /// <summary>
        /// Drops the "local" database through the shell, retrying on any failure or any reply
        /// without ok 1. The fourth failure throws, with 10-second pauses between attempts.
        /// </summary>
        private void DeleteMongoLocalDb()
        {
            var retryCount = 0;
            while (true)
            {
                try
                {
                    var prouDirectory = Path.GetDirectoryName(_cfgFile);
                    _session.Log("DeleteMongoLocalDb-> Directory hint to find mongod: " + prouDirectory);
                    string results;
                    using (var mongo = _commandFactory.CreateMongoCommand(_session,prouDirectory))
                    {
                        results = mongo.Use("local").Evaluate("printjson(db.dropDatabase())").ExpectOutput().Run();
                    }

                    var obj = results.ParseJson<dynamic>();
                    if (obj.errmsg != null)
                    {
                        _session.Log($"Mongo Error Response: {obj.errmsg}");
                    }
                    if (obj.ok == 1)
                    {
                        break;
                    }

                    throw new Exception("Failed to read response from Mongo to delete database.");
                }
                catch (Exception e)
                {
                    _session.Log("Mongo failed to delete local database. => " + e.Message);

                    if (retryCount > 2)
                    {
                        throw new Exception("Mongo failed to delete local database.");
                    }
                    //If we got here, it means we got an invalid response from mongo, so delay then retry
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                }
                finally
                {
                    retryCount++;
                }
            }
        }

        /// <summary>
        /// Persists ConnectionString and the MongoDB folder into the settings file under
        /// _prouDirectory, then hands Flexdisk a derived connection string while its service is
        /// stopped. Any exception is logged and rethrown, so a Flexdisk stop that times out aborts
        /// the setup.
        /// </summary>
        private void UpdateDbConnectionString()
        {
            try
            {
                var connString = ConnectionString;
                _session.Log("UpdateDbConnectionString-> Escaping connection string " + Utility.MaskUri(connString, "<masked_pwd>"));

                _kernel.Get<IProuSettingsFile>().Database.SetConnectionString(ConnectionString);

                if (!Directory.Exists(_prouDirectory))
                {
                    _session.Log("UpdateDbConnectionString-> Directory does not exist, creating it");
                    Directory.CreateDirectory(_prouDirectory);
                }

                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                _session.Log("UpdateDbConnectionString-> Directory hint to find mongod: " + prouDirectory);

                // DatabaseLocation is the folder holding mongod.cfg, derived from _cfgFile.
                _kernel.Get<IProuSettingsFile>().Database.DatabaseLocation = prouDirectory;

                _session.Log("UpdateDbConnectionString-> Saving to file");
                // The result of SaveToFile is only logged; a false return does not stop the
                // method.
                var savedToFileSuccessfully = _kernel.Get<IProuSettingsFile>().SaveToFile(_prouDirectory);
                _session.Log($"UpdateDbConnectionString-> Saved to file, success = {savedToFileSuccessfully}");

                // Flexdisk must be stopped before its connection string is changed, and
                // StopFlexdisk rethrows on timeout.
                StopFlexdisk();

                _session.Log("UpdateDbConnectionString-> Updating Flexdisk");

                //Not sure if this is actually neccessary, but, seemed like a safe bet
                var mongoConn = _mongoConnectionStringBuilder.GetConnectionStringParams(ConnectionString);
                // The derived string differs only in the database, flexdisk, and the
                // authentication source, admin. The original ConnectionString is not changed.
                mongoConn.DatabaseName = "flexdisk";
                mongoConn.AuthenticationSource = "admin";

                var newMongoConnectionString = _mongoConnectionStringBuilder.BuildConnectionString(mongoConn);

                // The unescaped form is what goes to Flexdisk; both forms are logged with the
                // password masked.
                var newMongoConnectionStringUnescaped = newMongoConnectionString.UnescapeUriString();
                _session.Log(
                    $"UpdateDbConnectionString-> Sending connection string to FlexDisk:" +
                    $" before {Utility.MaskUri(newMongoConnectionString, "<masked_pwd>")}" +
                    $" after {Utility.MaskUri(newMongoConnectionStringUnescaped, "<masked_pwd>")}");

                using (var flexdisk = _commandFactory.CreateFlexDiskServiceCommand(_session, _prouDirectory))
                {
                    flexdisk
                        .SetDbConnectionString(newMongoConnectionStringUnescaped)
                        .ExpectOutput(LogLevel.Debug)
                        .Run();
                }

                _session.Log("UpdateDbConnectionString-> Flexdisk updated");
                _session.Log("UpdateDbConnectionString-> starting Flexdisk service");
                // StartFlexdisk never throws, so a failed Flexdisk start does not stop the setup.
                StartFlexdisk();
            }
            catch (Exception ex)
            {
                _session.Log("UpdateDbConnectionString-> failed => " + ex.Message);
                throw;
            }
        }

        private static string EscapeConnectionString(string connectionString)
        {
            Match matchTest = _urlReplaceRegex.Match(connectionString);

            if (!matchTest.Success) return connectionString;

            string strUserName = Uri.EscapeDataString(matchTest.Groups["user"].Value);
            string strPassword = Uri.EscapeDataString(matchTest.Groups["pwd"].Value);

            return Utility.F(_urlReplaceRegex.Replace(connectionString, "$1{0}:{1}$4"), strUserName, strPassword);
        }

        private void StartFlexdisk()
        {
            // ServiceController caches Status, so Refresh is needed to see the current state; the
            // same applies to every start and stop helper here.
            _flexDiskService.Refresh();
            if (_flexDiskService.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            _session.Log("Starting the Flexdisk service...");

            try
            {
                _flexDiskService.Start();
                _flexDiskService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The Flexdisk service status is now set to {_flexDiskService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                //we don't want to throw here, since we don't want the flexservice to prevent the upgrade from working
                _session.Log("Could not start the Flexdisk service. Manual intervention may be needed. Error: " + ex.Message);
            }
            catch (Exception ex)
            {
                //we don't want to throw here, since we don't want the flexservice to prevent the upgrade from working
                _session.Log("Could not start the Flexdisk service. Manual intervention may be needed. Error: " + ex.Message);
            }
        }

        private void StopFlexdisk()
        {
            _flexDiskService.Refresh();
            // An already stopped service returns at once. Only a timeout is caught, logged and
            // rethrown; any other exception propagates unlogged.
            if (_flexDiskService.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            _session.Log("Stopping the Flexdisk service...");

            try
            {
                _flexDiskService.Stop();
                _flexDiskService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The Flexdisk service status is now set to {_flexDiskService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not stop the Flexdisk service. Manual intervention may be needed. Error: " + ex.Message);
                //if we can't make modifications to the flexdisk service, we need to stop here
                throw;
            }
        }

        /// <summary>
        /// Starts ProU and waits up to WAIT_TIMEOUT seconds. A timeout is logged and rethrown,
        /// other exceptions propagate directly, and an already running service is left as is.
        /// </summary>
        private void StartProU()
        {
            _prouService.Refresh();
            if (_prouService.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            _session.Log("Starting the ProfileUnity service...");

            try
            {
                _prouService.Start();
                _prouService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The ProfileUnity service status is now set to {_prouService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not start the ProfileUnity service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Stopping counterpart of StartProU. Needs _prouService to be bound, since the constructor
        /// may leave it null.
        /// </summary>
        private void StopProU()
        {
            _prouService.Refresh();
            if (_prouService.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            _session.Log("Stopping the ProfileUnity service...");

            try
            {
                _prouService.Stop();
                _prouService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The ProfileUnity service status is now set to {_prouService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not stop the ProfileUnity service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Stops the MongoDB service and waits for Stopped. Does nothing when the service is
        /// already stopped; a timeout is logged and rethrown.
        /// </summary>
        private void Stop()
        {
            _service.Refresh();
            if (_service.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            _session.Log("Stopping the MongoDB service...");

            try
            {
                _service.Stop();
                _service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The MongoDB service status is now set to {_service.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not stop the MongoDB service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same pattern as Stop, but after Running it waits another 5 seconds before returning.
        /// Callers such as MongoDbInitialSetup and UpgradeMongoVersion run shell commands against
        /// mongod right after it returns.
        /// </summary>
        private void Start()
        {
            _service.Refresh();
            if (_service.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            _session.Log("Starting the MongoDB service...");

            try
            {
                _service.Start();
                _service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                _session.Log($"The MongoDB service status is now set to {_service.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not start the MongoDB service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Deletes the service registration through sc. Any failure is logged and rethrown, so
        /// callers that catch only InvalidOperationException see other errors.
        /// </summary>
        private void Uninstall()
        {
            try
            {
               using (var sc = _commandFactory.CreateScCommand(_session))
               {
                   sc.Delete(SERVICE_NAME).ExpectOutput().Run();
               }
            }
            catch (Exception e)
            {
                _session.Log($"Uninstall-> MongoDB service could not be uninstalled. Message: {e.Message}");
                throw;
            }
        }

        /// <summary>
        /// Registers mongod as a service against the quoted _cfgFile path, adding
        /// tlsUseSystemCA=true for a mongod of 5.0.25 or newer. The version is read from the binary
        /// first, so the new binaries must already be in place.
        /// </summary>
        public void Install()
        {
            try
            {
                var prouDirectory = Path.GetDirectoryName(_cfgFile);
                var version = GetMongoDbVersion(prouDirectory);
                _session.Log("Install-> Directory hint to find mongod: " + prouDirectory);
                using (var mongod = _commandFactory.CreateMongoDCommand(_session, prouDirectory))
                {
                    var tlsUseSystemCA = "";
                    if (version >= new Version("5.0.25"))
                    {
                        tlsUseSystemCA = "tlsUseSystemCA=true";
                    }
                    // Quoting keeps a config path with spaces as one argument.
                    string configFilePath = $"\"{_cfgFile}\"";
                    mongod.Install(configFilePath, tlsUseSystemCA)
                        .ExpectOutput().Run();

                }
            }
            catch (Exception e)
            {
                _session.Log($"Install-> MongoDB service could not be installed. Message: {e.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Configures the MongoDB Windows service binPath and makes sure it's enclosed in quotations.
        /// </summary>
        /// <param name="mongoDirectory">The directory containing the MongoDB bin folder</param>
        /// <param name="mongoVersion">The version of MongoDB being installed</param>
        private void ConfigureMongoDbServiceBinPath(string mongoDirectory, Version mongoVersion)
        {
            try
            {
                // For mongoDirectory C:\M and version 5.0.34, binPath is \"C:\M\bin\mongod.exe\"
                // --config \"<_cfgFile>\" --setParameter tlsUseSystemCA=true --service. The quotes
                // are backslash-escaped so they survive the sc command line. Below 5.0.25 the
                // setParameter part is empty.
                var tlsUseSystemCA = mongoVersion >= new Version("5.0.25") ? " --setParameter tlsUseSystemCA=true" : "";
                var mongodPath = Path.Combine(mongoDirectory, "bin", "mongod.exe");
                var binPath = $"\\\"{mongodPath}\\\" --config \\\"{_cfgFile}\\\"{tlsUseSystemCA} --service";

                _session.Log($"ConfigureMongoDbServiceBinPath-> Updating service binPath to ensure quotes: {binPath}");

                using (var sc = _commandFactory.CreateScCommand(_session))
                {
                    sc.ConfigureBinPath(SERVICE_NAME, binPath)
                        .ExpectOutput().Run();
                }

                _session.Log("ConfigureMongoDbServiceBinPath-> Service binPath updated successfully");
            }
            catch (Exception e)
            {
                _session.Log($"ConfigureMongoDbServiceBinPath-> Failed to update service binPath. Message: {e.Message}");
                // Don't throw here, as the service might still work without quotes in some cases
            }
        }

        /// <summary>
        /// Deletes every .pdb file directly in bin, comparing the extension case-insensitively. A
        /// file that cannot be deleted is logged and the rest are still tried.
        /// </summary>
        internal void RemovePdbFiles(string mongoDirectory)
        {
            _session.Log("Removing PDB files...");
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(mongoDirectory, "bin"));
            List<FileInfo> filesToDelete = directory.GetFiles().Where(f => Utility.EqualsIc(f.Extension, ".pdb")).ToList();
            foreach (FileInfo file in filesToDelete)
            {
                try
                {
                    _session.Log("Removing file: " + file.FullName);
                    File.Delete(file.FullName);
                }
                catch (Exception ex)
                {
                    _session.Log($"Failed to remove file: {ex.Message}");
                }
            }
        }
        
        /// <summary>
        /// Loads the stored connection string through a fresh kernel and hands it to
        /// SetLicenseServerFile, which leaves an already configured file untouched.
        /// </summary>
        internal void UpdateLicenseServerFile()
        {
            _kernel = new StandardKernel(new InstallerOnlySetup(true));
            _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            var prouSettingsFile = _kernel.Get<IProuSettingsFile>();
            ConnectionString = prouSettingsFile.Database.ConnectionString;

            SetLicenseServerFile();
        }

        /// <summary>
        /// Writes the Mongo certificate thumbprint into the license server XML as
        /// MongoCertStoreThumbprint, stopping the license service around the save and starting it
        /// afterwards. An empty thumbprint returns without change, and a missing XML file throws. A
        /// failed stop is only logged, while failures in saving or starting are rethrown.
        /// </summary>
        private void UpdateMongoThumbprintForLicenseServerFile(string mongoCertThumbPrint, bool silent = false)
        {
            try
            {
                if (string.IsNullOrEmpty(mongoCertThumbPrint))
                {
                    _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> Exiting; certificate hash is missing.");
                    return;
                }

                string message = "Updating ProfileUnity License Server settings...";
                _session.Log(message);
                if (!silent)
                {
                    Utility.StatusMessage(_session, message);
                }

                var prouLicenseServiceSetupFile = Path.Combine(_prouDirectory, @"License Server\ProfileUnity.LicenseServer.exe.xml");
                _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> Checking to see if file exists. File: {prouLicenseServiceSetupFile}");
                if (!File.Exists(prouLicenseServiceSetupFile))
                {
                    _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> The license setup file {prouLicenseServiceSetupFile} was not found.");
                    throw new FileNotFoundException($"The file {prouLicenseServiceSetupFile} was not found.");
                }
                var setup = XElement.Load(prouLicenseServiceSetupFile);

                try
                {
                    StopProULicenseService();
                }
                catch (Exception ex)
                {
                    _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> There was a problem stopping the service: {ex.Message}");
                }

                _session.Log($"RecreateMongoCert-> Updating Mongo Cert with thumbprint: {mongoCertThumbPrint}");
                AddOrReplaceSettingNode(setup, "MongoCertStoreThumbprint", mongoCertThumbPrint);
                _session.Log(setup.ToString());
                setup.Save(prouLicenseServiceSetupFile);
                _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> ProfileUnity License Server settings updated.");

                StartProULicenseService();
            }
            catch (Exception ex)
            {
                _session.Log($"UpdateMongoThumbprintForLicenseServerFile-> failed => {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Fills in Port 443, the encrypted connection string and this machine's FQDN host in the
        /// license server XML, then restarts the license service. A non-blank
        /// LicenseServerContactAddress marks the file as already configured, so the settings are
        /// written only once per file. A missing file throws.
        /// </summary>
        private void SetLicenseServerFile()
        {
            try
            {
                string message = "Configuring settings for ProfileUnity License Server...";
                _session.Log(message);
                Utility.StatusMessage(_session, message);

                var prouLicenseServiceSetupFile = Path.Combine(_prouDirectory,@"License Server\ProfileUnity.LicenseServer.exe.xml");
                _session.Log($"SetLicenseServerFile-> Checking to see if file exists. File: {prouLicenseServiceSetupFile}");
                if (!File.Exists(prouLicenseServiceSetupFile))
                {
                    _session.Log($"SetLicenseServerFile-> The license setup file {prouLicenseServiceSetupFile} was not found.");
                    throw new FileNotFoundException($"The file {prouLicenseServiceSetupFile} was not found.");
                }
                var setup = XElement.Load(prouLicenseServiceSetupFile);
                
                if (SettingNodeHasValue(setup, "LicenseServerContactAddress"))
                {
                    _session.Log("SetLicenseServerFile->The License setup file has already been configured; skipping.");
                    return;
                }
              
                try
                {
                    StopProULicenseService();
                }
                catch (Exception ex)
                {
                    _session.Log($"SetLicenseServerFile-> There was a problem stopping the service: {ex.Message}");
                }

                AddOrReplaceSettingNode(setup, "Port", "443");
                // Passing true encrypts the connection string unless it already consists only of
                // Base64 characters.
                AddOrReplaceSettingNode(setup, "MongoConnStr", ConnectionString, true);
                AddOrReplaceSettingNode(setup, "LicenseServerContactAddress", Utility.ToUri(Utility.Fqdn).Host);
                _session.Log(setup.ToString());

                setup.Save(prouLicenseServiceSetupFile);
                _session.Log($"SetLicenseServerFile-> ProfileUnity License Server settings updated.");
                
                StartProULicenseService();
            }
            catch (Exception ex)
            {
                _session.Log($"SetLicenseServerFile-> failed => {ex.Message}");
                throw;
            }
        }

        private void AddOrReplaceSettingNode(XElement root, string settingName, string settingValue, bool encryptIfNeeded = false)
        {
            if (encryptIfNeeded && !string.IsNullOrWhiteSpace(settingValue))
            {
                //we only want to encrypt the value if it isn't actually encrypted - get the "Characters" used to encode and check if the value is made of up the encoding characters only.
                if (!settingValue.All(c => char.IsLetterOrDigit(c) || "+/=".Contains(c)))
                {
                    settingValue = settingValue.AesEncrypt();
                }
            }

            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "setting" && element.Attribute("name").Value == settingName)
                {
                    //we found the matching setting, now update the value
                    element.SetAttributeValue("value", settingValue);
                    return;
                }
            }

            //if we got here, the setting  wasn't found - add it
            XElement newElement = new XElement(XName.Get("setting"));
            newElement.SetAttributeValue("name", settingName);
            newElement.SetAttributeValue("value", settingValue);
            root.Add(newElement);
        }
        /// <summary>
        /// The first matching setting decides: a blank or whitespace value gives false, and so does
        /// the absence of any matching setting.
        /// </summary>
        private bool SettingNodeHasValue(XElement root, string settingName)
        {
            foreach (var element in root.Elements())
            {
                if (element.Name.LocalName == "setting" && element.Attribute("name").Value == settingName)
                {
                    //we found the matching setting, return if it has a value
                    return !string.IsNullOrWhiteSpace(element.Attribute("value").Value);
                }
            }
            return false;
        }

        /// <summary>
        /// Same start pattern as StartProU, applied to the license service; a timeout is rethrown.
        /// </summary>
        private void StartProULicenseService()
        {
            _prouLicenseService.Refresh();
            if (_prouLicenseService.Status == ServiceControllerStatus.Running)
            {
                return;
            }

            _session.Log("Starting the ProfileUnity License service...");

            try
            {
                _prouLicenseService.Start();
                _prouLicenseService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The ProfileUnity License service status is now set to {_prouLicenseService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not start the ProfileUnity License service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same stop pattern; the callers in this class wrap it and only log its failures.
        /// </summary>
        private void StopProULicenseService()
        {
            _prouLicenseService.Refresh();
            if (_prouLicenseService.Status == ServiceControllerStatus.Stopped)
            {
                return;
            }

            _session.Log("Stopping the ProfileUnity License service...");

            try
            {
                _prouLicenseService.Stop();
                _prouLicenseService.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(WAIT_TIMEOUT));
                _session.Log($"The ProfileUnity License service status is now set to {_prouLicenseService.Status}.");
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                _session.Log("Could not stop the ProfileUnity License service. Manual intervention may be needed. Error: " + ex.Message);
                throw;
            }
        }
        
        //this is not just for the installer, but it is rather easier - original location was in windowsserviceextensions.
        public string GetMongoConfigurationCertThumbprint(string configFilePath)
        {
            // Returns the whole selector text, "thumbprint=" followed by the hex value, not the
            // bare thumbprint. A non-empty net.tls selector wins over net.ssl; null comes back
            // when neither is set or the file cannot be read.
            _session.Log("GetMongoConfigurationCertThumbprint: " + configFilePath);
            MongoConfigFile mongoConfig = ReadConfigFile(configFilePath); 
            if (mongoConfig?.Net != null)
            {
                if (mongoConfig.Net.Tls != null)
                {
                    if (!string.IsNullOrEmpty(mongoConfig.Net.Tls.CertificateSelector))
                        return mongoConfig.Net.Tls.CertificateSelector;
                }
                if (mongoConfig.Net.Ssl != null)
                {
                    if (!string.IsNullOrEmpty(mongoConfig.Net.Ssl.CertificateSelector))
                        return mongoConfig.Net.Ssl.CertificateSelector;
                }
            }
            return null;
        }

        /// <summary>
        /// Same YAML parsing as GetConfigFile, but for an explicit path and without touching
        /// _cfgFile. Returns null for a missing file or a parse error.
        /// </summary>
        private MongoConfigFile ReadConfigFile(string configFilePath)
        {
            MongoConfigFile config = null;
            try
            {
                if (!File.Exists(configFilePath))
                {
                    throw new FileNotFoundException(CFG_FILE_NAME);
                }

                StringReader sr = new StringReader(File.ReadAllText(configFilePath));
                var deserializer = new DeserializerBuilder()
                    .WithNamingConvention(new CamelCaseNamingConvention())
                    .IgnoreUnmatchedProperties()
                    .Build();

                config = deserializer.Deserialize<MongoConfigFile>(sr);
            }
            catch (Exception e)
            {
                _session.Log("Exception occurred attempting to deserialize config file as yaml, Reason: " + e.Message);
            }

            return config;
        }
    }
}
