/*
 * Reduces a FileSystemInfo to its name, full path and a directory flag for browsing results; the
 * flag is fixed once, when the proxy is built.
 */
using System.IO;
using ProfileUnity.Public.Interfaces.FileSystem;

namespace ProfileUnity.Web.Server.Proxies
{
    public class FileSystemInfoProxy : IFileSystemInfoProxy
    {
        public FileSystemInfoProxy(FileSystemInfo fsi)
        {
            Name = fsi.Name;
            FullName = fsi.FullName;
            // Anything that is not a FileInfo counts as a directory, so a DirectoryInfo gives
            // true.
            IsDirectory = !(fsi is FileInfo);
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public bool IsDirectory { get; set; }
    }
}
