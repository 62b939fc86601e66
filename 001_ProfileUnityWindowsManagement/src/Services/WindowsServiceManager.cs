/*
 * Finds, starts, stops, installs and removes Windows services. Each lookup enumerates every
 * service the service control manager knows, copies the first match into an NtService and disposes
 * all the controllers. Start and Stop open one controller, return early when the service is
 * already in the wanted state, and wait up to two minutes for the change. Install and Uninstall
 * build sc.exe commands through the command factory and treat output containing FAILED as an
 * error; Install can start the service afterwards, and Uninstall stops it first.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.WindowsManagement.Extensions;

namespace ProfileUnity.WindowsManagement.Services
{
    /// <summary>
    /// Controls services through the service control manager; registration and removal go
    /// through sc.exe. The Find methods return null when no service matches; where there is no
    /// Windows service control manager, no service is found and controlling one fails.
    /// </summary>
    public class WindowsServiceManager : IWindowsServiceManager
    {
        /// <summary>
        /// Upper bound for each WaitForStatus in Start and Stop; a service still pending after two
        /// minutes raises ServiceControllerException.
        /// </summary>
        private static readonly TimeSpan _statusTimeout = TimeSpan.FromMinutes(2);
        private readonly ICommandFactory _commandFactory;
        private readonly ILogManager _logManager;

        public WindowsServiceManager(ILogManager logManager, ICommandFactory commandFactory)
        {
            _logManager = logManager;
            _commandFactory = commandFactory;
        }

        /// <summary>
        /// Stop returns at once for a stopped service, so ReStart also starts a service that was
        /// not running.
        /// </summary>
        public void ReStart(string serviceName)
        {
            Stop(serviceName);
            Start(serviceName);
        }

        public INtService FindServiceByDisplayName(Regex pattern) => FindService(s => pattern.IsMatch(s.DisplayName));

        public INtService FindServiceByExecutablePath(Regex pattern) => FindService(s => pattern.IsMatch(s.GetExecutablePath()));

        /// <summary>
        /// The name is escaped and matched case-insensitively anywhere in the registered command
        /// line, so "svc.exe" also matches a command line that holds a folder path and arguments
        /// around it.
        /// </summary>
        public INtService FindServiceByExecutablePath(string name) => FindServiceByExecutablePath(new Regex(Regex.Escape(name), RegexOptions.IgnoreCase));

        public INtService FindServiceByServiceName(Regex pattern) => FindService(s => pattern.IsMatch(s.ServiceName));

        public INtService FindServiceByServiceName(string name) => FindService(s => s.ServiceName.EqualsIc(name));

        private INtService FindService(Func<ServiceController, bool> match)
        {
            // Off Windows the list is empty, so every Find returns null instead of throwing.
            var services = OperatingSystem.IsWindows() ? ServiceController.GetServices() : [];
            try
            {
                // Only the first match in enumeration order is returned, so a loose pattern can
                // pick any one of several services.
                var service = services.FirstOrDefault(match);
                // The values are copied into a plain NtService so the result stays usable after
                // the controllers are disposed in the finally block.
                return service == null
                    ? null
                    : new NtService
                    {
                        ServiceName = service.ServiceName,
                        DisplayName = service.DisplayName,
                        ExecutablePath = service.GetExecutablePath(),
                        IsRunning = service.Status == ServiceControllerStatus.Running
                    };
            }
            finally
            {
                // Every controller from GetServices is disposed, the matched one included, even
                // when the copy throws.
                foreach (var service in services)
                    service.Dispose();
            }
        }

        public void Install(string serviceName, string displayName, string description, string filename, bool start = true)
        {
            _logManager.Info("Installing service {0} ({1}).", serviceName, filename);
            // A failed create throws before the description is set or the service is started.
            RunSc(_commandFactory.CreateScCommand().Create(serviceName, displayName, filename));
            if (description.IsNotEmpty())
                RunSc(_commandFactory.CreateScCommand().SetDescription(serviceName, description));
            if (start)
                Start(serviceName);
        }

        public void Uninstall(string serviceName)
        {
            _logManager.Info("Uninstalling service {0}.", serviceName);
            // For an unknown service, or one that will not stop within the timeout, Stop throws
            // ServiceControllerException and the delete is never run.
            Stop(serviceName);
            RunSc(_commandFactory.CreateScCommand().Delete(serviceName));
        }

        /// <summary>
        /// sc.exe reports a failure on standard output as "[SC] &lt;call&gt; FAILED &lt;code&gt;:" followed by
        /// the reason.
        /// </summary>
        private void RunSc(ICommand command)
        {
            // Only the text output is checked, not an exit code, and the whole output becomes the
            // exception message.
            var output = command.ExpectOutput().Run();
            if (output.Contains("FAILED"))
                throw new ServiceControllerException(output);
        }

        /// <summary>
        /// An unknown name does not fail here but on the first Status read, as
        /// InvalidOperationException, which Start and Stop wrap in ServiceControllerException.
        /// </summary>
        private static ServiceController Open(string serviceName) => OperatingSystem.IsWindows()
            ? new ServiceController(serviceName)
            : throw new ServiceControllerException($"There is no Windows service control manager to reach service {serviceName}.");

        public void Start(string serviceName)
        {
            using (var service = Open(serviceName))
            {
                try
                {
                    if (service.Status == ServiceControllerStatus.Running)
                        return;
                    _logManager.Info("Starting service {0}.", serviceName);
                    // A start already under way is not requested again, only waited for.
                    if (service.Status != ServiceControllerStatus.StartPending)
                        service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, _statusTimeout);
                }
                catch (Exception e) when (e is InvalidOperationException || e is System.ServiceProcess.TimeoutException)
                {
                    // The inner exception's message is used when there is one, otherwise the outer
                    // exception's message.
                    throw new ServiceControllerException($"Could not start service {serviceName}: {e.InnerException?.Message ?? e.Message}");
                }
            }
        }

        public void Stop(string serviceName)
        {
            using (var service = Open(serviceName))
            {
                try
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                        return;
                    _logManager.Info("Stopping service {0}.", serviceName);
                    // A stop already under way is not requested again, only waited for.
                    if (service.Status != ServiceControllerStatus.StopPending)
                        service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, _statusTimeout);
                }
                catch (Exception e) when (e is InvalidOperationException || e is System.ServiceProcess.TimeoutException)
                {
                    throw new ServiceControllerException($"Could not stop service {serviceName}: {e.InnerException?.Message ?? e.Message}");
                }
            }
        }

        public bool IsServiceAutoStart(string serviceName)
        {
            using (var service = Open(serviceName))
            {
                // Only Automatic counts; Manual, Disabled and any other mode give false.
                return service.StartType == ServiceStartMode.Automatic;
            }
        }
    }
}
