using System;
using System.ServiceProcess;
using Group = System.Text.RegularExpressions.Group;
using ProfileUnity.AspNet;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Host.Setup;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using Ninject;
using Ninject.Web.AspNetCore;

namespace ProfileUnity.Host.Service
{
    /// <summary>
    /// Windows service entry for the host. All startup work runs on a background thread so that
    /// OnStart returns quickly.
    /// </summary>
    internal class WindowsService : ServiceBase, IWindowsService
    {
        private IInitializeService _initializeService;
        public const string WINDOWS_SERVICE_NAME = "ProfileUnity";
        public const string WINDOWS_SERVICE_DESCRIPTION = "ProfileUnity replaces troublesome roaming profiles, group policies, logon scripts and folder redirection with robust, scalable desktop profile and environment management even to thousands of users.";

        public WindowsService()
        {
            ServiceName = WINDOWS_SERVICE_NAME;
        }

        public void Run()
        {
            var serviceToRun = new ServiceBase[] { this };
            Run(serviceToRun);
        }

        protected override void OnShutdown()
        {
            // Stops through ServiceBase before the base shutdown handling runs.
            Stop();
            base.OnShutdown();
        }

        protected override void OnStart(string[] args)
        {
            // the default timeout is 30 seconds before it kills the process if the start method isn't called
            // starting with many AD accounts configured in the settings can take longer, so the timeout is extended to 5 minutes
            RequestAdditionalTime((int)TimeSpan.FromMinutes(5).TotalMilliseconds);
            // The 0 is passed to ThreadUtility.Start unchanged.
            ThreadUtility.Start(() => { //make OnStart thread safe and not block
            IKernel container = null; //must define before hooking domain so not null when lambda evaluates
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                // Any failure while logging is ignored so that the Stop call after it still runs.
                // Before the kernel exists, container is null and nothing is logged.
                try{container?.Get<ILogManager>()?.Fatal(eventArgs.ExceptionObject as Exception);}catch{}
                try {Stop();} catch (Exception) {}
            };
            var setup = new NinjectSetup();
            container = new AspNetCoreKernel(setup);
            ProuHost.Kernel = (AspNetCoreKernel)container;
            container.Get<ILogManager>().Debug($"WindowsService.OnStart ProuHost.Kernel set to {ProuHost.Kernel}");
            // This value is never used.
            var settings = container.Get<IHostProuSettings>();
            _initializeService = container.Get<IInitializeService>();
            // On failure the initialize service is given Stop, so the Windows service stops
            // instead of the process exiting.
            _initializeService.Run(Stop);
            }, 0);
        }

        protected override void OnStop()
        {
            // Null-safe because OnStop can run before the background thread has assigned the
            // initialize service.
            _initializeService?.Stop();
        }
    }
}
