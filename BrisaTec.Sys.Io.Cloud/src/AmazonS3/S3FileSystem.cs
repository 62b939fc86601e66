/*
 * Holds the S3 client that File and Directory send every request through. It starts as the host's
 * client, and Credentials swaps it for one built from access keys.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace BrisaTec.Sys.Io.Cloud.AmazonS3
{
    public class S3FileSystem : IS3FileSystem
    {
        /// <summary>
        /// The host's client, kept so it can be restored; it is never disposed here.
        /// </summary>
        private readonly IAmazonS3 _amazonS3;

        public S3FileSystem(IAmazonS3 amazonS3, ILog log)
        {
            _amazonS3 = amazonS3;
            Log = log;
            Client = amazonS3;
            File = new S3File(this);
            Directory = new S3Directory(this);
            Path = new S3Path();
        }

        public ILog Log { get; }
        public IAmazonS3 Client { get; private set; }
        public ICloudFile File { get; }
        public ICloudDirectory Directory { get; }
        public ICloudPath Path { get; }

        public void Credentials(S3Credentials credentials)
        {
            // Only a client made by an earlier Credentials call is disposed.
            if (Client != _amazonS3)
            {
                Client.Dispose();
            }

            // Both keys empty means a keyless credential, such as an IAM role, which the host's
            // client serves.
            if (string.IsNullOrEmpty(credentials.AccessKey) && string.IsNullOrEmpty(credentials.SecretKey))
            {
                Client = _amazonS3;
                return;
            }

            var config = new AmazonS3Config();
            if (!string.IsNullOrEmpty(credentials.ServiceUrl))
            {
                // S3-compatible storage is addressed by path (https://host/bucket/key).
                config.ServiceURL = credentials.ServiceUrl;
                config.ForcePathStyle = true;
            }
            else
            {
                // A Region such as "eu-west-1" is looked up by name; none means us-east-1.
                config.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrEmpty(credentials.Region) ? "us-east-1" : credentials.Region);
            }

            Client = new AmazonS3Client(new BasicAWSCredentials(credentials.AccessKey, credentials.SecretKey), config);
        }
    }
}
