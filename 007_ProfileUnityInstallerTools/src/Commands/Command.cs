using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.Installer.Tools.Commands
{
    /// <inheritdoc />
    public abstract class Command : ICommand
    {
        /// <summary>
        /// Base for the installer's external tools. Builder calls add to the command line, and
        /// Run() starts the process. The duration format turns 1 day, 2 h, 3 m, 4 s into "01d 02h
        /// 03m 04s". Quoted parts are literal text, and "dd" always gives two digits.
        /// </summary>
        private const string DURATION = "dd'd 'hh'h 'mm'm 'ss's'";
        private readonly IDictionary<string, string> _environmentVariables = new Dictionary<string, string>();
        private bool _expectOutput;
        /// <summary>
        /// Any negative value means wait with no limit. Zero or more is passed to WaitForExit as
        /// milliseconds.
        /// </summary>
        private int _timeout = -1;

        /// <summary>
        /// When this is set, the cleaned output must match it. Otherwise RunWithOutput throws
        /// CommandOutputParseException after the stderr check has passed.
        /// </summary>
        protected Regex OutputParserRegex;

        protected bool RunAsync;

        protected LogLevel OutputLogLevel = LogLevel.INFO;

        /// <summary>
        /// Arguments only ever grow. Each builder appends its option with a trailing space, so
        /// options reach the command line in call order and stay separated.
        /// </summary>
        protected StringBuilder Arguments { get; set; } = new StringBuilder();
        public string Filename { get; private set; } = String.Empty;

        protected Command(Microsoft.Deployment.WindowsInstaller.Session session)
        {
            LogManager = session;
        }

        /// <summary>
        /// Indicates whether filesystem redirection should be disabled for
        /// 64-bit machines.
        /// </summary>
        protected virtual bool Disable64BitRedirection { get; set; }

        /// <summary>
        /// Check if the associated file exists on the current file system.
        /// </summary>
        /// <exception cref="System.IO.FileNotFoundException">Raised when file
        /// doesn't exist.</exception>
        protected void CheckForFile()
        {
            // A bare name that SearchForCommand could not resolve is checked against the current
            // directory here.
            if (!File.Exists(Filename))
            {
                throw new FileNotFoundException(Filename);
            }
            LogManager.Log("File exists: {0}", Filename);
        }

        /// <summary>
        /// Gets the masked arguments.
        /// </summary>
        protected string GetMaskedArguments()
        {
            return MaskedArguments;
        }

        /// <summary>
        /// Verifies the state of the filename variable before attempting to
        /// run it.
        /// </summary>
        protected virtual void PreflightCheck()
        {
            if (string.IsNullOrEmpty(Filename))
            {
                throw new FileLoadException();
            }
        }

        /// <summary>
        /// Search for the specified command/executable by hints and some
        /// standard paths.
        /// </summary>
        /// <param name="filename">Filename of command to search for.</param>
        /// <param name="hints">Paths to search first.</param>
        /// <returns>Returns path to file, otherwise just returns the initial file name.</returns>
        protected string SearchForCommand(string filename, params string[] hints)
        {
            // Hints are copied ahead of these, so they are searched first. For example, 2 hints
            // give 6 paths, with the hints at indexes 0 and 1.
            string[] searchPaths =
            {
                Utility.ExecutableDirectory,
                Utility.ProgramFiles,
                Utility.ProgramFiles86,
                Utility.SystemRoot
            };

            var testPaths = new string[searchPaths.Length + hints.Length];

            hints.CopyTo(testPaths, 0);
            searchPaths.CopyTo(testPaths, hints.Length);

            Stopwatch timer = Stopwatch.StartNew();

            // search files
            string result = Utility.FindFirst(filename, testPaths) ?? filename;

            LogManager.Log($"Found '{result}' in {timer.ElapsedMilliseconds}ms");
            LogManager.Log("Using the following for {0}: '{1}'", filename, result);

            return result;
        }

        protected void SetCommand(string command)
        {
            Filename = command;
        }

        /// <inheritdoc />
        public ICommand ExpectOutput(LogLevel outputLogLevel = LogLevel.INFO)
        {
            OutputLogLevel = outputLogLevel;
            _expectOutput = true;
            return this;
        }

        /// <summary>
        /// Print the command and all associated context to the log.
        /// </summary>
        /// <param name="command">Command representing context to be printed</param>
        private void PrintCommand(ProcessStartInfo command)
        {
            LogManager.Log("== Running Command ==");
            LogManager.Log("FileName: {0}", command.FileName);
            // Only the masked form is logged. The process itself receives the raw Arguments text.
            LogManager.Log("Arguments: {0}", GetMaskedArguments());

            if (_environmentVariables.Count > 0)
            {
                foreach (string key in _environmentVariables.Keys)
                {
                    // Values pass through MaskCloudUrl before logging, because the variables may
                    // hold connection URLs.
                    LogManager.Log("Environment Variable: {0}={1}", key,
                        Utility.MaskCloudUrl(_environmentVariables[key], "<masked>"));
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

        /// <summary>
        /// The base returns the raw text. Subclasses override this to hide credentials, and the
        /// result is used for logging only.
        /// </summary>
        protected virtual string MaskedArguments => Arguments.ToString();

        protected string Verb { get; set; }

        protected string User { get; set; }

        protected SecureString Password { get; set; }

        protected string Domain { get; set; }

        protected string WorkingDirectory { get; set; }

        protected internal Microsoft.Deployment.WindowsInstaller.Session LogManager { get; set; }

        protected IImpersonator Impersonator { get; set; }

        /// <summary>
        /// Text written to the process's standard input once it runs; RunWithOutput sends it.
        /// </summary>
        protected string StandardInputPayload { get; set; }

        /// <summary>
        /// Set the arguments to be passed to running process.
        /// </summary>
        /// <param name="arguments">Arguments string to be used.</param>
        public ICommand SetArguments(string arguments)
        {
            // Appends rather than replaces, so a second call extends the existing command line.
            Arguments.Append(arguments);
            return this;
        }

        /// <summary>
        /// Set the verb to be passed to running process.
        /// </summary>
        /// <param name="verb">Verb string to be used.</param>
        public ICommand SetVerb(string verb)
        {
            Verb = verb;
            return this;
        }

        /// <summary>
        /// Set the environment variable to be used by the running process.
        /// </summary>
        /// <param name="name">Variable name.</param>
        /// <param name="value">Variable value.</param>
        public ICommand SetEnvironmentVariable(string name, string value)
        {
            // Setting the same name again overwrites it, so the last value wins.
            if (_environmentVariables.ContainsKey(name))
            {
                _environmentVariables[name] = value;
                return this;
            }
            _environmentVariables.Add(name, value);
            return this;
        }

        /// <summary>
        /// Sets the length of time (in milliseconds) to wait for the process
        /// to exit prior to terminating it.  If the value is set to -1, the
        /// process will wait until it exits normally.
        /// </summary>
        /// <param name="timeout">
        /// Value to specify the length of time (in milliseconds) to wait for
        /// the process to exit prior to terminating it.  If the value is set to -1,
        /// the process will wait until it exits normally.
        /// </param>
        public ICommand SetTimeout(int timeout)
        {
            _timeout = timeout;
            return this;
        }

        /// <summary>
        /// Specifies the working directory to be used when running the command.
        /// </summary>
        /// <param name="workingDirectory">Directory to run the command in.</param>
        public ICommand SetWorkingDirectory(string workingDirectory)
        {
            WorkingDirectory = workingDirectory;
            return this;
        }

        /// <summary>
        /// Run the command as the specified user.
        /// </summary>
        /// <param name="user">User to run the process as.</param>
        /// <param name="password">Password of the user.</param>
        /// <param name="domain">Domain of the user.</param>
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

        /// <summary>
        /// Allows the command to return output to the Run() method, as well as
        /// uses asynchronous read and write streams.
        /// </summary>
        public ICommand ExpectOutput()
        {
            _expectOutput = true;
            return this;
        }

        /// <summary>
        /// Run the command asyncronously and return immediately.
        /// This will not wait for the command to complete.
        /// </summary>
        public ICommand Asynchronous()
        {
            RunAsync = true;
            return this;
        }

        /// <inheritdoc />
        public virtual string Run()
        {
            // Runs before either path, so a subclass can reject a missing tool before any process
            // starts.
            PreflightCheck();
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
            return string.Empty;
        }

        /// <summary>
        /// Based on command type, remove unwanted/superfluous content from the output.
        /// </summary>
        /// <param name="outputString">Output generated from the terminal.</param>
        protected virtual string CleanOutput(string outputString)
        {
            // Trailing whitespace is removed so the output compares equal however the tool ends
            // its last line.
            return outputString.TrimEnd();
        }

        /// <summary>
        /// Parses the generated output of a process.
        /// </summary>
        protected virtual void ParseOutputForException(string outputString, string errorString)
        {
            // By default, any text on stderr counts as a failure. Subclasses whose tools write
            // other text there override this.
            if (errorString.IsNotEmpty()) throw new Exception(errorString);
        }

        /// <summary>
        /// Run the command without expecting output.
        /// </summary>
        /// <param name="runAsync">If set to true, run the command Asynchronously and return immediately.</param>
        private void RunNoOutput(bool runAsync)
        {
            if (Utility.IsEmpty(Filename))
            {
                throw new FileNotFoundException("RunNoOutput: No command to execute");
            }

            // No streams are redirected here, so nothing from the child is captured.
            ProcessStartInfo command = new ProcessStartInfo
            {
                FileName = Filename,
                Arguments = Arguments.ToString(),
                Verb = Verb,
                Password = Password,
                UserName = Utility.UsernameWithoutDomain(User),
                Domain = Domain,
                LoadUserProfile = true,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = WorkingDirectory
            };

            foreach (var environmentVariable in _environmentVariables)
            {
                command.EnvironmentVariables[environmentVariable.Key] = environmentVariable.Value;
            }

            if (Environment.UserInteractive)
            {
                command.WindowStyle = ProcessWindowStyle.Hidden;
            }

            PrintCommand(command);

            using (Process process = new Process { StartInfo = command })
            {
                LogManager.Log("Running " + Filename + " command.");
                var timeStart = DateTime.Now;

                // Redirection is off only around Start. The using block restores it even if Start
                // throws.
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
                // Returns without waiting. Disposing the Process object releases the handle but
                // does not end the child.
                if (runAsync)
                {
                    return;
                }

                // If there is a timeout, it will wait a limited time.  Otherwise
                // it will wait until the process exists.
                if (_timeout < 0)
                {
                    process.WaitForExit();
                }
                else
                {
                    process.WaitForExit(_timeout);
                }

                TimeSpan elapsedTime = (DateTime.Now - timeStart);

                LogManager.Log(Utility.F("{0} process has exited properly in {1}.", Filename, elapsedTime.ToString(DURATION)));
            }
        }

        /// <summary>
        /// Run the command, expecting output.
        /// </summary>
        /// <param name="runAsync">If set to true, run the command Asynchronously and return immediately.</param>
        private string RunWithOutput(bool runAsync)
        {
            if (Utility.IsEmpty(Filename))
            {
                throw new FileNotFoundException("RunWithOutput: No command to execute.");
            }

            ProcessStartInfo command = new ProcessStartInfo
            {
                FileName = Filename,
                Arguments = Arguments.ToString(),
                Verb = Verb,
                Password = Password,
                UserName = Utility.UsernameWithoutDomain(User),
                Domain = Domain,
                LoadUserProfile = true,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = WorkingDirectory
            };

            // The start-info environment begins as a copy of this process's environment. The check
            // avoids the exception Add throws on an existing key, so these entries override
            // inherited ones.
            foreach (var environmentVariable in _environmentVariables)
            {
                if (command.EnvironmentVariables.ContainsKey(environmentVariable.Key))
                {
                    command.EnvironmentVariables[environmentVariable.Key] = environmentVariable.Value;
                }
                else
                {
                    command.EnvironmentVariables.Add(environmentVariable.Key, environmentVariable.Value);
                }
            }

            if (Environment.UserInteractive)
            {
                command.WindowStyle = ProcessWindowStyle.Hidden;
            }

            PrintCommand(command);

            // Output and error events arrive on separate threads and can run at the same time, so
            // each buffer has its own lock.
            object localOutputLock = new object();
            object localErrorLock = new object();

            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            using (Process process = new Process { StartInfo = command })
            {
                LogManager.Log("Running " + Filename + " command.");
                var timeStart = DateTime.Now;

                process.OutputDataReceived += (sender, args) =>
                {
                    lock (localOutputLock)
                    {
                        // Data is null at end of stream. Null, empty and trailing whitespace are
                        // dropped, so blank lines never reach the buffers.
                        string line = args?.Data?.TrimEnd();
                        if (line.IsNotEmpty()) output.AppendLine(line);
                    }
                };

                process.ErrorDataReceived += (sender, args) =>
                {
                    lock (localErrorLock)
                    {
                        string line = args?.Data?.TrimEnd();
                        if (line.IsNotEmpty()) error.AppendLine(line);
                    }
                };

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

                // Both streams are read asynchronously and only after Start. This way a child that
                // fills one pipe cannot block while the other is being read.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                if (StandardInputPayload != null && !ProfileUnity.Public.Utility.ProcessStandardInput.WriteAndClose(process, StandardInputPayload))
                {
                    LogManager.Log("Process '{0}' closed its input before the payload was written.", Filename);
                }

                if (!runAsync)
                {
                    // If there is a timeout, it will wait a limited time.  Otherwise
                    // it will wait until the process exists.
                    if (_timeout < 0)
                    {
                        // Only the parameterless overload also waits for the redirected streams to
                        // drain. With a timeout, a second wait drains them once the process exits.
                        process.WaitForExit();
                    }
                    else
                    {
                        if (process.WaitForExit(_timeout))
                        {
                            process.WaitForExit();
                        }
                    }

                    // If the process is still running, the timeout was reached. The process is
                    // left running.
                    if (!process.HasExited)
                    {
                        LogManager.Log("Process '{0}' has timed out after {1} seconds.", Filename,
                            TimeSpan.FromMilliseconds(_timeout).TotalSeconds);
                    }
                    else
                    {
                        TimeSpan elapsedTime = (DateTime.Now - timeStart);
                        string duration = elapsedTime.ToString(DURATION);

                        if (process.ExitCode < 0)
                        {
                            LogManager.Log("{0} process has exited with error code [{1}] in {2}.", Filename,
                                process.ExitCode, duration);
                        }
                        else
                        {
                            LogManager.Log("{0} process has exited properly in {1}.", Filename, duration);
                        }
                    }
                }
            }

            string originalOutput;
            string originalError;
            string cleanOutput;
            // The buffers are copied under the same locks the handlers use, so no line is
            // half-appended.
            lock (localOutputLock)
            {
                originalOutput = output.ToString();
            }
            lock (localErrorLock)
            {
                originalError = error.ToString();
            }

            // Clean Output
            cleanOutput = CleanOutput(originalOutput);

            if (Utility.IsNotEmpty(originalOutput))
            {
                LogManager.Log("== Raw Command Output ==\r\n{0}", originalOutput);
                // The cleaned form is logged only when cleaning changed something.
                if (!originalOutput.Equals(cleanOutput))
                {
                    LogManager.Log("== Cleaned Command Output ==\r\n{0}", cleanOutput);
                }
            }

            if (Utility.IsNotEmpty(originalError))
            {
                LogManager.Log("== Raw Command Error ==\r\n{0}", originalError);
            }
            // The stderr check runs before the regex check, so an error on stderr is reported in
            // place of a parse failure.
            ParseOutputForException(cleanOutput, originalError);

            if (OutputParserRegex != null && !OutputParserRegex.IsMatch(cleanOutput))
            {
                throw new CommandOutputParseException(Filename, cleanOutput);
            }

            return cleanOutput;
        }

        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Only the session reference is dropped. The flag makes repeated calls do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    LogManager = null;
                }
                disposedValue = true;
            }

        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
