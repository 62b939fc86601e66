using Amazon.S3;

namespace BrisaTec.Sys.Io.Cloud.AmazonS3
{
    /// <summary>
    /// Amazon S3 (s3:bucket/key). Until Credentials is called, and for credentials without keys (an IAM role), the
    /// requests go through the client the host supplies.
    /// </summary>
    public interface IS3FileSystem : IFileSystem
    {
        IAmazonS3 Client { get; }

        void Credentials(S3Credentials credentials);
    }

    public interface IS3File : ICloudFile
    {
    }

    public interface IS3Directory : ICloudDirectory
    {
    }

    public interface IS3Path : ICloudPath
    {
    }

    /// <summary>
    /// Access keys, and where the requests go: a region (us-east-1 when none) or, for S3-compatible storage, a
    /// service URL. DefaultBucket is the bucket the holder keeps its files in.
    /// </summary>
    public class S3Credentials
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
        public string Region { get; set; }
        public string ServiceUrl { get; set; }
        public string DefaultBucket { get; set; }
    }
}
