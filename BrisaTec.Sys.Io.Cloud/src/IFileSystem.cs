using System.Collections.Generic;

namespace BrisaTec.Sys.Io.Cloud
{
    /// <summary>
    /// One storage: its files, folders and paths. Cloud paths are written scheme:bucket/key, the slashes after the
    /// scheme being optional (s3://bucket/folder/file.txt, az://container/blob, gs://bucket/object).
    /// </summary>
    public interface IFileSystem
    {
        ICloudFile File { get; }
        ICloudDirectory Directory { get; }
        ICloudPath Path { get; }
    }

    public interface ICloudFile
    {
        bool Exists(string path);
        string ReadAllText(string path);
        byte[] ReadAllBytes(string path);

        /// <summary>Without overwrite, an existing file throws IOException and is left as it was.</summary>
        void WriteAllText(string path, string contents, bool overwrite);

        /// <summary>Copies the local sourceFile to path; without overwrite, an existing file throws IOException.</summary>
        void Upload(string sourceFile, string path, bool overwrite);

        /// <summary>Copies path to the local destFile; without overwrite, an existing destFile throws IOException.</summary>
        void Download(string path, string destFile, bool overwrite);

        void Delete(string path);
    }

    /// <summary>
    /// In the object stores a folder is a key prefix ending in "/"; the paths returned are full paths.
    /// </summary>
    public interface ICloudDirectory
    {
        void Create(string path);

        /// <summary>Deletes the folder with everything in it.</summary>
        void Delete(string path);

        IEnumerable<string> GetDirectories(string path);
        IEnumerable<string> GetFiles(string path);
    }

    public interface ICloudPath
    {
        /// <summary>Whether the path belongs to this storage.</summary>
        bool IsPath(string path);

        /// <summary>Splits a path into its cloud (the scheme, lower case), bucket and key; a local path has neither cloud nor bucket.</summary>
        void Parse(string path, out string cloud, out string bucket, out string key);

        string Combine(string path1, string path2);

        /// <summary>The folder holding path, ending in a separator for a cloud path; null at the root.</summary>
        string GetDirectoryName(string path);
    }
}
