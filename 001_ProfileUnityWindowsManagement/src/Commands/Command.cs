/*
 * Runs an external tool through a process that chained builder calls set up (arguments,
 * environment, credentials, timeout, working directory), with subclasses supplying the filename
 * and shaping the argument line, error text and output checks through virtual hooks. Run does the
 * preflight check and then, inside the impersonator when one is enabled, takes one of two paths.
 * Without ExpectOutput the process is only started and awaited. With it, all three streams are
 * redirected, the lines are gathered under locks, any standard input payload is written, and
 * ProcessOutput turns the text into the result or an exception. Every builder call must come
 * before Run, because the start info is built from the fields at that moment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Security.Impersonation;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// Base for the external tools the service runs. Builder calls add to the command line, and
    /// Run() starts the process. The same shape as the installer's command, logging through the
    /// service's log manager.
    /// </summary>
    public abstract class Command : ICommand
    {
        /// <summary>
        /// A TimeSpan custom format for the duration logs: 1 hour 2 minutes 3 seconds gives "00d
        /// 01h 02m 03s".
        /// </summary>
        private const string DURATION = @"dd'd 'hh'h 'mm'm 'ss's'";
        /// <summary>
        /// Only RunWithOutput copies these into the child's environment. Values are masked with
        /// MaskUrl when logged.
        /// </summary>
        private readonly IDictionary<string, string> _environmentVariables = new Dictionary<string, string>();
        private bool _expectOutput;
        /// <summary>
        /// In milliseconds, as passed to WaitForExit; a negative value waits with no limit.
        /// </summary>
        protected int Timeout = -1;
        /// <summary>
        /// The level for the output and error logs in ProcessOutput; ExpectOutput sets it.
        /// </summary>
        protected LogLevel OutputLogLevel = LogLevel.DEBUG;
        /// <summary>
        /// When set, the cleaned output must match it, or ProcessOutput throws
        /// CommandOutputParseException.
        /// </summary>
        protected Regex OutputParserRegex;
        /// <summary>
        /// When true, Run returns as soon as the process starts; on the output path the result is
        /// whatever text had arrived by then.
        /// </summary>
        protected bool RunAsync;

        /// <summary>
        /// SetArguments appends here with no separator, so each caller supplies its own spacing.
        /// </summary>
        protected StringBuilder Arguments { get; set; } = new StringBuilder();
        public string Filename { get; private set; } = string.Empty;

        protected Command(ILogManager logManager)
        {
            LogManager = logManager;
        }

        /// <summary>
        /// Override to disable redirection (e.g. the command lives in system32)
        /// </summary>
        protected virtual bool Disable64BitRedirection { get; set; }

        protected ILogManager LogManager { get; set; }

        /// <summary>
        /// An unset variable gives an empty string, which SearchForCommand drops from its search
        /// list.
        /// </summary>
        protected static string ProgramFiles => Environment.GetEnvironmentVariable("programw6432") ?? string.Empty;

        /// <summary>
        /// When set, the process is started inside this impersonation.
        /// </summary>
        protected IImpersonator Impersonator { get; set; }

        protected string Verb { get; set; }
        protected string User { get; set; }
        protected SecureString Password { get; set; }
        protected string Domain { get; set; }
        protected string WorkingDirectory { get; set; }
        /// <summary>
        /// Only the output path writes this to the child; RunNoOutput refuses to run while it is
        /// set, and its prompt is stripped from both captured streams.
        /// </summary>
        protected string StandardInputPayload { get; set; }

        /// <summary>
        /// The form that PrintCommand logs; an override can hide secrets here while BuildArguments
        /// still gives the real command line.
        /// </summary>
        protected virtual string MaskedArguments => BuildArguments();

        protected virtual string BuildArguments()
        {
            return Arguments.ToString();
        }

        /// <summary>
        /// Its result is the error text that ProcessOutput logs and that ParseOutputForException
        /// treats as failure; an override can derive it from standard output as well.
        /// </summary>
        protected virtual string ResolveError(string rawOutput, string rawError)
        {
            return rawError;
        }

        /// <summary>
        /// A bare filename that SearchForCommand could not place fails this check unless a file by
        /// that name exists relative to the current directory.
        /// </summary>
        protected void CheckForFile()
        {
            if (!File.Exists(Filename))
            {
                throw new CouldNotFindCommandException(Filename);
            }

            LogManager.Debug("File exists: {0}", Filename);
        }

        /// <summary>
        /// Run's first step; overrides can add their own checks before anything starts.
        /// </summary>
        protected virtual void PreflightCheck()
        {
            if (Filename.IsEmpty())
            {
                throw new CommandNameNotSetException();
            }
        }

        /// <summary>
        /// Caller hints are searched before the default locations, each with its subfolders. When
        /// nothing is found, the bare filename is returned, so process start resolves it itself.
        /// </summary>
        protected string SearchForCommand(string filename, params string[] hints)
        {
            var searchLocations = new[]
            {
                EnvironmentUtility.ExecutableDirectory,
                ProgramFiles,
                Environment.GetEnvironmentVariable("programfiles(x86)"),
                Environment.GetEnvironmentVariable("systemroot")
            };
            // Hints come first so a caller's location wins over the defaults; blank entries are
            // removed before the search.
            var expandedHints = new List<string>(hints);
            expandedHints.AddRange(searchLocations);
            expandedHints.RemoveAll(x => x.IsEmpty());

            var sw = Stopwatch.StartNew();
            // When FindFirst finds nothing, the plain filename is kept.
            var filepath = FileUtility.FindFirst(filename, expandedHints.ToArray()) ?? filename;

            LogManager.Debug($"Found '{filepath}' in {sw.ElapsedMilliseconds}ms");
            LogManager.Debug("Using the following for {0}: '{1}'", filename, filepath);

            return filepath;
        }

        /// <summary>
        /// Wraps a value as one command-line argument: quotes are escaped, and backslashes are
        /// doubled only where they precede a quote, so a trailing backslash can't escape the
        /// closing quote. Null gives an empty quoted argument.
        /// </summary>
        protected static string QuoteArgument(string value)
        {
            // Example: a\"b gives "a\\\"b" (the one backslash doubled plus one more for the
            // quote), and C:\dir\ gives "C:\dir\\".
            var quoted = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are counted and held back until the next character shows whether
                // they stand before a quote.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // A trailing run is doubled so that the closing quote stays a quote.
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }

        protected void SetCommand(string command)
        {
            Filename = command;
        }

        /// <summary>
        /// Switches Run onto the capturing path; without this call Run returns an empty string.
        /// </summary>
        public ICommand ExpectOutput(LogLevel outputLogLevel = LogLevel.DEBUG)
        {
            OutputLogLevel = outputLogLevel;
            _expectOutput = true;
            return this;
        }

        /// <summary>
        /// Environment values pass through MaskUrl, and the password is not logged.
        /// </summary>
        private void PrintCommand(ProcessStartInfo command)
        {
            LogManager.Debug("== Running Command ==");
            LogManager.Debug("FileName: {0}", command.FileName);
            LogManager.Debug("Arguments: {0}", MaskedArguments);
            foreach (var key in _environmentVariables.Keys)
            {
                LogManager.Debug("Environment Variable: {0}={1}", key, _environmentVariables[key].MaskUrl());
            }
            if (command.WorkingDirectory.IsNotEmpty())
            {
                LogManager.Debug("WorkingDirectory: {0}", command.WorkingDirectory);
            }
            if (command.Verb.IsNotEmpty())
            {
                LogManager.Debug("Verb: {0}", command.Verb);
            }
            if (User.IsNotEmpty())
            {
                LogManager.Debug("User: {0}", User);
            }
            if (Domain.IsNotEmpty())
            {
                LogManager.Debug("Domain: {0}", Domain);
            }
        }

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
        /// Setting the same name again replaces the earlier value.
        /// </summary>
        public ICommand SetEnvironmentVariable(string name, string value)
        {
            _environmentVariables[name] = value;
            return this;
        }

        public ICommand SetTimeout(int timeout)
        {
            Timeout = timeout;
            return this;
        }

        public ICommand SetWorkingDirectory(string workingDirectory)
        {
            WorkingDirectory = workingDirectory;
            return this;
        }

        /// <summary>
        /// CreateStartInfo starts the process under this account whenever the user is not empty.
        /// </summary>
        public ICommand RunAs(string user, SecureString password, string domain)
        {
            Verb = "runas";
            User = user;
            Password = password;
            Domain = domain;
            return this;
        }

        public ICommand RunAs(IImpersonator impersonator)
        {
            Impersonator = impersonator;
            return this;
        }

        public ICommand Asynchronous()
        {
            RunAsync = true;
            return this;
        }

        /// <summary>
        /// The result comes from RunProcess either directly or, with an enabled impersonator, from
        /// inside its callback.
        /// </summary>
        public virtual string Run()
        {
            PreflightCheck();

            if (Impersonator == null || Impersonator.IsImpersonationDisabled)
                return RunProcess();

            string result = null;
            // The callback stores its result in the local, which Run returns; it stays null if the
            // callback never runs.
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
            return string.Empty;
        }

        /// <summary>
        /// ProcessOutput compares the cleaned text with the raw text and logs both only when they
        /// differ.
        /// </summary>
        protected virtual string CleanOutput(string outputString)
        {
            return outputString.TrimEnd();
        }

        /// <summary>
        /// By default any text left on standard error is a failure.
        /// </summary>
        protected virtual void ParseOutputForException(string outputString, string errorString)
        {
            if (errorString.IsNotEmpty())
            {
                throw new CommandErrorException(errorString);
            }
        }

        /// <summary>
        /// UseShellExecute must be false for stream redirection and for starting under another
        /// user's name.
        /// </summary>
        private ProcessStartInfo CreateStartInfo()
        {
            var commandStartInfo = new ProcessStartInfo
            {
                FileName = Filename,
                Arguments = BuildArguments(),
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = WorkingDirectory
            };
            // Verb is only honoured by the shell; with a user set, the process starts under that
            // account instead.
            if (User.IsNotEmpty())
            {
                commandStartInfo.UserName = User.UsernameWithoutDomain();
                commandStartInfo.Domain = Domain;
                commandStartInfo.Password = Password;
                // Loads the account's profile so that per-user settings are available to the
                // child.
                commandStartInfo.LoadUserProfile = true;
            }
            foreach (var pair in _environmentVariables)
            {
                commandStartInfo.Environment[pair.Key] = pair.Value;
            }
            return commandStartInfo;
        }

        /// <summary>
        /// Redirection is turned off only around Start; disposing the helper turns it back on.
        /// </summary>
        private void StartProcess(Process process)
        {
            if (Disable64BitRedirection)
            {
                using (new Disable64BitRedirectionTemporarily())
                {
                    process.Start();
                }
            }
            else
            {
                process.Start();
            }
        }

        private void RunNoOutput(bool runAsync)
        {
            if (Filename.IsEmpty())
            {
                throw new NoCommandToExecuteException();
            }

            // Writing a payload needs redirected input, which only RunWithOutput sets up.
            if (StandardInputPayload != null)
            {
                throw new InvalidOperationException($"'{Filename}' has a standard input payload, which requires ExpectOutput().");
            }

            var commandStartInfo = CreateStartInfo();
            PrintCommand(commandStartInfo);

            using (var runningProcess = new Process { StartInfo = commandStartInfo })
            {
                LogManager.Debug("Running " + Filename + " command.");
                var timeStart = DateTime.Now;
                StartProcess(runningProcess);

                if (runAsync) return;

                if (Timeout < 0)
                {
                    runningProcess.WaitForExit();
                }
                else
                {
                    runningProcess.WaitForExit(Timeout);
                }
                var timeSpan = DateTime.Now - timeStart;

                LogManager.Debug("{0} process has exited properly in {1}.", Filename, timeSpan.ToString(DURATION));
            }
        }

        private string RunWithOutput(bool runAsync)
        {
            if (Filename.IsEmpty())
            {
                throw new NoCommandToExecuteException();
            }

            var commandStartInfo = CreateStartInfo();
            // Standard input is redirected even without a payload, so the child never reads from
            // this process's console.
            commandStartInfo.RedirectStandardError = true;
            commandStartInfo.RedirectStandardInput = true;
            commandStartInfo.RedirectStandardOutput = true;

            ProcessStandardInput.EnsurePayloadFits(StandardInputPayload);

            PrintCommand(commandStartInfo);

            // The data events fire on other threads; each stream gets its own lock so the two
            // handlers never wait on each other, and the final reads take the same locks.
            var localOutputLock = new object();
            var localErrorLock = new object();

            var output = new StringBuilder();
            var error = new StringBuilder();
            string outputString;
            string errorString;

            using (var runningProcess = new Process { StartInfo = commandStartInfo })
            {
                LogManager.Debug("Running " + Filename + " command.");
                var timeStart = DateTime.Now;
                runningProcess.OutputDataReceived += (sender, args) =>
                {
                    lock (localOutputLock)
                    {
                        // Lines are trimmed at the end and blank ones dropped, so the gathered
                        // text has no empty lines; Data is null when the stream closes.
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
                StartProcess(runningProcess);
                // Both streams are read asynchronously so that a child filling one pipe buffer
                // can't block while the other is unread.
                runningProcess.BeginOutputReadLine();
                runningProcess.BeginErrorReadLine();

                // The payload is written only after both readers have started, so a prompt the
                // child prints while waiting for input can't fill a pipe and stall it.
                if (StandardInputPayload != null && !ProcessStandardInput.WriteAndClose(runningProcess, StandardInputPayload))
                {
                    LogManager.Debug($"Process '{Filename}' closed its input before the payload was written.");
                }

                if (!runAsync)
                {
                    if (Timeout < 0)
                    {
                        runningProcess.WaitForExit();
                    }
                    else if (runningProcess.WaitForExit(Timeout))
                    {
                        // After a timed wait succeeds, the parameterless WaitForExit also waits
                        // for the asynchronous readers to deliver their last lines.
                        runningProcess.WaitForExit();
                    }

                    // On timeout the process is left running and only a warning is logged; the
                    // text captured so far is still processed below.
                    if (!runningProcess.HasExited)
                    {
                        LogManager.Warn($"Process '{Filename}' has timed out after {TimeSpan.FromMilliseconds(Timeout).TotalSeconds} seconds.");
                    }
                    else
                    {
                        var duration = (DateTime.Now - timeStart).ToString(DURATION);

                        // The exit code only changes the log message; failure is judged from the
                        // error text in ProcessOutput.
                        if (runningProcess.ExitCode < 0)
                        {
                            LogManager.Debug("{0} process has exited with error code [{1}] in {2}.", Filename, runningProcess.ExitCode, duration);
                        }
                        else
                        {
                            LogManager.Debug("{0} process has exited properly in {1}.", Filename, duration);
                        }
                    }
                }
            }

            // Handlers may still be appending after a timeout or in asynchronous mode, so the
            // builders are read under their locks.
            lock (localOutputLock)
            {
                outputString = output.ToString();
            }

            lock (localErrorLock)
            {
                errorString = error.ToString();
            }

            return ProcessOutput(outputString, errorString);
        }

        /// <summary>
        /// Shapes the captured streams into the returned text: the prompt is stripped, the error
        /// resolved, the output cleaned and logged, and what is left checked for failure.
        /// </summary>
        protected string ProcessOutput(string outputString, string errorString)
        {
            // The prompt is removed first so that its echo is neither returned nor taken as error
            // text.
            if (StandardInputPayload != null)
            {
                outputString = ProcessStandardInput.StripPasswordPrompt(outputString);
                errorString = ProcessStandardInput.StripPasswordPrompt(errorString);
            }

            errorString = ResolveError(outputString, errorString);
            var filteredOutput = CleanOutput(outputString);
            if (outputString.IsNotEmpty())
            {
                LogManager.Log(OutputLogLevel, "== Raw Command Output ==\r\n{0}", outputString);
                if (!outputString.Equals(filteredOutput))
                {
                    LogManager.Log(OutputLogLevel, "== Cleaned Command Output ==\r\n{0}", filteredOutput);
                }
            }
            if (errorString.IsNotEmpty())
            {
                LogManager.Log(OutputLogLevel, "== Raw Command Error ==\r\n{0}", errorString);
            }

            // The hook sees the cleaned output and the resolved error; the regex is checked only
            // if this does not throw.
            ParseOutputForException(filteredOutput, errorString);

            if (OutputParserRegex != null && !OutputParserRegex.IsMatch(filteredOutput))
            {
                throw new CommandOutputParseException(Filename, filteredOutput);
            }

            return filteredOutput;
        }

        #region Dispose members

        private bool _disposedValue;

        /// <summary>
        /// Only drops the log manager reference. The process itself was already disposed in Run.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set even when called with disposing false, so a later Dispose(true)
            // keeps the log manager.
            if (!_disposedValue && disposing)
            {
                LogManager = null;
            }

            _disposedValue = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion Dispose members
    }
}
