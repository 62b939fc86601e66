using Azure.Storage.Blobs;

namespace BrisaTec.Sys.Io.Cloud.Azure
{
    /// <summary>
    /// Azure blob storage (az:container/blob) of the storage account the credentials name.
    /// </summary>
    public interface IAzureFileSystem : IFileSystem
    {
        /// <summary>The container; with a SAS URI in the credentials, the container that URI grants, whatever the name.</summary>
        BlobContainerClient Container(string name);

        void Credentials(AzureCredentials credentials);
    }

    public interface IAzureFile : ICloudFile
    {
    }

    public interface IAzureDirectory : ICloudDirectory
    {
    }

    public interface IAzurePath : ICloudPath
    {
    }

    /// <summary>
    /// A storage account and its key, at https://{AccountName}.blob.{EndpointSuffix} (core.windows.net when none)
    /// or at ServiceUrl; or a container's SAS URI, which then takes the place of both.
    /// </summary>
    public class AzureCredentials
    {
        public string AccountName { get; set; }
        public string AccountKey { get; set; }
        public string EndpointSuffix { get; set; }
        public string ServiceUrl { get; set; }
        public string SasUri { get; set; }
    }
}
