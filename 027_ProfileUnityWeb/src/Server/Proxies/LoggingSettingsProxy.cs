/*
 * Logging settings: the level as text and the log path.
 */
namespace ProfileUnity.Web.Server.Proxies
{
    public class LoggingSettingsProxy
    {
        public string Level { get; set; }
        public string Path { get; set; }
    }
}
