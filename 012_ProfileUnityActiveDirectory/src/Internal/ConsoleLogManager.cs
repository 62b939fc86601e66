/*
 * Implements ILogManager by writing every log call to standard error as lines prefixed with the
 * level name. Program writes its JSON results to standard output, so keeping log lines on standard
 * error leaves standard output holding only the result. The Debug, Info, Warn, Error and Fatal
 * overloads each forward to one of the three Log overloads with a fixed level. Nothing is
 * filtered: the reported level is DEBUG and IsEnabled answers true for every level. The
 * file-related and lifecycle members (Settings, ReadLastLines, Start, Stop, Restart) throw
 * NotImplementedException, so callers must not touch them.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;

namespace ProfileUnity.ActiveDirectory.Internal;

internal class ConsoleLogManager : ILogManager
{
    /// <summary>
    /// Fixed at DEBUG whatever the settings, the most verbose level.
    /// </summary>
    public LogLevel LogLevel => Public.Enums.LogLevel.DEBUG;
    public string LogPath => "";
    /// <summary>
    /// Any read of Settings throws, so this logger only suits code that never asks for logging
    /// settings.
    /// </summary>
    public ProfileUnity.Public.Interfaces.Settings.ILoggingProuSettings Settings
    {
        get
        {
            throw new NotImplementedException();
        }
    }

    public void Debug(Exception exception)
    {
        Log(Public.Enums.LogLevel.DEBUG, exception);
    }

    public void Debug(string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.DEBUG, message, args);
    }

    public void Debug(Exception exception, string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.DEBUG, exception, message, args);
    }

    public void Error(Exception exception)
    {
        Log(Public.Enums.LogLevel.ERROR, exception);
    }

    public void Error(string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.ERROR, message, args);
    }

    public void Error(Exception exception, string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.ERROR, exception, message, args);
    }

    public void Fatal(Exception exception)
    {
        Log(Public.Enums.LogLevel.FATAL, exception);
    }

    public void Fatal(string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.FATAL, message, args);
    }

    public void Fatal(Exception exception, string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.FATAL, exception, message, args);
    }

    public void Info(Exception exception)
    {
        Log(Public.Enums.LogLevel.INFO, exception);
    }

    public void Info(string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.INFO, message, args);
    }

    public void Info(Exception exception, string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.INFO, exception, message, args);
    }

    public bool IsEnabled(Public.Enums.LogLevel logLevel)
    {
        return true;
    }

    /// <summary>
    /// Writes the exception's message and stack trace but not its type name, unlike the overloads
    /// that also take a message.
    /// </summary>
    public void Log(Public.Enums.LogLevel logLevel, Exception exception)
    {
        Console.Error.WriteLine($"{logLevel} Exception: {exception.Message}");
        Console.Error.WriteLine($"{logLevel} StackTrace: {exception.StackTrace}");
    }

    /// <summary>
    /// string.Format runs only when args is non-empty, so a message with literal braces, such as
    /// "{x}", and no args prints unchanged instead of throwing FormatException.
    /// </summary>
    public void Log(Public.Enums.LogLevel logLevel, string message, params object[] args)
    {
        string formattedMessage = ((args.Length != 0) ? string.Format(message, args) : message);
        Console.Error.WriteLine($"{logLevel} {formattedMessage}");
    }

    /// <summary>
    /// Same formatting rule as the message-only overload, followed by the exception's type name,
    /// message and stack trace as two more lines.
    /// </summary>
    public void Log(Public.Enums.LogLevel logLevel, Exception exception, string message, params object[] args)
    {
        string formattedMessage = ((args.Length != 0) ? string.Format(message, args) : message);
        Console.Error.WriteLine($"{logLevel} {formattedMessage}");
        Console.Error.WriteLine($"{logLevel} Exception: {exception.GetType().Name} {exception.Message}");
        Console.Error.WriteLine($"{logLevel} StackTrace: {exception.StackTrace}");
    }

    /// <summary>
    /// The message is written as given and never formatted, so braces in it are safe here.
    /// </summary>
    public void LogException(Public.Enums.LogLevel logLevel, string message, Exception exception)
    {
        Console.Error.WriteLine($"{logLevel} {message}");
        Console.Error.WriteLine($"{logLevel} Exception: {exception.GetType().Name} {exception.Message}");
        Console.Error.WriteLine($"{logLevel} StackTrace: {exception.StackTrace}");
    }

    public void LogMessage(Public.Enums.LogLevel logLevel, string message)
    {
        Console.Error.WriteLine($"{logLevel} {message}");
    }

    public string ReadLastLines(int numberOfLinesFromEnd)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Has no setter and nothing assigns it, so it reads false.
    /// </summary>
    public bool RestartRequired { get; }

    /// <summary>
    /// Restart, Start and Stop all throw; this logger needs no startup, and calling them is an
    /// error.
    /// </summary>
    public void Restart()
    {
        throw new NotImplementedException();
    }

    public void Start()
    {
        throw new NotImplementedException();
    }

    public void Stop()
    {
        throw new NotImplementedException();
    }

    public void Warn(Exception exception)
    {
        Log(Public.Enums.LogLevel.WARN, exception);
    }

    public void Warn(string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.WARN, message, args);
    }

    public void Warn(Exception exception, string message, params object[] args)
    {
        Log(Public.Enums.LogLevel.WARN, exception, message, args);
    }
}
