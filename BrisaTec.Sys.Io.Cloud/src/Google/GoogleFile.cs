/*
 * Carries out file operations on Google Cloud Storage objects through the owning file system: each
 * method parses the path with its Path into bucket and key, discarding the scheme, and then calls
 * its StorageClient. Reads go through DownloadTo into a stream, which is memory for ReadAllBytes
 * and ReadAllText or a local file for Download; writes go through UploadFrom. Credentials must
 * have been given to the file system before any call, or Client throws InvalidOperationException.
 */
using System.IO;
using System.Net;
using System.Text;
using global::Google;

namespace BrisaTec.Sys.Io.Cloud.Google
{
    public class GoogleFile : IGoogleFile
    {
        private readonly IGoogleFileSystem _fileSystem;

        public GoogleFile(IGoogleFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool Exists(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            try
            {
                // Fetching the object's metadata is the existence test; only a 404 becomes false,
                // so any other API error, such as a denied request, still throws.
                _fileSystem.Client.GetObject(bucket, key);
                return true;
            }
            catch (GoogleApiException e) when (e.HttpStatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public string ReadAllText(string path)
        {
            // StreamReader honours a byte order mark in the object and otherwise reads UTF-8.
            using (var reader = new StreamReader(new MemoryStream(ReadAllBytes(path))))
            {
                return reader.ReadToEnd();
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            using (var bytes = new MemoryStream())
            {
                DownloadTo(path, bytes);
                return bytes.ToArray();
            }
        }

        public void WriteAllText(string path, string contents, bool overwrite)
        {
            UploadFrom(new MemoryStream(Encoding.UTF8.GetBytes(contents)), path, overwrite);
        }

        public void Upload(string sourceFile, string path, bool overwrite)
        {
            using (var file = System.IO.File.OpenRead(sourceFile))
            {
                UploadFrom(file, path, overwrite);
            }
        }

        public void Download(string path, string destFile, bool overwrite)
        {
            // The check comes before File.Create, which would otherwise truncate an existing file.
            if (!overwrite && System.IO.File.Exists(destFile))
            {
                throw new IOException($"The file '{destFile}' already exists.");
            }

            using (var file = System.IO.File.Create(destFile))
            {
                DownloadTo(path, file);
            }
        }

        public void Delete(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            _fileSystem.Client.DeleteObject(bucket, key);
        }

        private void DownloadTo(string path, Stream destination)
        {
            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            _fileSystem.Client.DownloadObject(bucket, key, destination);
        }

        private void UploadFrom(Stream source, string path, bool overwrite)
        {
            // Exists runs first, so a refused write never touches the object.
            if (!overwrite && Exists(path))
            {
                throw new IOException($"The file '{path}' already exists.");
            }

            _fileSystem.Path.Parse(path, out _, out var bucket, out var key);
            _fileSystem.Client.UploadObject(bucket, key, null, source);
        }
    }
}
