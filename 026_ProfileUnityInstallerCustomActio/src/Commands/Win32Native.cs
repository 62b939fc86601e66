using System.Runtime.InteropServices;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    /// The kernel32 calls the commands make.
    /// </summary>
    internal static class Win32Native
    {
        /// <summary>
        /// Turns file-system redirection of a 32-bit process on 64-bit Windows on or off for the
        /// calling thread.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool Wow64EnableWow64FsRedirection(bool enable);
    }
}
