/*
 * Saveable license settings: an activation key string and a uint day count.
 */
using ProfileUnity.Public.Interfaces.Manager;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface ILicenseProuSettings : IProuSettings, ISaveSettings
    {
        string ActivationKey { get; set; }
        uint DaysToKeep { get; set; }
    }
}
