/*
 * Installs, upgrades and reconfigures a local MongoDB Windows service for an MSI custom action,
 * and writes the resulting connection string into the host application's settings, a disk service
 * and a license-server XML file. NewSetup, Upgrade, GetHasClusterNodes and UpdateLicenseServerFile
 * each build a Ninject kernel. They resolve the certificate manager and the connection-string
 * builder from it before anything reads MongoConnectionParams, which re-parses ConnectionString on
 * every access. The _cfgFile field is shared state: many methods reassign it, and its directory is
 * the hint the command factory uses to find mongod and mongo binaries. Service changes follow a
 * fixed stop, rewrite, install and start order, with Stop and Start waiting up to WAIT_TIMEOUT
 * seconds.
 */
using GARRETEC.Public;
using GARRETEC.Public.Extensions;
using Microsoft.Win32;
using Newtonsoft.Json;
using ProfileUnity.Host.Setup.Installer;
using ProfileUnity.Installer.CustomActions.Commands;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Settings;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Serialization;
using IO = System.IO;
using ProuUtility = ProfileUnity.Public.Utility.EnvironmentUtility;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Enums;
using Ninject;
using System.Net;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Installer.CustomActions
{
    internal partial class MongoDbHelper : IDisposable
    {

        /// <summary>
        /// Windows service name used for the status checks, stop and start, the sc delete in
        /// Uninstall and the Utility path lookups for the database server.
        /// </summary>
        const string MONGODB_SERVICE_NAME = "MongoDB";
        const string DATABASE_NAME = "ProfileUnityDotNet";
        /// <summary>
        /// Seconds that Stop and Start wait for the requested service status before the timeout
        /// exception is logged and rethrown.
        /// </summary>
        const int WAIT_TIMEOUT = 90;
        const string MONGODB4_2_1INSTALLER = "mongodb-win32-x86_64-2012plus-4.2.12-signed.msi";
        /// <summary>
        /// Written as the replica set name when ReCreateConfiguration runs with includeReplication
        /// true; none of the calls in this class pass true.
        /// </summary>
        public const string REPLICA_SET_NAME = "ProuDb0";
        /// <summary>
        /// File name joined to a mongo directory to form _cfgFile; also the message of the
        /// FileNotFoundException that GetConfigFile and ReadConfigFile raise and then catch.
        /// </summary>
        const string CFG_FILE_NAME = "mongod.cfg";
        const string CFG_UPGRADE_FILE_NAME = "mongod.cfg_upgrade";
        /// <summary>
        /// Host application service; NewSetup and Upgrade stop it before touching the database and
        /// start it again at the end.
        /// </summary>
        const string PROU_SERVICE_NAME = "ProfileUnity";
        /// <summary>
        /// Secondary service that UpdateDbConnectionString stops, hands the new connection string
        /// to, and restarts.
        /// </summary>
        const string FLEXDISK_SERVICE_NAME = "FlexDiskService";
        /// <summary>
        /// Legacy XML settings file in the host directory, read only when the current settings
        /// yield no usable credentials.
        /// </summary>
        const string LEGACY_HOST_SETTINGS = "ProfileUnity.Host.exe.settings";
        static readonly Regex _urlReplaceRegex = new Regex(@"(.*:/{2})((?<user>[^:]*)(:)(?<pwd>.*))(@.*)");

        /// <summary>
        /// MSI session used for logging, progress and status text, and for reading custom action
        /// data; Dispose sets it to null, so no method may be called after disposal.
        /// </summary>
        private MsiSession _session;

        /// <summary>
        /// Resolved from the kernel. MongoConnectionParams parses ConnectionString through it, so
        /// it must be set before any code reads those params, including AddMongoDbUser and the TLS
        /// lookups.
        /// </summary>
        protected IMongoConnectionStringBuilder _mongoConnectionStringBuilder;
        /// <summary>
        /// Host application install directory. It stays null when the constructor gets neither an
        /// argument nor a matching service path, and later Path.Combine calls with it then throw
        /// ArgumentNullException.
        /// </summary>
        private readonly string _prouDirectory;
        /// <summary>
        /// Ninject kernel. Each entry point that builds one assigns a new instance to this field;
        /// Dispose disposes the current one.
        /// </summary>
        private StandardKernel _kernel;
        /// <summary>
        /// Log manager from the kernel; the session is assigned to it right after resolution so its
        /// output reaches the MSI log.
        /// </summary>
        private InstallerSessionLogManager _log;
        private IWebServiceManager _webServiceManager;
        /// <summary>
        /// Resolved in NewSetup and Upgrade. ReCreateConfiguration needs it when TLS is on and no
        /// certHash is given, and so do the thumbprint lookups before shell commands.
        /// </summary>
        private ICertificateManager _certManager;
        /// <summary>
        /// Full path of mongod.cfg. ReCreateConfiguration, GetConfigFile, MongoDbInitialSetup,
        /// MongoUpdateConfigFileLocation and Upgrade reassign it, and its directory is the hint
        /// given to every mongod and mongo command.
        /// </summary>
        private string _cfgFile;

        /// <summary>
        /// Builds the mongod, mongo shell, sc and disk-service command objects; each command is
        /// disposed after a single Run.
        /// </summary>
        private readonly CommandFactory _commandFactory = new CommandFactory();

        internal ClusterConfiguration Configuration { get; } = new ClusterConfiguration();

        internal MongoDbHelper(MsiSession session, string prouDirectory)
        {
            // The session is stored before the try block so the catch below can still log through
            // it.
            _session = session;
            try
            {
                // Without an explicit directory, the directory is taken from the registered host
                // service's executable path.
                if (String.IsNullOrEmpty(prouDirectory))
                {
                    // Case-insensitive, with an optional quote on either side. For a quoted path
                    // ending in the host executable, group 1 is the directory with its trailing
                    // backslash and without the opening quote; the dots in the file name match any
                    // character.
                    Regex pathRegex = new Regex("\\\"{0,1}(.*)(ProfileUnity.Host.exe)\\\"{0,1}", RegexOptions.IgnoreCase);
                    Match match = pathRegex.Match(Utility.GetExecutablePath(PROU_SERVICE_NAME, session));
                    // When nothing matches, _prouDirectory stays null and the override is left
                    // untouched; the log line below then shows an empty path.
                    if (match.Success)
                    {
                        _prouDirectory = match.Groups[1].Value;
                        // The same directory is published to the ProuUtility override so that code
                        // outside this class resolves the same location.
                        ProuUtility.ExecutableFullPathOverride = _prouDirectory;
                    }
                }
                else
                {
                    _prouDirectory = prouDirectory;
                    ProuUtility.ExecutableFullPathOverride = prouDirectory;
                }
                _session.Log("ProfileUnity path to use: " + _prouDirectory, MsiSession.InstallMessage.INFO);
            }
            catch (Exception ex)
            {
                // Any failure is only logged, so construction never throws; methods that combine
                // paths with _prouDirectory fail later instead.
                _session.Log("Error trying to retrieve the ProfileUnity service information. Message: " + ex.Message, MsiSession.InstallMessage.INFO);
            }
        }


        /// <summary>
        /// Set on the first Dispose so that repeated calls do nothing.
        /// </summary>
        private bool disposedValue; // To detect redundant calls

        /// <summary>
        /// Only the disposing branch releases anything. The kernel is disposed and the injected
        /// references are set to null so the resolved objects are no longer held by this helper.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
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

        public void Dispose()
        {
            // Calls Dispose(true); this class declares no finalizer.
            Dispose(true);
        }


        /// <summary>
        /// Database connection string shared by the setup steps. It is set from stored settings,
        /// from the legacy file or by the SetupConnectionString methods, and it is what
        /// MongoConnectionParams parses.
        /// </summary>
        internal string ConnectionString { get; set; }

        /// <summary>
        /// Parsed anew on every read, so a change to ConnectionString takes effect at once; the
        /// read fails with a NullReferenceException while _mongoConnectionStringBuilder is unset.
        /// </summary>
        private IMongoConnectionStringParams MongoConnectionParams
        {
            get
            {
                var result = _mongoConnectionStringBuilder.GetConnectionStringParams(ConnectionString);
                return result;
            }
        }

        internal bool DoesServiceExist
        {
            get
            {
                // True when the service lookup returns any info object, whatever state the service
                // is in.
                ServiceUtils.ServiceInfo serviceInfo = ServiceUtils.GetServiceInfo(MONGODB_SERVICE_NAME, _session);
                return (serviceInfo != null);
            }
            // The setter discards any value, so the property always reflects the live lookup.
            private set { }
        }

        /// <summary>
        /// Queries the MongoDB service executable for its version
        /// </summary>
        /// <returns>The installed service version, null if it can't be retrieved</returns>
        internal Version GetServiceVersion()
        {
            // Reads the FileVersion of the registered service binary instead of running it. Quotes
            // are stripped from the path first. A missing file, a null FileVersion or an
            // unparsable string is caught and gives null.
            _session.Log("GetServiceVersion Begin", MsiSession.InstallMessage.INFO);
            try
            {
                string mongoService = Utility.GetMongoPath(MONGODB_SERVICE_NAME, _session);
                mongoService = mongoService.Replace("\"", "");
                _session.Log("GetServiceVersion Service path: " + mongoService, MsiSession.InstallMessage.INFO);
                string serviceVersion = FileVersionInfo.GetVersionInfo(mongoService).FileVersion;
                _session.Log("GetServiceVersion Service version found: " + serviceVersion, MsiSession.InstallMessage.INFO);
                // Version parsing needs two to four numeric parts; for example a FileVersion of
                // "4.2.12" parses to 4.2.12.
                Version versionInfo = new Version(serviceVersion);
                return versionInfo;
            }
            catch (Exception ex)
            {
                _session.Log("GetServiceVersion failed: " + ex.Message, MsiSession.InstallMessage.INFO);
                return null;
            }
        }



        /// <summary>
        /// True only when the service reports a configuration path that is non-empty and points to
        /// an existing file.
        /// </summary>
        internal bool IsDbConfigured()
        {
            string imageFilePath = Utility.GetConfigurationPath(MONGODB_SERVICE_NAME, _session);
            _session.Log("IsDbConfigured-> configpath = " + imageFilePath, MsiSession.InstallMessage.INFO);
            if (Utility.IsEmpty(imageFilePath) || !File.Exists(imageFilePath))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same check as IsDbConfigured, but returns the path itself, or null when the path is
        /// empty or the file is missing; it also reuses the same log label.
        /// </summary>
        internal string GetDbConfigPath()
        {
            string imageFilePath = Utility.GetConfigurationPath(MONGODB_SERVICE_NAME, _session);
            _session.Log("IsDbConfigured-> configpath = " + imageFilePath, MsiSession.InstallMessage.INFO);
            if (Utility.IsEmpty(imageFilePath) || !File.Exists(imageFilePath))
            {
                return null;
            }
            return imageFilePath;
        }

        /// <summary>
        /// Fresh install order: stop the host service, set the application id, build the kernel,
        /// replace certificates, run the database setup, write the license-server file, stop the
        /// disk service and start the host service. Any exception is logged and rethrown so the
        /// installer sees the failure.
        /// </summary>
        internal void NewSetup(string mongoDirectory, string user, string pwd)
        {
            try
            {
                // The host service is stopped before MongoDB is reinstalled underneath it and is
                // started again at the end of this method.
                Stop(PROU_SERVICE_NAME);

                string hostFile = Path.Combine(_prouDirectory, @"ProfileUnity.Host.dll");
                _session.Log("NewSetup-> hostdll 2 : " + hostFile, MsiSession.InstallMessage.INFO);
                // The GUID comes from the host assembly's metadata; it is Guid.Empty when that
                // assembly has no metadata or no GuidAttribute.
                var assemblyId = GetAssemblyId(hostFile);
                // Set before the kernel is created, so every object the kernel resolves afterwards
                // sees the same application id.
                ProuUtility.ApplicationIdOverride = assemblyId;

                /* initialize the Ninject kernel which manages all the dependency injection. */
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                // The session is assigned to the log manager right after resolution so later log
                // output goes to the MSI log.
                _log = _kernel.Get<InstallerSessionLogManager>();
                _log.Session = _session;
                _certManager = _kernel.Get<ICertificateManager>();

                _session.Log($"NewSetup-> Is CertManager Null {_certManager == null}", MsiSession.InstallMessage.INFO);
                _session.Log("NewSetup-> Removing any old GARRETEC Certificates", MsiSession.InstallMessage.INFO);
                // Old certificates are removed before new ones are installed, so the lookups that
                // follow can only find the certificates created here.
                _certManager.RemoveAllBrisaTecCertificates(false);

                _session.Log("NewSetup-> Ensuring certificate installed", MsiSession.InstallMessage.INFO);
                _certManager.EnsureCertificateInstalled(true);
                _session.Log("NewSetup-> Ensuring Mongo certificate installed", MsiSession.InstallMessage.INFO);
                // The returned thumbprint travels through MongoDbInitialSetup into
                // ReCreateConfiguration, where it becomes the certificate selector of the TLS
                // section.
                string certHash = _certManager.CreateAndAddNewCertificateForMongo();

                // Workaround until we refactor all of the apis
                _certManager.CopyCertificate(certHash, "My", "Root");

                // Must be resolved before MongoDbInitialSetup, because AddMongoDbUser and
                // UpdateDbConnectionString both use this builder.
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();

                MongoDbInitialSetup(mongoDirectory, false, user, pwd, certHash);

                // Uses the ConnectionString built during MongoDbInitialSetup, so it has to come
                // after that call.
                SetLicenseServerFile();
                _session.Log("NewSetup-> stopping Flexdisk service", MsiSession.InstallMessage.INFO);
                // UpdateDbConnectionString restarted the disk service, so this call leaves it
                // stopped when NewSetup finishes.
                Stop(FLEXDISK_SERVICE_NAME);
                Start(PROU_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log("NewSetup-> exception: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// The tools archive is always applied; the shell archive only when updateMongoSh is true.
        /// Upgrade passes canContinueUpgrade here, so the shell is added only on upgrades that go
        /// past 5.0.
        /// </summary>
        internal void UpdateMongoTools(string mongoDirectory, bool updateMongoSh = true)
        {
            _session.Log("UpdateMongoTools-> start", MsiSession.InstallMessage.INFO);
            UpgradeAdd_MongoTools(mongoDirectory);

            if (updateMongoSh)
            {
                UpgradeAdd_MongoShell(mongoDirectory);
            }
            _session.Log("UpdateMongoTools-> end", MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Reads the assembly-level GuidAttribute through System.Reflection.Metadata without
        /// loading the assembly into the process. Returns Guid.Empty when there is no metadata or
        /// no such attribute.
        /// </summary>
        private static Guid GetAssemblyId(string fileName)
        {
            using (var fs = File.OpenRead(fileName))
            using (var peReader = new PEReader(fs))
            {
                if (!peReader.HasMetadata)
                {
                    Console.WriteLine("No metadata found.");
                    return Guid.Empty;
                }

                var reader = peReader.GetMetadataReader();

                // The cast yields the handle of the module's assembly definition, whose custom
                // attributes include assembly-level attributes such as GuidAttribute.
                AssemblyDefinitionHandle assemblyDef =
                    (AssemblyDefinitionHandle)MetadataTokens.EntityHandle(0x20000001);

                // The first GuidAttribute found decides the result; later attributes are not
                // examined.
                foreach (var attrHandle in reader.GetCustomAttributes(assemblyDef))
                {
                    var attr = reader.GetCustomAttribute(attrHandle);

                    // Attribute constructor is typically a MemberReference
                    var ctor = attr.Constructor;

                    // Returns null when the constructor is a MethodDefinition or its parent is not
                    // a TypeReference, so such attributes never match below.
                    var attrTypeName = GetAttributeTypeFullName(reader, ctor);

                    // Compared by full name, "System.Runtime.InteropServices.GuidAttribute",
                    // because the metadata reader works with strings and not with loaded types.
                    if (attrTypeName == typeof(GuidAttribute).FullName)
                    {
                        // Get the value as blob
                        var valueReader = reader.GetBlobReader(attr.Value);

                        // Attribute value blob always starts with a prolog 0x0001
                        valueReader.ReadByte(); // Should be 0x01
                        valueReader.ReadByte(); // Should be 0x00

                        // Reads the length-prefixed constructor string argument. A string that is
                        // not a valid GUID makes the Guid constructor throw, and that exception
                        // reaches NewSetup.
                        string guidString = valueReader.ReadSerializedString();
                        Console.WriteLine("Assembly GUID: " + guidString);
                        return new Guid(guidString);
                    }
                }
                Console.WriteLine("No GuidAttribute found.");
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Gets the full name of a type from a custom attribute constructor (MemberReference).
        /// </summary>
        static string GetAttributeTypeFullName(MetadataReader reader, EntityHandle ctorHandle)
        {
            // Only a constructor referenced through a MemberReference can be resolved here; any
            // other handle kind returns null.
            if (ctorHandle.Kind != HandleKind.MemberReference)
                return null;

            MemberReference memberRef = reader.GetMemberReference((MemberReferenceHandle)ctorHandle);
            EntityHandle typeHandle = memberRef.Parent;

            // A constructor whose parent is a TypeDefinition or TypeSpecification also returns
            // null.
            if (typeHandle.Kind != HandleKind.TypeReference)
                return null;

            TypeReference typeRef = reader.GetTypeReference((TypeReferenceHandle)typeHandle);
            string ns = reader.GetString(typeRef.Namespace);
            string name = reader.GetString(typeRef.Name);

            // Example: namespace "System.Runtime.InteropServices" and name "GuidAttribute" give
            // "System.Runtime.InteropServices.GuidAttribute".
            return $"{ns}.{name}";
        }


        /// <summary>
        /// Builds its own kernel, loads the stored connection string and reports whether that
        /// string lists more than one server. Any failure, including kernel setup, is logged and
        /// gives false.
        /// </summary>
        internal bool GetHasClusterNodes()
        {
            try
            {
                /* initialize the Ninject kernel which manages all the dependency injection. */
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                var prouDbManager = _kernel.Get<IProuDatabaseManager>();
                ConnectionString = prouDbManager.Settings.GetConnectionString();

                var l = _kernel.Get<InstallerSessionLogManager>();
                l.Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
                // Example: a connection string with servers "a,b" parses to two servers and
                // returns true; a single host returns false. The params are parsed twice because
                // every access re-parses ConnectionString.
                return MongoConnectionParams != null && (MongoConnectionParams.Servers.Length > 1);
            }
            catch (Exception ex)
            {
                _session.Log("Error setting up dependency injection - 1. Message: " + ex.Message, MsiSession.InstallMessage.INFO);
                return false;
            }
        }

        /// <summary>
        /// Rewrites mongod.cfg only for a service binary of version 4.2 or later that still
        /// contains a bindIpAll line. Returns true only when the file was rewritten; an unknown
        /// version gives false.
        /// </summary>
        internal bool UpdateConfigIpSettings(bool includeIpv6 = false)
        {
            bool result = false;
            string installDir = GetInstallDir();
            Version serviceVersion = GetServiceVersion();
            // A null version skips the whole check; Version("4.2") compares below 4.2.12, so
            // 4.2.12 qualifies.
            if (serviceVersion != null && serviceVersion >= new Version("4.2"))
            {
                _session.Log("UpdateConfigIpSettings-> checking if mongo config needs an update...", MsiSession.InstallMessage.INFO);
                string cfgFilePath = IO.Path.Combine(installDir, CFG_FILE_NAME);
                string ipVersionString = "bindIp: " + (includeIpv6 ? "::," : "") + "0.0.0.0";
                var lines = new List<string>(IO.File.ReadAllLines(cfgFilePath));
                // Case-insensitive search; only the first matching line is replaced.
                int index = lines.FindIndex(line => line.Contains("bindIpAll", StringComparison.InvariantCultureIgnoreCase));
                if (index != -1)
                {
                    string tempLine = lines[index].Substring(0, lines[index].IndexOf("b"));
                    _session.Log("UpdateConfigIpSettings-> detected BindIpAll setting - resetting to BindIp", MsiSession.InstallMessage.INFO);
                    lines[index] = tempLine + ipVersionString;
                    if (includeIpv6)
                    {
                        _session.Log("UpdateConfigIpSettings-> adding ipv6 setting", MsiSession.InstallMessage.INFO);
                        // The ipv6 line is inserted directly below with the same indentation, so
                        // it stays in the same YAML section.
                        lines.Insert(index + 1, tempLine + "ipv6: true");
                    }
                    IO.File.WriteAllLines(cfgFilePath, lines);
                    result = true;
                }
            }
            return result;
        }

        internal void Restart()
        {
            _session.Log("MongoRestart-> Restarting MongoDB service...", MsiSession.InstallMessage.INFO);
            try
            {
                // A missing service ends the method early; any other state except Stopped is
                // stopped first.
                var status = ServiceUtils.GetServiceStatus(MONGODB_SERVICE_NAME, _session);
                if (status == ServiceUtils.ServiceStatus.NotFound)
                {
                    _session.Log("The service MongoDB was not found; won't start.", MsiSession.InstallMessage.INFO);
                    return;
                }
                if (status != ServiceUtils.ServiceStatus.Stopped)
                {
                    Stop(MONGODB_SERVICE_NAME);
                }
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException from the lookup or the stop is taken to mean there
                // is no service, and the start is still attempted; Start returns quietly for a
                // missing service.
                _session.Log("MongoRestart-> No MongoDB service exists.", MsiSession.InstallMessage.INFO);
            }
            _session.Log("MongoRestart-> Starting MongoDB service...", MsiSession.InstallMessage.INFO);
            Start(MONGODB_SERVICE_NAME);
        }

        /// <summary>
        /// Upgrade order: resolve the connection string (with a legacy fallback), check for version
        /// 4.0 or later, stop the host service, make sure a config file exists, migrate to
        /// WiredTiger if needed, then step through each bundled version. After that come PDB
        /// removal, registry entries and tools, and the host service is started again.
        /// </summary>
        internal void Upgrade(string mongoDirectory)
        {
            /* Change the label to update the steps from 1 to 20 */
            Utility.StatusMessage(_session, "Upgrading MongoDB... Please Wait");
            // Twenty steps are reserved. The increments below add 1+2+2+2+3 = 10, plus 6 more when
            // canContinueUpgrade is true, for 16.
            Utility.ResetProgressBar(_session, 20);
            Utility.IncrementProgressBar(_session, 1);

            /* Initialize variables */
            IProuDatabaseManager prouDbManager = null;
            // These managers are replaced if the legacy fallback below builds a second kernel.
            IFlexDiskDatabaseManager flexDiskDatabaseManager = null;
            Version version;
            MongoConfigFile config;
            string backupLocation = null;
            bool canContinueUpgrade;
            // Errors while building the first kernel are only logged, so the legacy fallback check
            // below still runs.
            try
            {
                _kernel = new StandardKernel(new InstallerOnlySetup(true));
                prouDbManager = _kernel.Get<IProuDatabaseManager>();
                flexDiskDatabaseManager = _kernel.Get<IFlexDiskDatabaseManager>();
                ConnectionString = prouDbManager.Settings.GetConnectionString();

                var l = _kernel.Get<InstallerSessionLogManager>();
                l.Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            }
            catch (Exception ex)
            {
                _session.Log("Error setting up dependency injection - 1. Message: " + ex.Message, MsiSession.InstallMessage.INFO);
            }
            // The fallback runs when there are no params at all or when both username and password
            // are empty.
            if (MongoConnectionParams == null || (String.IsNullOrEmpty(MongoConnectionParams.Username) && String.IsNullOrEmpty(MongoConnectionParams.Password)))
            {
                // Sets ConnectionString from the legacy file; returns false only when that file
                // does not exist, which aborts the upgrade.
                var use_legacy_connection = CheckForLegacyDatabaseConnection();
                if (!use_legacy_connection)
                {
                    throw new Exception("Unable to resolve database connection string.");
                }

                // The first kernel is replaced by one built with false, and the legacy string is
                // pushed into its settings so the managers resolved from it use those credentials.
                _kernel?.Dispose();

                /* initialize the Ninject kernel which manages all the dependency injection. */
                _kernel = new StandardKernel(new InstallerOnlySetup(false));
                prouDbManager = _kernel.Get<IProuDatabaseManager>();
                flexDiskDatabaseManager = _kernel.Get<IFlexDiskDatabaseManager>();
                prouDbManager.Settings.SetConnectionString(ConnectionString);

                var l = _kernel.Get<InstallerSessionLogManager>();
                l.Session = _session;
                _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();
            }

            // Set here because GetMongoDbVersion and the later shell commands take their directory
            // hint from _cfgFile.
            _cfgFile = IO.Path.Combine(mongoDirectory, CFG_FILE_NAME);
            _certManager = _kernel.Get<ICertificateManager>();

            /* Get current version */
            version = GetMongoDbVersion();
            // Runs mongod from the hinted directory; a version below 4.0 aborts the upgrade before
            // anything is stopped or changed.
            _session.Log($"Current Mongo version: {version}", MsiSession.InstallMessage.INFO);

            /* Upgrade prerequisites */
            if (version < new Version(4, 0))
            {
                Utility.StatusMessage(_session, "The minimum version of MongoDB supported for upgrade is 4.0; MongoDB Upgrade Setup will exit.");
                string msgv4 = $"Minimum MongoDB version of 4.0 missing (MongoDB current version: {version}).";
                _session.Log(msgv4, MsiSession.InstallMessage.INFO);
                throw new Exception(msgv4);
            }

            // The host service is stopped before the config is read or replaced and before any
            // binary changes.
            Stop(PROU_SERVICE_NAME);

            // GetConfigFile returns null for a missing file as well as for YAML that fails to
            // deserialize.
            config = GetConfigFile(mongoDirectory);
            if (config == null)
            {
                // A missing or unreadable config is replaced with a minimal one with auth but
                // without replication, so later steps have a path for `_cfgFile`.
                ReCreateConfiguration(mongoDirectory, includeSecurity: true, includeReplication: false, useSsl: MongoConnectionParams.UseSsl);
            }

            // validate & upgrade to wiredTiger storageEngine
            if (!IsWiredTigerStorageSystem())
            {
                // Runs only for servers older than 4.2, because IsWiredTigerStorageSystem returns
                // true without a query from 4.2 on.
                backupLocation = UpgradeToWiredTiger(prouDbManager, flexDiskDatabaseManager, mongoDirectory);
            }

            // True only when the host executable's FileVersion is at least 6.8.7. Any failure to
            // read it leaves false, which limits the upgrade to 5.0.31.
            canContinueUpgrade = false;
            try
            {
                string prouExecutablePath = Utility.GetExecutablePath(PROU_SERVICE_NAME, _session).TrimStart('"').TrimEnd('"');
                string sourceVersion = FileVersionInfo.GetVersionInfo(prouExecutablePath).FileVersion;
                Version sourceVer = new Version(sourceVersion);
                canContinueUpgrade = sourceVer >= new Version("6.8.7");
            }
            catch (Exception ex)
            {
                _session.Log("CanContinueUpgrade Error: " + ex.Message, MsiSession.InstallMessage.INFO);
            }
            _session.Log($"CanContinueUpgrade - {canContinueUpgrade}", MsiSession.InstallMessage.INFO);

            //We need to stage each upgrade
            Utility.IncrementProgressBar(_session, 2);
            // Each stage is skipped when the running version is already at or above its target, so
            // a repeated run resumes where the last one stopped. Example: a server at 4.4.x skips
            // the 4.2 and 4.4 stages and starts with 5.0.31.
            UpgradeMongoVersion(mongoDirectory, new Version(4, 2), "zip42");

            Utility.IncrementProgressBar(_session, 2);
            UpgradeMongoVersion(mongoDirectory, new Version(4, 4), "zip44");

            Utility.IncrementProgressBar(_session, 2);
            // When the upgrade stops at 5.0, the existing mongo.exe is kept and the feature
            // compatibility version is not changed in this stage.
            UpgradeMongoVersion(mongoDirectory, new Version(5, 0, 31), "zip50", !canContinueUpgrade);

            // Indicate completion up the progress bar
            Utility.IncrementProgressBar(_session, 3);

            // The 6.0 and 7.0.26 stages run only for hosts that passed the version check above.
            if (canContinueUpgrade)
            {
                UpgradeMongoVersion(mongoDirectory, new Version(6, 0), "zip60");
                Utility.IncrementProgressBar(_session, 3);

                UpgradeMongoVersion(mongoDirectory, new Version(7, 0, 26), "zip70");
                Utility.IncrementProgressBar(_session, 3);
            }

            // Clears .pdb files that the extracted archives left in bin.
            RemovePdbFiles(mongoDirectory);

            // Every listed key gets the display name and version of the last stage: 7.0.26 when
            // canContinueUpgrade is true, otherwise 5.0.31.
            UpgradeRegistryEntries(canContinueUpgrade);

            // The tools archive is always applied; mongosh is added only when canContinueUpgrade
            // is true.
            UpdateMongoTools(mongoDirectory, canContinueUpgrade);

            Start(PROU_SERVICE_NAME);
        }

        /// <summary>
        /// Cuts the registered service path at the first "bin", case-insensitively, and removes a
        /// leading quote. Example: "\"C:\\Mongo\\bin\\mongod.exe\" --service" gives "C:\\Mongo\\"
        /// with its trailing backslash. Returns null when no path is registered.
        /// </summary>
        internal string GetInstallDir()
        {
            string installDir = Utility.GetMongoPath(MONGODB_SERVICE_NAME, _session);
            if (String.IsNullOrWhiteSpace(installDir))
            {
                return null;
            }
            return installDir.Substring(0, installDir.IndexOf("bin", StringComparison.OrdinalIgnoreCase)).TrimStart('"');
        }

        /// <summary>
        /// Sets up a database server from scratch. It starts mongod without authorization, creates
        /// the user, then rewrites the config with authorization (and TLS on fresh installs) and
        /// restarts. The first config has to be open because AddMongoDbUser runs its shell commands
        /// without credentials.
        /// </summary>
        private void MongoDbInitialSetup(string mongoDirectory, bool isUpgrade = false, string user = null, string pwd = null, string certHash = null)
        {
            _session.Log("MongoDBInitialSetup-> Start", MsiSession.InstallMessage.INFO);
            string username = null;
            string password = null;

            /* Check to make sure the credentials exist */
            if (!isUpgrade)
            {
                // On a fresh install the credentials come from the arguments; on an upgrade they
                // are read from the existing ConnectionString further down.
                username = user;
                password = pwd;
                // Fails when either value is empty, since user creation needs both.
                if (String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
                {
                    string message = "Username and/or Password was not found.";
                    _session.Log(message, MsiSession.InstallMessage.INFO);
                    throw new Exception(message);
                }
            }

            /* Delete old configuration for a first time install */
            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);
            // Any existing config is removed so that a stale file cannot change the steps that
            // follow.
            bool destinationExists = File.Exists(_cfgFile);
            if (destinationExists)
            {
                _session.Log("MongoDBInitialSetup-> The MongoDB mongod.cfg file already exists, deleting it.", MsiSession.InstallMessage.INFO);
                File.Delete(_cfgFile);
            }

            /* Regenerate the ProfileUnity connection string and ensure the ProfileUnity folder is present */
            if (!isUpgrade)
            {
                // A fresh install builds a TLS connection string from the given credentials; an
                // upgrade rebuilds the string from the current params with the local host only.
                SetupConnectionStringFirstTime(username, password);
            }
            else
            {
                SetupConnectionString();
            }

            /* Uninstall the MongoDB Service if it already exists */
            try
            {
                // Stop returns quietly for a missing service; the sc delete that follows may
                // throw, and only InvalidOperationException is treated as "no service".
                Stop(MONGODB_SERVICE_NAME);
                Uninstall();
            }
            catch (InvalidOperationException)
            {
                _session.Log("MongoDBInitialSetup-> No MongoDB service exists.", MsiSession.InstallMessage.INFO);
            }

            /* Create an initial setup configuration file */
            string subMessage = "Setting up MongoDB configuration...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // Neither security nor replication is included, so the user can be created below
            // without authenticating.
            ReCreateConfiguration(mongoDirectory, includeSecurity: false, includeReplication: false);

            /* Install the Mongo service */
            subMessage = "Installing MongoDB service...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // Registers mongod as a service using the _cfgFile that ReCreateConfiguration just
            // wrote.
            Install();

            /* Start to create the user */
            subMessage = "Starting MongoDB service first time...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // Start waits for Running and then another five seconds, which gives mongod time to
            // accept shell connections before users are added.
            Start(MONGODB_SERVICE_NAME);

            subMessage = "Adding MongoDB users...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // Reads the credentials through MongoConnectionParams, which parses the
            // ConnectionString built above; it returns without action when either value is empty.
            AddMongoDbUser();

            /* Recreate the configuration file with security on */
            subMessage = $"Configuring MongoDB... useSsl={!isUpgrade}";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // The file is rewritten while the service still runs on the open config; it takes
            // effect after the stop and start below. TLS is used only on fresh installs, with the
            // thumbprint from NewSetup.
            ReCreateConfiguration(mongoDirectory, includeSecurity: true, includeReplication: false, useSsl: !isUpgrade, certHash: certHash);

            /* Stop the Mongo service for re-configuration for replica set */
            subMessage = "Stopping MongoDB service...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // The service is stopped before the PDB files are deleted, since the running process
            // may hold those files open.
            Stop(MONGODB_SERVICE_NAME);
            _session.Log("Calling Remove Mongo PDB files from CA", MsiSession.InstallMessage.INFO);
            RemovePdbFiles(mongoDirectory);

            /* Restart MongoDB with a new connection string */
            if (!isUpgrade)
            {
                _session.Log("Updating database connection string", MsiSession.InstallMessage.INFO);
                Utility.StatusMessage(_session, "Updating database connection string...");
                // The settings and the disk service get the new string before mongod comes back up
                // with authorization.
                UpdateDbConnectionString();
            }
            subMessage = "Starting MongoDB service second time...";
            _session.Log(subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            // From this start on, the server runs with authorization and, on fresh installs, TLS.
            Start(MONGODB_SERVICE_NAME);

            Utility.IncrementProgressBar(_session, 2);
            _session.Log("MongoDBInitialSetup-> Done", MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Points the service at a config in another directory. It sets _cfgFile, deletes the
        /// service registration, installs it again with the new path and starts it. The config file
        /// itself is not written or checked here.
        /// </summary>
        internal void MongoUpdateConfigFileLocation(string mongoDirectory)
        {
            _session.Log("MongoUpdateConfigFileLocation-> Start", MsiSession.InstallMessage.INFO);

            _cfgFile = Path.Combine(mongoDirectory, CFG_FILE_NAME);

            /* Uninstall the MongoDB Service if it already exists */
            try
            {
                // Only an InvalidOperationException from the stop or the uninstall is swallowed;
                // other failures abort the relocation.
                Stop(MONGODB_SERVICE_NAME);
                Uninstall();
            }
            catch (InvalidOperationException)
            {
                _session.Log("MongoUpdateConfigFileLocation-> No MongoDB service exists.", MsiSession.InstallMessage.INFO);
            }

            string subMessage = "Updating MongoDB service configuration...";
            _session.Log("MongoUpdateConfigFileLocation-> " + subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            Install();

            subMessage = "Starting MongoDB service...";
            _session.Log("MongoUpdateConfigFileLocation-> " + subMessage, MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, subMessage);
            Start(MONGODB_SERVICE_NAME);

            Utility.IncrementProgressBar(_session, 2);
            _session.Log("MongoUpdateConfigFileLocation-> Done", MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Returns false only when the legacy file is absent. Otherwise it returns true, with
        /// ConnectionString set from the decrypted value or left as it was when XML deserialization
        /// fails.
        /// </summary>
        private bool CheckForLegacyDatabaseConnection()
        {
            var legacySettings = IO.Path.Combine(_prouDirectory, LEGACY_HOST_SETTINGS);
            if (!File.Exists(legacySettings))
            {
                return false;
            }
            try
            {
                var formatter = new XmlSerializer(typeof(LegacyHostSettingsFile));
                // Unknown elements are reported through the handler instead of stopping
                // deserialization.
                formatter.UnknownElement += HandleLegacyElements;

                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (var fs = new IO.FileStream(legacySettings, IO.FileMode.Open, IO.FileAccess.Read, IO.FileShare.ReadWrite))
                {
                    var oldSettings = (LegacyHostSettingsFile)formatter.Deserialize(fs);
                    var cs = oldSettings.DatabaseConnectionString;
                    ConnectionString = cs.Decrypt(true);
                }
            }
            catch (InvalidOperationException)
            {
                // Only InvalidOperationException, which XmlSerializer raises for malformed
                // content, is swallowed; decryption and IO errors propagate to Upgrade.
                Console.WriteLine("Settings file does not need to be updated from XML at this time.");
            }

            return true;
        }

        private void HandleLegacyElements(object sender, XmlElementEventArgs e)
        {
            // Writes only the element name to the console; the element is otherwise ignored.
            Console.Write("Legacy Setting Found [" + e.Element.Name + "]: ");
        }

        /// <summary>
        /// Backup the database
        /// Uninstall MongoDb service
        /// Install new MongoDb service
        /// Restore the database
        /// </summary>
        /// <param name="prouDbManager"></param>
        /// <param name="flexDiskDatabaseManager"></param>
        /// <param name="mongoDirectory"></param>
        /// <returns></returns>
        private string UpgradeToWiredTiger(IProuDatabaseManager prouDbManager, IFlexDiskDatabaseManager flexDiskDatabaseManager, string mongoDirectory)
        {
            // The backup, wipe and restore run while the host service is stopped. The data
            // directory is emptied, so the restore below depends entirely on this backup.
            Utility.StatusMessage(_session, "Upgrading MongoDB storage engine to WiredTiger, backing up db...");
            string connectionString = prouDbManager.Settings.GetConnectionString();
            // A timestamp-named folder under backups in the host directory keeps each run's backup
            // separate.
            string timestamp = DateTime.UtcNow.ToFilename();
            string location = IO.Path.Combine(_prouDirectory, "backups\\" + timestamp);
            _session.Log("Performing backup of db to " + location, MsiSession.InstallMessage.INFO);
            // The location is passed by reference; whatever BackupDatabase leaves in it is the
            // folder used for the restore.
            prouDbManager.BackupDatabase(connectionString, ref location);

            // Files and subfolders are deleted only after the service has stopped, because mongod
            // holds them open while running.
            string dbLocation = IO.Path.Combine(mongoDirectory, @"data\db");
            Stop(MONGODB_SERVICE_NAME);

            IO.DirectoryInfo directory = new IO.DirectoryInfo(dbLocation);
            foreach (IO.FileInfo file in directory.GetFiles())
            {
                file.Delete();
            }
            foreach (IO.DirectoryInfo subDirectory in directory.GetDirectories())
            {
                subDirectory.Delete(true);
            }

            bool destinationExists = File.Exists(dbLocation); //check if file is present
            if (!destinationExists)
            {
                IO.Directory.CreateDirectory(dbLocation);
            }

            Utility.StatusMessage(_session, "Upgrading MongoDB storage engine to WiredTiger, Restoring db...");

            // mongod starts on an empty data directory, so the user must be created again before
            // the restore can authenticate.
            Start(MONGODB_SERVICE_NAME);
            _session.Log("Adding MongoDB user...", MsiSession.InstallMessage.INFO);
            AddMongoDbUser();

            _session.Log("Performing restore of db from " + location, MsiSession.InstallMessage.INFO);
            // Each subfolder of the backup is one database; an empty backup aborts with
            // DatabaseRestoreException before anything is restored.
            string[] directories = IO.Directory.GetDirectories(location);
            if (directories.Length < 1)
            {
                throw new DatabaseRestoreException("Backup file does not appear to be valid.");
            }
            foreach (var dir in directories)
            {
                IO.DirectoryInfo dInfo = new IO.DirectoryInfo(dir);
                // Folders whose name contains "flexdisk" go to the disk database manager with the
                // connection string read at the start; all others go to the main manager with the
                // ConnectionString property.
                if (dInfo.Name.Contains("flexdisk"))
                {
                    flexDiskDatabaseManager.RestoreDatabase(connectionString, dInfo.FullName, true);
                }
                else
                {
                    prouDbManager.RestoreDatabase(ConnectionString, dInfo.FullName);
                }
            }
            return location;
        }

        /// <summary>
        /// Performs one upgrade stage. It stops the service, extracts the archive named by the
        /// custom action data key into bin, replaces the binaries, reinstalls the service if it
        /// needs the system CA option, restarts it and raises the feature compatibility version. It
        /// does nothing when the server already runs the target version or a newer one.
        /// </summary>
        private void UpgradeMongoVersion(string mongoDirectory, Version versionToInstall, string customActionDataId, bool preserveMongoExe = false)
        {
            Version version = GetMongoDbVersion();
            _session.Log($"UpgradeMongoVersion Current Mongo version: {version}; Mongo version to install: {versionToInstall}", MsiSession.InstallMessage.INFO);
            _session.Log($"UpgradeMongoVersion preserve: {preserveMongoExe}", MsiSession.InstallMessage.INFO);

            // Based on the version before the upgrade. Example: 5.0.31 is at or below 7.0 and uses
            // the legacy shell; 7.0.26 compares above Version(7,0) because that version has no
            // build part, so it uses the new shell.
            var useLegacy = version <= new Version(7, 0);
            _session.Log($"UpgradeMongoVersion UseLegacy: {useLegacy}", MsiSession.InstallMessage.INFO);
            // Example: 4.4.x against target 5.0.31 runs the stage, while 5.0.31 against 5.0.31
            // skips it.
            if (version < versionToInstall)
            {
                // Before binaries move from 5.x to 6.x, the running 5.x server has its feature
                // compatibility version raised to 5.0.
                if(version.Major == 5 && versionToInstall.Major == 6)
                {
                    _session.Log($"UpgradeMongoVersion Setting feature compatibility version for 5", MsiSession.InstallMessage.INFO);
                    SetFeatureCompatibilityVersion(new Version(5, 0), useLegacy);
                }

                Utility.StatusMessage(_session, $"Upgrading to MongoDB {versionToInstall}, Please wait...");

                Stop(MONGODB_SERVICE_NAME);
                // The archive path comes from the custom action data key passed in, such as zip42
                // or zip70.
                var sourceLocation = _session.GetCustomActionDataProperty(customActionDataId);
                _session.Log("UpgradeMongoVersion archive: " + sourceLocation, MsiSession.InstallMessage.INFO);
                string destinationLocation = IO.Path.Combine(mongoDirectory, @"bin");
                IO.Directory.CreateDirectory(destinationLocation);
                // The extraction throws if a file with the same name already exists in bin. Each
                // archive is expected to hold a top folder named like the archive with a bin
                // folder inside, so pkg.zip extracts to bin\pkg\bin.
                IO.Compression.ZipFile.ExtractToDirectory(sourceLocation, destinationLocation);
                _session.Log($"UpgradeMongoVersion Decompressed {versionToInstall} files", MsiSession.InstallMessage.INFO);

                // Preserving requires an existing bin\mongo.exe. It is renamed aside before the
                // copy can overwrite it, and afterwards the newly copied mongo.exe is deleted and
                // the original is moved back.
                var mongoExeToBackup = IO.Path.Combine(destinationLocation, "mongo.exe");
                if (preserveMongoExe)
                    IO.File.Move(mongoExeToBackup, IO.Path.Combine(destinationLocation, "tmpmongo.exe"));

                var source = IO.Path.GetFileNameWithoutExtension(sourceLocation);
                var currentMongoLocation = IO.Path.Combine(destinationLocation, source, @"bin");
                _session.Log("UpgradeMongoVersion moving extracted files from: " + currentMongoLocation, MsiSession.InstallMessage.INFO);

                // Copies the extracted binaries over those in bin, then deletes the bin\pkg folder
                // that came from the archive.
                CopyAndDeleteFiles(currentMongoLocation, destinationLocation);
                if (preserveMongoExe)
                {
                    if (IO.File.Exists(mongoExeToBackup))
                        IO.File.Delete(mongoExeToBackup);
                    IO.File.Move(IO.Path.Combine(destinationLocation, "tmpmongo.exe"), mongoExeToBackup);
                }    
                    
                // Read again from the replaced binaries to decide whether the service registration
                // needs the system CA option.
                var _version = GetMongoDbVersion();

                // From 5.0.25 on, Install adds tlsUseSystemCA=true; a service whose command line
                // lacks that text is deleted and installed again to pick it up.
                if (_version >= new Version("5.0.25") && !Utility.ContainsIc(Utility.GetExecutablePath(MONGODB_SERVICE_NAME, _session), "tlsUseSystemCA=true"))
                {
                    _session.Log($"UpgradeMongoVersion Setting mongo service to UseSystemCA", MsiSession.InstallMessage.INFO);
                    Uninstall();
                    Install();
                }

                Start(MONGODB_SERVICE_NAME);

                // Sets the feature compatibility version to the target's major.minor, so 5.0.31
                // sets "5.0". It is skipped when the old shell is preserved. useLegacy still
                // refers to the version before this stage.
                if (version.Major != 4 || version.Minor != 4 || versionToInstall.Major != 4 || versionToInstall.Minor != 4)
                {
                    if (!preserveMongoExe)
                    {
                        _session.Log($"UpgradeMongoVersion Setting feature compatibility version", MsiSession.InstallMessage.INFO);
                        SetFeatureCompatibilityVersion(versionToInstall, useLegacy);
                    }
                }
                _session.Log($"UpgradeMongoVersion Upgraded MongoDB to {versionToInstall}", MsiSession.InstallMessage.INFO);
            }
        }

        /* This is a hack because Msi is broken.  We need to change the DisplayName and
         * DisplayVersion properties in the registry so it says we are using the installed MongoDB version.
         * If this is not done then Msi will always try to upgrade MongoDB.
         */
        private void UpgradeRegistryEntries(bool CanUpgradePast5)
        {
            // Installer product and uninstall keys under HKLM that are checked for MongoDB
            // entries; keys that do not exist are only logged.
            var keys = new List<string>()
            {
                @"SOFTWARE\Classes\Installer\Products\092B47E4888ED5141929353DC18A823E", //42
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{4E74B290-E888-415D-9192-53D31CA828E3}", //42
                @"SOFTWARE\Classes\Installer\Products\9E01EB59C7E96394DA45B0584A6FBA45", //44
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{95BE10E9-9E7C-4936-AD54-0B85A4F6AB54}", //44
                @"SOFTWARE\Classes\Installer\Products\1AB8673834EF07548A2CCF6D04ABE7C6", //5
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{83768BA1-FE43-4570-A8C2-FCD640BA7E6C}", //5
                @"SOFTWARE\Classes\Installer\Products\D5B139559EE68524EA2FCAED0AB4DAB6", // 5.0.17
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{55931B5D-6EE9-4258-AEF2-ACDEA04BAD6B}", // 5.0.17
                @"SOFTWARE\Classes\Installer\Products\42012E09AC346164893638D54BAAEE6B", //60
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{90E21024-43CA-4616-9863-835DB4AAEEB6}", //60
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B154F11F-E23D-481B-B03C-BD7FCD8AB28A}", //60
                @"SOFTWARE\Classes\Installer\Products\F11F451BD32EB1840BC3DBF7DCA82BA8", //70
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7682020B-706C-4C51-9CB0-240677E0EF20}", //70
                @"SOFTWARE\Classes\Installer\Products\B0202867C60715C4C90B4260770EFE02", //70
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{ECB80A24-70B6-4AAC-88D3-962AF6F231B7}", //70
                @"SOFTWARE\Classes\Installer\Products\42A08BCE6B07CAA4883D69A26F2F137B", //70 shell
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{E73A4E6A-B6C2-42DF-9206-F4E455980D57}", //70 shell
                @"SOFTWARE\Classes\Installer\Products\A6E4A37E2C6BFD2429604F4E5589D075",
                @"SOFTWARE\Classes\Installer\Products\A900B928CA4C9F94C9127643DBA84AA9",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{829B009A-C4AC-49F9-9C21-6734BD8AA49A}",
                @"SOFTWARE\Classes\Installer\Products\AA0E65728EB46884297BD48BB25CE568",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{2756E0AA-4BE8-4886-92B7-4DB82BC55E86}",
                @"SOFTWARE\Classes\Installer\Products\B5D6C0540BDD15246977284B6801662D",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{450C6D5B-DDB0-4251-9677-82B4861066D2}",
                @"SOFTWARE\Classes\Installer\Products\0991A7455A8DE07409E3FA9E2ACB08FA",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{547A1990-D8A5-470E-903E-AFE9A2BC80AF}",
                @"SOFTWARE\Classes\Installer\Products\D004C10F7D699A9439DF908B79E520DA",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{F01C400D-96D7-49A9-93FD-09B8975E02AD}",
                @"SOFTWARE\Classes\Installer\Products\98592FDFE5F8C2546953565F73F9E5C2",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{FDF29589-8F5E-452C-9635-65F5379F5E2C}",
                @"SOFTWARE\Classes\Installer\Products\4F17500F129FCCC4788B9BD0FF852453",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{F00571F4-F921-4CCC-87B8-B90DFF584235}"
            };
            // Every key gets the same display name and version, chosen by the flag;
            // EditMongoLocalKeyInstallerRegistry changes only values that already mention mongo.
            foreach (var subKeyName in keys)
            {
                _session.Log(Environment.NewLine + "Checking registry key: " + subKeyName, MsiSession.InstallMessage.INFO);
                if (CanUpgradePast5)
                {
                    EditMongoLocalKeyInstallerRegistry(subKeyName ?? "", "MongoDB 7.0.26 2008R2Plus SSL (64 bit)", "7.0.26");
                }
                else
                {
                    EditMongoLocalKeyInstallerRegistry(subKeyName ?? "", "MongoDB 5.0.31 2008R2Plus SSL (64 bit)", "5.0.31");
                }
            }
        }


        /// <summary>
        /// Applies the tools archive named by the zip44tools key using the same extract, copy and
        /// delete steps as a version stage. An earlier leftover folder in bin makes the extraction
        /// throw.
        /// </summary>
        private void UpgradeAdd_MongoTools(string mongoDirectory)
        {
            _session.Log("Upgrading MongoDB to lastest tools", MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, "Upgrading MongoDB Tools, Please wait...");

            var sourceLocation = _session.GetCustomActionDataProperty("zip44tools");

            string destinationLocation = IO.Path.Combine(mongoDirectory, @"bin");
            IO.Directory.CreateDirectory(destinationLocation);
            IO.Compression.ZipFile.ExtractToDirectory(sourceLocation, destinationLocation);

            string shell = System.IO.Path.GetFileNameWithoutExtension(sourceLocation);
            _session.Log($"Decompressed tools ({shell})", MsiSession.InstallMessage.INFO);

            // Example: tools.zip extracts its binaries to bin\tools\bin, which CopyAndDeleteFiles
            // flattens into bin before deleting bin\tools.
            var currentMongoLocation = IO.Path.Combine(destinationLocation, shell + "\\bin");

            CopyAndDeleteFiles(currentMongoLocation, destinationLocation);
            _session.Log("Upgraded MongoDB to lastest tools", MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Applies the shell archive named by the zipmongosh key with the same extract, copy and
        /// delete steps as the tools archive.
        /// </summary>
        private void UpgradeAdd_MongoShell(string mongoDirectory)
        {
            _session.Log("Upgrading MongoDB shell", MsiSession.InstallMessage.INFO);
            Utility.StatusMessage(_session, "Upgrading MongoDB Shell, Please wait...");

            var sourceLocation = _session.GetCustomActionDataProperty("zipmongosh");

            string destinationLocation = IO.Path.Combine(mongoDirectory, @"bin");
            IO.Directory.CreateDirectory(destinationLocation);
            IO.Compression.ZipFile.ExtractToDirectory(sourceLocation, destinationLocation);

            string shell = System.IO.Path.GetFileNameWithoutExtension(sourceLocation);
            _session.Log($"Decompressed shell ({shell})", MsiSession.InstallMessage.INFO);

            var currentMongoLocation = IO.Path.Combine(destinationLocation, shell + "\\bin");

            CopyAndDeleteFiles(currentMongoLocation, destinationLocation);
            _session.Log("Upgraded MongoDB shell", MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// updates the Product registry entries to show the expected version.
        /// </summary>
        /// <param name="subKeyName">The subKey to drill into</param>
        /// <param name="newDisplayName">The new DisplayName</param>
        /// <param name="newDisplayVersion">The new DisplayVersion</param>
        private bool EditMongoLocalKeyInstallerRegistry(string subKeyName, string newDisplayName, string newDisplayVersion)
        {
            // The 64-bit registry view is opened explicitly, so the same keys are edited whether
            // the custom action runs as a 32-bit or a 64-bit process. Returns false only when the
            // subkey is missing, and true otherwise even if nothing changed.
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                using (var regKey = localKey.OpenSubKey(subKeyName, true))
                {
                    if (regKey == null)
                    {
                        _session.Log($@"The key {localKey}\{subKeyName} was null.", MsiSession.InstallMessage.INFO);
                        return false;
                    }
                    var oldDisplayName = regKey.GetValue("DisplayName");
                    var oldDisplayVersion = regKey.GetValue("DisplayVersion");
                    var oldInstallDate = regKey.GetValue("InstallDate");
                    // Only entries whose current DisplayName contains "mongo", compared in lower
                    // case, are rewritten, so unrelated products under the same keys keep their
                    // values.
                    if (oldDisplayName != null && oldDisplayName.ToString().ToLowerInvariant().Contains("mongo"))
                    {
                        _session.Log($"Changing MongoDB installer registry entry DisplayName from {oldDisplayName} to {newDisplayName}", MsiSession.InstallMessage.INFO);
                        regKey.SetValue("DisplayName", newDisplayName, RegistryValueKind.String);
                        _session.Log($"Changing MongoDB installer registry entry DisplayVersion from {oldDisplayVersion} to {newDisplayVersion}", MsiSession.InstallMessage.INFO);
                        regKey.SetValue("DisplayVersion", newDisplayVersion, RegistryValueKind.String);
                        // InstallDate is set to today's local date in yyyyMMdd form, the same
                        // string form used for the other values.
                        var newInstallDate = DateTime.Now.ToString("yyyyMMdd");
                        _session.Log($"Changing MongoDb installer registry entry InstallDate from {oldInstallDate} to {newInstallDate}", MsiSession.InstallMessage.INFO);
                        regKey.SetValue("InstallDate", newInstallDate, RegistryValueKind.String);
                    }
                    // ProductName is checked on its own, so a key can have its ProductName changed
                    // even when it has no DisplayName.
                    var oldProductName = regKey.GetValue("ProductName");
                    if (oldProductName != null && oldProductName.ToString().ToLowerInvariant().Contains("mongo"))
                    {
                        _session.Log($"Changing MongoDB installer registry entry ProductName from {oldProductName} to {newDisplayName}", MsiSession.InstallMessage.INFO);
                        regKey.SetValue("ProductName", newDisplayName, RegistryValueKind.String);
                    }
                    return true;
                }
            }
        }

        private bool IsWiredTigerStorageSystem()
        {
            /* This is messy because we are supporting versions of Mongo that support running JSON commands
             * and those that require the use of a flag.  Starting with version 4.2, we can run JSON commands
             * directly.  Prior to that, you had to issue a flag.  Unfortunately, we may be querying for 
             * information on a system that currently runs version 4.0 (which requires the flag) but will
             * upgrade to e.g. 4.4, which does not require the flag.
             */
            try
            {
                Version version = GetMongoDbVersion();
                // From 4.2 on, the check is skipped and WiredTiger is assumed; only older servers
                // are queried.
                if (version >= new Version(4, 2))
                {
                    _session.Log("IsWiredTigerStorageSystem-> MongoVersion > 4.2; skipping check.", MsiSession.InstallMessage.INFO);
                    return true;
                }

                string resultJson;

                var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                _session.Log("IsWiredTigerStorageSystem-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);

                string certHash = null;
                // With TLS, the certificate is found from the current config, and its thumbprint,
                // or null if none is found, is passed to the shell.
                if (MongoConnectionParams.UseSsl)
                {
                    var cert = _certManager.GetMongoCurrentCertificate(GetConfigFile(dirHint));
                    certHash = cert?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + certHash, MsiSession.InstallMessage.INFO);
                }

                // Servers up to 7.0 use the legacy shell; for the newer shell, the flag text is
                // appended to the evaluated expression.
                var useLegacyMongoShell = version <= new Version(7, 0);

                using (var command = _commandFactory.CreateMongoCommand(_session, dirHint, useLegacyMongoShell))
                {
                    resultJson = command
                        .MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, certHash)
                        .AuthenticationDb("admin")
                        .Use("admin")
                        .Evaluate("db.serverStatus().storageEngine" + (useLegacyMongoShell ? "" : " --tlsAllowInvalidCertificates"))
                        .ExpectOutput()
                        .Run();
                }
                _session.Log("IsWiredTigerStorageSystem => " + resultJson, MsiSession.InstallMessage.INFO);

                // Reads the "name" field of serverStatus().storageEngine: "wiredTiger" gives true,
                // while "mmapv1", an empty or missing name, or any other engine gives false.
                var result = JsonConvert.DeserializeObject<Dictionary<String, dynamic>>(resultJson);
                var name = result.FirstOrDefault(x => x.Key == "name");
                if (string.IsNullOrEmpty(name.Value))
                {
                    return false;
                }
                // WiredTiger isn't the system
                if (name.Value == "mmapv1")
                {
                    return false;
                }
                // WiredTiger is the system
                if (name.Value == "wiredTiger")
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _session.Log("An error occurred attempting to retrieve WiredTiger information. Error: " + ex.Message, MsiSession.InstallMessage.INFO);
                // Errors are logged and rethrown, so Upgrade stops before it would wipe any data.
                throw;
            }
        }

        /// <summary>
        /// Copies only the top-level files of sourcePath into destinationPath, overwriting existing
        /// ones, then deletes the parent of sourcePath with all its contents.
        /// </summary>
        private void CopyAndDeleteFiles(string sourcePath, string destinationPath)
        {
            var allFiles = IO.Directory.GetFiles(sourcePath);
            foreach (var file in allFiles)
            {
                var fileName = IO.Path.GetFileName(file);
                var destination = IO.Path.Combine(destinationPath, fileName);
                IO.File.Copy(file, destination, true);
            }
            IO.DirectoryInfo destinationParent = IO.Directory.GetParent(sourcePath);
            // Example: a source of bin\pkg\bin deletes bin\pkg. The source must therefore sit two
            // levels below the destination, or the wrong folder is removed.
            IO.Directory.Delete(destinationParent.FullName, true);
        }

        /// <summary>
        /// Rebuilds mongod.cfg from scratch at mongoDirectory. The old file is read before it is
        /// deleted so its certificate can be reused, and the data and log paths are derived from
        /// the same directory.
        /// </summary>
        private void ReCreateConfiguration(string mongoDirectory, bool includeSecurity = true, bool includeReplication = true, bool useSsl = false, string certHash = null)
        {
            _cfgFile = IO.Path.Combine(mongoDirectory, CFG_FILE_NAME);
            _session.Log("CreateConfig-> Config location: " + _cfgFile, MsiSession.InstallMessage.INFO);

            bool configFileExists = IO.File.Exists(_cfgFile);
            // The current config is read before deletion; when TLS is on and no certHash is given,
            // GetMongoCurrentCertificate uses it to find the existing certificate.
            MongoConfigFile currentConfig = configFileExists ? GetConfigFile(mongoDirectory) : null;
            if (configFileExists)
            {
                _session.Log("CreateConfig-> Config file exists: delete it.", MsiSession.InstallMessage.INFO);
                IO.File.Delete(_cfgFile);
            }

            var dbLocation = IO.Path.Combine(mongoDirectory, @"data\db");
            _session.Log("CreateConfig-> DB location: " + dbLocation, MsiSession.InstallMessage.INFO);

            bool directoryExists = IO.File.Exists(dbLocation);
            if (!directoryExists)
            {
                _session.Log("CreateConfig-> Creating DB location", MsiSession.InstallMessage.INFO);
                //create directory if !exists
                IO.Directory.CreateDirectory(dbLocation);
            }

            Tls tls = null;
            if (useSsl)
            {
                string selectorThumbprint;

                // A given certHash is used as is; otherwise the current certificate must be found,
                // or the method throws before writing any file, leaving no config on disk.
                if (string.IsNullOrEmpty(certHash))
                {
                    var cert = _certManager.GetMongoCurrentCertificate(currentConfig);

                    if (cert == null) throw new Exception("Mongo Certificate NOT Found!");

                    // The selector has the form thumbprint=<hash>, which
                    // GetMongoConfigurationCertThumbprint later returns unchanged.
                    selectorThumbprint = $@"thumbprint={cert.Thumbprint}";
                }
                else
                {
                    selectorThumbprint = $"thumbprint={certHash}";
                }

                _session.Log("CreateConfig-> ** Mongo Certificate Thumbprint: " + selectorThumbprint, MsiSession.InstallMessage.INFO);

                // TLS is required on every connection, clients must present a certificate, and TLS
                // 1.0 and 1.1 are disabled.
                tls = new Tls
                {
                    Mode = "requireTLS",
                    CertificateSelector = selectorThumbprint,
                    AllowConnectionsWithoutCertificates = false,
                    DisabledProtocols = "TLS1_0,TLS1_1"
                };
            }

            // With replication, mongod binds to loopback and the host FQDN; without it, it binds
            // to all IPv4 and IPv6 addresses. ipv6 is always on and the port is always 27017, and
            // logs are appended to log\mongod.log under mongoDirectory.
            var configFile = new MongoConfigFile
            {
                Net = new Net
                {
                    BindIp = includeReplication ? $@"127.0.0.1,localhost,{ProuUtility.Fqdn}" : $@"::,0.0.0.0", // Already configured for ipv6 dual support
                    Ipv6 = true,
                    Port = 27017,
                    Tls = tls
                },
                Storage = new Storage
                {
                    DbPath = dbLocation
                },
                SystemLog = new SystemLog
                {
                    Destination = "file",
                    Path = IO.Path.Combine(mongoDirectory, "log\\mongod.log") ?? "",
                    LogAppend = true
                }
            };

            // Without this section mongod runs without authorization, which the first start in
            // MongoDbInitialSetup needs.
            if (includeSecurity)
            {
                configFile.Security = new Security
                {
                    Authorization = "enabled"
                };
            }

            // Adds the replica set name; no call in this class sets includeReplication to true.
            if (includeReplication)
            {
                configFile.Replication = new Replication
                {
                    ReplSetName = REPLICA_SET_NAME
                };
            }

            SaveConfigFile(configFile);
        }


        private void SaveConfigFile(MongoConfigFile config)
        {
            // Camel case maps DbPath to dbPath, BindIp to bindIp and so on, and nulls are omitted,
            // so unset sections such as security, replication or tls do not appear in the file.
            var serializer = new YamlDotNet.Serialization.SerializerBuilder()
                .WithNamingConvention(new YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention())
                .ConfigureDefaultValuesHandling(YamlDotNet.Serialization.DefaultValuesHandling.OmitNull)
                .Build();

            var yaml = serializer.Serialize(config);

            // Overwrites whatever file _cfgFile currently names.
            IO.File.WriteAllText(_cfgFile, yaml);
        }

        /// <summary>
        /// Reads and deserializes mongod.cfg from mongoDirectory. As a side effect it also points
        /// _cfgFile at that directory, even when reading fails. Returns null for a missing file or
        /// any parse error.
        /// </summary>
        private MongoConfigFile GetConfigFile(string mongoDirectory)
        {
            MongoConfigFile configFile = null;
            try
            {
                _cfgFile = IO.Path.Combine(mongoDirectory, CFG_FILE_NAME);
                if (!IO.File.Exists(_cfgFile))
                {
                    throw new IO.FileNotFoundException(CFG_FILE_NAME);
                }

                // Unmatched keys are ignored, so config files with settings the model does not
                // cover still load.
                var r = new StringReader(IO.File.ReadAllText(_cfgFile));
                var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                       .WithNamingConvention(new YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention())
                       .IgnoreUnmatchedProperties()
                       .Build();
                configFile = deserializer.Deserialize<MongoConfigFile>(r);
            }
            catch (Exception ex)
            {
                _session.Log("Exception occurred attempting to deserialize config file as yaml, Reason: " + ex.Message, MsiSession.InstallMessage.INFO);
            }
            return configFile;
        }

        /// <summary>
        /// Runs mongod's version command from the given directory or from _cfgFile's directory and
        /// parses the first x.y[.z] in the output. Example: "db version v5.0.31" gives 5.0.31.
        /// Returns null when the output has no such pattern; command failures are logged and
        /// rethrown.
        /// </summary>
        internal Version GetMongoDbVersion(string mongoDirectory = null)
        {
            try
            {
                string json;
       
                // An explicit directory takes precedence, which lets Install query the binary next
                // to the config it registers.
                string dirHint = mongoDirectory ?? IO.Path.GetDirectoryName(_cfgFile);
                _session.Log("GetMongoDbVersion-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);

                using (var command = _commandFactory.CreateMongoDCommand(_session, dirHint))
                {
                    json = command
                        .Version()
                        .ExpectOutput()
                        .Run();
                }

                _session.Log("GetMongoDbVersion => " + json, MsiSession.InstallMessage.INFO);
                // The parse result flag is ignored; on no match, version is null.
                TryParse(json, out Version version);
                return version;
            }
            catch (Exception ex)
            {
                _session.Log("An error occurred attempting to retrieve the MongoDB version. Error: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Asks the server for featureCompatibilityVersion with the stored credentials and TLS
        /// settings and returns its version string, such as "4.4". A reply without ok equal to 1
        /// throws with the raw output.
        /// </summary>
        private string GetFeatureCompatibilityVersion(string directoryToSearch, bool useLegacyMongoShell = false)
        {
            try
            {
                _session.Log("Attempting to Get Compatibility Version", MsiSession.InstallMessage.INFO);

                string version;
                string certHash = null;

                if (MongoConnectionParams.UseSsl)
                {
                    var cert = _certManager.GetMongoCurrentCertificate(GetConfigFile(directoryToSearch));
                    certHash = cert?.Thumbprint;
                    _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + certHash, MsiSession.InstallMessage.INFO);
                }

                using (var command = _commandFactory.CreateMongoCommand(_session, directoryToSearch, useLegacyMongoShell))
                {
                    version = command
                        .MongoUsername(MongoConnectionParams.Username)
                        .MongoPassword(MongoConnectionParams.Password)
                        .UseTls(MongoConnectionParams.UseSsl, certHash)
                        .AuthenticationDb("admin")
                        .Use("admin")
                        .Evaluate("db.adminCommand({getParameter:0,featureCompatibilityVersion:''}) " + (useLegacyMongoShell ? "" : "--tlsAllowInvalidCertificates "))
                        .ExpectOutput()
                        .Run();
                }

                _session.Log("GetFeatureCompatibilityVersion output: " + version, MsiSession.InstallMessage.INFO);

                // The reply is parsed as dynamic JSON; errmsg is only logged, and ok decides
                // success.
                var resultJson = version.ParseJson<dynamic>();
                if (resultJson.errmsg != null)
                {
                    _session.Log("Mongo Error Response: {0}", resultJson.errmsg);
                }
                // Example reply: {"featureCompatibilityVersion":{"version":"4.4"},"ok":1} returns
                // "4.4".
                if (resultJson.ok == 1)
                {
                    var fcv = resultJson.featureCompatibilityVersion.version.ToString();
                    _session.Log($"GetFeatureCompatibilityVersion parsed output: {fcv}", MsiSession.InstallMessage.INFO);
                    return fcv;
                }
                else
                {
                    throw new Exception("GetFeatureCompatibilityVersion failed, Reason: " + version);
                }
            }
            catch (Exception ex)
            {
                _session.Log("An error occurred attempting to GetFeatureCompatibilityVersion. Error: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Raises the feature compatibility version to the major.minor of versionToSet unless the
        /// server already reports that version or a higher one. It returns true or throws and never
        /// returns false.
        /// </summary>
        private bool SetFeatureCompatibilityVersion(Version versionToSet, bool useLegacyMongoShell = false)
        {
            try
            {
                // Only two parts are kept: Version(5,0,31) gives "5.0" and Version(7,0,26) gives
                // "7.0".
                string version = versionToSet.ToString(2);
                _session.Log("Attempting to SetFeatureCompatibilityVersion: " + version, MsiSession.InstallMessage.INFO);

                String commandOutput;

                var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                _session.Log("SetFeatureCompatibilityVersion-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);

                string currentFCV = GetFeatureCompatibilityVersion(dirHint, useLegacyMongoShell);
                var currentFcVersion = new Version(currentFCV);
                var featureCompatibilityVersion = new Version(version);

                // Example: a current "5.0" against target "5.0" returns at once, while "4.4"
                // against "5.0" sends the command.
                if (currentFcVersion >= featureCompatibilityVersion)
                {
                    _session.Log($"SetFeatureCompatibilityVersion-> The current compatibility version ({currentFCV}) is already up to date; no need to set it.", MsiSession.InstallMessage.INFO);
                    return true;
                }
                else
                {
                    string certHash = null;

                    if (MongoConnectionParams.UseSsl)
                    {
                        var cert = _certManager.GetMongoCurrentCertificate(GetConfigFile(dirHint));
                        certHash = cert?.Thumbprint;
                        _session.Log(" ** Mongo:: Found Mongo Cert - thumbPrint: " + certHash, MsiSession.InstallMessage.INFO);
                    }

                    using (var command = _commandFactory.CreateMongoCommand(_session, dirHint, useLegacyMongoShell))
                    {
                        // Targets of 7.0 and above add confirm:true to
                        // setFeatureCompatibilityVersion.
                        commandOutput = command
                                    .MongoUsername(MongoConnectionParams.Username)
                                    .MongoPassword(MongoConnectionParams.Password)
                                    .UseTls(MongoConnectionParams.UseSsl, certHash)
                                    .AuthenticationDb("admin")
                                    .Use("admin")
                                    .Evaluate("db.adminCommand({setFeatureCompatibilityVersion:'" + version + "'" + (versionToSet >= new Version(7, 0) ? ",confirm:true" : "") + "}) " + (useLegacyMongoShell ? "" : "--tlsAllowInvalidCertificates "))
                                    .ExpectOutput()
                                    .Run();
                    }

                    _session.Log("SetFeatureCompatibilityVersion output: " + commandOutput, MsiSession.InstallMessage.INFO);
                    // Success is judged by text: the output must contain "ok" and must not contain
                    // "errmsg"; anything else throws with the output.
                    if (commandOutput.Contains("ok") && !commandOutput.Contains("errmsg"))
                    {
                        return true;
                    }
                    else
                    {
                        throw new Exception("SetFeatureCompatibilityVersion failed, Reason: " + commandOutput);
                    }
                }
            }
            catch (Exception ex)
            {
                _session.Log("An error occurred attempting to SetFeatureCompatibilityVersion. Error: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Extracts major, minor and an optional patch with a regex; the pre-release suffix is
        /// matched but not kept, and a missing patch becomes 0.
        /// </summary>
        private static bool TryParse(string value, out Version result)
        {
            if (!string.IsNullOrEmpty(value))
            {
                // Examples: "5.0.31" gives 5.0.31, "4.2" gives 4.2.0, and "6.0.0-rc1" gives 6.0.0.
                // A string with no digits.digits fails with a null result.
                var pattern = @"(?<major>\d+)\.(?<minor>\d+)(\.(?<patch>\d+)(-(?<preRelease>.*))?)?";
                Match match = Regex.Match(value, pattern);
                if (match.Success)
                {
                    var major = int.Parse(match.Groups["major"].Value);
                    var minor = int.Parse(match.Groups["minor"].Value);
                    var patch = match.Groups["patch"].Success ? int.Parse(match.Groups["patch"].Value) : 0;
                    var preRelease = match.Groups["preRelease"].Success ? match.Groups["preRelease"].Value : null;

                    result = new Version(major, minor, patch);
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Used on upgrades. It keeps the current credentials, replaces the server list with this
        /// machine's FQDN host, and builds the string without setting UseSsl on the new builder.
        /// </summary>
        private void SetupConnectionString()
        {
            var serverName = Utility.ToUri(Utility.Fqdn).Host;
            var hostnames = new[] { serverName };

            MongoConnectionStringParams parms = new MongoConnectionStringParams
            {
                Username = MongoConnectionParams.Username,
                Password = MongoConnectionParams.Password,
                Servers = hostnames
            };

            MongoConnectionStringBuilder csb = new MongoConnectionStringBuilder();
            ConnectionString = csb.BuildConnectionString(parms);

            // The password is masked before the string reaches the MSI log.
            _session.Log("SetupConnectionString:: " + Utility.MaskUri(ConnectionString, "<masked_pwd>"), MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Used on fresh installs: one server (this machine's FQDN host), the given credentials,
        /// and UseSsl set to true on the builder.
        /// </summary>
        private void SetupConnectionStringFirstTime(string username, string password)
        {
            var serverName = Utility.ToUri(Utility.Fqdn).Host;
            var hostnames = new[] { serverName };

            MongoConnectionStringParams parms = new MongoConnectionStringParams
            {
                Username = username,
                Password = password,
                Servers = hostnames
            };

            MongoConnectionStringBuilder csb = new MongoConnectionStringBuilder();
            csb.UseSsl = true;
            ConnectionString = csb.BuildConnectionString(parms);

            _session.Log("Created mongo connection string for first time " + Utility.MaskUri(ConnectionString, "<masked_pwd>"), MsiSession.InstallMessage.INFO);
        }

        /// <summary>
        /// Creates the configured user on the admin database through the mongo shell without
        /// authenticating, so the server must be running without authorization at that point. It is
        /// skipped when the connection string lacks a username or a password.
        /// </summary>
        private void AddMongoDbUser()
        {
            /* before adding a new user we should validate that there isn't already a user created */
            if (Utility.IsEmpty(MongoConnectionParams.Username) || Utility.IsEmpty(MongoConnectionParams.Password))
            {
                _session.Log("No user detected in connection string.  ProU will skip adding user to database.", MsiSession.InstallMessage.INFO);
                return;
            }

            var userName = MongoConnectionParams.Username;
            var password = MongoConnectionParams.Password;
            // Up to four attempts: after a failure at i = 0, 1 or 2 it sleeps 10 seconds and
            // retries, and the failure at i = 3 throws, for at most 30 seconds of waiting.
            for (int i = 0; ; i++)
            {
                try
                {
                    string result;
                    var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                    _session.Log("AddMongoDbUser-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);

                    // Listing users serves as a check that the shell can reach the server; its
                    // output is only tested for being non-empty.
                    using (var command = _commandFactory.CreateMongoCommand(_session, dirHint, false))
                    {
                        result = command
                            .Use("admin")
                            .Evaluate("printjson(db.getUsers())")
                            .ExpectOutput()
                            .Run();
                    }

                    if (String.IsNullOrEmpty(result) || result.Length == 0)
                    {
                        throw new Exception("Failed to read response from Mongo.");
                    }

                    // The user script, built by MongoUserScript.Replace from the credentials, is
                    // fed to the shell on standard input and not passed as an evaluated argument.
                    using (var command = _commandFactory.CreateMongoCommand(_session, dirHint, false))
                    {
                        result = command
                            .Use("admin")
                            .EvaluateFromStdin(MongoUserScript.Replace(userName, password))
                            .ExpectOutput()
                            .Run();
                    }
                    break;
                }
                catch (Exception ex)
                {
                    _session.Log("Mongo failed to create a user. => " + ex.Message, MsiSession.InstallMessage.INFO);

                    if (i <= 2)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                        continue;
                    }
                    else
                    {
                        throw new Exception("Mongo failed to create a user.");
                    }
                }
            }
        }

        /// <summary>
        /// Drops the local database with the same retry pattern as AddMongoDbUser: four attempts
        /// with 10-second pauses, succeeding only on a reply with ok equal to 1.
        /// </summary>
        private void DeleteMongoLocalDb()
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    string result;
                    var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                    _session.Log("DeleteMongoLocalDb-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);

                    using (var command = _commandFactory.CreateMongoCommand(_session, dirHint, false))
                    {
                        result = command
                        .Use("local")
                        .Evaluate("printjson(db.dropDatabase())")
                        .ExpectOutput()
                        .Run();
                    }

                    // errmsg is only logged; a reply without ok equal to 1 counts as a failed
                    // attempt and is retried.
                    var json = result.ParseJson<dynamic>();
                    if (json.errmsg != null)
                    {
                        _session.Log("Mongo Error Response: {0}", json.errmsg);
                    }

                    if (json.ok == 1)
                    {
                        break;
                    }
                    else
                    {
                        throw new Exception("Failed to read response from Mongo to delete database.");
                    }
                }
                catch (Exception ex)
                {
                    _session.Log("Mongo failed to delete local database. => " + ex.Message, MsiSession.InstallMessage.INFO);

                    if (i <= 2)
                    {
                        System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                        continue;
                    }
                    else
                    {
                        throw new Exception("Mongo failed to delete local database.");
                    }
                }
            }
        }

        /// <summary>
        /// Saves ConnectionString and the database location to the host settings, then hands a
        /// derived connection string to the disk service. The disk service is stopped for the
        /// update and started afterwards, and any failure is logged and rethrown.
        /// </summary>
        private void UpdateDbConnectionString()
        {
            try
            {
                String connectionString = ConnectionString;
                string maskedConnectionString = Utility.MaskUri(connectionString, "<masked_pwd>");
                _session.Log("UpdateDbConnectionString-> Escaping connection string " + maskedConnectionString, MsiSession.InstallMessage.INFO);

                // The settings object comes from the kernel, so a kernel must have been built
                // before this call, as NewSetup does.
                IProuSettingsFile prouSettings = _kernel.Get<IProuSettingsFile>();
                prouSettings.Database.SetConnectionString(ConnectionString);
                if (!IO.Directory.Exists(_prouDirectory))
                {
                    _session.Log("UpdateDbConnectionString-> Directory does not exist, creating it", MsiSession.InstallMessage.INFO);
                    IO.Directory.CreateDirectory(_prouDirectory);
                }
                var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                _session.Log("UpdateDbConnectionString-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);
                // The database location stored in the settings is the directory that holds
                // mongod.cfg.
                prouSettings.Database.DatabaseLocation = dirHint;
                _session.Log("UpdateDbConnectionString-> Saving to file", MsiSession.InstallMessage.INFO);
                // The save result is only logged; a false result does not stop the disk-service
                // update.
                bool result = prouSettings.SaveToFile(_prouDirectory);
                _session.Log($"UpdateDbConnectionString-> Saved to file, success = {result}", MsiSession.InstallMessage.INFO);

                Stop(FLEXDISK_SERVICE_NAME);
                _session.Log("UpdateDbConnectionString-> Updating Flexdisk", MsiSession.InstallMessage.INFO);
                // Same servers and credentials as the main string, but with the flexdisk database
                // and admin as the authentication source.
                var connectionStringParams = _mongoConnectionStringBuilder.GetConnectionStringParams(ConnectionString);
                connectionStringParams.DatabaseName = "flexdisk";
                connectionStringParams.AuthenticationSource = "admin";
                var flexDiskConnectionString = _mongoConnectionStringBuilder.BuildConnectionString(connectionStringParams);
                // The built string is unescaped before it is sent, and both forms are logged with
                // the password masked.
                string unescapedConnectionString = flexDiskConnectionString.UnescapeUriString();
                _session.Log("UpdateDbConnectionString-> Sending connection string to FlexDisk: before " + Utility.MaskUri(flexDiskConnectionString, "<masked_pwd>") + " after " + Utility.MaskUri(unescapedConnectionString, "<masked_pwd>"), MsiSession.InstallMessage.INFO);

                using (var command = _commandFactory.CreateFlexDiskServiceCommand(_session, _prouDirectory))
                {
                    command
                        .SetDbConnectionString(unescapedConnectionString)
                        .ExpectOutput(LogLevel.Debug)
                        .Run();
                }
                _session.Log("UpdateDbConnectionString-> Flexdisk updated", MsiSession.InstallMessage.INFO);
                _session.Log("UpdateDbConnectionString-> starting Flexdisk service", MsiSession.InstallMessage.INFO);
                Start(FLEXDISK_SERVICE_NAME);
            }
            catch (Exception ex)
            {
                _session.Log("UpdateDbConnectionString-> failed => " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        private static string EscapeConnectionString(string connectionString)
        {
            var match = _urlReplaceRegex.Match(connectionString);
            if (!match.Success)
            {
                return connectionString;
            }

            var user = Uri.EscapeDataString(match.Groups["user"].Value);
            var pwd = Uri.EscapeDataString(match.Groups["pwd"].Value);

            // The replacement keeps group 1 and group 4 and puts {0}:{1} between them; Utility.F
            // receives that text together with the escaped user and password.
            return Utility.F(_urlReplaceRegex.Replace(connectionString, "$1{0}:{1}$4"), new object[] { user, pwd });
        }

        /// <summary>
        /// Does nothing for a missing or already stopped service. Otherwise it stops the service
        /// and waits up to WAIT_TIMEOUT seconds, and a timeout is logged and rethrown.
        /// </summary>
        private void Stop(string serviceName)
        {
            var serviceState = ServiceUtils.GetServiceStatus(serviceName, _session);
            if (serviceState == ServiceUtils.ServiceStatus.NotFound)
            {
                _session.Log("The service " + serviceName + " was not found; won't stop.", MsiSession.InstallMessage.INFO);
                return;
            }

            if (serviceState == ServiceUtils.ServiceStatus.Stopped)
            {
                return;
            }

            _session.Log("Stopping the " + serviceName + " service...", MsiSession.InstallMessage.INFO);

            try
            {
                // Only the service timeout exception is caught here; any other failure propagates
                // without this log line.
                ServiceUtils.StopService(serviceName, _session);
                ServiceUtils.WaitForStatus(serviceName, ServiceUtils.ServiceStatus.Stopped, TimeSpan.FromSeconds(WAIT_TIMEOUT), _session);
                _session.Log($"The {serviceName} service status is now set to {ServiceUtils.GetServiceStatus(serviceName, _session)}.", MsiSession.InstallMessage.INFO);
            }
            catch (System.ServiceProcess.TimeoutException timeOutEx)
            {
                _session.Log("Could not stop the MongoDB service. Manual intervention may be needed. Error: " + timeOutEx.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Does nothing for a missing or already running service. Otherwise it starts the service,
        /// waits up to WAIT_TIMEOUT seconds for Running, and then waits five more seconds.
        /// </summary>
        private void Start(string serviceName)
        {
            var serviceState = ServiceUtils.GetServiceStatus(serviceName, _session);
            if (serviceState == ServiceUtils.ServiceStatus.NotFound)
            {
                _session.Log("The service " + serviceName + " was not found; won't start.", MsiSession.InstallMessage.INFO);
                return;
            }


            if (serviceState == ServiceUtils.ServiceStatus.Running)
            {
                return;
            }

            _session.Log("Starting the " + serviceName + " service...", MsiSession.InstallMessage.INFO);

            try
            {
                ServiceUtils.StartService(serviceName, _session);
                ServiceUtils.WaitForStatus(serviceName, ServiceUtils.ServiceStatus.Running, TimeSpan.FromSeconds(WAIT_TIMEOUT), _session);
                // The extra five seconds give the process time to accept connections after the
                // service manager reports Running; the shell commands that follow depend on that.
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
                _session.Log($"The {serviceName} service status is now set to {ServiceUtils.GetServiceStatus(serviceName, _session)}.", MsiSession.InstallMessage.INFO);
            }
            catch (System.ServiceProcess.TimeoutException timeOutEx)
            {
                _session.Log($"Could not start the {serviceName} service. Manual intervention may be needed. Error: " + timeOutEx.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Deletes the service registration through sc; failures are logged and rethrown, and
        /// callers swallow only InvalidOperationException.
        /// </summary>
        private void Uninstall()
        {
            try
            {
                using (var command = _commandFactory.CreateScCommand(_session))
                {
                    command
                        .Delete(MONGODB_SERVICE_NAME)
                        .ExpectOutput()
                        .Run();
                }
            }
            catch (Exception ex)
            {
                _session.Log("Uninstall-> MongoDB service could not be uninstalled. Message: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Installs the Mongod server as a service.
        /// </summary>
        public void Install()
        {
            // Installs mongod as a service from the directory of _cfgFile with that config file.
            // From 5.0.25 on it adds tlsUseSystemCA=true, which UpgradeMongoVersion later looks
            // for on the service command line.
            try
            {
                var dirHint = IO.Path.GetDirectoryName(_cfgFile);
                Version mongoVersion = GetMongoDbVersion(dirHint);
                _session.Log("Install-> Directory hint to find mongod: " + dirHint, MsiSession.InstallMessage.INFO);
                using (var command = _commandFactory.CreateMongoDCommand(_session, dirHint))
                {
                    string tlsUseSystemCA = "";

                    // Example: 5.0.31 is at or above 5.0.25 and gets the option, while 4.4.x does
                    // not.
                    if (mongoVersion >= new Version("5.0.25"))
                    {
                        tlsUseSystemCA = "tlsUseSystemCA=true";
                    }

                    // The config path is quoted so that a directory containing spaces stays one
                    // argument.
                    string pathToConfigFile = "\"" + _cfgFile + "\"";

                    command
                        .Install(pathToConfigFile, tlsUseSystemCA)
                        .ExpectOutput()
                        .Run();
                }
            }
            catch (Exception ex)
            {
                _session.Log("Install-> MongoDB service could not be installed. Message: " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Deletes every .pdb file directly under bin, optionally with the service stopped and
        /// started around it. A file that cannot be deleted is logged and skipped; a missing bin
        /// folder throws.
        /// </summary>
        internal void RemovePdbFiles(string mongoDirectory, bool stopService = false)
        {
            _session.Log("Removing PDB files...", MsiSession.InstallMessage.INFO);
            if (stopService)
            {
                Stop(MONGODB_SERVICE_NAME);
            }
            var binFolder = IO.Path.Combine(mongoDirectory, @"bin");
            var folder = new IO.DirectoryInfo(binFolder);
            var files = folder.GetFiles();
            // The extension is compared with ".pdb" through EqualsIc, and only files directly in
            // bin are included.
            var pdbs = files.Where(f => f.Extension.EqualsIc(".pdb")).ToList();
            foreach (IO.FileInfo pdbFile in pdbs)
            {
                try
                {
                    _session.Log("Removing file: " + pdbFile.FullName, MsiSession.InstallMessage.INFO);
                    IO.File.Delete(pdbFile.FullName);
                }
                catch (Exception ex)
                {
                    _session.Log($"Failed to remove file {pdbFile.FullName} : {ex.Message}", MsiSession.InstallMessage.INFO);
                }
            }
            if (stopService)
            {
                Start(MONGODB_SERVICE_NAME);
            }
        }

        /// <summary>
        /// Builds its own kernel and takes the connection string from the stored settings file
        /// before writing the license-server settings.
        /// </summary>
        internal void UpdateLicenseServerFile()
        {
            /* initialize the Ninject kernel which manages all the dependency injection. */
            _kernel = new StandardKernel(new InstallerOnlySetup(true));

            _mongoConnectionStringBuilder = _kernel.Get<IMongoConnectionStringBuilder>();

            ConnectionString = _kernel.Get<IProuSettingsFile>().Database.ConnectionString;

            SetLicenseServerFile();
        }



        /// <summary>
        /// Edits the ProfileUnity.LicenseServer.exe.xml setting file with the correct connection string.
        /// </summary>
        private void SetLicenseServerFile()
        {
            // Writes the port, the database connection string and the contact address into the
            // license-server XML once, then restarts that service. A missing file throws, and an
            // existing contact address skips the whole update.
            try
            {
                string subMessage = "Configuring settings for ProfileUnity License Server...";
                _session.Log(subMessage, MsiSession.InstallMessage.INFO);
                Utility.StatusMessage(_session, subMessage);
                var settingsFile = IO.Path.Combine(_prouDirectory, @"License Server\ProfileUnity.LicenseServer.exe.xml");
                _session.Log("SetLicenseServerFile-> Checking to see if file exists. File: " + settingsFile, MsiSession.InstallMessage.INFO);

                if (!IO.File.Exists(settingsFile))
                {
                    _session.Log("SetLicenseServerFile-> The license setup file " + settingsFile + " was not found.", MsiSession.InstallMessage.INFO);
                    throw new IO.FileNotFoundException("The file " + settingsFile + " was not found.");
                }
                XElement root = XElement.Load(settingsFile);
                // A non-empty contact address means the file was configured earlier, so reruns
                // leave all three settings untouched.
                if (SettingNodeHasValue(root, "LicenseServerContactAddress"))
                {
                    // No need to change as it's already configured
                    _session.Log("SetLicenseServerFile->The License setup file has already been configured; skipping.", MsiSession.InstallMessage.INFO);
                    return;
                }

                try
                {
                    // A failed stop is only logged; the settings are still written and a start is
                    // still attempted.
                    Stop("ProfileUnity.LicenseServer");
                }
                catch (Exception ex)
                {
                    _session.Log($"SetLicenseServerFile-> There was a problem stopping the service: {ex.Message}", MsiSession.InstallMessage.INFO);
                }

                // migrate Port setting
                AddOrReplaceSettingNode(root, "Port", "443");

                // migrate MongoConnStr setting
                AddOrReplaceSettingNode(root, "MongoConnStr", ConnectionString, true);

                // migrate LicenesServerContactAddress setting
                AddOrReplaceSettingNode(root, "LicenseServerContactAddress", Utility.ToUri(Utility.Fqdn).Host);
                // The whole XML is logged after the three settings have been added or replaced.
                _session.Log(root.ToString(), MsiSession.InstallMessage.INFO);

                root.Save(settingsFile);
                _session.Log("SetLicenseServerFile-> ProfileUnity License Server settings updated.", MsiSession.InstallMessage.INFO);

                // restart ProfileUnity License Server
                Start("ProfileUnity.LicenseServer");
            }
            catch (Exception ex)
            {
                _session.Log("SetLicenseServerFile-> failed => " + ex.Message, MsiSession.InstallMessage.INFO);
                throw;
            }
        }

        /// <summary>
        /// Replaces the value attribute of the first setting child with the given name, or appends
        /// a new setting element. Every setting child must carry a name attribute, because its
        /// value is read without a check.
        /// </summary>
        private void AddOrReplaceSettingNode(XElement root, string settingName, string settingValue, bool encryptIfNeeded = false)
        {
            if (encryptIfNeeded && !String.IsNullOrWhiteSpace(settingValue))
            {
                if (!settingValue.All(c => Char.IsLetterOrDigit(c) || "+/=".Contains(c)))
                {
                    settingValue = settingValue.AesEncrypt();
                }
            }

            // Only direct children named setting are searched, and the first match wins.
            foreach (var el in root.Elements())
            {
                if (el.Name.LocalName == "setting")
                {
                    var name = el.Attribute("name").Value;
                    if (name == settingName)
                    {
                        el.SetAttributeValue("value", settingValue);
                        return;
                    }
                }
            }

            // Appended without a namespace, at the end of the root.
            XElement setting = new XElement(XName.Get("setting"));
            setting.SetAttributeValue("name", settingName);
            setting.SetAttributeValue("value", settingValue);
            root.Add(setting);
        }

        /// <summary>
        /// Looks only at direct setting children. The first one with the given name decides: true
        /// when its value attribute is not empty or whitespace, false when it is. No match gives
        /// false.
        /// </summary>
        private bool SettingNodeHasValue(XElement root, string settingName)
        {
            foreach (var el in root.Elements())
            {
                if (el.Name.LocalName == "setting")
                {
                    var name = el.Attribute("name").Value;
                    if (name == settingName)
                    {
                        return !String.IsNullOrWhiteSpace(el.Attribute("value").Value);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the certificate selector text from a config file, which ReCreateConfiguration
        /// writes as thumbprint=&lt;hash&gt;. net.tls is preferred over the older net.ssl, and null
        /// is returned when neither has a selector or the file cannot be read.
        /// </summary>
        public string GetMongoConfigurationCertThumbprint(string configFilePath)
        {
            _session.Log("GetMongoConfigurationCertThumbprint: " + configFilePath, MsiSession.InstallMessage.INFO);
            var config = ReadConfigFile(configFilePath);

            if (config?.Net != null)
            {
                // The tls section wins when both sections carry a selector.
                if (config.Net.Tls != null && !String.IsNullOrEmpty(config.Net.Tls.CertificateSelector))
                {
                    return config.Net.Tls.CertificateSelector;
                }

                //deprecated
                if (config.Net.Ssl != null && !String.IsNullOrEmpty(config.Net.Ssl.CertificateSelector))
                {
                    return config.Net.Ssl.CertificateSelector;
                }
            }

            return null;
        }

        /// <summary>
        /// Same YAML read as GetConfigFile but from an explicit path, and it leaves _cfgFile
        /// unchanged; a missing file or a parse error is logged and gives null.
        /// </summary>
        private MongoConfigFile ReadConfigFile(string configFilePath)
        {
            MongoConfigFile configFile = null;
            try
            {
                if (!IO.File.Exists(configFilePath))
                {
                    throw new IO.FileNotFoundException(CFG_FILE_NAME);
                }

                var r = new StringReader(IO.File.ReadAllText(configFilePath));
                var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                       .WithNamingConvention(new YamlDotNet.Serialization.NamingConventions.CamelCaseNamingConvention())
                       .IgnoreUnmatchedProperties()
                       .Build();
                configFile = deserializer.Deserialize<MongoConfigFile>(r);
            }
            catch (Exception ex)
            {
                _session.Log("Exception occurred attempting to deserialize config file as yaml, Reason: " + ex.Message, MsiSession.InstallMessage.INFO);
            }
            return configFile;
        }
    }
}
