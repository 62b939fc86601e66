/*
 * An ILogManager that sends every log call to an MSI session's log rather than keeping its own
 * log. Each method calls Session.Log with the message, or with the message and its args. Methods
 * that take an exception also write that exception's Message at INFO, after the message when both
 * are given. The LogLevel argument is ignored everywhere and the lifecycle methods do nothing, so
 * Session must be set before the first logging call.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System;

namespace ProfileUnity.Installer.CustomActions
{
	public class InstallerSessionLogManager : ILogManager
	{

		public InstallerSessionLogManager(ILoggingProuSettings loggingProuSettings)
		{
			Settings = loggingProuSettings;
		}

		public ILoggingProuSettings Settings { get; }

		public bool RestartRequired { get; }

		public LogLevel LogLevel { get; }

		public string LogPath { get; }

		/// <summary>
		/// Settable so the caller can attach the current session after construction; every logging
		/// method dereferences it.
		/// </summary>
		public MsiSession Session { get; set; }

		public void Restart()
		{
		}

		public void Start()
		{
		}

		public void Stop()
		{
		}

		/// <summary>
		/// Reports every level as enabled, so callers that check first never skip a message.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel)
		{
			return true;
		}

		public void LogMessage(LogLevel logLevel, string message)
		{
			Session.Log(message, MsiSession.InstallMessage.INFO);
		}


		public void LogException(LogLevel logLevel, string message, Exception exception)
		{
			// Only the message text reaches the session here; the exception argument is not
			// written.
			Session.Log(message, MsiSession.InstallMessage.INFO);
		}

		public void Log(LogLevel logLevel, Exception exception)
		{
			// Only the exception's Message is written, not its stack trace or inner exceptions.
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);

		}

		public void Log(LogLevel logLevel, string message, params object[] args)
		{
			// The message and its args go to the session's own overload, so how they are combined
			// is decided there.
			Session.Log(message, args);
		}

		public void Log(LogLevel logLevel, Exception exception, string message, params object[] args)
		{
			// The caller's message goes first and the exception text second, so each pair reads
			// context then cause.
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);
		}

		public void Debug(Exception exception)
		{
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);
		}

		public void Debug(string message, params object[] args)
		{
			Session.Log(message, args);
		}

		public void Debug(Exception exception, string message, params object[] args)
		{
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);


		}

		public void Error(Exception exception)
		{
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);

		}

		public void Error(string message, params object[] args)
		{
			Session.Log(message, args);



		}

		public void Error(Exception exception, string message, params object[] args)
		{
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);


		}

		public void Fatal(Exception exception)
		{
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);


		}

		public void Fatal(string message, params object[] args)
		{

			Session.Log(message, args);


		}

		public void Fatal(Exception exception, string message, params object[] args)
		{
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);


		}

		public void Info(Exception exception)
		{

			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);

		}

		public void Info(string message, params object[] args)
		{

			Session.Log(message, args);



		}

		public void Info(Exception exception, string message, params object[] args)
		{
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);

		}

		public string ReadLastLines(int numberOfLinesFromEnd)
		{
			// Returns an empty string for any count, since this class keeps no lines to read back.
			return string.Empty;
		}

		public void Warn(Exception exception)
		{
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);


		}

		public void Warn(string message, params object[] args)
		{
			Session.Log(message, args);

		}

		public void Warn(Exception exception, string message, params object[] args)
		{
			Session.Log(message, args);
			Session.Log(exception.Message, MsiSession.InstallMessage.INFO);

		}
	}
}
