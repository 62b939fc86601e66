/*
 * Copies a file-system entry's name and full path and marks whether it is a directory.
 */
using ProfileUnity.Public.Interfaces.FileSystem;
using System.IO;

namespace ProfileUnity.AspNet.Model.Server.Server
{
    public class FileSystemInfoProxy : IFileSystemInfoProxy
    {
        public FileSystemInfoProxy(FileSystemInfo fsi)
        {
            Name = fsi.Name;
            FullName = fsi.FullName;
            // Anything other than a FileInfo counts as a directory, so a DirectoryInfo gives true
            // and a FileInfo gives false.
            IsDirectory = !(fsi is FileInfo);
        }

        public string Name { get; set; }
        public string FullName { get; set; }
        public bool IsDirectory { get; set; }
    }
}
