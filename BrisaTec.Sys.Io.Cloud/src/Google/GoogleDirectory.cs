/*
 * Treats object name prefixes ending in "/" as folders of a Google Cloud Storage bucket, with an
 * empty marker object made by Create. Each call parses the path into bucket and key and goes
 * through the file system's Client.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;

namespace BrisaTec.Sys.Io.Cloud.Google
{
    public class GoogleDirectory : IGoogleDirectory
    {
        private readonly IGoogleFileSystem _fileSystem;

        public GoogleDirectory(IGoogleFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void Create(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            // For key "a/b" the marker object is named "a/b/".
            _fileSystem.Client.UploadObject(bucket, CloudPathBase.FolderPrefix(key), null, new MemoryStream());
        }

        public void Delete(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            // Without a delimiter the listing holds nested objects and the marker as well. ToList
            // reads it to the end before the deletes, one request per object.
            foreach (var item in _fileSystem.Client.ListObjects(bucket, CloudPathBase.FolderPrefix(key)).ToList())
            {
                _fileSystem.Client.DeleteObject(bucket, item.Name);
            }
        }

        public IEnumerable<string> GetDirectories(string path)
        {
            // Prefixes, the direct subfolders, come only on the raw pages, which is why List
            // returns pages rather than objects.
            return List(path, out var bucket, out _).SelectMany(page => page.Prefixes ?? new List<string>())
                .Select(prefix => ((CloudPathBase)_fileSystem.Path).ToPath(bucket, prefix)).ToList();
        }

        public IEnumerable<string> GetFiles(string path)
        {
            // The folder's own marker object is no file of it.
            return List(path, out var bucket, out var prefix).SelectMany(page => page.Items ?? new List<global::Google.Apis.Storage.v1.Data.Object>())
                .Where(o => o.Name != prefix)
                .Select(o => ((CloudPathBase)_fileSystem.Path).ToPath(bucket, o.Name)).ToList();
        }

        /// <summary>
        /// AsRawResponses yields each page as Objects, and ToList fetches all pages now, so the out
        /// values are set before the caller's query runs. An empty page can have null Items or
        /// Prefixes.
        /// </summary>
        private List<Objects> List(string path, out string bucket, out string prefix)
        {
            _fileSystem.Path.Parse(path, out _, out bucket, out var key);
            prefix = CloudPathBase.FolderPrefix(key);
            return _fileSystem.Client.ListObjects(bucket, prefix, new ListObjectsOptions { Delimiter = "/" }).AsRawResponses().ToList();
        }
    }
}
