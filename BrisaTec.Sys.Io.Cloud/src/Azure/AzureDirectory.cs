/*
 * Treats blob name prefixes ending in "/" as folders of an Azure container, with an empty marker
 * blob made by Create. Each call gets its container client from the file system's Container, which
 * throws until credentials are given.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs.Models;

namespace BrisaTec.Sys.Io.Cloud.Azure
{
    public class AzureDirectory : IAzureDirectory
    {
        private readonly IAzureFileSystem _fileSystem;

        public AzureDirectory(IAzureFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void Create(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var container, out var key);
            _fileSystem.Container(container).UploadBlob(CloudPathBase.FolderPrefix(key), new MemoryStream());
        }

        public void Delete(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var container, out var key);
            var client = _fileSystem.Container(container);
            // The flat listing is read to the end before any delete. It holds nested blobs and the
            // marker too, each deleted with its own request.
            foreach (var blob in client.GetBlobs(BlobTraits.None, BlobStates.None, CloudPathBase.FolderPrefix(key), default).ToList())
            {
                client.DeleteBlob(blob.Name);
            }
        }

        public IEnumerable<string> GetDirectories(string path)
        {
            // The hierarchical listing with "/" reports each direct subfolder as a prefix item,
            // for example "a/b/" under "a/".
            return List(path, out var container, out _).Where(i => i.IsPrefix)
                .Select(i => ((CloudPathBase)_fileSystem.Path).ToPath(container, i.Prefix)).ToList();
        }

        public IEnumerable<string> GetFiles(string path)
        {
            // The folder's own marker blob is no file of it.
            return List(path, out var container, out var prefix).Where(i => i.IsBlob && i.Blob.Name != prefix)
                .Select(i => ((CloudPathBase)_fileSystem.Path).ToPath(container, i.Blob.Name)).ToList();
        }

        private IEnumerable<BlobHierarchyItem> List(string path, out string container, out string prefix)
        {
            _fileSystem.Path.Parse(path, out _, out container, out var key);
            prefix = CloudPathBase.FolderPrefix(key);
            // ToList fetches every page now, so the out values and items are ready when the
            // caller's query runs.
            return _fileSystem.Container(container).GetBlobsByHierarchy(BlobTraits.None, BlobStates.None, "/", prefix, default).ToList();
        }
    }
}
