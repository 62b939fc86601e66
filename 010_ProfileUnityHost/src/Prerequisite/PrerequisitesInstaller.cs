/*
 * Picks a list of Windows optional features by exact OS name and enables each one through the
 * feature manager, then reports the outcome through the FinishedRunning event. A failure on one
 * feature is logged as a warning and the loop goes on to the next feature. The finally block
 * raises the event on every path, including the early return for OS names that are not listed.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;
using ProfileUnity.WindowsManagement.WindowsFeature;

namespace ProfileUnity.Host.Prerequisite
{
    internal class PrerequisitesInstaller
    {
        private readonly IFeatureManager _featureManager;
        private readonly ILogManager _logManager;
        /// <summary>
        /// Remote server administration tool features, used for the Windows 7 to Windows 10 OS
        /// names.
        /// </summary>
        private readonly IList<string> _winDesktopFeats = new List<string>(new[]
        {
            "RemoteServerAdministrationTools", "RemoteServerAdministrationTools-Features","RemoteServerAdministrationTools-Features-GP"
        });

        /// <summary>
        /// Group policy admin tools feature, used for the listed Windows Server OS names.
        /// </summary>
        private readonly IList<string> _winServerNewFeats = new List<string>(new[]
        {
            "Microsoft-Windows-GroupPolicy-ServerAdminTools-Update"
        });

        public PrerequisitesInstaller(ILogManager logManager, IFeatureManager featureManager)
        {
            _logManager = logManager;
            _featureManager = featureManager;
        }

        public void Run()
        {
            _logManager.Debug("Checking prerequisites for running service.");
            // The state stays Successful unless one of the outer catch blocks changes it, so a
            // skipped OS and individual feature failures both report Successful.
            var state = PrerequisiteState.Successful;

            try
            {
                _logManager.Info("OS is {0}.", EnvironmentUtility.OsName);

                // see https://docs.microsoft.com/en-us/windows-hardware/customize/desktop/wmi/win32-operatingsystem for os strings
                // Windows 7, Windows 8, Windows 8.1, Windows 10.x.x, Windows Server 2008 R2, Windows Server 2012, Windows Server 2012 R2, Windows Server 2016, Windows Server 2019.
                IList<string> features;
                // OS names must match exactly; for example "Windows 11" matches neither list and
                // returns early with no features enabled.
                if(EnvironmentUtility.OsName == "Windows 7" || EnvironmentUtility.OsName == "Windows 8" || EnvironmentUtility.OsName == "Windows 8.1" ||
                   EnvironmentUtility.OsName == "Windows 10")
                    features = _winDesktopFeats;
                else if(EnvironmentUtility.OsName == "Windows Server 2008 R2" || EnvironmentUtility.OsName == "Windows Server 2012" ||
                        EnvironmentUtility.OsName == "Windows Server 2012 R2" || EnvironmentUtility.OsName == "Windows Server 2016" || EnvironmentUtility.OsName == "Windows Server 2019")
                    features = _winServerNewFeats;
                else 
                    return;

                
                foreach(var feat in features)
                {
                    try
                    {
                        // Every exception thrown here, including CouldNotGetFeatureStateException,
                        // is caught by the inner handler, so the outer handlers only see
                        // exceptions raised outside this loop, such as when reading the OS name or
                        // logging.
                        _featureManager.EnableFeature(feat);
                    }
                    catch(Exception ex)
                    {
                        _logManager.Warn($"unable to enable feature {feat}.  {ex.GetType().Name} {ex.Message}");
                    }
                }

                return;
            }
            catch (CouldNotGetFeatureStateException c)
            {
                // A feature state lookup failure is treated as non-fatal: state Warning, and the
                // log says the program continues.
                state = PrerequisiteState.Warning;
                _logManager.Error("Prerequisite check failed with the following error:");
                _logManager.Error(c);
                _logManager.Warn("Program will continue.");
                return;
            }
            catch (Exception e)
            {
                // Any other exception gives state Failed, and the log says the program will exit.
                state = PrerequisiteState.Failed;
                _logManager.Error("Prerequisite check failed with the following error:");
                _logManager.Error(e);
                _logManager.Error("Program will exit.");
                return;
            }
            finally
            {
                // This runs after every return above, so subscribers always get exactly one
                // notification for each call to Run.
                OnFinishedRunning(new PrerequisiteEventArgs(state));
            }
        }

        public event EventHandler<PrerequisiteEventArgs> FinishedRunning;

        private void OnFinishedRunning(PrerequisiteEventArgs e)
        {
            // The null-conditional call reads the delegate once, so an unsubscribe between the
            // check and the call cannot cause a null call.
            FinishedRunning?.Invoke(this, e); // Thread safely
        }
    }
}
