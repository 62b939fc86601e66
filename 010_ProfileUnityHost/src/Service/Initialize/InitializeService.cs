/*
 * Starts and stops the host's internal subsystems. Run logs the hotfix block for the assembly
 * version and rotates the JWT key. It then starts Active Directory domain enumeration, the app
 * catalog refresh and the prerequisite check in the background. Finally it hands a start-up
 * sequence to the service update manager's RunUpdate; that sequence waits for the database,
 * applies upgrade scripts, seeds and merges searchable domains and starts each subsystem in a
 * fixed order. Stop sets the shared _servicesStopping flag, which the sequence checks between
 * steps, and stops the subsystems in reverse order.
 */
using Newtonsoft.Json;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.Host.Prerequisite;
using ProfileUnity.MessageBroker;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Directory;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Maintenance;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.WindowsFeature;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace ProfileUnity.Host.Service.Initialize
{
    internal class InitializeService : IInitializeService
    {
        /// <summary>
        /// Dependencies are injected through the constructor and never reassigned, so every method
        /// works on the same subsystem instances.
        /// </summary>
        private readonly IAppCatalogManager _appCatalogManager;
        private readonly IAuditManager _auditManager;
        private readonly ICommandFactory _commandFactory;
        private readonly IFeatureManager _featureManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly IInventoryManager _inventoryManager;
        private readonly ILicenseManager _licenseManager;
        private readonly ILogManager _logManager;
        private readonly IMaintenanceManager _maintenanceManager;
        private readonly IMessageQueuingManager _messageQueuingManager;
        private readonly INotificationManager _notificationManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IRemoteManager _remoteManager;
        private readonly IServiceUpdateManager _serviceUpdateManager;
        private readonly IStatDatabaseManager _statDatabaseManager;
        private readonly IWebServiceManager _webServiceManager;

        /// <summary>
        /// Used only for the background domain enumeration started in Run.
        /// </summary>
        private readonly IActiveDirectoryManager _activeDirectoryManager;
        /// <summary>
        /// Holds exported configurations, filters, portability rulesets and templates, plus the
        /// export date and version.
        /// </summary>
        internal class ExportObject
        {
            /// <summary>
            /// The lists start empty rather than null. DateExported stays DateTime.MinValue and
            /// ProuVersion stays null until they are set.
            /// </summary>
            public ExportObject()
            {
                Configurations = new List<Configuration>();
                Filters = new List<Filter>();
                PortabilityRulesets = new List<PortabilityRuleset>();
                Templates = new List<Template>();
            }
            public List<Configuration> Configurations { get; set; }
            public DateTime DateExported { get; set; }
            public List<Filter> Filters { get; set; }
            public List<PortabilityRuleset> PortabilityRulesets { get; set; }
            public string ProuVersion { get; set; }
            public List<Template> Templates { get; set; }
        }


        /// <summary>
        /// Besides storing the dependencies, the constructor changes static ServicePointManager
        /// settings, which affect every connection in the process that uses ServicePointManager,
        /// not just this service.
        /// </summary>
        public InitializeService(
            IHostProuSettings hostProuSettings,
            IAuditManager auditManager,
            ILogManager logManager,
            IFeatureManager featureManager,
            ICommandFactory commandFactory,
            IServiceUpdateManager serviceUpdateManager,
            IRemoteManager remoteManager,
            IMessageQueuingManager messageQueuingManager,
            IHeartBeatMonitor heartBeatMonitor,
            IInventoryManager inventoryManager,
            INotificationManager notificationManager,
            IProuDatabaseManager prouDatabaseManager,
            IStatDatabaseManager statDatabaseManager,
            IMaintenanceManager maintenanceManager,
            IWebServiceManager webServiceManager,
            ILicenseManager licenseManager,
            IAppCatalogManager appCatalogManager,
            IActiveDirectoryManager activeDirectoryManager)
        {
            _hostProuSettings = hostProuSettings;
            _auditManager = auditManager;
            _logManager = logManager;
            _featureManager = featureManager;
            _commandFactory = commandFactory;
            _serviceUpdateManager = serviceUpdateManager;
            _remoteManager = remoteManager;
            _messageQueuingManager = messageQueuingManager;
            _heartBeatMonitor = heartBeatMonitor;
            _inventoryManager = inventoryManager;
            _notificationManager = notificationManager;
            _prouDatabaseManager = prouDatabaseManager;
            _statDatabaseManager = statDatabaseManager;
            _maintenanceManager = maintenanceManager;
            _webServiceManager = webServiceManager;
            _licenseManager = licenseManager;
            _appCatalogManager = appCatalogManager;
            _activeDirectoryManager = activeDirectoryManager;

            // A server certificate is accepted only when the chain check reports
            // SslPolicyErrors.None; any name mismatch or chain error rejects it.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; };
            // SystemDefault leaves the choice of TLS versions to the operating system.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        /// <summary>
        /// Any exception from RotateJwtKey is logged and swallowed, so a failed rotation never
        /// stops the boot. The logged text attributes the failure to persisting the key.
        /// </summary>
        private void RotateJwtSigningKey()
        {
            try
            {
                // Rotate every service start so stolen tokens age out on restart.
                ApiControllerBase.RotateJwtKey();
                _logManager.Info("Rotated JWT signing key at service start; tokens issued before this start are invalid.");
            }
            catch (Exception ex)
            {
                _logManager.Error(ex, "JWT signing key was rotated in memory at service start, but persisting it to disk failed; the rotation will not survive a service restart.");
            }
        }

        /// <summary>
        /// Only the steps up to handing off the threads run on the caller's thread. The subsystem
        /// starts happen later, on the update thread.
        /// </summary>
        public void Run(Action onErrorCallback)
        {
            try
            {
                // Build returns an empty string when the version has no build part or no hotfix
                // matches, so an empty line is logged then.
                _logManager.Info(HotfixTicketLog.Build(EnvironmentUtility.AssemblyVersion));

                RotateJwtSigningKey();

                // Marks in the log where the internal subsystem start-up begins.
                _logManager.Info(" **** STARTING INTERNAL SERVICES **** ");

                // Enumerate AD domains once, in the background, concurrently with the
                // service start and NOT blocking it. The result is merged into
                // SearchableDomains below.
                var getDomainsTask = Task.Run(() =>
                    _activeDirectoryManager.GetDomains(
                        ProfileUnity.Public.Utility.AppConfigUtility.Get("GetForestChildren", false)));

                // Refresh the app catalog off the boot path; failures are only logged.
                ThreadUtility.Start(() =>
                {
                    // The catch sits inside the thread body because exceptions thrown on that
                    // thread cannot reach the try in Run.
                    try
                    {
                        _appCatalogManager.UpdateCatalogEntries();
                    }
                    catch (Exception ex)
                    {
                        _logManager.Error(ex, "Update Cat");
                    }
                });
                // The callback is forwarded so a failed prerequisite install can signal the host.
                ThreadUtility.Start(ValidatePrerequisites, onErrorCallback);

                // The sequence below runs only when RunUpdate invokes it, so its timing depends on
                // the update manager. onErrorCallback travels along with it.
                ThreadUtility.Start<Action, Action>(_serviceUpdateManager.RunUpdate,
                    () =>
                    {
                        // Retries every 10 seconds until the database answers. Checking
                        // _servicesStopping on each pass lets Stop end an otherwise endless wait.
                        while (!_prouDatabaseManager.CanConnect(30))
                        {
                            if (_servicesStopping) return;

                            // The connection string is passed through MaskUri before it is written
                            // to the log.
                            _logManager.Info("Could not connect to database with: " + _prouDatabaseManager.Settings.GetConnectionString().MaskUri());
                            _logManager.Info("Waiting 10 seconds before trying again...");
                            Thread.Sleep(TimeSpan.FromSeconds(10));
                        }

                        // Refreshed only after the connection check succeeds, and before the
                        // database manager starts and the upgrade scripts run.
                        _hostProuSettings.Refresh(false);

                        if (_servicesStopping) return;

                        // Start the service
                        _prouDatabaseManager.Start();

                        // Runs after the database manager starts and before domains are synced or
                        // any other subsystem starts, so those start against the upgraded
                        // database.
                        UpgradeScripts.Process(_logManager, _prouDatabaseManager, _hostProuSettings);

                        // Seed the default domain through the same merge path used for
                        // the enumerated domains.
                        try
                        {
                            // A failure here is only a warning; the boot continues and the
                            // enumeration merge below still runs.
                            _hostProuSettings.SyncSearchableDomains(Enumerable.Empty<string>(), true);
                        }
                        catch (Exception ex)
                        {
                            _logManager.Warn(ex, "Failed to seed the default domain into SearchableDomains");
                        }

                        // Merge the background enumeration result once it lands, using
                        // the de-duplicating, all-or-nothing sync (so a first-boot /
                        // unreachable-DC miss never wipes the stored list). Continuations
                        // swallow their own faults so a late DC error can't surface as an
                        // unobserved task exception.
                        getDomainsTask.ContinueWith(t =>
                        {
                            // Everything is inside one try, so neither a fault nor a sync error
                            // escapes the continuation.
                            try
                            {
                                // The continuation may run long after this point, even after Stop,
                                // so the flag is checked again.
                                if (_servicesStopping) return;
                                // Checked before reading t.Result, which would throw on a faulted
                                // task.
                                if (t.IsFaulted)
                                {
                                    _logManager.Warn(t.Exception?.GetBaseException(),
                                        "Startup domain enumeration failed - prior SearchableDomains list preserved");
                                    return;
                                }

                                var result = t.Result;
                                // A null result, null list or zero domains returns without calling
                                // the sync, so the stored list is left as it is.
                                if (result == null || result.Domains == null || result.Domains.Count == 0)
                                {
                                    _logManager.Warn(
                                        "Startup domain enumeration returned no domains (Active Directory unreachable or not ready) - prior SearchableDomains list preserved; use the Refresh button in Administration to retry");
                                    return;
                                }

                                // A partial result is still merged. For example, if two of three
                                // domains answer, the two names are synced with Complete false,
                                // which the warning describes as merge without pruning.
                                if (!result.Complete)
                                {
                                    _logManager.Warn(
                                        "Startup domain enumeration was only partial (a trusted domain controller may be offline) - reachable domains merged; nothing pruned");
                                }

                                _hostProuSettings.SyncSearchableDomains(result.Domains.Select(d => d.Name), result.Complete);
                            }
                            catch (Exception ex)
                            {
                                _logManager.Warn(ex, "Startup domain merge failed - prior SearchableDomains list preserved");
                            }
                        });

                        // Each start below is gated by the flag, so a Stop during boot halts the
                        // sequence before its next subsystem.
                        if (_servicesStopping) return;

                        // Audit, message queuing, notification and remote start on their own
                        // threads, so the sequence does not wait for them. License, heartbeat,
                        // stat database, inventory and web start inline and block it.
                        ThreadUtility.Start(_auditManager.Start);

                        if (_servicesStopping) return;

                        _licenseManager.Start();

                        if (_servicesStopping) return;

                        _heartBeatMonitor.Start();

                        if (_servicesStopping) return;

                        ThreadUtility.Start(_messageQueuingManager.Start);

                        if (_servicesStopping) return;

                        ThreadUtility.Start(_notificationManager.Start);

                        if (_servicesStopping) return;

                        ThreadUtility.Start(_remoteManager.Start);

                        if (_servicesStopping) return;

                        _statDatabaseManager.Start();

                        if (_servicesStopping) return;

                        _inventoryManager.Start();

                        if (_servicesStopping) return;

                        // The web service starts last, after every other subsystem has been
                        // started or handed to its thread.
                        _webServiceManager.Start();
                    },
                onErrorCallback);
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while Run itself executes reach here. Work handed to
                // Task.Run or other threads reports its failures elsewhere.
                _logManager.Error(ex, "Service start H");
                throw;
            }
        }

        private void ValidatePrerequisites(Action onErrorCallback)
        {
            // A new installer is built on each call; it checks features through _featureManager.
            var prerequisitesInstaller = new PrerequisitesInstaller(_logManager, _featureManager);

            // Subscribed before Run so a FinishedRunning raised during Run is not missed. Only the
            // Failed state triggers the callback, and a null callback is skipped.
            prerequisitesInstaller.FinishedRunning += (sender, args) =>
            {
                if (args.PrerequisiteState == PrerequisiteState.Failed)
                {
                    onErrorCallback?.Invoke();
                }
            };

            prerequisitesInstaller.Run();
        }

        /// <summary>
        /// Halts the start-up sequence before its next step and stops the subsystems in the
        /// reverse order of their start.
        /// </summary>
        public void Stop()
        {
            // Set first so the start-up thread and the domain continuation stop at their next
            // check.
            _servicesStopping = true;
            _logManager.Info(" **** STOPPING INTERNAL SERVICES **** ");

            // The order mirrors the start order reversed. The web service stops first and the
            // database manager, which started before all of them, stops last.
            _webServiceManager.Stop();
            _inventoryManager.Stop();
            _statDatabaseManager.Stop();
            _remoteManager.Stop();
            _notificationManager.Stop();
            _messageQueuingManager.Stop();
            _heartBeatMonitor.Stop();
            _licenseManager.Stop();
            _auditManager.Stop();
            _prouDatabaseManager.Stop();
        }

        /// <summary>
        /// Read by the start-up thread between steps; set by Stop.
        /// </summary>
        private bool _servicesStopping;
    }
}
