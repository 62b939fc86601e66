using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Google;
using BrisaTec.Sys.Io.Cloud.Win;

namespace BrisaTec.Sys.Io.Cloud.Cloud
{
    /// <summary>
    /// All the storages as one: File, Directory and Path hand each call to the storage its path belongs to, by the
    /// path's scheme (s3:, az:, gs: or go:, else the local file system). Credentials are given to each storage.
    /// </summary>
    public interface ICloudFileSystem : IFileSystem
    {
        IS3FileSystem S3FileSystem { get; }
        IAzureFileSystem AzureFileSystem { get; }
        IGoogleFileSystem GoogleFileSystem { get; }
        IWinFileSystem WinFileSystem { get; }

        /// <summary>The storage the path belongs to; ArgumentException for a path none of them takes.</summary>
        IFileSystem For(string path);
    }
}
