namespace BrisaTec.Sys.Io.Cloud.Win
{
    /// <summary>
    /// The machine's own file system: local and UNC paths, anything without a cloud scheme.
    /// </summary>
    public interface IWinFileSystem : IFileSystem
    {
    }

    public interface IWinFile : ICloudFile
    {
    }

    public interface IWinDirectory : ICloudDirectory
    {
    }

    public interface IWinPath : ICloudPath
    {
    }
}
