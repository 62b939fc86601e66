/*
 * S3 paths under the s3 scheme, parsed by the shared base.
 */
namespace BrisaTec.Sys.Io.Cloud.AmazonS3
{
    public class S3Path : CloudPathBase, IS3Path
    {
        public S3Path() : base("s3")
        {
        }
    }
}
