/*
 * Hands each file call to the File of the storage that For picks by the path's scheme, so one call
 * never spans two storages.
 */
namespace BrisaTec.Sys.Io.Cloud.Cloud
{
    public class CloudFile : ICloudFile
    {
        private readonly ICloudFileSystem _fileSystem;

        public CloudFile(ICloudFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public bool Exists(string path) => _fileSystem.For(path).File.Exists(path);

        public string ReadAllText(string path) => _fileSystem.For(path).File.ReadAllText(path);

        public byte[] ReadAllBytes(string path) => _fileSystem.For(path).File.ReadAllBytes(path);

        public void WriteAllText(string path, string contents, bool overwrite) => _fileSystem.For(path).File.WriteAllText(path, contents, overwrite);

        /// <summary>
        /// Upload and Download are routed by the storage path; the local file name is passed on
        /// unchanged.
        /// </summary>
        public void Upload(string sourceFile, string path, bool overwrite) => _fileSystem.For(path).File.Upload(sourceFile, path, overwrite);

        public void Download(string path, string destFile, bool overwrite) => _fileSystem.For(path).File.Download(path, destFile, overwrite);

        public void Delete(string path) => _fileSystem.For(path).File.Delete(path);
    }
}
