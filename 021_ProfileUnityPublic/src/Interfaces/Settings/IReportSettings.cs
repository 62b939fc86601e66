using ProfileUnity.Public.Interfaces.Manager;

namespace ProfileUnity.Public.Interfaces.Settings
{
    /// <summary>
    /// The UI settings regarding the report caching being enabled.
    /// </summary>
    public interface IReportSettings : IProuSettings, ISaveSettings
    {
        /// <summary>
        /// Turns caching of application reports on or off.
        /// </summary>
        bool EnableApplicationReportCaching { get; set; }
    }
}
