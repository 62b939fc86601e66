/*
 * Bundles the local file, directory and path helpers passed in; unlike GoogleFileSystem, it keeps
 * no client or credentials.
 */
namespace BrisaTec.Sys.Io.Cloud.Win
{
    public class WinFileSystem : IWinFileSystem
    {
        public WinFileSystem(IWinFile file, IWinDirectory directory, IWinPath path)
        {
            File = file;
            Directory = directory;
            Path = path;
        }

        public ICloudFile File { get; }
        public ICloudDirectory Directory { get; }
        public ICloudPath Path { get; }
    }
}
