using Amazon;
using Amazon.Runtime;
using Amazon.S3;

namespace BrisaTec.ProfileUnity.Client.Common.Credential.AmazonS3
{
    /// <summary>
    /// An S3 client with no credentials, for programs that only reach S3 with the access keys of a stored cloud
    /// credential: its requests go unsigned, so only what is open to anyone answers them.
    /// </summary>
    public class NullAmazonS3Client : AmazonS3Client
    {
        public NullAmazonS3Client() : base(new AnonymousAWSCredentials(), RegionEndpoint.USEast1)
        {
        }
    }
}
