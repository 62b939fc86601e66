/*
 * Hands each folder call to the Directory of the storage that For picks by the path's scheme. A
 * path that no storage takes throws ArgumentException from For.
 */
using System.Collections.Generic;

namespace BrisaTec.Sys.Io.Cloud.Cloud
{
    public class CloudDirectory : ICloudDirectory
    {
        private readonly ICloudFileSystem _fileSystem;

        public CloudDirectory(ICloudFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        public void Create(string path) => _fileSystem.For(path).Directory.Create(path);

        public void Delete(string path) => _fileSystem.For(path).Directory.Delete(path);

        public IEnumerable<string> GetDirectories(string path) => _fileSystem.For(path).Directory.GetDirectories(path);

        public IEnumerable<string> GetFiles(string path) => _fileSystem.For(path).Directory.GetFiles(path);
    }
}
