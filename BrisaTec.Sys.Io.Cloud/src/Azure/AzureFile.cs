/*
 * Reads and writes single blobs. Each call parses the path, asks the file system for the container
 * and takes a client for the blob named by the key. The overwrite rule is kept by an existence
 * check before the upload, since the upload itself always overwrites.
 */
using System;
using System.IO;
using Azure.Storage.Blobs;

namespace BrisaTec.Sys.Io.Cloud.Azure
{
    public class AzureFile : IAzureFile
    {
        private readonly IAzureFileSystem _fileSystem;

        public AzureFile(IAzureFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool Exists(string path)
        {
            return Blob(path).Exists().Value;
        }

        public string ReadAllText(string path)
        {
            // The whole blob is downloaded first; StreamReader then decodes it as UTF-8 unless a
            // byte order mark says otherwise.
            using (var reader = new StreamReader(new MemoryStream(ReadAllBytes(path))))
            {
                return reader.ReadToEnd();
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            return Blob(path).DownloadContent().Value.Content.ToArray();
        }

        public void WriteAllText(string path, string contents, bool overwrite)
        {
            CheckOverwrite(path, overwrite);
            // Overwrite is true because CheckOverwrite has already ruled on an existing blob.
            Blob(path).Upload(BinaryData.FromString(contents), true);
        }

        public void Upload(string sourceFile, string path, bool overwrite)
        {
            CheckOverwrite(path, overwrite);
            Blob(path).Upload(sourceFile, true);
        }

        public void Download(string path, string destFile, bool overwrite)
        {
            if (!overwrite && System.IO.File.Exists(destFile))
            {
                throw new IOException($"The file '{destFile}' already exists.");
            }

            Blob(path).DownloadTo(destFile);
        }

        public void Delete(string path)
        {
            Blob(path).Delete();
        }

        private BlobClient Blob(string path)
        {
            _fileSystem.Path.Parse(path, out _, out var container, out var key);
            // Building the blob client sends no request; the next operation on it does.
            return _fileSystem.Container(container).GetBlobClient(key);
        }

        private void CheckOverwrite(string path, bool overwrite)
        {
            if (!overwrite && Exists(path))
            {
                throw new IOException($"The file '{path}' already exists.");
            }
        }
    }
}
