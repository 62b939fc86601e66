/*
 * Wraps a slash-separated cloud path as a file system entry, taking the text after the last '/' as
 * its name.
 */
using System;
using ProfileUnity.Public.Interfaces.FileSystem;

namespace ProfileUnity.Cloud;

public class CloudFileSystemInfoProxy : IFileSystemInfoProxy {
    public CloudFileSystemInfoProxy(string path, bool isDirectory = false) {
        // "a/b/c.zip" gives "c.zip", and a path without '/' gives the whole path.
        Name = path.Substring(path.LastIndexOf("/") + 1);
        FullName = path;
        IsDirectory = isDirectory;
    }

    public string Name { get; set; }
    public string FullName { get; set; }
    public bool IsDirectory { get; set; }
}
