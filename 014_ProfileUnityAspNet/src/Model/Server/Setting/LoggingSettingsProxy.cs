/*
 * Log level and path, both as text; the level is not constrained here.
 */
namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class LoggingSettingsProxy
    {
        public string Level { get; set; }
        public string Path { get; set; }
    }
}
