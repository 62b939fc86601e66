/*
 * Maps a log level to a lowercase name by testing flags in a fixed order from DEBUG to FATAL. The
 * first flag the value contains decides the name, and a value containing none yields an empty
 * string.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Extensions
{
    public static partial class LogLevelExtensions
    {
        public static string GetLogLevel(
                this LogLevel level
            )
        {
            if (level.HasFlag(LogLevel.DEBUG)) return "debug";
            if (level.HasFlag(LogLevel.INFO)) return "info";
            if (level.HasFlag(LogLevel.WARNING)) return "warning";
            if (level.HasFlag(LogLevel.ERROR)) return "error";
            if (level.HasFlag(LogLevel.FATAL)) return "fatal";

            return "";
        }
    }
}
