/*
 * Contract for file and folder work on cloud storage. Each call takes a CloudCredential and an
 * optional bucket that defaults to an empty string. Helper members recognise, parse and combine
 * cloud paths and find the credential for a path.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FileSystem;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Cloud
{
    public interface ICloudManager
    {
        void FileDelete(CloudCredential cloudCredential, string url, string filename, string bucket = "");

        /// <summary>
        /// Some members take the location as url plus filename, and others as one urlAndFilename.
        /// FileReadAllTextWithFilename and FileReadAllTextWithFullUrl offer both forms for reading
        /// text.
        /// </summary>
        string FileReadAllTextWithFilename(CloudCredential cloudCredential, string url, string filename, string bucket = "");

        string FileReadAllTextWithFullUrl(CloudCredential cloudCredential, string urlAndFilename, string bucket = "");

        void FileUpload(CloudCredential cloudCredential, string url, string filename, string upload, bool overwrite, string bucket = "");

        bool FileExists(CloudCredential cloudCredential, string urlAndFilename, string bucket = "");

        byte[] FileReadAllBytes(CloudCredential cloudCredential, string urlAndFilename, string bucket = "");

        void FileDownload(CloudCredential cloudCredential, string sourceFile, string destFile, bool overwrite, string bucket = "");

        string GetEndpoint(CloudCredential cloudCredential);

        void FileWriteAllText(CloudCredential cloudCredential, string url, string filename, string contents, bool overwrite, string bucket = "");

        void DeleteFolder(CloudCredential cloudCredential, string url, string bucket = "");

        void CreateFolder(CloudCredential cloudCredential, string url, string bucket = "");

        IEnumerable<string> GetFolders(CloudCredential cloudCredential, string url, string bucket = "");

        /// <summary>
        /// PathIsCloud and IsLwCloud both test a path string without needing a credential.
        /// </summary>
        bool PathIsCloud(string path);

        bool IsLwCloud(string path);

        bool CanBrowse(string path, CloudCredential credential, string bucket = "");

        IList<IFileSystemInfoProxy> Browse(CloudCredential cloudCredential, string path, bool directoriesOnly, string bucket = "");
        
        /// <summary>
        /// Parse splits a path into its cloud, bucket and key parts through out parameters.
        /// </summary>
        void Parse(string path, out string cloud, out string bucket, out string key);

        string PathCombine(string path1, string path2);

        CloudCredential GetCloudCredentialForPath(string path);

        string GetCloudCredentialProbePath(string path);
    }
}
