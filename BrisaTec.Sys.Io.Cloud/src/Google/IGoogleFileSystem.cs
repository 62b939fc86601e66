using Google.Cloud.Storage.V1;

namespace BrisaTec.Sys.Io.Cloud.Google
{
    /// <summary>
    /// Google Cloud Storage (gs:bucket/object, also go:bucket/object) under a service account's JSON key.
    /// </summary>
    public interface IGoogleFileSystem : IFileSystem
    {
        StorageClient Client { get; }

        void Credentials(string credentialsJson);
    }

    public interface IGoogleFile : ICloudFile
    {
    }

    public interface IGoogleDirectory : ICloudDirectory
    {
    }

    public interface IGooglePath : ICloudPath
    {
    }
}
