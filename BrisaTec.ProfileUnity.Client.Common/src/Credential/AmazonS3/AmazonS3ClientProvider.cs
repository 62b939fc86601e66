using Amazon;
using Amazon.S3;
using Ninject.Activation;

namespace BrisaTec.ProfileUnity.Client.Common.Credential.AmazonS3
{
    /// <summary>
    /// The server's own S3 client, for cloud credentials without access keys (an IAM role): it signs with the
    /// credentials the machine supplies (environment, profile or instance role), found on its first request, in
    /// us-east-1, from where S3 follows a bucket to its region.
    /// </summary>
    public class AmazonS3ClientProvider : IProvider
    {
        public object Create(IContext context)
        {
            return new AmazonS3Client(RegionEndpoint.USEast1);
        }
    }
}
