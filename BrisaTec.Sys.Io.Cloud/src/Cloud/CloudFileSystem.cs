/*
 * Gathers the four storages and routes each path to one of them. File, Directory and Path are
 * front ends that call For with every path they get.
 */
using System;
using System.Linq;
using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Google;
using BrisaTec.Sys.Io.Cloud.Win;

namespace BrisaTec.Sys.Io.Cloud.Cloud
{
    public class CloudFileSystem : ICloudFileSystem
    {
        private readonly IFileSystem[] _fileSystems;

        public CloudFileSystem(IS3FileSystem s3FileSystem, IAzureFileSystem azureFileSystem, IGoogleFileSystem googleFileSystem, IWinFileSystem winFileSystem, ILog log)
        {
            S3FileSystem = s3FileSystem;
            AzureFileSystem = azureFileSystem;
            GoogleFileSystem = googleFileSystem;
            WinFileSystem = winFileSystem;
            Log = log;
            // The order matters, because For takes the first storage whose Path accepts the path.
            // The local file system comes last, so it is asked only after S3, Azure and Google
            // decline. For "s3:bucket/a.txt" the S3 storage wins.
            _fileSystems = new IFileSystem[] { s3FileSystem, azureFileSystem, googleFileSystem, winFileSystem };
            File = new CloudFile(this);
            Directory = new CloudDirectory(this);
            Path = new CloudPath(this);
        }

        public ILog Log { get; }
        public IS3FileSystem S3FileSystem { get; }
        public IAzureFileSystem AzureFileSystem { get; }
        public IGoogleFileSystem GoogleFileSystem { get; }
        public IWinFileSystem WinFileSystem { get; }
        public ICloudFile File { get; }
        public ICloudDirectory Directory { get; }
        public ICloudPath Path { get; }

        public IFileSystem For(string path)
        {
            return _fileSystems.FirstOrDefault(fs => fs.Path.IsPath(path))
                ?? throw new ArgumentException($"'{path}' is no path of any storage.", nameof(path));
        }
    }
}
