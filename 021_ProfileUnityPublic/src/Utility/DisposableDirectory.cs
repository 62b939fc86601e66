using System;
using System.IO;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Helper to allow us to create a disposable directory that we can dispose of when we are through with it.  Very helpful for using with work directories.  You can set this to use the calling directory as your current directory and it will reset that
    /// </summary>
    public class DisposableDirectory : IDisposable
    {
        /// <summary>
        /// With no name given, a new GUID is used so that each instance gets its own folder.
        /// </summary>
        public DisposableDirectory() : this(Guid.NewGuid().ToString())
        {
        }

        public DisposableDirectory(bool setAsWorkingDirectory) : this(Guid.NewGuid().ToString(), setAsWorkingDirectory)
        {
        }

        public DisposableDirectory(string directoryName, bool setAsWorkingDirectory = false)
        {
            // The folder always sits under the executable's "temp" folder; if it already exists it
            // is reused, and it is still deleted on dispose.
            var path = Path.Combine(EnvironmentUtility.ExecutableDirectory, "temp", directoryName);
            _directoryInfo = !Directory.Exists(path) ? Directory.CreateDirectory(path) : new DirectoryInfo(path);

            if (!setAsWorkingDirectory) return;

            // The previous working directory is stored only when switching, and Dispose restores
            // it before deleting so the process is not left inside the removed folder.
            _previousWorkingDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _directoryInfo.FullName;
        }

        public string Name => _directoryInfo.Name;
        public string FullName => _directoryInfo.FullName;

        private readonly DirectoryInfo _directoryInfo;
        private readonly string _previousWorkingDirectory;

        public void Dispose()
        {
            if (_previousWorkingDirectory.IsNotEmpty())
                Environment.CurrentDirectory = _previousWorkingDirectory;
            // Deletion is recursive and takes any contents with it; an already removed folder is
            // skipped.
            if (!Directory.Exists(FullName)) return;
            Directory.Delete(FullName, true);
        }
    }
}
