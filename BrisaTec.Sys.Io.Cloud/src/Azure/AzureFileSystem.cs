/*
 * Keeps the Azure clients that Container hands out, set by Credentials. At most one of the two
 * fields is set. A SAS URI gives a container client used for every container name; an account name
 * and key give a service client that opens containers by name.
 */
using System;
using Azure.Storage;
using Azure.Storage.Blobs;

namespace BrisaTec.Sys.Io.Cloud.Azure
{
    public class AzureFileSystem : IAzureFileSystem
    {
        private BlobServiceClient _service;
        private BlobContainerClient _sasContainer;

        public AzureFileSystem(ILog log)
        {
            Log = log;
            File = new AzureFile(this);
            Directory = new AzureDirectory(this);
            Path = new AzurePath();
        }

        public ILog Log { get; }
        public ICloudFile File { get; }
        public ICloudDirectory Directory { get; }
        public ICloudPath Path { get; }

        public BlobContainerClient Container(string name)
        {
            if (_sasContainer == null && _service == null)
            {
                // Before the first Credentials call neither client is set.
                throw new InvalidOperationException("No Azure storage credentials have been given.");
            }

            return _sasContainer ?? _service.GetBlobContainerClient(name);
        }

        public void Credentials(AzureCredentials credentials)
        {
            if (!string.IsNullOrEmpty(credentials.SasUri))
            {
                _sasContainer = new BlobContainerClient(new Uri(credentials.SasUri));
                _service = null;
                return;
            }

            var serviceUrl = string.IsNullOrEmpty(credentials.ServiceUrl)
                ? $"https://{credentials.AccountName}.blob.{(string.IsNullOrEmpty(credentials.EndpointSuffix) ? "core.windows.net" : credentials.EndpointSuffix)}"
                : credentials.ServiceUrl;
            // The shared key signs every request made through this service client.
            _service = new BlobServiceClient(new Uri(serviceUrl), new StorageSharedKeyCredential(credentials.AccountName, credentials.AccountKey));
            _sasContainer = null;
        }
    }
}
