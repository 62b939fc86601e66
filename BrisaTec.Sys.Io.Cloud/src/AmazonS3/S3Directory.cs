/*
 * Treats S3 key prefixes ending in "/" as folders. Create writes an empty marker object at the
 * prefix, Delete removes every key under it, and the two listings ask S3 for one level with "/" as
 * delimiter. Each method parses the path into bucket and key through the file system's Path and
 * turns the key into its folder prefix. It then sends its requests through the file system's
 * current Client, so credentials set later apply here too.
 */
using System.Collections.Generic;
using System.Linq;
using Amazon.S3.Model;

namespace BrisaTec.Sys.Io.Cloud.AmazonS3
{
    public class S3Directory : IS3Directory
    {
        private readonly IS3FileSystem _fileSystem;

        public S3Directory(IS3FileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void Create(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            // For "s3:bucket/a/b" the marker key is "a/b/", and the empty body makes it zero
            // bytes.
            var request = new PutObjectRequest { BucketName = bucket, Key = CloudPathBase.FolderPrefix(key), ContentBody = "" };
            _fileSystem.Client.PutObjectAsync(request).GetAwaiter().GetResult();
        }

        public void Delete(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            // One delete request takes at most 1000 keys, as many as one listing page holds.
            foreach (var page in List(bucket, CloudPathBase.FolderPrefix(key), null))
            {
                if (page.S3Objects?.Count > 0)
                {
                    var request = new DeleteObjectsRequest { BucketName = bucket, Objects = page.S3Objects.Select(o => new KeyVersion { Key = o.Key }).ToList() };
                    _fileSystem.Client.DeleteObjectsAsync(request).GetAwaiter().GetResult();
                }
            }
        }

        public IEnumerable<string> GetDirectories(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            var s3Path = (CloudPathBase)_fileSystem.Path;
            return List(bucket, CloudPathBase.FolderPrefix(key), "/")
                .SelectMany(page => page.CommonPrefixes ?? new List<string>())
                .Select(prefix => s3Path.ToPath(bucket, prefix))
                .ToList();
        }

        public IEnumerable<string> GetFiles(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            var prefix = CloudPathBase.FolderPrefix(key);
            var s3Path = (CloudPathBase)_fileSystem.Path;
            // The folder's own marker object is no file of it.
            return List(bucket, prefix, "/")
                .SelectMany(page => page.S3Objects ?? new List<S3Object>())
                .Where(o => o.Key != prefix)
                .Select(o => s3Path.ToPath(bucket, o.Key))
                .ToList();
        }

        /// <summary>
        /// Pages are fetched lazily, one request per page as the caller enumerates, each resuming
        /// from the previous page's continuation token.
        /// </summary>
        private IEnumerable<ListObjectsV2Response> List(string bucket, string prefix, string delimiter)
        {
            var request = new ListObjectsV2Request { BucketName = bucket, Prefix = prefix, Delimiter = delimiter };
            ListObjectsV2Response response;
            do
            {
                response = _fileSystem.Client.ListObjectsV2Async(request).GetAwaiter().GetResult();
                yield return response;
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);
        }
    }
}
