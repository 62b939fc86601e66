/*
 * Gives the shape of the JSON settings file that LoggingProuSettings reads back: a Database
 * section and a Logging section, each made of plain string fields.
 */
namespace ProfileUnity.Setting
{
    internal class HostSettingsFile
    {
        public DatabaseSettings Database { get; set; }
        public LoggingSettings Logging { get; set; }

        internal class DatabaseSettings
        {
            public string DatabaseLocation { get; set; }
            public string ConnectionString { get; set; }
        }

        internal class LoggingSettings
        {
            public string Level { get; set; }
            public string Path { get; set; }
        }
    }
}
