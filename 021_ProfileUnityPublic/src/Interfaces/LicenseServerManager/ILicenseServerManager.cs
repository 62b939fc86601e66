/*
 * Adds log level setting, which returns a bool, to heartbeat reporting for the license server.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.HeartBeat;

namespace ProfileUnity.Public.Interfaces.LicenseServerManager
{
    public interface ILicenseServerManager : IHeartBeat
    {
        bool SetLogLevel(LogLevel logLevel);
    }
}
