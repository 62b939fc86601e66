using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using ILogManager = ProfileUnity.Public.Interfaces.Logger.ILogManager;
using Log4NetLogger = log4net.Repository.Hierarchy.Logger;

namespace ProfileUnity.Logger
{
    /// <summary>
    /// Implementation of our logger interface
    /// </summary>
    public class LogManager : ILogManager
    {
        /// <summary>
        /// Timestamp to the second, thread name and a level padded to five characters, so each file
        /// line reads like "2024-01-02 03:04:05 [7] INFO  - text".
        /// </summary>
        const string CONVERSION_PATTERN = "%date{yyyy-MM-dd HH:mm:ss} [%thread] %-5level - %message%newline";
        /// <summary>
        /// The console shows only the message; the level is conveyed by the color mapping instead.
        /// </summary>
        const string CONSOLE_CONVERSION_PATTERN = "%message%newline";

        /// <summary>
        /// Each level constant is its own flag plus every more severe one, so DEBUG holds all five
        /// flags and FATAL only one; this is what lets HasFlag act as a threshold.
        /// </summary>
        private const LogLevel FATAL = Public.Enums.LogLevel.Fatal;
        private const LogLevel ERROR = Public.Enums.LogLevel.Error | FATAL;
        private const LogLevel WARNING = Public.Enums.LogLevel.Warning | ERROR;
        private const LogLevel INFO = Public.Enums.LogLevel.Information | WARNING;
        /// <summary>
        /// GetLogLevel turns the configured name into one of these cumulative values; messages are
        /// written at a plain level, so the level's flag is found in every configured level at or
        /// below its severity.
        /// </summary>
        private const LogLevel DEBUG = Public.Enums.LogLevel.Debug | INFO;

        // The LogManager class will write logs to console if this MEMBER is true
        public static bool LogToConsole = true;

        // The actual logging utility class belonging to Apache
        private log4net.ILog _log;

        // Used to lock the class during writes to prevent overlap problems on a multi-threaded host
        private readonly object _logWriteLock = new();

        #region Constructors

        /// <summary>
        /// Logging is set up in the constructor, so the settings path and level must be usable
        /// before any message is written.
        /// </summary>
        public LogManager(ILoggingProuSettings loggingProuSettings)
        {
            Settings = loggingProuSettings;
            InitializeLogging();
        }

        #endregion Constructors


        #region Public Methods

        #region Debug

        public void Debug(Exception exception)
        {
            WriteMessage(Public.Enums.LogLevel.Debug, exception);
        }

        public void Debug(string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Debug, message, args);
        }

        public void Debug(Exception exception, string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Debug, exception, message, args);
        }

        #endregion Debug


        #region Error

        public void Error(Exception exception)
        {
            WriteMessage(Public.Enums.LogLevel.Error, exception);
        }

        public void Error(string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Error, message, args);
        }

        public void Error(Exception exception, string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Error, exception, message, args);
        }

        #endregion Error


        #region Fatal

        public void Fatal(Exception exception)
        {
            WriteMessage(FATAL, exception);
        }

        public void Fatal(string message, params object[] args)
        {
            WriteMessage(FATAL, message, args);
        }

        public void Fatal(Exception exception, string message, params object[] args)
        {
            WriteMessage(FATAL, exception, message, args);
        }

        #endregion Fatal


        #region Info

        public void Info(Exception exception)
        {
            WriteMessage(Public.Enums.LogLevel.Information, exception);
        }

        public void Info(string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Information, message, args);
        }

        public void Info(Exception exception, string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Information, exception, message, args);
        }

        #endregion Info


        #region Log

        /// <summary>
        /// Writes a log entry at the specified log level.
        /// </summary>
        /// <param name="logLevel">The level of the log entry to write</param>
        /// <param name="exception">The exception to write</param>
        public void Log(LogLevel logLevel, Exception exception)
        {
            WriteMessage(logLevel, exception);
        }

        /// <summary>
        /// Writes a log entry at the specified log level.
        /// </summary>
        /// <param name="logLevel">The level of the log entry to write</param>
        /// <param name="message">The message being written to the log. May be a string with {string.Format()} parameter place holders.</param>
        /// <param name="args">Parameters to accompany the message if the message uses string.Format place holders.</param>
        public void Log(LogLevel logLevel, string message, params object[] args)
        {
            WriteMessage(logLevel, message, args);
        }

        /// <summary>
        /// Writes a log entry at the specified log level.
        /// </summary>
        public void Log(LogLevel logLevel, Exception exception, string message, params object[] args)
        {
            WriteMessage(logLevel, exception, message, args);
        }
        #endregion Log


        #region LogLevel

        /// <summary>
        /// Returns the current log level that will be displayed in the log.
        /// </summary>
        public LogLevel LogLevel => GetLogLevel(Settings.Level);

        #endregion LogLevel


        #region LogPath

        public string LogPath { get; set; }

        #endregion LogPath


        #region ReadLastLines

        /// <summary>
        /// Reads the file in the log folder named after the executable, the same lowercased path
        /// the rolling file writes to.
        /// </summary>
        public string ReadLastLines(int numberOfLinesFromEnd)
        {
            return FileUtility.ReadEndTokens(Path.Combine(LogPath, EnvironmentUtility.ExecutableFilename + ".log").ToLower(), numberOfLinesFromEnd, Encoding.UTF8, Environment.NewLine);
        }

        #endregion ReadLastLines


        #region Warn

        public void Warn(Exception exception)
        {
            WriteMessage(Public.Enums.LogLevel.Warning, exception);
        }

        public void Warn(string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Warning, message, args);
        }

        public void Warn(Exception exception, string message, params object[] args)
        {
            WriteMessage(Public.Enums.LogLevel.Warning, exception, message, args);
        }

        #endregion Warn

        #endregion Public Methods


        #region Public Properties

        /// <summary>
        /// Compares the lowercased LogPath with the raw settings path, so a path with capitals, or
        /// one that InitializeLogging cut down to its folder, reports a restart even when nothing
        /// changed.
        /// </summary>
        public bool RestartRequired => !LogPath.Equals(Settings.Path);

        public ILoggingProuSettings Settings { get; }

        #endregion Public Properties


        #region Public Methods

        /// <summary>
        /// Stop shuts down and clears the whole log4net configuration, so the appenders are built
        /// again from the current settings on Start.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Start()
        {
            lock (_logWriteLock)
            {
                InitializeLogging();
            }
        }

        public void Stop()
        {
            lock (_logWriteLock)
            {
                // Shutdown flushes and closes the appenders, which writes the footer banner before
                // the configuration is cleared.
                log4net.LogManager.Shutdown();
                log4net.LogManager.ResetConfiguration();
            }
        }

        #region GetLogLevel

        /// <summary>
        /// Maps the configured level name to its cumulative flag value; whitespace is trimmed and
        /// case is ignored, as in the settings' own check of the name.
        /// </summary>
        public LogLevel GetLogLevel(string logLevelString)
        {
            // An unknown name is reported through Error and falls back to INFO rather than
            // throwing.
            if (!Enum.TryParse(logLevelString.Trim(), true, out LogLevel logLevel))
            {
                // This Error call goes through WriteMessage, which reads LogLevel and so calls
                // this method again with the same name; it loops unless the settings only hold
                // names that parse here.
                Error(NonTranslateRes.LogLevelCouldNotBeSet.F(logLevelString));
                return INFO;
            }

            switch (logLevel)
            {
                case Public.Enums.LogLevel.Fatal:
                    logLevel = FATAL;
                    break;

                case Public.Enums.LogLevel.Error:
                    logLevel = ERROR;
                    break;

                case Public.Enums.LogLevel.Warning:
                    logLevel = WARNING;
                    break;

                case Public.Enums.LogLevel.Information:
                    logLevel = INFO;
                    break;

                case Public.Enums.LogLevel.Debug:
                    logLevel = DEBUG;
                    break;

                // A name that parses to a number or a combined value lands here and throws.
                default:
                    throw new ArgumentOutOfRangeException(nameof(logLevelString));
            }

            return logLevel;
        }

        #endregion GetLogLevel

        #endregion Public Methods


        #region Private Methods

        #region GetXLogger

        /// <summary>
        /// Returns a log4net appender for our colored logging console (default in ProfileUnity)
        /// </summary>
        /// <returns></returns>
        private IAppender GetColoredConsoleLogger()
        {
            var layout = new PatternLayout { ConversionPattern = CONSOLE_CONVERSION_PATTERN };
            layout.ActivateOptions();
            var colorDefinitionFatal = new ColoredConsoleAppender.LevelColors() { Level = Level.Fatal, ForeColor = ColoredConsoleAppender.Colors.Red, BackColor = ColoredConsoleAppender.Colors.White };
            var colorDefinitionError = new ColoredConsoleAppender.LevelColors() { Level = Level.Error, ForeColor = ColoredConsoleAppender.Colors.HighIntensity | ColoredConsoleAppender.Colors.Red };
            var colorDefinitionWarn = new ColoredConsoleAppender.LevelColors() { Level = Level.Warn, ForeColor = ColoredConsoleAppender.Colors.Yellow };
            var colorDefinitionInfo = new ColoredConsoleAppender.LevelColors() { Level = Level.Info, ForeColor = ColoredConsoleAppender.Colors.Cyan | ColoredConsoleAppender.Colors.HighIntensity };
            var colorDefinitionDebug = new ColoredConsoleAppender.LevelColors() { Level = Level.Debug, ForeColor = ColoredConsoleAppender.Colors.Green };

            var logger = new ColoredConsoleAppender
            {
                Name = "Console",
                Layout = layout
            };
            logger.AddMapping(colorDefinitionFatal);
            logger.AddMapping(colorDefinitionError);
            logger.AddMapping(colorDefinitionWarn);
            logger.AddMapping(colorDefinitionInfo);
            logger.AddMapping(colorDefinitionDebug);
            // Registers the code page encodings, which the console appender may need to write on
            // .NET.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            logger.ActivateOptions();
            return logger;
        }

        /// <summary>
        /// Returns a rolling log4net appender for our rolling log file logger.
        /// </summary>
        /// <returns></returns>
        private IAppender GetRollingFileLogger()
        {
            // We're going to add an extra Footer line on ProuPatternLayout, so we'll need to do this manually
            var layout = new ProuPatternLayout { ConversionPattern = CONVERSION_PATTERN };
            layout.ActivateOptions();

            // Rolls by size: the active file keeps its static name, and up to ten backups of 5MB
            // each are kept beside it, about 55MB at most per executable.
            var logger = new RollingFileAppender
            {
                Name = "Rolling",
                File = Path.Combine(LogPath, EnvironmentUtility.ExecutableFilename + ".log").ToLower(),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaxSizeRollBackups = 10,
                MaximumFileSize = "5MB",
                StaticLogFileName = true,
                Layout = layout
            };
            logger.ActivateOptions();

            return logger;
        }

        #endregion GetXLogger


        #region InitializeLogging

        /// <summary>
        /// Called during startup to prep our logging and create any initial entries.
        /// This will check the pathing and also add the Console logger.
        /// </summary>
        private void InitializeLogging()
        {
            try
            {
                // Determine our actual logging path based on settings
                var fileName = Settings.Path.IsEmpty() ? string.Empty : Settings.Path;

                // Make sure it exists
                try
                {
                    // Creation failures are swallowed so that the console logger can still be set
                    // up.
                    if (!Directory.Exists(fileName))
                    {
                        Directory.CreateDirectory(fileName);
                    }
                }
                catch (Exception)
                {
                    // Don't worry, the logger still works...probably...
                }

                // If it's a folder, we don't care that it ends with a slash, but it it's a file, we will need to get rid of the file name to make sure we're setting the correct path
                try
                {
                    // Only paths that pass Directory.Exists reach the attribute check, so the
                    // trimming step to the parent folder acts only on paths that name a directory.
                    if (Directory.Exists(fileName))
                    {
                        FileAttributes attributes = File.GetAttributes(fileName);
                        if (!attributes.HasFlag(FileAttributes.Directory))
                        {
                            fileName = Path.GetDirectoryName(fileName) ?? "";
                        }
                    }
                }
                catch (Exception)
                {
                    // Don't worry, the logger still works...probably...
                }

                // Save it for later
                LogPath = fileName.ToLower();

                // Get the name of the executing assembly. if we can't, we'll get to the calling one
                string assemblyName;
                try
                {
                    // GetEntryAssembly returns null when called from unmanaged code, and the
                    // NullReferenceException sends that case to the calling assembly instead.
                    assemblyName = Assembly.GetEntryAssembly().GetName().Name;
                }
                catch (NullReferenceException)
                {
                    assemblyName = Assembly.GetCallingAssembly().GetName().Name;
                }

                // Get the repo
                var repo = (Hierarchy)log4net.LogManager.GetRepository();

                // Fetch the logger from the repo
                var logger = (Log4NetLogger)repo.GetLogger(assemblyName);


                // Check for the rolling file log4net handler
                IAppender rolling = logger.GetAppender("Rolling");
                // The appender is looked up by name first so that repeated starts do not attach a
                // second file writer.
                if (LogPath.IsNotEmpty() && rolling == null)
                {
                    try { logger.AddAppender(GetRollingFileLogger()); } catch (Exception) { /* Don't worry, the logger still works...probably... */ }
                }


                // Check for the colorized console log4net handler
                IAppender console = logger.GetAppender("Console");
                // LogToConsole is static, so clearing it affects every later start of every
                // instance.
                if (LogToConsole && console == null)
                {
                    try { logger.AddAppender(GetColoredConsoleLogger()); } catch (Exception) { /* Don't worry, the logger still works...probably... */ }
                }

                // Apply the logger to a configured repo and do it
                repo.Configured = true;
                _log = log4net.LogManager.GetLogger(assemblyName);
            }
            catch (Exception)
            {
                // Don't worry, the logger still works...probably...
            }
        }

        #endregion InitializeLogging


        #region WriteMessage

        /// <summary>
        /// Called from the logging methods to store a new message.
        /// </summary>
        /// <param name="logLevel">The level of the log entry to write</param>
        /// <param name="exception">The exception to write</param>
        private void WriteMessage(LogLevel logLevel, Exception exception)
        {
            lock (_logWriteLock)
            {
                // A message passes when its level's flag is present in the configured level; for
                // example Warning passes under INFO (Information|Warning|Error|Fatal) but not
                // under ERROR.
                if (!LogLevel.HasFlag(logLevel))
                {
                    return;
                }

                switch (logLevel)
                {
                    case Public.Enums.LogLevel.Fatal:
                        _log.Fatal(exception);
                        break;
                    case Public.Enums.LogLevel.Error:
                        _log.Error(exception);
                        break;
                    case Public.Enums.LogLevel.Warning:
                        _log.Warn(exception);
                        break;
                    case Public.Enums.LogLevel.Information:
                        _log.Info(exception);
                        break;
                    case Public.Enums.LogLevel.Debug:
                        _log.Debug(exception);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(logLevel));
                }
            }
        }

        /// <summary>
        /// Called from the logging methods to store a new message.
        /// </summary>
        /// <param name="logLevel">The level of the log entry to write</param>
        /// <param name="message">The message being written to the log. May be a string with {string.Format()} parameter place holders.</param>
        /// <param name="args">Parameters to accompany the message if the message uses string.Format place holders.</param>
        private void WriteMessage(LogLevel logLevel, string message, params object[] args)
        {
            lock (_logWriteLock)
            {
                if (!LogLevel.HasFlag(logLevel))
                {
                    return;
                }

                // Formatting is skipped when there are no arguments, so a plain message containing
                // braces is written as is.
                string fullMsg = args == null || args.Length == 0 ? message : message.F(args);
                switch (logLevel)
                {
                    case Public.Enums.LogLevel.Fatal:
                        _log.Fatal(fullMsg);
                        break;
                    case Public.Enums.LogLevel.Error:
                        _log.Error(fullMsg);
                        break;
                    case Public.Enums.LogLevel.Warning:
                        _log.Warn(fullMsg);
                        break;
                    case Public.Enums.LogLevel.Information:
                        _log.Info(fullMsg);
                        break;
                    case Public.Enums.LogLevel.Debug:
                        _log.Debug(fullMsg);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(logLevel));
                }
            }
        }

        /// <summary>
        /// Called from the logging methods to store a new message.
        /// </summary>
        /// <param name="logLevel">The level of the log entry to write</param>
        /// <param name="exception">The exception to write</param>
        /// <param name="message">The message being written to the log. May be a string with {string.Format()} parameter place holders.</param>
        /// <param name="args">Parameters to accompany the message if the message uses string.Format place holders.</param>
        private void WriteMessage(LogLevel logLevel, Exception exception, string message, params object[] args)
        {
            lock (_logWriteLock)
            {
                if (!LogLevel.HasFlag(logLevel))
                {
                    return;
                }

                switch (logLevel)
                {
                    case Public.Enums.LogLevel.Fatal:
                        // The message is always formatted here even with no arguments, unlike the
                        // overload above.
                        _log.Fatal(message.F(args), exception);
                        break;
                    case Public.Enums.LogLevel.Error:
                        _log.Error(message.F(args), exception);
                        break;
                    case Public.Enums.LogLevel.Warning:
                        _log.Warn(message.F(args), exception);
                        break;
                    case Public.Enums.LogLevel.Information:
                        _log.Info(message.F(args), exception);
                        break;
                    case Public.Enums.LogLevel.Debug:
                        _log.Debug(message.F(args), exception);
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(logLevel));
                }
            }
        }

        #endregion WriteMessage

        #endregion Private Methods


        #region ILogManager methods
        public void LogMessage(LogLevel logLevel, string message)
        {
            WriteMessage(logLevel, message);
        }

        public void LogException(LogLevel logLevel, string message, Exception exception)
        {
            WriteMessage(logLevel, exception, message);
        }

        public bool IsEnabled(LogLevel logLevel)
        {
            // This reads log4net's own level, not the configured LogLevel; anything that is not a
            // single level is treated as Debug.
            return logLevel switch
            {
                LogLevel.Fatal => _log.IsFatalEnabled,
                LogLevel.Error => _log.IsErrorEnabled,
                LogLevel.Warning => _log.IsWarnEnabled,
                LogLevel.Information => _log.IsInfoEnabled,
                LogLevel.Debug => _log.IsDebugEnabled,
                _ => _log.IsDebugEnabled,
            };
        }

        #endregion ILogManager methods
    }
}
