/*
 * Runs the executable that shares this assembly's path and base name as a child process with the
 * given arguments, optionally under impersonated Windows credentials, and deserializes its
 * standard output as JSON into a T. RetryProcess runs a retry loop in which each attempt launches
 * the process on a pool task and waits up to a per-try timeout. After a failed attempt it kills
 * any process still referenced and sleeps before retrying. The process handle, its id, the output
 * buffers and the failure flags pass between the task and the loop through captured variables.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Security.Impersonation;

namespace ProfileUnity.ActiveDirectory.Internal
{
    internal class ProcessUtil
    {
        /// <summary>
        /// Returns the first output that deserializes after a clean exit, or defaultValue when
        /// every attempt fails; with maxTries of zero or less no process is started.
        /// </summary>
        public static T RetryProcess<T>(int maxTries, int tryTimeoutMs, int waitBetweenTriesMs, Action<string> log, string args, IWindowsCredentials impersonationCreds, IImpersonationFactory impersonationFactory, T defaultValue = default(T))
        {
            var sw = Stopwatch.StartNew();
            // Only a prefix of the arguments reaches the log: a 30-character args string appears
            // as its first 20 characters followed by "...".
            var abbreviatedArgs = args == null ? string.Empty : args.Length <= 20 ? args : args.Substring(0, 20) + "...";
            log?.Invoke($"ProcessUtil.RetryProcess function start. args:'{abbreviatedArgs}' maxTries: '{maxTries}' tryTimeoutMs: '{tryTimeoutMs}' waitBetweenTriesMs: '{waitBetweenTriesMs}'");

            var result = defaultValue;
            var success = false;
            var triesSoFar = 0;
            var exe = Assembly.GetExecutingAssembly().Location;
            // A library at C:\app\Tool.dll therefore launches C:\app\Tool.exe.
            if (exe.EndsWith(".dll"))
            {
                exe = exe.Substring(0, exe.Length - 4) + ".exe";
            }
            while (!success && triesSoFar < maxTries)
            {
                triesSoFar++;
                // Declared per attempt but assigned inside the task, so the loop can still kill
                // the process when the wait times out while it runs.
                Process process = null;
                var taskFailed = false;
                var taskTimedOut = false;
                try
                {
                    var processId = 0;
                    var output = new StringBuilder();
                    var error = new StringBuilder();
                    // Running the launch on a pool thread lets Wait bound it by tryTimeoutMs; on
                    // timeout the task is not cancelled and keeps waiting on the process.
                    var task = Task.Run(() =>
                    {
                        try
                        {
                            var swTask = Stopwatch.StartNew();
                            log?.Invoke($"ProcessUtil.RetryProcess task start. exe: '{exe}' args: '{abbreviatedArgs}' iteration: '{triesSoFar}'");
                            Impersonate(impersonationCreds, impersonationFactory, () =>
                            {
                                try
                                {
                                    var startInfo = new ProcessStartInfo
                                    {
                                        FileName = exe,
                                        Arguments = args,
                                        RedirectStandardOutput = true,
                                        RedirectStandardError = true,
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    };
                                    using (process = new Process {StartInfo = startInfo})
                                    {
                                        // Error lines keep their line breaks for the log, while
                                        // output lines are joined with no separator before being
                                        // parsed as JSON.
                                        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) error.AppendLine(e.Data); };
                                        process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Append(e.Data); };
                                        process.Start();
                                        // Kept so the id stays available for logging and
                                        // KillProcess after the process object is disposed and
                                        // cleared.
                                        processId = process.Id;
                                        log?.Invoke($"ProcessUtil.RetryProcess process started for processId: '{processId}'");
                                        // Asynchronous reading starts before WaitForExit so
                                        // neither redirected pipe fills up and blocks the child.
                                        process.BeginErrorReadLine();
                                        process.BeginOutputReadLine();
                                        process.WaitForExit();
                                        log?.Invoke($"ProcessUtil.RetryProcess process exited for processId: '{processId}'");
                                        // A nonzero exit code fails the attempt even if the output
                                        // would have parsed.
                                        if (process.ExitCode != 0) taskFailed = true;
                                    }
                                    // Cleared after disposal so the later KillProcess calls do
                                    // nothing for a process that exited normally.
                                    process = null;
                                }
                                catch (InvalidOperationException iex)
                                {
                                    // InvalidOperationException is logged without a stack trace,
                                    // while any other exception includes one; both fail the
                                    // attempt.
                                    log?.Invoke($"ProcessUtil.RetryProcess task ok exception. '{iex.GetType().Name}' '{iex.Message}'");
                                    taskFailed = true;
                                }
                                catch (Exception ex)
                                {
                                    log?.Invoke($"ProcessUtil.RetryProcess task not ok exception. '{ex.GetType().Name}' '{ex.Message}' '{ex.StackTrace}'");
                                    taskFailed = true;
                                }
                            });
                            log?.Invoke($"ProcessUtil.RetryProcess task create process returned. log:" + Environment.NewLine + error.ToString().TrimEnd());
                            log?.Invoke($"ProcessUtil.RetryProcess task end. duration: '{swTask.Elapsed}'");
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($"ProcessUtil.RetryProcess task error. '{ex.GetType().Name}' '{ex.Message}' '{ex.StackTrace}'");
                            taskFailed = true;
                        }
                    });
                    log?.Invoke($"ProcessUtil.RetryProcess task wait begin ({tryTimeoutMs / 1000}).");
                    // Wait returns false if the timeout elapses first; taskFailed is acted on only
                    // when the task actually finished.
                    taskTimedOut = !task.Wait(tryTimeoutMs);
                    log?.Invoke($"ProcessUtil.RetryProcess task wait end - Timed Out: {taskTimedOut}");
                    if (!taskTimedOut && !taskFailed)
                    {
                        var jsonOutput = output.ToString();
                        try
                        {
                            log?.Invoke($"ProcessUtil.RetryProcess Process search results ({jsonOutput.Length})");
                            // A parse error is caught, so malformed output leads to another
                            // attempt rather than an exception for the caller.
                            result = JsonConvert.DeserializeObject<T>(jsonOutput);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            log?.Invoke($"ProcessUtil.RetryProcess json deserialize failed. '{ex.GetType().Name}' '{ex.Message}'");
                            log?.Invoke($"ProcessUtil.RetryProcess json deserialize failed. jsonOutput: " + jsonOutput);
                            success = false;
                        }
                    }
                    else
                    {
                        success = false;
                    }
                    log?.Invoke($"ProcessUtil.RetryProcess success: '{success}' taskTimedOut: '{taskTimedOut}' taskFailed: '{taskFailed}' processId: '{processId}'");
                    if (!success)
                    {
                        // Kills the process if the task still holds one, as after a timeout, then
                        // pauses before the next attempt.
                        KillProcess(process, processId, log);
                        Thread.Sleep(waitBetweenTriesMs);
                    }
                }
                finally
                {
                    // Runs even when an exception escapes the attempt, so a started process is not
                    // left running.
                    KillProcess(process);
                }
            }

            log?.Invoke($"ProcessUtil.RetryProcess function end. duration: '{sw.Elapsed}' success: '{success}'");
            return result;
        }

        /// <summary>
        /// processId only feeds the log message; Kill and Dispose are guarded separately, so a
        /// failed kill still disposes.
        /// </summary>
        private static void KillProcess(Process process, int processId = 0, Action<string> log = null)
        {
            if (process != null)
            {
                try
                {
                    log?.Invoke($"ProcessUtil.RetryProcess killing process id: {processId}...");
                    process?.Kill();
                }
                catch (Exception)
                {
                    // Ignored: cleanup is best effort.
                }
                try
                {
                    process?.Dispose();
                }
                catch (Exception)
                {
                    // Ignored: cleanup is best effort.
                }
            }
        }

        private static void Impersonate(IWindowsCredentials impersonationCreds, IImpersonationFactory impersonationFactory, Action action)
        {
            Impersonate<object>(impersonationCreds, impersonationFactory, () => { action(); return null; });
        }

        /// <summary>
        /// Without credentials the function runs under the caller's own identity and the factory is
        /// never touched. Otherwise it runs inside the impersonator's callback, its result is
        /// carried out through a captured variable, and the impersonator is disposed afterward.
        /// </summary>
        private static T Impersonate<T>(IWindowsCredentials impersonationCreds, IImpersonationFactory impersonationFactory, Func<T> func)
        {
            if (impersonationCreds == null)
            {
                return func();
            }

            var funcResult = default(T);
            using (var impersonator = impersonationFactory.Create(impersonationCreds))
            {
                impersonator.Impersonate(token =>
                {
                    funcResult = func();
                });
            }

            return funcResult;
        }
    }
}
