/*
 * Reads and writes single S3 objects through the file system's current Client, each path parsed
 * into bucket and key. Reads share Get, which returns the whole object response for the caller to
 * dispose. Writes share Put, which checks for an existing object first unless overwrite is set,
 * then fills the request body through a delegate. Every call blocks on the SDK's async method.
 */
using System.IO;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;

namespace BrisaTec.Sys.Io.Cloud.AmazonS3
{
    public class S3File : IS3File
    {
        private readonly IS3FileSystem _fileSystem;

        public S3File(IS3FileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool Exists(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            try
            {
                // This is a HEAD request. Only a 404 means the object is absent; any other
                // failure, such as access denied, is thrown.
                _fileSystem.Client.GetObjectMetadataAsync(bucket, key).GetAwaiter().GetResult();
                return true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public string ReadAllText(string path)
        {
            using (var response = Get(path))
            using (var reader = new StreamReader(response.ResponseStream))
            {
                return reader.ReadToEnd();
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            using (var response = Get(path))
            using (var bytes = new MemoryStream())
            {
                response.ResponseStream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        public void WriteAllText(string path, string contents, bool overwrite)
        {
            Put(path, overwrite, request => request.ContentBody = contents);
        }

        public void Upload(string sourceFile, string path, bool overwrite)
        {
            Put(path, overwrite, request => request.FilePath = sourceFile);
        }

        public void Download(string path, string destFile, bool overwrite)
        {
            // The local check comes before the object is fetched; with overwrite, File.Create
            // truncates an existing file.
            if (!overwrite && System.IO.File.Exists(destFile))
            {
                throw new IOException($"The file '{destFile}' already exists.");
            }

            using (var response = Get(path))
            using (var file = System.IO.File.Create(destFile))
            {
                response.ResponseStream.CopyTo(file);
            }
        }

        public void Delete(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            _fileSystem.Client.DeleteObjectAsync(bucket, key).GetAwaiter().GetResult();
        }

        private GetObjectResponse Get(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            return _fileSystem.Client.GetObjectAsync(bucket, key).GetAwaiter().GetResult();
        }

        private void Put(string path, bool overwrite, System.Action<PutObjectRequest> content)
        {
            // The existence check is its own request, made before the put.
            if (!overwrite && Exists(path))
            {
                throw new IOException($"The file '{path}' already exists.");
            }

            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            var request = new PutObjectRequest { BucketName = bucket, Key = key };
            // Sets either ContentBody or FilePath, which is the only difference between
            // WriteAllText and Upload.
            content(request);
            _fileSystem.Client.PutObjectAsync(request).GetAwaiter().GetResult();
        }
    }
}
