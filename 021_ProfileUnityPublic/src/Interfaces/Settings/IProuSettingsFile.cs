/*
 * File-backed settings store holding the Database and Logging sections, reloaded with
 * RefreshFromFile and written with SaveToFile, optionally to a given path; each save returns a
 * bool.
 */
namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IProuSettingsFile : IProuSettings
    {
        IDatabaseProuSettings Database { get; }
        ILoggingProuSettings Logging { get; }

        void RefreshFromFile();
        bool SaveToFile();
        bool SaveToFile(string path);
    }
}
