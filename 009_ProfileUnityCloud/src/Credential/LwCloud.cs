using BrisaTec.Sys.Io.Cloud.AmazonS3;

namespace ProfileUnity.Cloud.Credential;

/// <summary>
/// The app catalog the maker publishes in S3 (the FlexApp folder of its bucket). No access keys for it ship with
/// the server, so it is read with the server's own S3 client: what the bucket opens to that client.
/// </summary>
public static class LwCloud
{
    public static S3Credentials CatalogAppCredentials { get; } = new S3Credentials { DefaultBucket = "lw-cloud-catalog" };
}
