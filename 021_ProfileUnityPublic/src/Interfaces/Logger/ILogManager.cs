/*
 * Logging service contract: a manager bound to ILoggingProuSettings that can be started, stopped
 * and restarted, and that reports whether a restart is required. Callers can ask IsEnabled for a
 * LogLevel before building an expensive message. The level-taking Log overloads and the Debug,
 * Info, Warn, Error and Fatal overloads share three shapes: an exception alone, a message with
 * params arguments, or both.
 */
#region
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System;

#endregion

namespace ProfileUnity.Public.Interfaces.Logger
{
    public interface ILogManager : IProuServiceManager<ILoggingProuSettings>, IManagerRestartRequired
    {
        bool IsEnabled(LogLevel logLevel);
        void LogMessage(LogLevel logLevel, string message);
        void LogException(LogLevel logLevel, string message, Exception exception);

        LogLevel LogLevel { get;  }

        string LogPath { get;}

        void Log(LogLevel logLevel, Exception exception);
        /// <summary>
        /// With params, a call that passes no arguments after the message still gets args as an
        /// empty array.
        /// </summary>
        void Log(LogLevel logLevel, string message, params object[] args);
        void Log(LogLevel logLevel, Exception exception, string message, params object[] args);
        void Debug(Exception exception);
        void Debug(string message, params object[] args);
        void Debug(Exception exception, string message, params object[] args);
        void Error(Exception exception);
        void Error(string message, params object[] args);
        void Error(Exception exception, string message, params object[] args);
        void Fatal(Exception exception);
        void Fatal(string message, params object[] args);
        void Fatal(Exception exception, string message, params object[] args);
        void Info(Exception exception);
        void Info(string message, params object[] args);
        void Info(Exception exception, string message, params object[] args);
        /// <summary>
        /// Takes a count of lines from the end of the log and returns them as a single string.
        /// </summary>
        string ReadLastLines(int numberOfLinesFromEnd);
        void Warn(Exception exception);
        void Warn(string message, params object[] args);
        void Warn(Exception exception, string message, params object[] args);
    }
}
