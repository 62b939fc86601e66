/*
 * Windows service control by service name: install, uninstall, start, stop, restart and check for
 * automatic start. Lookups return an INtService; display names are matched by Regex, while
 * executable paths and service names accept either a Regex or a plain string.
 */
using ProfileUnity.Public.Interfaces.Services;
using System.Text.RegularExpressions;

namespace ProfileUnity.Public.Interfaces.Services
{
    public interface IWindowsServiceManager
    {
        void ReStart(string serviceName);
        INtService FindServiceByDisplayName(Regex pattern);
        INtService FindServiceByExecutablePath(Regex pattern);
        INtService FindServiceByExecutablePath(string name);
        INtService FindServiceByServiceName(Regex pattern);
        INtService FindServiceByServiceName(string name);
        /// <summary>
        /// When start is omitted it defaults to true.
        /// </summary>
        void Install(string serviceName, string displayName, string description, string filename, bool start = true);
        void Start(string serviceName);
        void Stop(string serviceName);
        void Uninstall(string serviceName);
        bool IsServiceAutoStart(string serviceName);
    }
}
