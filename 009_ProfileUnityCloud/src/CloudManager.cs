/*
 * Runs file and folder operations against a shared ICloudFileSystem for stored cloud credentials.
 * Each file or folder call first resolves its path through InBucket or Combine, which can place a
 * path without a scheme inside a named bucket. It then goes through Run, which locks the file
 * system, turns the credential's property dictionary into the library's S3, Azure or Google
 * credentials, and makes the call while the lock is held. GetEndpoint and the path helpers touch
 * no storage and skip that lock. GetCloudCredentialForPath builds a ready-made credential from
 * LwCloud for paths in the app catalog's bucket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec.Sys.Io.Cloud;
using BrisaTec.Sys.Io.Cloud.AmazonS3;
using BrisaTec.Sys.Io.Cloud.Azure;
using BrisaTec.Sys.Io.Cloud.Cloud;
using ProfileUnity.Cloud.Credential;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.FileSystem;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Cloud;

/// <summary>
/// File and folder work on cloud storage under a stored cloud credential, through the cloud file system: paths are
/// scheme:bucket/key (s3:, az:, gs: or go:); any other path is the machine's own and needs no credential. The
/// credential is handed to its storage before each call, and calls run one at a time, the storages being shared.
/// </summary>
public class CloudManager : ICloudManager
{
    /// <summary>
    /// Also the lock object in Run, so setting a credential on a storage and the call that relies
    /// on it cannot interleave with another thread's pair.
    /// </summary>
    private readonly ICloudFileSystem _cloudFileSystem;
    private readonly ILogManager _logManager;

    public CloudManager(ICloudFileSystem cloudFileSystem, ILogManager logManager)
    {
        _cloudFileSystem = cloudFileSystem;
        _logManager = logManager;
    }

    public void FileDelete(CloudCredential cloudCredential, string url, string filename, string bucket = "")
    {
        // The folder url is resolved against bucket before filename is joined to it; with the
        // default empty bucket, url is used as given.
        Run(cloudCredential, fs => fs.File.Delete(Combine(cloudCredential, url, filename, bucket)));
    }

    public string FileReadAllTextWithFilename(CloudCredential cloudCredential, string url, string filename, string bucket)
    {
        // Same resolution as FileDelete; bucket has no default here, but an empty one still leaves
        // url as given.
        return Run(cloudCredential, fs => fs.File.ReadAllText(Combine(cloudCredential, url, filename, bucket)));
    }

    public string FileReadAllTextWithFullUrl(CloudCredential cloudCredential, string urlAndFilename, string bucket = "")
    {
        // urlAndFilename already names the file, so it only goes through InBucket and is not
        // combined with anything.
        return Run(cloudCredential, fs => fs.File.ReadAllText(InBucket(cloudCredential, urlAndFilename, bucket)));
    }

    public void FileUpload(CloudCredential cloudCredential, string url, string filename, string upload, bool overwrite, string bucket = "")
    {
        // Resolved before Run so the log line shows the final target rather than url and filename
        // apart.
        var path = Combine(cloudCredential, url, filename, bucket);
        _logManager.Debug($"Uploading '{upload}' to '{path}'.");
        // upload is passed as the source and path as the destination; only the destination is
        // bucket-resolved.
        Run(cloudCredential, fs => fs.File.Upload(upload, path, overwrite));
    }

    public bool FileExists(CloudCredential cloudCredential, string urlAndFilename, string bucket = "")
    {
        return Run(cloudCredential, fs => fs.File.Exists(InBucket(cloudCredential, urlAndFilename, bucket)));
    }

    public byte[] FileReadAllBytes(CloudCredential cloudCredential, string urlAndFilename, string bucket = "")
    {
        return Run(cloudCredential, fs => fs.File.ReadAllBytes(InBucket(cloudCredential, urlAndFilename, bucket)));
    }

    public void FileDownload(CloudCredential cloudCredential, string sourceFile, string destFile, bool overwrite, string bucket = "")
    {
        // Only sourceFile is resolved against bucket; destFile is handed to Download as given.
        Run(cloudCredential, fs => fs.File.Download(InBucket(cloudCredential, sourceFile, bucket), destFile, overwrite));
    }

    /// <summary>
    /// The address the credential's storage answers at.
    /// </summary>
    public string GetEndpoint(CloudCredential cloudCredential)
    {
        switch (cloudCredential.Type)
        {
            case CloudCredentialType.AmazonS3:
                var s3 = ToS3Credentials(cloudCredential);
                return s3.ServiceUrl.IsNotEmpty() ? s3.ServiceUrl : $"https://s3.{s3.Region ?? "us-east-1"}.amazonaws.com";
            case CloudCredentialType.MicrosoftAzure:
                var azure = ToAzureCredentials(cloudCredential);
                return azure.ServiceUrl.IsNotEmpty() ? azure.ServiceUrl : $"https://{azure.AccountName}.blob.{azure.EndpointSuffix ?? "core.windows.net"}";
            case CloudCredentialType.GoogleCloudPlatform:
                return "https://storage.googleapis.com";
            default:
                throw new ArgumentOutOfRangeException(nameof(cloudCredential), cloudCredential.Type, "Unknown cloud credential type.");
        }
    }

    public void FileWriteAllText(CloudCredential cloudCredential, string url, string filename, string contents, bool overwrite, string bucket = "")
    {
        Run(cloudCredential, fs => fs.File.WriteAllText(Combine(cloudCredential, url, filename, bucket), contents, overwrite));
    }

    public void DeleteFolder(CloudCredential cloudCredential, string url, string bucket = "")
    {
        Run(cloudCredential, fs => fs.Directory.Delete(InBucket(cloudCredential, url, bucket)));
    }

    public void CreateFolder(CloudCredential cloudCredential, string url, string bucket = "")
    {
        Run(cloudCredential, fs => fs.Directory.Create(InBucket(cloudCredential, url, bucket)));
    }

    public IEnumerable<string> GetFolders(CloudCredential cloudCredential, string url, string bucket = "")
    {
        // ToList runs the listing inside Run, so it finishes while the lock and this credential
        // still hold, even if GetDirectories returns a lazy sequence.
        return Run(cloudCredential, fs => fs.Directory.GetDirectories(InBucket(cloudCredential, url, bucket)).ToList());
    }

    public bool PathIsCloud(string path)
    {
        // Null or empty input is false at once; otherwise the path must parse as a cloud path and
        // route to a storage other than the machine's own file system.
        return path.IsNotEmpty() && _cloudFileSystem.Path.IsPath(path) && _cloudFileSystem.For(path) != _cloudFileSystem.WinFileSystem;
    }

    /// <summary>
    /// Whether the path is in the app catalog's bucket.
    /// </summary>
    public bool IsLwCloud(string path)
    {
        if (!PathIsCloud(path))
        {
            return false;
        }

        // Only the scheme and bucket matter; the scheme must be exactly s3, while the bucket name
        // is compared ignoring case.
        _cloudFileSystem.Path.Parse(path, out var cloud, out var bucket, out _);
        return cloud == "s3" && string.Equals(bucket, LwCloud.CatalogAppCredentials.DefaultBucket, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the credential may list the folder at path; any failure counts as no.
    /// </summary>
    public bool CanBrowse(string path, CloudCredential credential, string bucket = "")
    {
        try
        {
            // The listing itself is the test; its result is discarded.
            GetFolders(credential, path, bucket);
            return true;
        }
        catch (Exception e)
        {
            // credential may be null here, hence the null-safe access.
            _logManager.Debug($"Cannot browse '{path}' with credential '{credential?.Name}': {e.Message}");
            return false;
        }
    }

    public IList<IFileSystemInfoProxy> Browse(CloudCredential cloudCredential, string path, bool directoriesOnly, string bucket = "")
    {
        // Resolved once and used for both the folder and the file listing.
        var folder = InBucket(cloudCredential, path, bucket);
        return Run(cloudCredential, fs =>
        {
            // A folder is listed without its closing "/", so that its name shows.
            var items = fs.Directory.GetDirectories(folder).Select(d => (IFileSystemInfoProxy)new CloudFileSystemInfoProxy(d.TrimEnd('/'), true)).ToList();
            // Folders come first; files are added after them only when asked for.
            if (!directoriesOnly)
            {
                // Files use the one-argument proxy constructor and keep their name as listed,
                // unlike folders, which pass true and lose their trailing slash.
                items.AddRange(fs.Directory.GetFiles(folder).Select(f => new CloudFileSystemInfoProxy(f)));
            }

            return items;
        });
    }

    public void Parse(string path, out string cloud, out string bucket, out string key)
    {
        _cloudFileSystem.Path.Parse(path, out cloud, out bucket, out key);
    }

    public string PathCombine(string path1, string path2)
    {
        return _cloudFileSystem.Path.Combine(path1, path2);
    }

    /// <summary>
    /// The app catalog's own credential for a path in its bucket; null for any other path.
    /// </summary>
    public CloudCredential GetCloudCredentialForPath(string path)
    {
        // Anything outside the catalog bucket, local paths included, gets null.
        if (!IsLwCloud(path))
        {
            return null;
        }

        var catalog = LwCloud.CatalogAppCredentials;
        // A new credential is built on each call, named after the bucket, of S3 type and with no
        // AccountType or endpoint property; null keys are stored as empty strings.
        return new CloudCredential
        {
            Name = catalog.DefaultBucket,
            Type = CloudCredentialType.AmazonS3,
            Properties = new Dictionary<string, string> { { "AccessKey", catalog.AccessKey ?? "" }, { "SecretKey", catalog.SecretKey ?? "" } }
        };
    }

    /// <summary>
    /// The folder holding path, which a credential that may read path should be able to list: for
    /// s3://bucket/a/b/c/d.exe, s3://bucket/a/b/c/.
    /// </summary>
    public string GetCloudCredentialProbePath(string path)
    {
        // A local, null or empty path gives null rather than a folder.
        return PathIsCloud(path) ? _cloudFileSystem.Path.GetDirectoryName(path) : null;
    }

    private void Run(CloudCredential cloudCredential, Action<ICloudFileSystem> action)
    {
        // Adapts a void action to Run<T>; the returned true is thrown away.
        Run(cloudCredential, fs =>
        {
            action(fs);
            return true;
        });
    }

    private T Run<T>(CloudCredential cloudCredential, Func<ICloudFileSystem, T> func)
    {
        // Holding the lock over both the credential switch and the call keeps one caller's
        // credential from being replaced mid-operation by another's.
        lock (_cloudFileSystem)
        {
            // With a null credential nothing is set, so the storage keeps whichever credential was
            // handed to it last.
            if (cloudCredential != null)
            {
                UseCredential(cloudCredential);
            }

            // The result leaves the lock as it is, so lazy results must be materialized inside
            // func, as GetFolders and Browse do with ToList.
            return func(_cloudFileSystem);
        }
    }

    private void UseCredential(CloudCredential cloudCredential)
    {
        // An unknown type throws here, inside the lock and before func runs, so the operation is
        // never attempted.
        switch (cloudCredential.Type)
        {
            case CloudCredentialType.AmazonS3:
                _cloudFileSystem.S3FileSystem.Credentials(ToS3Credentials(cloudCredential));
                break;
            case CloudCredentialType.MicrosoftAzure:
                _cloudFileSystem.AzureFileSystem.Credentials(ToAzureCredentials(cloudCredential));
                break;
            case CloudCredentialType.GoogleCloudPlatform:
                // Google takes the raw CredentialsJson property rather than a converted object; a
                // missing property arrives as null.
                _cloudFileSystem.GoogleFileSystem.Credentials(Property(cloudCredential, "CredentialsJson"));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(cloudCredential), cloudCredential.Type, "Unknown cloud credential type.");
        }
    }

    /// <summary>
    /// AccountType is the S3 partition: GovCloud East or West, or a custom S3-compatible endpoint.
    /// </summary>
    private static S3Credentials ToS3Credentials(CloudCredential cloudCredential)
    {
        // Case-insensitive; the bool result is ignored, so a missing or unrecognised AccountType
        // leaves partition at the enum's default value.
        Enum.TryParse(Property(cloudCredential, "AccountType"), true, out S3StoragePartitionType partition);
        return new S3Credentials
        {
            AccessKey = Property(cloudCredential, "AccessKey"),
            SecretKey = Property(cloudCredential, "SecretKey"),
            Region = partition == S3StoragePartitionType.AwsUSGovEast ? "us-gov-east-1" : partition == S3StoragePartitionType.AwsUSGovWest ? "us-gov-west-1" : null,
            ServiceUrl = partition == S3StoragePartitionType.CustomStorage ? Property(cloudCredential, "CustomEndpoint") : null
        };
    }

    /// <summary>
    /// DomainType is the Azure cloud of the storage account, or a custom endpoint.
    /// </summary>
    private static AzureCredentials ToAzureCredentials(CloudCredential cloudCredential)
    {
        // As for S3, a missing or unrecognised DomainType leaves domain at the enum's default, and
        // the account, key and SAS properties are copied whatever the domain.
        Enum.TryParse(Property(cloudCredential, "DomainType"), true, out AzureStorageDomainType domain);
        return new AzureCredentials
        {
            AccountName = Property(cloudCredential, "AccountName"),
            AccountKey = Property(cloudCredential, "AccountKey"),
            SasUri = Property(cloudCredential, "AzureSasUri"),
            EndpointSuffix = domain == AzureStorageDomainType.USGov ? "core.usgovcloudapi.net" : domain == AzureStorageDomainType.Germany ? "core.cloudapi.de" : null,
            ServiceUrl = domain == AzureStorageDomainType.CustomStorage ? Property(cloudCredential, "CustomEndpoint") : null
        };
    }

    private static string Property(CloudCredential cloudCredential, string name)
    {
        // Null both when the dictionary is absent and when the name is not in it.
        return cloudCredential.Properties != null && cloudCredential.Properties.TryGetValue(name, out var value) ? value : null;
    }

    /// <summary>
    /// A path given without a cloud scheme while a bucket is named is a key in that bucket of the credential's
    /// storage; any other path stands as given.
    /// </summary>
    private string InBucket(CloudCredential cloudCredential, string path, string bucket)
    {
        if (bucket.IsEmpty() || cloudCredential == null || PathIsCloud(path))
        {
            return path;
        }

        // Every type other than S3 and Azure, Google included, maps to gs.
        var scheme = cloudCredential.Type == CloudCredentialType.AmazonS3 ? "s3" : cloudCredential.Type == CloudCredentialType.MicrosoftAzure ? "az" : "gs";
        // Leading slashes and backslashes are trimmed so the key does not start with an empty
        // segment.
        return $"{scheme}://{bucket}/{path.TrimStart('/', '\\')}";
    }

    private string Combine(CloudCredential cloudCredential, string url, string filename, string bucket)
    {
        // The folder is bucket-resolved first, then filename is joined with the cloud file
        // system's path rules.
        return _cloudFileSystem.Path.Combine(InBucket(cloudCredential, url, bucket), filename);
    }
}
