/*
 * Runs the command's executable through anonymous pipes and the Win32 process calls, then passes
 * the captured stdout and stderr text to ProcessOutput. Run picks the route: base.Run when
 * UseDotNetProcess(true) was called, otherwise PreflightCheck followed by RunNative, either with
 * no token or inside Impersonator.Impersonate with a duplicated token. RunNative builds the
 * command line, creates one pipe for stdout and one for stderr, starts the child, and reads both
 * pipes on background tasks. It then waits up to Timeout before collecting the results. The
 * per-instance flag has to be set before Run is called.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// Starts the tool through the Win32 process API instead of the .NET process class. Under an
    /// impersonation the child is created with the impersonated user's token
    /// (CreateProcessAsUser), so it runs in that user's logon session; the .NET process class
    /// would start it with the service's own token. Output is always captured.
    /// </summary>
    public abstract class NativeCommand : Command, INativeCommand
    {
        /// <summary>
        /// Win32 flag values. INFINITE is the wait used when Timeout is negative, and WAIT_TIMEOUT
        /// is the WaitForSingleObject result that means the wait ran out.
        /// </summary>
        private const int HANDLE_FLAG_INHERIT = 0x1;
        private const int STARTF_USESHOWWINDOW = 0x1;
        private const int STARTF_USESTDHANDLES = 0x100;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint WAIT_TIMEOUT = 0x102;

        /// <summary>
        /// False by default, so every instance takes the native route unless UseDotNetProcess(true)
        /// is called.
        /// </summary>
        private bool _useDotNetProcess;

        protected NativeCommand(ILogManager logManager) : base(logManager)
        {
        }

        public ICommand UseDotNetProcess(bool useDotNetProcess)
        {
            _useDotNetProcess = useDotNetProcess;
            return this;
        }

        public override string Run()
        {
            // This branch returns before the PreflightCheck call below.
            if (_useDotNetProcess)
                return base.Run();

            PreflightCheck();

            // Passing IntPtr.Zero makes RunNative use plain CreateProcess under the current token.
            if (Impersonator == null || Impersonator.IsImpersonationDisabled)
                return RunNative(IntPtr.Zero);

            string result = null;
            // result stays null, and Run returns null, if Impersonate never invokes the callback.
            Impersonator.Impersonate(token => result = RunNative(token.InternalDupToken));
            return result;
        }

        private string RunNative(IntPtr userToken)
        {
            // Filename is quoted so that a path with spaces stays the first token. The arguments
            // come from BuildArguments, so subclass overrides apply, while the log shows
            // MaskedArguments. A StringBuilder is used because CreateProcess may write into its
            // command-line buffer.
            var commandLine = new StringBuilder($"\"{Filename}\" {BuildArguments()}");
            LogManager.Debug("== Running Native Command ==");
            LogManager.Debug("FileName: {0}", Filename);
            LogManager.Debug("Arguments: {0}", MaskedArguments);

            // bInheritHandle true makes all four pipe ends inheritable when they are created; the
            // read ends are switched back to non-inheritable just below.
            var security = new SECURITY_ATTRIBUTES { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
            // GetLastWin32Error returns a meaningful code only because the imports declare
            // SetLastError = true.
            if (!CreatePipe(out var outRead, out var outWrite, ref security, 0) || !CreatePipe(out var errRead, out var errWrite, ref security, 0))
                throw new NativeCommandException(new Win32Exception(Marshal.GetLastWin32Error()).Message);

            using (outRead)
            using (errRead)
            {
                // Only the child's ends are inherited; ours stay private so the reads end when the
                // child exits.
                SetHandleInformation(outRead, HANDLE_FLAG_INHERIT, 0);
                SetHandleInformation(errRead, HANDLE_FLAG_INHERIT, 0);

                // hStdInput is left zero, so no standard input handle is given to the child.
                // wShowWindow stays 0, which with STARTF_USESHOWWINDOW asks for a hidden window.
                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    dwFlags = STARTF_USESTDHANDLES | STARTF_USESHOWWINDOW,
                    hStdOutput = outWrite.DangerousGetHandle(),
                    hStdError = errWrite.DangerousGetHandle()
                };

                PROCESS_INFORMATION processInformation;
                bool created;
                // The parent's copies of the write ends are disposed as soon as creation returns,
                // whether it succeeded or failed. After that only the child holds them, so the
                // reads can reach end of stream.
                using (outWrite)
                using (errWrite)
                {
                    // bInheritHandles must be true for the child to receive the write ends named
                    // in startupInfo. CREATE_NO_WINDOW keeps a console tool from opening a console
                    // window.
                    created = userToken != IntPtr.Zero
                        ? CreateProcessAsUser(userToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, true, CREATE_NO_WINDOW, IntPtr.Zero, WorkingDirectory, ref startupInfo, out processInformation)
                        : CreateProcess(null, commandLine, IntPtr.Zero, IntPtr.Zero, true, CREATE_NO_WINDOW, IntPtr.Zero, WorkingDirectory, ref startupInfo, out processInformation);
                    if (!created)
                        throw new NativeCommandException(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }

                try
                {
                    var output = ReadAllAsync(outRead);
                    var error = ReadAllAsync(errRead);
                    // Both reads have already started. The early return still passes through the
                    // finally, which closes the process and thread handles.
                    if (RunAsync)
                        return string.Empty;

                    // Timeout is in milliseconds, and any negative value waits forever. Example:
                    // with Timeout 30000 the wait lasts 30 s; on expiry it logs "30 seconds" and
                    // returns an empty string.
                    if (WaitForSingleObject(processInformation.hProcess, Timeout < 0 ? INFINITE : (uint)Timeout) == WAIT_TIMEOUT)
                    {
                        LogManager.Warn($"Process '{Filename}' has timed out after {TimeSpan.FromMilliseconds(Timeout).TotalSeconds} seconds.");
                        return string.Empty;
                    }
                    // The exit code is only logged here. Failure detection is left to
                    // ProcessOutput, which works from the captured text.
                    GetExitCodeProcess(processInformation.hProcess, out var exitCode);
                    LogManager.Debug("{0} process has exited with code [{1}].", Filename, exitCode);

                    // Result blocks until each pipe reaches end of stream. That happens once the
                    // child and any process that inherited the write ends have exited.
                    return ProcessOutput(output.Result, error.Result);
                }
                finally
                {
                    // These are raw IntPtr handles, so they are closed by hand on every path out
                    // of the try, including timeout and RunAsync.
                    CloseHandle(processInformation.hThread);
                    CloseHandle(processInformation.hProcess);
                }
            }
        }

        /// <summary>
        /// Reads a pipe to its end, keeping non-empty lines like the .NET path does.
        /// </summary>
        private static Task<string> ReadAllAsync(SafeFileHandle handle)
        {
            // isAsync false matches the synchronous pipe handle. The reader is built with
            // leaveOpen true, so disposing it leaves the underlying handle to the using block in
            // RunNative.
            var stream = new FileStream(handle, FileAccess.Read, 4096, false);
            return Task.Run(() =>
            {
                var text = new StringBuilder();
                using (var reader = new StreamReader(stream, Encoding.Default, true, 4096, true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Trailing whitespace is trimmed and empty lines are dropped. The text is
                        // decoded with Encoding.Default unless a byte-order mark says otherwise.
                        line = line.TrimEnd();
                        if (line.Length > 0)
                            text.AppendLine(line);
                    }
                }
                return text.ToString();
            });
        }

        #region Native

        /// <summary>
        /// These structs mirror the Win32 layouts field for field. nLength and cb are filled from
        /// Marshal.SizeOf, so reordering or retyping a field breaks the calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, ref SECURITY_ATTRIBUTES lpPipeAttributes, int nSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(SafeFileHandle hObject, int dwMask, int dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcess(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Unlike the other imports, this one comes from advapi32.dll. It takes the impersonated
        /// user's token as its first argument.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeProcess(IntPtr hProcess, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        #endregion
    }
}
