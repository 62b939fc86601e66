using System;
using System.Runtime.InteropServices;

namespace ProfileUnity.WindowsManagement.Commands
{
    /// <summary>
    /// File-system redirection is per thread. Construct and dispose on the same thread, right
    /// around the launch.
    /// </summary>
    internal class Disable64BitRedirectionTemporarily : IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64EnableWow64FsRedirection(bool enable);

        public Disable64BitRedirectionTemporarily()
        {
            // Disable redirection immediately prior to the native call.
            Wow64EnableWow64FsRedirection(false);
        }

        public void Dispose()
        {
            // Restore redirection immediately after the native call.
            Wow64EnableWow64FsRedirection(true);
        }
    }
}
