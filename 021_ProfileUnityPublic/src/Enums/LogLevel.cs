/*
 * Logging severities as bit flags with spelling aliases; AllExceptDebug ORs the four higher
 * levels, 1 + 2 + 4 + 8, into 15.
 */
using System;

namespace ProfileUnity.Public.Enums
{
    [Flags]
    public enum LogLevel : int
    {
        FATAL = 1,
        ERROR = 2,
        WARNING = 4,
        INFO = 8,
        DEBUG = 16,
        Fatal = FATAL, Error = ERROR, Warning = WARNING, Warn = WARNING, WARN = WARNING,
        Information = INFO, Info = INFO, Debug = DEBUG,
        AllExceptDebug = FATAL | ERROR | WARNING | INFO
    }
}
