/*
 * A service record (display name, service name, executable path and running flag) and a restarter
 * that restarts or stops the NT service and restarts the internal and license services.
 */
using Microsoft.Win32;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Public.Interfaces.Services
{
    public interface INtService
    {
        string DisplayName { get; set; }
        string ServiceName { get; set; }
        string ExecutablePath { get; set; }
        bool IsRunning { get; set; }
    }

    public interface IServiceRestarter
    {   
        void RestartNtService();
        /// <summary>
        /// Both flags default to false, so a call with no arguments passes false for restart and
        /// for initial.
        /// </summary>
        void RestartInternalServices(bool restart = false, bool initial = false);
        void RestartLicenseServices();
        void StopNtService();
    }
}
