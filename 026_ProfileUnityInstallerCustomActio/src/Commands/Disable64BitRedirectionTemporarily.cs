using System;

namespace ProfileUnity.Installer.CustomActions.Commands
{
    /// <summary>
    ///     temporarily disable windows directory redirection for 64-bit systems
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    internal class Disable64BitRedirectionTemporarily : IDisposable
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="Disable64BitRedirectionTemporarily" /> class.
        /// </summary>
        public Disable64BitRedirectionTemporarily()
        {
            // This applies to the calling thread only, and the result is ignored. Create it in a
            // using block so Dispose turns redirection back on even if the body throws.
            Win32Native.Wow64EnableWow64FsRedirection(false);
        }

        /// <summary>
        ///     Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Win32Native.Wow64EnableWow64FsRedirection(true);
        }
    }
}
