/*
 * Controls the lifecycle of the hosted web service. Start snapshots the authentication, SAML and
 * domain settings, opens the firewall port, ensures a certificate when SSL is on, records the URIs
 * the service answers on, runs ProuHost and subscribes to maintenance, database and license state
 * changes. Stop unsubscribes, stops the host and clears sessions and user mappings. Both take one
 * lock and check State so that repeated calls do nothing. RestartRequired compares live settings
 * and the certificate hash with the snapshot from Start, and the event handlers move
 * WebServiceMode between Normal, Maintenance, DatabaseDead, LicenseNoAllocation and Uninitialized.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.AspNet.Manager
{
    public class WebServiceManager : IWebServiceManager
    {
        // Static
        private const string URI_ADDRESS = "http://{0}:{1}";
        private const string URI_ADDRESS_SSL = "https://{0}:{1}";
        /// <summary>
        /// The host name is read once when the type initialises, so every BaseUri uses the same
        /// FQDN for the life of the process.
        /// </summary>
        private static readonly string _hostName = EnvironmentUtility.Fqdn;

        // Managers
        private readonly ILicenseManager _licenseManager;
        private readonly ICertificateManager _certificateManager;
        private readonly IFirewallManager _firewallManager;
        private readonly ILogManager _logManager;
        private readonly IMaintenanceManager _maintenanceManager;
        private readonly IProfileUnityUserMapper _profileUnityUserMapper;
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        /// <summary>
        /// Serialises Start and Stop so their state checks and transitions cannot interleave.
        /// </summary>
        private readonly object _serviceLock = new object();
        private readonly ISessionManager _sessionManager;

        // Service variables
        private List<Uri> _uris = new List<Uri>();
        /// <summary>
        /// These cached values are set in Start and compared against live settings in
        /// RestartRequired.
        /// </summary>
        private bool _cachedGovMode;
        private string _cachedAuthenticationMode;
        private bool _cachedUseStartTlsForUserValidation;
        private SamlIdentityProvider _cachedSamlIdentityProvider;
        private string _cachedAuthenticationDomain;
        /// <summary>
        /// Remembers the overwrite flag passed to the last Start, which is then handed to
        /// certificate installation.
        /// </summary>
        private bool _forceCertificateOverwrite;
        private ManagerState _state;
        private IEntityLockManager _entityLockManager;

        #region IManager
        public WebServiceManager(ILogManager logManager, ISessionManager sessionManager, ICertificateManager certificateManager, IMaintenanceManager maintenanceManager,
            IFirewallManager firewallManager, IWebProuSettings webProuSettings, IProuDatabaseManager prouDatabaseManager, IMiscellaneousSettings miscellaneousSettings,
            IProfileUnityUserMapper profileUnityUserMapper, IActiveDirectoryManager activeDirectoryManager, ILicenseManager licenseManager, IEntityLockManager entityLockManager)
        {
            _logManager = logManager;
            _sessionManager = sessionManager;
            _licenseManager = licenseManager;
            _certificateManager = certificateManager;
            _maintenanceManager = maintenanceManager;
            _firewallManager = firewallManager;
            Settings = webProuSettings;
            MiscellaneousSettings = miscellaneousSettings;
            _prouDatabaseManager = prouDatabaseManager;
            _profileUnityUserMapper = profileUnityUserMapper;
            _activeDirectoryManager = activeDirectoryManager;
            _entityLockManager = entityLockManager;
        }

        public bool RestartRequired
        {
            get
            {
                // When our certificate changes, we need to restart the service
                string hashString;
                // Any exception while reading the current certificate hash, e.g. when no
                // certificate is present, is treated as needing a restart.
                try
                {
                    hashString = _certificateManager.CurrentCertificate.GetCertHashString();
                }
                catch
                {
                    // no cert, restart
                    _logManager.Warn("Certificate not found.");
                    return true;
                }

                var baseUri = BaseUri;
                // The user-supplied certificate hash takes precedence when set, and otherwise the
                // generated certificate's hash is expected.
                var certHashCached = Settings.UserCertificateHash.IsEmpty() ? Settings.CertificateHash : Settings.UserCertificateHash;
                // Domain and StartTLS changes count only when the mode contains "ldap" (any case);
                // a change to host, port or SSL yields a BaseUri not among the registered URIs
                // (e.g. turning SSL on changes http to https), which also forces a restart.
                var val = Settings.GovMode != _cachedGovMode
                          || !AuthenticationModesEqual(Settings.AuthenticationMode, _cachedAuthenticationMode)
                          || Settings.SamlIdentityProvider != _cachedSamlIdentityProvider
                          || (Settings.AuthenticationMode.Contains("ldap", StringComparison.InvariantCultureIgnoreCase) && _activeDirectoryManager.Settings.Domain != _cachedAuthenticationDomain)
                          || (Settings.AuthenticationMode.Contains("ldap", StringComparison.InvariantCultureIgnoreCase) && Settings.UseStartTlsForUserValidation != _cachedUseStartTlsForUserValidation)
                          || !_uris.Contains(baseUri)
                          || !hashString.EqualsIc(certHashCached);

                _logManager.Debug($"WebService restart required: {val}");

                return val;
            }
        }
        public IWebProuSettings Settings { get; }
        public IMiscellaneousSettings MiscellaneousSettings { get; }

        // We do what is necessary to restart this service
        public void Restart()
        {
            // Restarts without forcing the certificate to be overwritten.
            Restart(false);
        }

        public void Start()
        {
            Start(false);
        }

        public void Stop()
        {
            Stop(false);
        }

        /// <summary>
        /// Passes true so ProuHost.Stop is told the NT service is being restarted.
        /// </summary>
        public void StopForRestart()
        {
            Stop(true);
        }

        /// <summary>
        /// Does nothing when already Idle or Stopping.
        /// </summary>
        public void Stop(bool restartNtService)
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Idle || State == ManagerState.Stopping)
                    return;

                _logManager.Info("Web Services Manager Stopping");

                // Trigger maintenance listeners
                _maintenanceManager.StateChange -= MaintenanceManagerOnStateChange;
                _prouDatabaseManager.StateChange -= ProuDatabaseManagerOnStateChange;
                _licenseManager.StateChange -= LicenseManagerOnStateChange;

                // Dispose
                ProuHost.Stop(restartNtService);
                _sessionManager.Clear();
                _profileUnityUserMapper.ClearMappings();

                _logManager.Info("Web Services Manager Stopped");
                // Idle is set only after the host is stopped and state is cleared; the setter
                // raises StateChange.
                State = ManagerState.Idle;
            }
        }
        #endregion

        // Services
        public Uri BaseUri => new Uri(EnableSsl ? URI_ADDRESS_SSL.F(_hostName, Port) : URI_ADDRESS.F(_hostName, Port));
        /// <summary>
        /// These read the settings on every access, so BaseUri always reflects the current
        /// configuration, which RestartRequired relies on.
        /// </summary>
        public bool EnableSsl => Settings.EnableSsl;
        private bool EnforceClientCertificate => Settings.EnforceClientCertificate;
        private uint Port => Settings.Port;

        /// <summary>
        /// Stop() passes false to Stop(bool), so a plain restart does not tell the host to restart
        /// the NT service.
        /// </summary>
        public void Restart(bool forceCertificateOverwrite)
        {
            Stop();
            Start(forceCertificateOverwrite);
        }

        /// <summary>
        /// Returns at once when Running or Starting, so overlapping starts and handler-triggered
        /// starts happen only once.
        /// </summary>
        public void Start(bool forceCertificateOverwrite)
        {
            lock (_serviceLock)
            {
                // If already started, no need to do anything
                if (State == ManagerState.Running || State == ManagerState.Starting)
                    return;

                // Starting is published before any work, so a re-entrant Start during startup
                // returns early.
                State = ManagerState.Starting;
                _logManager.Info("Web Services Manager Starting");


                // cache stuff
                _cachedGovMode = Settings.GovMode;
                // These snapshots are the baseline RestartRequired compares against; only
                // UpdateCachedAuthDomain refreshes one outside Start.
                _cachedAuthenticationMode = Settings.AuthenticationMode;
                _logManager.Debug("Authentication Mode: " + _cachedAuthenticationMode);
                _cachedUseStartTlsForUserValidation = Settings.UseStartTlsForUserValidation;
                _cachedSamlIdentityProvider = Settings.SamlIdentityProvider;
                _cachedAuthenticationDomain = _activeDirectoryManager.Settings.Domain;
                _logManager.Debug("Authentication Domain: " + _cachedAuthenticationDomain);

                // Pre-Startup 
                _firewallManager.OpenPort(BaseUri.Port);

                // Cache off info for determining if restart is required.
                _forceCertificateOverwrite = forceCertificateOverwrite;

                // Certificate installation
                if (EnableSsl)
                    _certificateManager.EnsureCertificateInstalled(_forceCertificateOverwrite);

                _logManager.Info($"Enforce Client Certificate: {EnforceClientCertificate}");

                _uris.Clear();
                _uris = new List<Uri>{
                        BaseUri,
                        new Uri("{0}://{1}:{2}".F(BaseUri.Scheme, "localhost", BaseUri.Port)),
                        new Uri("{0}://{1}:{2}".F(BaseUri.Scheme, "127.0.0.1", BaseUri.Port)),
                        new Uri("{0}://{1}:{2}".F(BaseUri.Scheme, EnvironmentUtility.MachineName, BaseUri.Port))
                    };
                _uris.AddRange(EnvironmentUtility.IpAddresses.Select(ip => new Uri("{0}://{1}:{2}".F(BaseUri.Scheme, ip, BaseUri.Port))));

                bool swaggerEnabled;

                // A missing or unparsable EnableSwagger setting leaves Swagger off.
                if (!bool.TryParse(ConfigurationManager.AppSettings["EnableSwagger"] ?? "", out swaggerEnabled))
                    swaggerEnabled = false;

                ProuHost.Run([], (uint)BaseUri.Port, swaggerEnabled);

                // Locally held entity locks are cleared each time the service starts.
                _entityLockManager.RemoveAllLocal();

                _logManager.Info("Web Services Manager Started");
                _logManager.Info($"Web URI: {BaseUri}");

                // Listen for Maintenance
                _maintenanceManager.StateChange += MaintenanceManagerOnStateChange;

                // Listen for Database
                _prouDatabaseManager.StateChange += ProuDatabaseManagerOnStateChange;

                // Listen for License
                _licenseManager.StateChange += LicenseManagerOnStateChange;

                State = ManagerState.Running;
            }
        }

        /// <summary>
        /// The setter raises StateChange only when the value actually changes.
        /// </summary>
        public ManagerState State
        {
            get { return _state; }
            private set
            {
                if (_state == value)
                    return;
                _state = value;
                OnStateChange();
            }
        }
        public event EventHandler<ManagerState> StateChange;
        public WebServiceMode WebServiceMode { get; private set; }

        #region Events
        /// <summary>
        /// Starts the service if needed; maintenance Running or Starting means Maintenance mode,
        /// otherwise Normal when the database is running and Uninitialized if not.
        /// </summary>
        private void MaintenanceManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Running)
                Start();

            // Maintenance mode starting or started
            if (managerState == ManagerState.Running
                || managerState == ManagerState.Starting)
            {
                WebServiceMode = WebServiceMode.Maintenance;
                return;
            }

            // Maintenance mode stopping or stopped

            // If database is running, set the Mode as normal
            if (_prouDatabaseManager.State == ManagerState.Running)
            {
                WebServiceMode = WebServiceMode.Normal;
                return;
            }

            WebServiceMode = WebServiceMode.Uninitialized;
        }

        /// <summary>
        /// Starts the service if needed; any license state change moves Normal or Uninitialized to
        /// LicenseNoAllocation, whatever the new license state, and other modes are kept.
        /// </summary>
        private void LicenseManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Running)
                Start();

            if (WebServiceMode == WebServiceMode.Normal || WebServiceMode == WebServiceMode.Uninitialized)
                WebServiceMode = WebServiceMode.LicenseNoAllocation;
        }

        private void OnStateChange()
        {
            // Copying the delegate first means the null check and the call see the same subscriber
            // list.
            var sc = StateChange;
            sc?.Invoke(this, State);
        }

        /// <summary>
        /// Starts the service if needed, then leaves the mode alone while maintenance runs.
        /// </summary>
        private void ProuDatabaseManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Running)
                Start();

            // If Maintenance is now running
            if (_maintenanceManager.State == ManagerState.Running)
                return;

            // Database mode starting or started
            if (managerState == ManagerState.Running
                || managerState == ManagerState.Starting)
            {
                // In case mode was Database dead
                if (WebServiceMode == WebServiceMode.DatabaseDead)
                    WebServiceMode = WebServiceMode.Normal;
                
                // In case mode was Uninitialized
                if(managerState == ManagerState.Running && WebServiceMode == WebServiceMode.Uninitialized)
                    WebServiceMode = WebServiceMode.Normal;

                return;
            }

            // Database mode stopping or stopped
            if (WebServiceMode == WebServiceMode.Normal || WebServiceMode == WebServiceMode.Uninitialized)
                WebServiceMode = WebServiceMode.DatabaseDead;

        }
        #endregion

        /// <summary>
        /// Compares the current and cached authentication modes, handling both legacy
        /// (AuthenticationModeFlag) and new comma-separated mode string formats.
        /// </summary>
        private static bool AuthenticationModesEqual(string current, string cached)
        {
            // Both null
            if (current == null && cached == null)
                return true;
            // Exactly one null counts as a change.
            if (current == null || cached == null)
                return false;

            // Try parsing both as legacy combined flags (e.g. "LocalUserDatabase, Ldap")
            if (Enum.TryParse<AuthenticationModeFlag>(current, true, out var currentFlag) &&
                Enum.TryParse<AuthenticationModeFlag>(cached, true, out var cachedFlag))
                return currentFlag == cachedFlag;

            // One or both are new comma-separated format - normalize and compare
            var currentModes = current.Split(',').Select(s => s.Trim().ToLowerInvariant()).OrderBy(s => s).ToArray();
            // When flag parsing fails, modes are trimmed, lower-cased and sorted, so "Saml, ldap"
            // and "LDAP,saml" both become [ldap, saml] and compare equal; duplicates still count,
            // so "ldap,ldap" differs from "ldap".
            var cachedModes = cached.Split(',').Select(s => s.Trim().ToLowerInvariant()).OrderBy(s => s).ToArray();
            return currentModes.SequenceEqual(cachedModes);
        }
        /// <summary>
        /// Refreshes only the domain snapshot, so a domain change applied this way does not make
        /// RestartRequired report true.
        /// </summary>
        public void UpdateCachedAuthDomain()
        {
            _cachedAuthenticationDomain = _activeDirectoryManager.Settings.Domain;
        }
    }
}
