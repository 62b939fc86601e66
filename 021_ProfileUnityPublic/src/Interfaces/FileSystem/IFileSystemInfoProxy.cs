using ProfileUnity.Public.Interfaces.FileSystem;

namespace ProfileUnity.Public.Interfaces.FileSystem
{
    /// <summary>
    /// Settable name, path and directory flag, kept separate from System.IO.FileSystemInfo, whose
    /// members are read-only and tied to the file system.
    /// </summary>
    public interface IFileSystemInfoProxy
    {
        /// <summary>
        /// Entry name without its directory.
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Full path of the entry.
        /// </summary>
        string FullName { get; set; }
        /// <summary>
        /// True for directories and false for files.
        /// </summary>
        bool IsDirectory { get; set; }
    }
}
