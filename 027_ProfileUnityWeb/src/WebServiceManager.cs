/*
 * Runs the self-hosted Nancy web service. Start saves a copy of the settings that affect
 * authentication, opens the firewall port, and makes sure a certificate is bound when SSL is on.
 * It then builds the listen URIs (FQDN, localhost, loopback, machine name and each IP address),
 * starts the host, and subscribes to state changes from maintenance, database and license. Those
 * handlers start the service if needed and switch WebServiceMode. RestartRequired compares the
 * saved copy, the URI list and the certificate hash with the current settings. Start and Stop
 * serialize on _serviceLock, and the State setter raises StateChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Hosting.Self;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.Security.Encryption;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Web
{
    public class WebServiceManager : IWebServiceManager
    {
        #region Constants

        /// <summary>
        /// Read once when the type initializes. It is used in BaseUri and as the host name given to
        /// a newly created certificate.
        /// </summary>
        private static readonly string _hostName = EnvironmentUtility.Fqdn;
        private const string URI_ADDRESS = "http://{0}:{1}";
        private const string URI_ADDRESS_SSL = "https://{0}:{1}";

        #endregion

        #region Fields

        private readonly ILicenseManager _licenseManager;
        private readonly ICertificateManager _certificateManager;
        private readonly IFirewallManager _firewallManager;
        private readonly ILogManager _logManager;
        private readonly IMaintenanceManager _maintenanceManager;
        private readonly IProfileUnityUserMapper _profileUnityUserMapper;
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly ISessionManager _sessionManager;
        /// <summary>
        /// The cached fields hold the values taken by Start. RestartRequired compares them with
        /// live settings to decide whether the running host is stale.
        /// </summary>
        private bool _cachedGovMode;
        private string _cachedAuthenticationMode;
        private bool _cachedUseStartTlsForUserValidation;
        private SamlIdentityProvider _cachedSamlIdentityProvider;
        private string _cachedAuthenticationDomain;
        private bool _forceCertificateOverwrite;
        private HostConfiguration _hostConfiguration;
        private NancyHost _nancyHost;
        private readonly object _serviceLock = new object();
        private ManagerState _state = ManagerState.Stopped;
        /// <summary>
        /// The prefixes last given to NancyHost. RestartRequired checks that the current BaseUri is
        /// among them, so a change of port, scheme or host name reports a restart.
        /// </summary>
        private List<Uri> _uris = new List<Uri>();
        private IEntityLockManager _entityLockManager;

        #endregion

        #region Constructors

        public WebServiceManager(
            ILogManager logManager,
            ISessionManager sessionManager,
            ICertificateManager certificateManager,
            IMaintenanceManager maintenanceManager,
            IFirewallManager firewallManager,
            IWebProuSettings webProuSettings,
            IProuDatabaseManager prouDatabaseManager,
            IProfileUnityUserMapper profileUnityUserMapper,
            IActiveDirectoryManager activeDirectoryManager,
            ILicenseManager licenseManager,
            IEntityLockManager entityLockManager)
        {
            _logManager = logManager;
            _sessionManager = sessionManager;
            _licenseManager = licenseManager;
            _certificateManager = certificateManager;
            _maintenanceManager = maintenanceManager;
            _firewallManager = firewallManager;
            Settings = webProuSettings;
            _prouDatabaseManager = prouDatabaseManager;
            _profileUnityUserMapper = profileUnityUserMapper;
            _activeDirectoryManager = activeDirectoryManager;
            _entityLockManager = entityLockManager;
        }

        #endregion

        #region Properties

        private bool EnforceClientCertificate
        {
            get { return Settings.EnforceClientCertificate; }
        }

        private uint Port
        {
            get { return Settings.Port; }
        }

        /// <summary>
        /// Any exception while reading the current certificate hash counts as a missing certificate
        /// and forces true. Otherwise a restart is needed when any cached value differs or BaseUri
        /// is not among the listen URIs. Domain and StartTLS changes count only when
        /// AuthenticationMode contains "ldap". A certificate hash mismatch forces true even when
        /// SSL is off. For example, changing Port from 8000 to 8001 leaves BaseUri out of _uris, so
        /// the result is true.
        /// </summary>
        public bool RestartRequired
        {
            get
            {
                string currentCertificateHash;
                try
                {
                    currentCertificateHash = _certificateManager.CurrentCertificate.GetCertHashString();
                }
                catch
                {
                    _logManager.Warn("Certificate not found.");
                    return true;
                }

                Uri baseUri = BaseUri;
                // A user-supplied certificate hash takes precedence over the stored self-signed
                // one whenever it is non-empty.
                string encryptedCertificateHash = Settings.UserCertificateHash.IsEmpty() ? Settings.CertificateHash : Settings.UserCertificateHash;

                bool restartRequired =
                    !(Settings.GovMode == _cachedGovMode &&
                      Settings.AuthenticationMode.EqualsIc(_cachedAuthenticationMode) &&
                      Settings.SamlIdentityProvider == _cachedSamlIdentityProvider &&
                     (!Settings.AuthenticationMode.Contains("ldap", StringComparison.InvariantCultureIgnoreCase) || _activeDirectoryManager.Settings.Domain == _cachedAuthenticationDomain) &&
                     (!Settings.AuthenticationMode.Contains("ldap", StringComparison.InvariantCultureIgnoreCase) || Settings.UseStartTlsForUserValidation == _cachedUseStartTlsForUserValidation) &&
                      _uris.Contains(baseUri)) || !currentCertificateHash.EqualsIc(encryptedCertificateHash);

                _logManager.Debug($"WebService restart required: {restartRequired}");
                return restartRequired;
            }
        }

        public IWebProuSettings Settings { get; }

        #endregion

        #region Manager Spinup, Shutdown, Restart

        /// <summary>
        /// Restarts the web service.  Careful what you call this method.  If the webservier is in the middle of handling a Nancy Request, you may wind up with a deadlock.
        /// </summary>
        public void Restart()
        {
            Restart(false);
        }

        public void Start()
        {
            Start(false);
        }

        /// <summary>
        /// Returns at once when already stopped. State goes straight to Stopped, without passing
        /// through Stopping.
        /// </summary>
        public void Stop()
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Stopped || State == ManagerState.Stopping)
                    return;
                _logManager.Info("Web Services Manager Stopping");

                // The handlers call Start whenever State is not Started. Unsubscribing first keeps
                // a state change during shutdown from bringing the service back up. Start re-adds
                // them, so there is one subscription per run.
                _maintenanceManager.StateChange -= MaintenanceManagerOnStateChange;
                _prouDatabaseManager.StateChange -= ProuDatabaseManagerOnStateChange;
                _licenseManager.StateChange -= LicenseManagerOnStateChange;

                _nancyHost?.Stop();
                // Nulling the host makes the next Start build a new NancyHost with freshly
                // computed URIs and configuration.
                _nancyHost = null;
                _sessionManager.Clear();
                _profileUnityUserMapper.ClearMappings();
                _logManager.Info("Web Services Manager Stopped");
                State = ManagerState.Stopped;
            }
        }

        /// <summary>
        /// Built anew on every read from the current settings, so it follows Port and EnableSsl
        /// changes before any restart.
        /// </summary>
        public Uri BaseUri
        {
            get { return new Uri(EnableSsl ? URI_ADDRESS_SSL.F(_hostName, Port) : URI_ADDRESS.F(_hostName, Port)); }
        }

        public bool EnableSsl
        {
            get { return Settings.EnableSsl; }
        }

        /// <summary>
        /// Stop and Start each take the lock separately, so another thread may act between them.
        /// The forced-overwrite flag reaches certificate port binding only when SSL is enabled.
        /// </summary>
        public void Restart(bool forceCertificateOverwrite)
        {
            Stop();
            Start(forceCertificateOverwrite);
        }

        /// <summary>
        /// Returns at once if already Started or Starting. The settings copy is taken before
        /// anything is built, so RestartRequired measures against what this run actually used.
        /// </summary>
        public void Start(bool forceCertificateOverwrite)
        {
            lock (_serviceLock)
            {
                if (State == ManagerState.Started || State == ManagerState.Starting)
                    return;

                State = ManagerState.Starting;

                _logManager.Info("Web Services Manager Starting");

                _cachedGovMode = Settings.GovMode;
                _cachedAuthenticationMode = Settings.AuthenticationMode;
                _logManager.Debug("Authentication Mode: " + _cachedAuthenticationMode);

                _cachedUseStartTlsForUserValidation = Settings.UseStartTlsForUserValidation;

                _cachedSamlIdentityProvider = Settings.SamlIdentityProvider;

                _cachedAuthenticationDomain = _activeDirectoryManager.Settings.Domain;
                _logManager.Debug("Authentication Domain: " + _cachedAuthenticationDomain);

                // The port comes from BaseUri, so it is the configured Settings.Port.
                _firewallManager.OpenPort(BaseUri.Port, true);
                _forceCertificateOverwrite = forceCertificateOverwrite;


                // The certificate is bound before the host starts, so an HTTPS listener has a
                // certificate to use.
                if (EnableSsl)
                    EnsureCertificateInstalled(_forceCertificateOverwrite);

                _logManager.Info($"Enforce Client Certificate: {EnforceClientCertificate}");
                _hostConfiguration = new HostConfiguration()
                {
                    EnableClientCertificates = EnforceClientCertificate,
                };

                _uris.Clear();

                _uris = new List<Uri>
                {
                    BaseUri,
                    new Uri(BaseUri.Scheme + "://localhost" + ":" + BaseUri.Port),
                    new Uri(BaseUri.Scheme + "://127.0.0.1" + ":" + BaseUri.Port),
                    new Uri(BaseUri.Scheme + "://" + EnvironmentUtility.MachineName + ":" + BaseUri.Port),
                };

                _uris.AddRange(EnvironmentUtility.IpAddresses.Select(ip => new Uri(BaseUri.Scheme + "://" + ip + ":" + BaseUri.Port)));

                // A host that survived without a Stop is reused as-is, so its URIs are not
                // refreshed here.
                if (_nancyHost == null)
                {
                    _nancyHost = new NancyHost(_hostConfiguration, _uris.ToArray());
                }

                _nancyHost.Start();

                _entityLockManager.RemoveAllLocal();
                _logManager.Info("Web Services Manager Started");
                _logManager.Info($"Web URI: {BaseUri}");

                // Subscriptions are added only after the host is running, and State is set last,
                // so the handlers' "not Started" check can still trigger Start during this window.
                _maintenanceManager.StateChange += MaintenanceManagerOnStateChange;
                _prouDatabaseManager.StateChange += ProuDatabaseManagerOnStateChange;
                _licenseManager.StateChange += LicenseManagerOnStateChange;

                State = ManagerState.Started;
            }
        }

        public ManagerState State
        {
            get { return _state; }
            private set
            {
                // StateChange is raised only on a real change; assigning the same state twice
                // raises it once.
                if (_state == value)
                    return;
                _state = value;
                OnStateChange();
            }
        }

        public event EventHandler<ManagerState> StateChange;

        #endregion

        #region Properties & Methods

        /// <summary>
        /// Changed only by the three state-change handlers below. It keeps its default until one of
        /// them runs.
        /// </summary>
        public WebServiceMode WebServiceMode { get; private set; }

        /// <summary>
        /// Looks in the "Root" store first, then in "My". A certificate found only in My is copied
        /// to Root. The hash found is saved as Settings.CertificateHash, and null is returned when
        /// neither store has one.
        /// </summary>
        private string AttachToPreExistingSelfSignedCertifcate()
        {
            string certHash = _certificateManager.FindSelfSignedCertificate("Root");
            if (certHash == null)
            {
                certHash = _certificateManager.FindSelfSignedCertificate("My");
                if (certHash == null) return null;
                _certificateManager.CopyCertificate(certHash, "My", "Root");
            }
            _logManager.Info("Found pre-existing self gen'd certificate.");
            Settings.CertificateHash = certHash;
            Settings.Save();
            return certHash;
        }

        /// <summary>
        /// Chooses a certificate in order: a user-supplied one that is in the store, then the
        /// stored self-signed hash, then any pre-existing self-signed certificate, and last a newly
        /// created one for _hostName. The new one is copied to Root and saved.
        /// </summary>
        public void EnsureCertificateInstalled(bool forceCertificateOverwrite)
        {
            // Check if user supplied own cert
            bool validCert = ValidateUserInstallCertificate(out string certHash);
            if (!validCert)
            {
                validCert = ValidateSelfSignedCertificate(out certHash);
            }
            if (!validCert)
            {
                // Maybe we're upgrading to a new machine and can find a SelfSigned Certificate
                certHash = AttachToPreExistingSelfSignedCertifcate();

                if (certHash.IsEmpty())
                {
                    certHash = _certificateManager.CreateAndAddNewCertificate(_hostName);
                    _certificateManager.CopyCertificate(certHash, "My", "Root");
                    Settings.CertificateHash = certHash;
                    Settings.Save();
                }

            }

            _logManager.Debug($"Secondary certificate validation.");

            // Whichever hash was chosen, it is repaired and bound to the configured port, with
            // forceCertificateOverwrite passed through.
            _certificateManager.RepairCertificate(certHash);
            _certificateManager.ResolvePort(certHash, forceCertificateOverwrite, Settings.Port);
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Maintenance Started or Starting puts the service in Maintenance mode. Any other
        /// maintenance state gives AdministrationMode if the database is started, and Database mode
        /// otherwise.
        /// </summary>
        private void MaintenanceManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Started)
                Start();

            if (managerState == ManagerState.Started || managerState == ManagerState.Starting)
            {
                this.WebServiceMode = WebServiceMode.Maintenance;
            }
            else
                this.WebServiceMode = _prouDatabaseManager.State == ManagerState.Started ? WebServiceMode.AdministrationMode : WebServiceMode.Database;
        }

        /// <summary>
        /// Any license state change moves AdministrationMode or Database mode to InvalidLicense.
        /// This handler does not restore the earlier mode.
        /// </summary>
        private void LicenseManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Started)
                Start();

            if (this.WebServiceMode == WebServiceMode.AdministrationMode || this.WebServiceMode == WebServiceMode.Database)
            {
                this.WebServiceMode = WebServiceMode.InvalidLicense;
            }
        }

        private void OnStateChange()
        {
            StateChange?.Invoke(this, State);
        }

        /// <summary>
        /// Database Started or Starting lifts NoLongRunningTasks to AdministrationMode. Any other
        /// database state moves AdministrationMode or Database mode to NoLongRunningTasks.
        /// InvalidLicense and Maintenance are left as they are.
        /// </summary>
        private void ProuDatabaseManagerOnStateChange(object sender, ManagerState managerState)
        {
            if (State != ManagerState.Started)
                Start();

            // While maintenance runs, the mode is set by the maintenance handler alone, so
            // database changes are ignored after the start check.
            if (_maintenanceManager.State == ManagerState.Started)
                return;

            if (managerState == ManagerState.Started || managerState == ManagerState.Starting)
            {
                if (this.WebServiceMode == WebServiceMode.NoLongRunningTasks)
                {
                    this.WebServiceMode = WebServiceMode.AdministrationMode;
                }

                // blind-fix - just make sure and try to reconnect...
                if (managerState == ManagerState.Started && this.WebServiceMode == WebServiceMode.Database)
                {
                    this.WebServiceMode = WebServiceMode.AdministrationMode;
                }
            }
            else
            {
                if (this.WebServiceMode == WebServiceMode.AdministrationMode || this.WebServiceMode == WebServiceMode.Database)
                {
                    this.WebServiceMode = WebServiceMode.NoLongRunningTasks;
                }
            }
        }

        /// <summary>
        /// An empty stored hash returns false without a warning. A hash missing from the store logs
        /// a warning and returns false, so EnsureCertificateInstalled moves on to its next source.
        /// </summary>
        private bool ValidateSelfSignedCertificate(out string certHash)
        {
            certHash = Settings.CertificateHash;
            if (certHash.IsEmpty())
                return false;

            bool isCertificateInStore = _certificateManager.IsCertificateInStore(certHash);
            if (!isCertificateInStore)
                _logManager.Warn(NonTranslateRes.Warning_GeneratingNewSelfSignedCert);
            return isCertificateInStore;
        }

        /// <summary>
        /// certHash is set even when false is returned, but the caller then overwrites it from the
        /// next source.
        /// </summary>
        private bool ValidateUserInstallCertificate(out string certHash)
        {
            certHash = Settings.UserCertificateHash;
            if (certHash.IsEmpty())
                return false;

            bool isCertificateInStore = _certificateManager.IsCertificateInStore(certHash);
            if (!isCertificateInStore)
                _logManager.Warn(NonTranslateRes.Warning_UsingDefaultSelfSignedCert);
            return isCertificateInStore;
        }

        /// <summary>
        /// Refreshes the cached domain, so a domain change that has already been applied no longer
        /// makes RestartRequired report true.
        /// </summary>
        public void UpdateCachedAuthDomain()
        {
            _cachedAuthenticationDomain = _activeDirectoryManager.Settings.Domain;
        }
        #endregion
    }
}
