using System;
using ProfileUnity.Installer.CustomActions.Commands;

namespace ProfileUnity.Installer.Tools.Commands
{
    class Disable64BitRedirectionTemporarily : IDisposable
    {
        /// <summary>
        /// File-system redirection is per thread. Construct and dispose on the same thread, right
        /// around the launch.
        /// </summary>
        public Disable64BitRedirectionTemporarily()
        {
            // Disable redirection immediately prior to the native call.
            Win32Native.Wow64EnableWow64FsRedirection(false);
        }

        public void Dispose()
        {
            // Restore redirection immediately after the native call.
            Win32Native.Wow64EnableWow64FsRedirection(true);
        }
    }
}
