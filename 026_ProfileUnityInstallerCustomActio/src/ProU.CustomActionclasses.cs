using System;
using System.IO;
using Microsoft.Win32;
using Ninject;
using ProfileUnity.Host.Setup.Installer;
using File = System.IO.File;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Installer.CustomActions
{
    internal class ProUService: IDisposable
    {
        #region Definitions

        private const int WAIT_TIMEOUT = 60; //Sixty (60) seconds.

        private const string SERVICE_NAME = "ProfileUnity";

        private const string PROU_HOST_EXE = "ProfileUnity.Host.exe";

        #endregion

        #region Member Variables
        private MsiSession _session;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="session"></param>
        internal ProUService(MsiSession session)
        {
            // Define the member variables equal to incoming values
            _session = session;
        } // END ProUService()
        #endregion

        #region IDisposible Pattern
        // This code is modified from code found at https://docs.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-dispose

        private bool disposedValue;
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls harmless.
            if (!disposedValue)
            {
                //Session object doesn't require disposal in managed code
                _session = null;

                disposedValue = true;

            }
        } // END Dispose()

        /// <summary>
        /// Entry point called by the code, which inturn calls the Dispose(bool) type declared by this class.
        /// </summary>
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above
            Dispose(true);
        } // END Dispose()

        #endregion

        #region Service Methods

        /// <summary>
        /// Uninstalls ProfileUnity as an NT Service.
        /// </summary>
        internal void Uninstall()
        {
            using (var kernel = new StandardKernel(new InstallerOnlySetup(false)))
            {
                var log = kernel.Get<InstallerSessionLogManager>();
                // Set before the first message so every log line goes to this installer session.
                log.Session = _session;
                var windowsServiceManager = kernel.Get<IWindowsServiceManager>();

                log.Info("Uninstalling ProfileUnity as NT Service.");

                //Check to see if the service is already installed.
                var proUService = windowsServiceManager.FindServiceByServiceName(SERVICE_NAME);
                
                // A missing service is not an error, so running uninstall twice simply logs and
                // returns.
                if (proUService == null)
                {
                    log.Info("ProfileUnity NT Service is not installed.");
                    return;
                }

                //Uninstall the current service.
                windowsServiceManager.Uninstall(SERVICE_NAME);
                log.Info("ProfileUnity NT Service uninstalled.");
            }
        } // END Uninstall()



        /// <summary>
        /// Reads the account the service runs under from its registry key; the raw ObjectName value
        /// is handed back through serviceAccountName whatever the result.
        /// </summary>
        internal bool IsRunningAsLocalService(out string serviceAccountName)
        {
            // Get RegistryKey data
            RegistryKey rk = Registry.LocalMachine;

            // Open ProfileUnit Service
            RegistryKey childKey = rk.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ProfileUnity");

            // Grab NT service KEY_OBJECT_NAME Value
            serviceAccountName = childKey?.GetValue("ObjectName")?.ToString();
            if (serviceAccountName == null) { return false; }

            // Lower-casing makes "LocalSystem" and "LOCALSYSTEM" both match; any other account
            // name returns false.
            if (serviceAccountName.ToLowerInvariant() == "localsystem")
            {
                // `localsystem` is the name of the NT System account.
                return true;
            }

            return false;
        } // END IsRunningAsLocalService()


        /// <summary>
        /// Installs ProfileUnity as an NT Service.
        /// </summary>
        internal void Install(string profileUnityDirectory)
        {
            // Each call builds and disposes its own kernel, so resolved services last only for
            // this call.
            using (var kernel = new StandardKernel(new InstallerOnlySetup(false)))
            {
                var log = kernel.Get<InstallerSessionLogManager>();
                log.Session = _session;
                var windowsServiceManager = kernel.Get<IWindowsServiceManager>();

                // For example, "C:\App" gives "C:\App\ProfileUnity.Host.exe", the path the service
                // is registered to run.
                var exeExecutingPath = Path.Combine(profileUnityDirectory, PROU_HOST_EXE);

                _session.Log($"ProUService.Install=> Verifying if file {exeExecutingPath} exists...", MsiSession.InstallMessage.INFO);

                // Checked before the service manager is touched, so a missing host program stops
                // the install before any service is registered.
                if (!File.Exists(exeExecutingPath))
                {
                    throw new FileNotFoundException("The file " + exeExecutingPath + " does not exist.");
                }

                log.Info("Installing ProfileUnity as NT Service.");

                //Check to see if the service is already installed.
                var proUService = windowsServiceManager.FindServiceByServiceName(SERVICE_NAME);

                if (proUService == null)
                {
                    //Install the service.
                    windowsServiceManager.Install(SERVICE_NAME, "Renvetor Labs ProfileUnity Service", "ProfileUnity replaces troublesome roaming profiles, group policies, logon scripts and folder redirection with robust, scalable desktop profile and environment management even to thousands of users.", exeExecutingPath, true);
                    // Looks the service up again after installing, so proUService is no longer
                    // null and supplies ServiceName and IsRunning for the start step.
                    proUService = windowsServiceManager.FindServiceByServiceName(SERVICE_NAME);
                }
                else
                {
                    log.Info("ProfileUnity NT Service already installed.");
                }

                // A service that is already running is left alone, and the closing "installed"
                // message is then never logged.
                if (proUService.IsRunning) { return; }

                //Start the service.
                log.Info("Starting ProfileUnity NT Service.");
                windowsServiceManager.Start(proUService.ServiceName);
                log.Info("ProfileUnity NT Service installed.");
            }
        } // END Install()
        #endregion
    } // END class
} // END namespace
