/*
 * Bridges Microsoft.Extensions.Logging to the program's log manager: as provider it returns itself
 * for every category, and as logger it maps the level, formats the state, and writes a plain
 * message or, when an exception comes with it, an exception entry.
 */
using System;
using Microsoft.Extensions.Logging;
using ProfileUnity.Public.Interfaces.Logger;
using ProuLogLevel = ProfileUnity.Public.Enums.LogLevel;

namespace ProfileUnity.MessageBroker
{
    /// <summary>
    /// Writes the bus's own log lines to the program's log.
    /// </summary>
    public class EasyNetQLogger : ILoggerProvider, ILogger
    {
        private readonly ILogManager _logManager;

        public EasyNetQLogger(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return this;
        }

        public IDisposable BeginScope<TState>(TState state)
        {
            // No scope is kept; a using block over the null result does nothing.
            return null;
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // None is never written; other levels are checked after mapping, so Trace and Debug
            // share the DEBUG setting.
            return logLevel != LogLevel.None && _logManager.IsEnabled(ToProuLogLevel(logLevel));
        }

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Rechecked here so that a dropped line never pays for the formatter call.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (exception == null)
            {
                _logManager.LogMessage(ToProuLogLevel(logLevel), formatter(state, null));
            }
            else
            {
                _logManager.LogException(ToProuLogLevel(logLevel), formatter(state, exception), exception);
            }
        }

        public void Dispose()
        {
        }

        private static ProuLogLevel ToProuLogLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Critical:
                    return ProuLogLevel.FATAL;
                case LogLevel.Error:
                    return ProuLogLevel.ERROR;
                case LogLevel.Warning:
                    return ProuLogLevel.WARNING;
                case LogLevel.Information:
                    return ProuLogLevel.INFO;
                // Trace, Debug and any other value map to DEBUG.
                default:
                    return ProuLogLevel.DEBUG;
            }
        }
    }
}
