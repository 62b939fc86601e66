/*
 * Coordinates restarts and shutdowns of the host's internal components and its Windows service.
 * All four public methods take the same lock, so a restart cannot interleave with a stop or
 * another restart. RestartInternalServices restarts licensing unconditionally. It then restarts
 * each other component only when that component reports RestartRequired, and handles the web
 * service according to its flags. StopNtService and RestartNtService stop components in a fixed
 * order and then hand control of the Windows service to an asynchronous cmd process.
 */
using System;
using System.Text.RegularExpressions;
using ProfileUnity.AspNet.Controllers.Api.Server.Report.Application;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Audit;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Inventory;
using ProfileUnity.Public.Interfaces.License;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Localization.Properties;

namespace ProfileUnity.Host.Service
{
    public class ServiceRestarter : IServiceRestarter
    {
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly IRemoteManager _remoteManager;
        private readonly IAuditManager _auditManager;
        private readonly ICommandFactory _commandFactory;
        private readonly IInventoryManager _inventoryManager;
        private readonly ILogManager _logManager;
        private readonly INotificationManager _notificationManager;
        private readonly IProuDatabaseManager _prouDatabaseManager;
        private readonly IRabbitMqManager _rabbitMqManager;
        private readonly IWebServiceManager _webServiceManager;
        private readonly ILicenseManager _licenseManager;
        private readonly IWindowsServiceManager _windowsServiceManager;
        /// <summary>
        /// Shared monitor for every public method of this instance, serializing restart and stop
        /// sequences across threads.
        /// </summary>
        private readonly object _lock = new object();
        private readonly IARManager _aRManager;

        public ServiceRestarter(IHeartBeatMonitor heartBeatMonitor,
            IRemoteManager remoteManager,
            IAuditManager auditManager,
            IInventoryManager inventoryManager,
            IProuDatabaseManager prouDatabaseManager,
            INotificationManager notificationManager,
            IRabbitMqManager rabbitMqManager,
            IWebServiceManager webServiceManager, 
            ILicenseManager licenseManager,
            ILogManager logManager,
            ICommandFactory commandFactory,
            IWindowsServiceManager windowsServiceManager,
            IARManager aRManager)
        {
            _heartBeatMonitor = heartBeatMonitor;
            _remoteManager = remoteManager;
            _auditManager = auditManager;
            _inventoryManager = inventoryManager;
            _prouDatabaseManager = prouDatabaseManager;
            _notificationManager = notificationManager;
            _rabbitMqManager = rabbitMqManager;
            _webServiceManager = webServiceManager;
            _licenseManager = licenseManager;
            _logManager = logManager;
            _commandFactory = commandFactory;
            _windowsServiceManager = windowsServiceManager;
            _aRManager = aRManager;
        }

        /// <summary>
        /// An exception from the license manager restart is not caught, so it aborts the remaining
        /// steps. A failure restarting the License Server Windows service is only logged as a
        /// warning. When initial is true, the web service is never restarted, even if restartParam
        /// is true; only its cached auth domain is refreshed. Otherwise the web service and
        /// heartbeat monitor are restarted together when restartParam or the web service's
        /// RestartRequired is set. The AR manager is restarted on every call.
        /// </summary>
        public void RestartInternalServices(bool restartParam = false, bool initial = false)
        {
            lock (_lock)
            {
                // Restart License Manager
                _licenseManager.Restart();

                // Restart License Server NT Service
                try
                {
                    _logManager.Info($"rsInternal :: Restarting License Server service");
                    _windowsServiceManager.ReStart("ProfileUnity.LicenseServer");
                }
                catch (Exception e)
                {
                    _logManager.Warn("rsInternal :: Failed to restart License Server service: " + e.Message);
                }

                if (_auditManager.RestartRequired)
                {
                    _auditManager.Restart();
                }

                if (_inventoryManager.RestartRequired)
                {
                    _inventoryManager.Restart();
                }

                if (_logManager.RestartRequired)
                {
                    _logManager.Restart();
                }

                if (_notificationManager.RestartRequired)
                {
                    _notificationManager.Restart();
                }

                if (_rabbitMqManager.RestartRequired)
                {
                    _rabbitMqManager.Restart();
                }

                _logManager.Debug($"rsInternal :: initial-{initial} rsPar-{restartParam} :: RestartRequired-{_webServiceManager.RestartRequired}");

                if (initial)
                {
                    _webServiceManager.UpdateCachedAuthDomain();
                }
                else if (restartParam || _webServiceManager.RestartRequired)
                {
                    _logManager.Debug("rsInternal :: restart web service");
                    _webServiceManager.Restart();
                    _heartBeatMonitor.Restart();
                }
                _aRManager.Restart();
            }
        }

        /// <summary>
        /// Components are stopped in a fixed order, ending with the remote manager. The service
        /// registered for profileunity.host.exe (case-insensitive) is then found and stopped with
        /// "net stop". The command runs asynchronously, so this method returns without waiting for
        /// the stop to finish.
        /// </summary>
        public void StopNtService()
        {
            lock (_lock)
            {
                _logManager.Info(" ########## Stopping ProfileUnity Services. ########## ");

                _inventoryManager.Stop();
                _notificationManager.Stop();
                _heartBeatMonitor.Stop();
                _webServiceManager.Stop();
                _rabbitMqManager.Stop();
                _prouDatabaseManager.Stop();
                _remoteManager.Stop();

                var result = _windowsServiceManager.FindServiceByExecutablePath(new Regex("profileunity.host.exe", RegexOptions.IgnoreCase));

                _commandFactory.CreateCustomCommand("cmd")
                    .SetArguments("/c net stop {0}".F(result.ServiceName))
                    .Asynchronous()
                    .ExpectOutput()
                    .Run();
            }
        }

        /// <summary>
        /// Uses StopForRestart for the web service instead of Stop, otherwise stopping components
        /// in the same order as StopNtService. In the cmd line, "||" makes the stop step succeed
        /// even when net stop fails, so the five-second wait and "net start" always run. Because
        /// this is a separate asynchronous cmd process, the start step does not depend on this
        /// process outliving the stop.
        /// </summary>
        public void RestartNtService()
        {
            lock (_lock)
            {
                _logManager.Info(" ########## Restarting ProfileUnity Services. ########## ");

                _inventoryManager.Stop();
                _notificationManager.Stop();
                _heartBeatMonitor.Stop();
                _webServiceManager.StopForRestart();
                _rabbitMqManager.Stop();
                _prouDatabaseManager.Stop();
                _remoteManager.Stop();

                var result = _windowsServiceManager.FindServiceByExecutablePath(new Regex("profileunity.host.exe", RegexOptions.IgnoreCase));
                _commandFactory.CreateCustomCommand("cmd")
                    .SetArguments("/c (net stop {0} || echo 'Stop failed or already stopped') && timeout /t 5 && net start {0}".F(result.ServiceName))
                    .Asynchronous()
                    .Run();
            }
        }

        /// <summary>
        /// Performs only the licensing part of RestartInternalServices, with the same error
        /// handling. A license manager failure propagates, while a Windows service restart failure
        /// is logged as a warning.
        /// </summary>
        public void RestartLicenseServices()
        {
            lock (_lock)
            {
                _logManager.Info("rsLicense :: Restarting license services after cluster setup");
                
                // Restart License Manager
                _licenseManager.Restart();
                
                // Restart License Server NT Service
                try
                {
                    _logManager.Info($"rsLicense :: Restarting License Server NT service");
                    _windowsServiceManager.ReStart("ProfileUnity.LicenseServer");
                }
                catch (Exception e)
                {
                    _logManager.Warn("rsLicense :: Failed to restart License Server service: " + e.Message);
                }
            }
        }
    }
}
