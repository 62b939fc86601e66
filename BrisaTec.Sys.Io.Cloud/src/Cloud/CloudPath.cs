/*
 * Answers path questions by asking the storage that For picks.
 */
namespace BrisaTec.Sys.Io.Cloud.Cloud
{
    public class CloudPath : ICloudPath
    {
        private readonly ICloudFileSystem _fileSystem;

        public CloudPath(ICloudFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>Whether any storage, the local file system included, takes the path.</summary>
        public bool IsPath(string path)
        {
            // For signals a path that no storage takes with ArgumentException, which is turned
            // into false here.
            try
            {
                _fileSystem.For(path);
                return true;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        public void Parse(string path, out string cloud, out string bucket, out string key) => _fileSystem.For(path).Path.Parse(path, out cloud, out bucket, out key);

        /// <summary>
        /// Only path1 picks the storage, so path2 is joined in path1's form.
        /// </summary>
        public string Combine(string path1, string path2) => _fileSystem.For(path1).Path.Combine(path1, path2);

        public string GetDirectoryName(string path) => _fileSystem.For(path).Path.GetDirectoryName(path);
    }
}
