/*
 * Owns one StorageClient and the file, directory and path helpers. The file and directory helpers
 * get this instance and reach Client through it, so they fail until Credentials has been called
 * with a service account JSON key.
 */
using System;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Storage.V1;

namespace BrisaTec.Sys.Io.Cloud.Google
{
    public class GoogleFileSystem : IGoogleFileSystem
    {
        private StorageClient _client;

        public GoogleFileSystem(ILog log)
        {
            Log = log;
            File = new GoogleFile(this);
            Directory = new GoogleDirectory(this);
            Path = new GooglePath();
        }

        public ILog Log { get; }
        public ICloudFile File { get; }
        public ICloudDirectory Directory { get; }
        public ICloudPath Path { get; }

        public StorageClient Client => _client ?? throw new InvalidOperationException("No Google Cloud credentials have been given.");

        public void Credentials(string credentialsJson)
        {
            // A repeated call disposes the previous client before replacing it.
            _client?.Dispose();
            _client = StorageClient.Create(CredentialFactory.FromJson<ServiceAccountCredential>(credentialsJson).ToGoogleCredential());
        }
    }
}
