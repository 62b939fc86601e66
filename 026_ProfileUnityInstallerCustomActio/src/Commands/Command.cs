/*
 * Provides a base class that runs an external program. Fluent setters collect the file name,
 * arguments, environment, credentials, timeout and the output mode. Run calls PreflightCheck,
 * optionally enters the Impersonator, and then takes one of two paths. RunNoOutput starts the
 * process and can wait for it. RunWithOutput redirects all three streams, collects stdout and
 * stderr, and passes them through the overridable ResolveError, CleanOutput,
 * ParseOutputForException and OutputParserRegex hooks. All setters must be called before Run.
 * CommandFactory constructs the concrete commands, and CommandOutputParseException reports output
 * that fails the regex.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ProfileUnity.Public.Enums;
using static ProfileUnity.Installer.CustomActions.Utility;
using static ProfileUnity.Installer.CustomActions.MsiSession.InstallMessage;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.Installer.CustomActions.Commands
{
	public abstract class Command : ICommand
	{
		/// <summary>
		/// Copied into the child's environment. Values are masked with MaskCloudUrl when logged.
		/// </summary>
		private readonly IDictionary<string, string> _environmentVariables = new Dictionary<string, string>();
		/// <summary>
		/// TimeSpan custom format: 90 seconds renders as "00d 00h 01m 30s".
		/// </summary>
		private const string DURATION = @"dd'd 'hh'h 'mm'm 'ss's'";
		/// <summary>
		/// Chooses between RunWithOutput (true) and RunNoOutput (false) in RunProcess.
		/// </summary>
		private bool _expectOutput;
		/// <summary>
		/// Milliseconds handed to WaitForExit; any negative value means wait with no limit.
		/// </summary>
		private int _timeout = -1;
		protected LogLevel OutputLogLevel = LogLevel.Info;
		/// <summary>
		/// When a subclass sets this, the cleaned output must match it somewhere or
		/// CommandOutputParseException is thrown.
		/// </summary>
		protected Regex OutputParserRegex;
		/// <summary>
		/// When true, both run paths return right after Start without waiting for exit.
		/// </summary>
		protected bool RunAsync = false;

		/// <summary>
		/// SetArguments appends with no separator, so SetArguments("-a") then SetArguments("-b")
		/// yields "-a-b"; callers supply their own spacing.
		/// </summary>
		protected StringBuilder Arguments { get; set; } = new StringBuilder();
		public string Filename { get; private set; } = string.Empty;

		protected Command(MsiSession session)
		{
			LogManager = session;
		}

		/// <summary>
		/// Override to disable redirection (e.g. the command lives in system32)
		/// </summary>
		protected virtual bool Disable64BitRedirection { get; set; } = false;

		/// <summary>
		/// File.Exists resolves relative names against the current directory, so a bare name
		/// returned by SearchForCommand's fallback fails here unless it exists there.
		/// </summary>
		protected void CheckForFile()
		{
			if (!File.Exists(Filename))
			{
				throw new FileNotFoundException(Filename);
			}

			LogManager.Log("File exists: {0}", Filename);
		}

		/// <summary>
		/// Used only for logging; subclasses can override MaskedArguments so the logged text
		/// differs from what BuildArguments passes to the process.
		/// </summary>
		protected string GetMaskedArguments()
		{
			return MaskedArguments;
		}

		/// <summary>
		/// Runs first in Run, before any impersonation, so an empty Filename fails without starting
		/// anything; overrides can add checks.
		/// </summary>
		protected virtual void PreflightCheck()
		{
			if (string.IsNullOrEmpty(Filename))
			{
				throw new FileLoadException();
			}
		}

		/// <summary>
		/// Search order puts caller hints first, then the executable directory, Program Files,
		/// Program Files (x86) and SystemRoot; with no match the bare filename is returned
		/// unchanged.
		/// </summary>
		protected string SearchForCommand(string filename, params string[] hints)
		{
			var searchLocations = new[] { Utility.ExecutableDirectory, Utility.ProgramFiles, Utility.ProgramFiles86, Utility.SystemRoot };
			// Sized for hints plus the four fixed locations, for example one hint gives five
			// entries with the hint at index 0.
			var expandedHints = new string[searchLocations.Length + hints.Length];

			hints.CopyTo(expandedHints, 0);
			searchLocations.CopyTo(expandedHints, hints.Length);

			var sw = Stopwatch.StartNew();

			var filepath = Utility.FindFirst(filename, expandedHints) ?? filename;

			LogManager.Log($"Found '{filepath}' in {sw.ElapsedMilliseconds}ms", INFO);
			LogManager.Log("Using the following for {0}: '{1}'", filename, filepath);

			return filepath;
		}

		protected void SetCommand(string command)
		{
			Filename = command;
		}

		/// <summary>
		/// Sets both the flag and the level; the parameterless overload below sets only the flag
		/// and keeps the current level.
		/// </summary>
		public ICommand ExpectOutput(LogLevel outputLogLevel = LogLevel.Info)
		{
			OutputLogLevel = outputLogLevel;
			_expectOutput = true;
			return this;
		}

		private void PrintCommand(ProcessStartInfo command)
		{
			LogManager.Log("== Running Command ==", INFO);
			LogManager.Log("FileName: {0}", command.FileName);
			LogManager.Log("Arguments: {0}", GetMaskedArguments());
			if (_environmentVariables.Count > 0)
			{
				foreach (var key in _environmentVariables.Keys)
				{
					LogManager.Log("Environment Variable: {0}={1}", key, _environmentVariables[key].MaskCloudUrl());
				}
			}
			if (command.WorkingDirectory.IsNotEmpty())
			{
				LogManager.Log("WorkingDirectory: {0}", command.WorkingDirectory);
			}
			if (command.Verb.IsNotEmpty())
			{
				LogManager.Log("Verb: {0}", command.Verb);
			}
			if (command.UserName.IsNotEmpty())
			{
				LogManager.Log("User: {0}", command.UserName);
			}
			if (command.Domain.IsNotEmpty())
			{
				LogManager.Log("Domain: {0}", command.Domain);
			}
		}

		protected virtual string MaskedArguments => BuildArguments();
		protected string StandardInputPayload { get; set; }

		protected virtual string BuildArguments()
		{
			return Arguments.ToString();
		}

		/// <summary>
		/// Default uses stderr alone; the result is what ParseOutputForException treats as the
		/// error text.
		/// </summary>
		protected virtual string ResolveError(string rawOutput, string rawError)
		{
			return rawError;
		}

		protected string Verb { get; set; }
		protected string User { get; set; }
		protected System.Security.SecureString Password { get; set; }
		protected string Domain { get; set; }
		protected string WorkingDirectory { get; set; }

		/// <summary>
		/// The logger
		/// </summary>
		protected internal MsiSession LogManager { get; set; }

		protected IImpersonator Impersonator { get; set; }

		public ICommand SetArguments(string arguments)
		{
			Arguments.Append(arguments);
			return this;
		}

		public ICommand SetVerb(string verb)
		{
			Verb = verb;
			return this;
		}

		/// <summary>
		/// A repeated name replaces the earlier value instead of throwing.
		/// </summary>
		public ICommand SetEnvironmentVariable(string name, string value)
		{
			if (_environmentVariables.ContainsKey(name))
			{
				_environmentVariables[name] = value;
				return this;
			}

			_environmentVariables.Add(name, value);
			return this;
		}

		public ICommand SetTimeout(int timeout)
		{
			_timeout = timeout;
			return this;
		}

		public ICommand SetWorkingDirectory(string workingDirectory)
		{
			WorkingDirectory = workingDirectory;
			return this;
		}

		/// <summary>
		/// The user name is later cut at "@", so "svc@corp" is passed as "svc" with the domain
		/// given separately.
		/// </summary>
		public ICommand RunAs(string user, System.Security.SecureString password, string domain)
		{
			Verb = "runas";
			User = user;
			Password = password;
			Domain = domain;
			return this;
		}

		/// <summary>
		/// Alternative to credentials: Run executes the whole process inside the impersonator's
		/// callback.
		/// </summary>
		public ICommand RunAs(IImpersonator impersonator)
		{
			Impersonator = impersonator;
			return this;
		}

		public ICommand ExpectOutput()
		{
			_expectOutput = true;
			return this;
		}

		public ICommand Asynchronous()
		{
			RunAsync = true;
			return this;
		}

		public virtual string Run()
		{
			PreflightCheck();

			// A disabled impersonator falls back to a direct run; otherwise the result escapes the
			// callback through the captured local.
			if (Impersonator == null || Impersonator.IsImpersonationDisabled)
			{
				return RunProcess();
			}

			string result = null;
			Impersonator.Impersonate(token => result = RunProcess());
			return result;
		}

		private string RunProcess()
		{
			if (_expectOutput)
			{
				return RunWithOutput(RunAsync);
			}

			RunNoOutput(RunAsync);
			// The no-output path always reports an empty string to callers.
			return string.Empty;
		}

		protected virtual string CleanOutput(string outputString)
		{
			return outputString.TrimEnd();
		}

		/// <summary>
		/// Any non-whitespace stderr text throws, so a tool that writes warnings to stderr fails
		/// unless ResolveError or this method is overridden.
		/// </summary>
		protected virtual void ParseOutputForException(string outputString, string errorString)
		{
			if (errorString.IsNotEmpty())
			{
				throw new Exception(errorString);
			}
		}

		private void RunNoOutput(bool runAsync)
		{
			if (Filename.IsEmpty())
			{
				throw new FileNotFoundException("RunNoOutput: No command to execute");
			}

			// Without redirected input there is no way to deliver the payload, so it is rejected
			// before anything starts.
			if (StandardInputPayload != null)
			{
				throw new InvalidOperationException($"'{Filename}' has a standard input payload, which requires ExpectOutput().");
			}

			var commandStartInfo = new ProcessStartInfo
			{
				FileName = Filename,
				Arguments = BuildArguments(),
				Verb = Verb,
				Password = Password,
				UserName = User.UsernameWithoutDomain(),
				Domain = Domain,
				LoadUserProfile = true,
				CreateNoWindow = true,
	            WorkingDirectory = WorkingDirectory
			};

			foreach (var pair in _environmentVariables)
			{
				commandStartInfo.EnvironmentVariables[pair.Key] = pair.Value;
			}

			if (Environment.UserInteractive)
			{
				commandStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			}

			// Process.Start requires UseShellExecute false when a user name is supplied; with the
			// shell disabled the Verb is not applied.
			if (commandStartInfo.UserName.IsNotEmpty())
			{
				commandStartInfo.UseShellExecute = false;
			}

			PrintCommand(commandStartInfo);

			using (var runningProcess = new Process() { StartInfo = commandStartInfo })
			{
				LogManager.Log("Running " + Filename + " command.", INFO);
				DateTime timeStart = DateTime.Now;
				// Redirection is switched off only around Start and restored when the scope object
				// is disposed.
				if (Disable64BitRedirection)
				{
					using (new Disable64BitRedirectionTemporarily())
					{
						runningProcess.Start();
					}
				}
				else
				{
					runningProcess.Start();
				}

				// Disposing the Process object here releases the handle but leaves the child
				// running.
				if (runAsync) return;
				
				if (_timeout < 0)
				{
					runningProcess.WaitForExit();
				}
				else
				{
					// Returns after at most _timeout milliseconds without terminating the child.
					runningProcess.WaitForExit(_timeout);
				}
				TimeSpan timeSpan = DateTime.Now - timeStart;

				LogManager.Log(
					"{0} process has exited properly in {1}.".F(Filename, timeSpan.ToString(DURATION)), INFO);
			}
		}

		private string RunWithOutput(bool runAsync)
		{
			if (Filename.IsEmpty())
			{
				throw new FileNotFoundException("RunWithOutput: No command to execute.");
			}

			var commandStartInfo = new ProcessStartInfo
			{
				FileName = Filename,
				Arguments = BuildArguments(),
				Verb = Verb,
				Password = Password,
				UserName = User.UsernameWithoutDomain(),
				Domain = Domain,
				LoadUserProfile = true,
				CreateNoWindow = true,
				UseShellExecute = false,
				RedirectStandardError = true,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				WorkingDirectory = WorkingDirectory
			};

			// Existing inherited variables are overwritten; new names are added.
			foreach (var pair in _environmentVariables)
			{
				if (commandStartInfo.EnvironmentVariables.ContainsKey(pair.Key))
				{
					commandStartInfo.EnvironmentVariables[pair.Key] = pair.Value;
				}
				else
				{
					commandStartInfo.EnvironmentVariables.Add(pair.Key, pair.Value);
				}
			}

			if (Environment.UserInteractive)
			{
				commandStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
			}

			global::ProfileUnity.Public.Utility.ProcessStandardInput.EnsurePayloadFits(StandardInputPayload);

			PrintCommand(commandStartInfo);

			// Separate locks because the two data events fire on their own threads and can run
			// concurrently.
			var localOutputLock = new object();
			var localErrorLock = new object();

			var output = new StringBuilder();
			var error = new StringBuilder();
			string outputString;
			string errorString;
			string filteredOutput;

			using (var runningProcess = new Process() { StartInfo = commandStartInfo })
			{
				LogManager.Log("Running " + Filename + " command.", INFO);
				DateTime timeStart = DateTime.Now;
				runningProcess.OutputDataReceived += (sender, args) =>
				{
					lock (localOutputLock)
					{
						// Trailing whitespace is trimmed and blank lines are dropped, so "a", "",
						// "b" becomes "a" and "b", each followed by a newline.
						var data = args?.Data?.TrimEnd();
						if (data.IsNotEmpty())
						{
							output.AppendLine(data);
						}
					}
				};
				runningProcess.ErrorDataReceived += (sender, args) =>
				{
					lock (localErrorLock)
					{
						var data = args?.Data?.TrimEnd();
						if (data.IsNotEmpty())
						{
							error.AppendLine(data);
						}
					}
				};
				if (Disable64BitRedirection)
				{
					using (new Disable64BitRedirectionTemporarily())
					{
						runningProcess.Start();
					}
				}
				else
				{
					runningProcess.Start();
				}
				// Readers start after Start and before any wait, so the child cannot block on a
				// full pipe.
				runningProcess.BeginOutputReadLine();
				runningProcess.BeginErrorReadLine();

				// Written only after the readers are attached; a false result is logged and not
				// treated as failure.
				if (StandardInputPayload != null && !global::ProfileUnity.Public.Utility.ProcessStandardInput.WriteAndClose(runningProcess, StandardInputPayload))
				{
					LogManager.Log($"Process '{Filename}' closed its input before the payload was written.", INFO);
				}

				// In async mode the buffers hold whatever arrived before disposal, usually little
				// or nothing.
				if (!runAsync)
				{
					if (_timeout < 0)
					{
						runningProcess.WaitForExit();
					}
					else if (runningProcess.WaitForExit(_timeout))
					{
						// After a timed wait succeeds, the parameterless call waits until the
						// asynchronous output events have finished.
						runningProcess.WaitForExit();
					}

					// On timeout the child is not killed; only a message is logged and partial
					// output continues through the rest of the method.
					if (!runningProcess.HasExited)
					{
						LogManager.Log(
							$"Process '{Filename}' has timed out after {TimeSpan.FromMilliseconds(_timeout).TotalSeconds} seconds.", INFO);
					}
					else
					{
						TimeSpan timeSpan = DateTime.Now - timeStart;
						string duration = timeSpan.ToString(DURATION);

						// Only negative exit codes are logged as errors; a positive non-zero code
						// is logged as a normal exit.
						if (runningProcess.ExitCode < 0)
						{
							LogManager.Log("{0} process has exited with error code [{1}] in {2}.", Filename, runningProcess.ExitCode, duration);
						}
						else
						{
							LogManager.Log("{0} process has exited properly in {1}.", Filename, duration);
						}
					}
				}
			}

			lock (localOutputLock)
			{
				outputString = output.ToString();
			}

			lock (localErrorLock)
			{
				errorString = error.ToString();
			}

			if (StandardInputPayload != null)
			{
				outputString = global::ProfileUnity.Public.Utility.ProcessStandardInput.StripPasswordPrompt(outputString);
				errorString = global::ProfileUnity.Public.Utility.ProcessStandardInput.StripPasswordPrompt(errorString);
			}

			// ResolveError sees the uncleaned output, while ParseOutputForException and the regex
			// see the CleanOutput result.
			errorString = ResolveError(outputString, errorString);
			filteredOutput = CleanOutput(outputString);
			if (outputString.IsNotEmpty())
			{
				LogManager.Log("== Raw Command Output ==\r\n{0}", outputString);
				if (!outputString.Equals(filteredOutput))
				{
					LogManager.Log("== Cleaned Command Output ==\r\n{0}", filteredOutput);
				}
			}
			if (errorString.IsNotEmpty())
			{
				LogManager.Log("== Raw Command Error ==\r\n{0}", errorString);
			}

			ParseOutputForException(filteredOutput, errorString);

			// IsMatch succeeds on a match anywhere in the text, not only on the whole output.
			if (OutputParserRegex != null && !OutputParserRegex.IsMatch(filteredOutput))
			{
				throw new CommandOutputParseException(Filename, filteredOutput);
			}

			return filteredOutput;
		}

		#region Dispose members

		private bool disposedValue;

		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// After disposal LogManager is null, so every logging call in Run would throw
					// a NullReferenceException.
					LogManager = null;
				}
			}

			disposedValue = true;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		#endregion Dispose members
	}

	internal class CommandFactory
	{
		public IFlexDiskServiceCommand CreateFlexDiskServiceCommand(MsiSession session, string prouPath)
		{
			return new FlexDiskServiceCommand(session, prouPath);
		}

		public IMongorestoreCommand CreateMongoRestoreCommand(MsiSession session, string directoryToSearch)
		{
			return new MongoRestoreCommand(session, directoryToSearch);
		}

		public IMongodumpCommand CreateMongoDumpCommand(MsiSession session, string directoryToSearch)
		{
			return new MongoDumpCommand(session, directoryToSearch);
		}

		/// <summary>
		/// Returns the redirection scope; the caller must dispose it to restore redirection.
		/// </summary>
		public IDisposable Disable64BitRedirection()
		{
			return new Disable64BitRedirectionTemporarily();
		}

		public IMongoCommand CreateMongoCommand(MsiSession session, string directoryToSearch, bool useLegacyShell = false)
		{
			return new MongoCommand(session, directoryToSearch, useLegacyShell);
		}

		public IScCommand CreateScCommand(MsiSession session)
		{
			return new ScCommand(session);
		}

		public IMongoDCommand CreateMongoDCommand(MsiSession session, string directoryToSearch)
		{
			return new MongoDCommand(session, directoryToSearch);
		}
	}

	public class CommandOutputParseException : Exception
	{
		/// <summary>
		/// The message embeds the full cleaned output, so long outputs produce long messages.
		/// </summary>
		public CommandOutputParseException(string filename, string output)
			: base($"Output of {filename} did not match regex pattern.  Output: {output}")
		{
		}
	}
}
