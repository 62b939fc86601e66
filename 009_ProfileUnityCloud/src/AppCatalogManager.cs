/*
 * Synchronizes install-file packages in the database with an app catalog published to cloud
 * storage. UpdateCatalogEntries compares the version stored under a key-value entry with the
 * version file online. Only when the online version is newer does it download and extract the
 * catalog archive, parse each extracted file into a package, and reuse database ids matched by
 * Uuid. It then removes stored install-file packages that no configuration references, writes the
 * parsed packages, and records the new version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using ProfileUnity.Cloud.Credential;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Cloud;
using ProfileUnity.Public.Interfaces.Compression;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Utility;
using BrisaTec.Sys.Io.Cloud;
using BrisaTec.Sys.Io.Cloud.Cloud;
using MongoDB.Driver;

namespace ProfileUnity.Cloud;

public class AppCatalogManager : IAppCatalogManager {
    private readonly string _catalogBucket = LwCloud.CatalogAppCredentials.DefaultBucket;
    private readonly string _catalogFilename = "catalog.zip";
    private readonly string _catalogKey = "lw-cloud-catalog-version";
    private readonly string _catalogPath = "FlexApp";
    private readonly string _catalogUrl;
    private readonly string _catalogVersion = "catalog_version.txt";
    private readonly ICloudFileSystem _cloudFileSystem;
    private readonly ICompressionManager _compressionManager;
    private readonly IConfigurationManager _configurationManager;
    private readonly IFlexAppPackageManager _flexAppPackageManager;

    private readonly IKeyValueManager _keyValueManager;
    private readonly ILogManager _logManager;

    public AppCatalogManager(ILogManager logManager, ICompressionManager compressionManager,
        IFlexAppPackageManager flexAppPackageManager, IKeyValueManager keyValueManager,
        IConfigurationManager configurationManager, ICloudFileSystem cloudFileSystem) {
        _logManager = logManager;
        _compressionManager = compressionManager;
        _flexAppPackageManager = flexAppPackageManager;
        _keyValueManager = keyValueManager;
        _configurationManager = configurationManager;
        _cloudFileSystem = cloudFileSystem;
        // Credentials are applied once here, before any download or read against the catalog
        // bucket.
        _cloudFileSystem.S3FileSystem.Credentials(LwCloud.CatalogAppCredentials);
        // The URL ends in a slash, so file names such as the archive or version file are appended
        // directly.
        _catalogUrl = new StringBuilder("s3://").Append(_catalogBucket).Append("/")
            .Append(_catalogPath).Append("/").ToString();
    }

    public bool UpdateCatalogEntries() {
        var currentCatalogVersion =
            new Version(_keyValueManager.GetByKey(null, _catalogKey)?.Value ?? "0.0.0.0");
        var onlineCatalogVersion = GetCatalogVersion();
        if (onlineCatalogVersion == null) {
            _logManager.Info("Could not determine online catalog version.");
            return false;
        }

        _logManager.Info($"Current online catalog version: {onlineCatalogVersion}");
        if (currentCatalogVersion >= onlineCatalogVersion) {
            _logManager.Info("Renvetor App Catalog is up to date already.");
            return false;
        }

        _logManager.Info("Updating Renvetor App Catalog.");
        var filter = Builders<FlexAppPackage>.Filter.Eq(p => p.PackageType, PackageType.INSTALLFILE);
        var existingPackages = _flexAppPackageManager.GetAll(null, filter);
        var packageUpdateEntries = new List<FlexAppPackage>();
        using (var tmpDir = new DisposableDirectory()) {
            // Download and extraction both happen inside the temporary directory scoped to this
            // using block.
            _cloudFileSystem.File.Download(_catalogUrl + _catalogFilename, $"{tmpDir.FullName}\\{_catalogFilename}", true);
            var zipFileInfo = new FileInfo(Path.Combine(tmpDir.FullName, _catalogFilename));
            var extractedFileInfo = new DirectoryInfo(Path.Combine(tmpDir.FullName, "extracted"));
            _compressionManager.DecompressAllFiles(zipFileInfo.FullName, extractedFileInfo.FullName);
            foreach (var flexappFileInfo in extractedFileInfo.EnumerateFiles())
                try {
                    var package = FlexAppPackageUtility.ParseFile(flexappFileInfo.FullName);
                    package.PackageType = PackageType.INSTALLFILE;
                    var path = new DirectoryInfo(package.FilePath);
                    package.FilePath = $"S3://{_catalogBucket}/{_catalogPath}/{path.Name}";
                    var fap = FlexAppPackageUtility.ToFlexAppPackage(package);
                    var existingPackage = existingPackages.FirstOrDefault(p => p.Uuid == fap.Uuid);
                    // Carrying over the stored Id ties the entry to the existing database record
                    // for the same Uuid.
                    if (existingPackage != null) fap.Id = existingPackage.Id;

                    packageUpdateEntries.Add(fap);
                }
                catch (Exception ex) {
                    _logManager.Warn("Failed to read package: " + flexappFileInfo.Name);
                    _logManager.Warn(ex);
                }
        }

        // If nothing parsed, the stored version is left unchanged, so the next call tries again.
        if (packageUpdateEntries.Count <= 0) return false;

        // Delete all stale entries, ignoring ones that are in use by existing configurations.
        ClearCatalogEntries();
        foreach (var package in packageUpdateEntries)
            _flexAppPackageManager.Update(null, package);

        // The version is recorded only after all entries are written.
        _keyValueManager.SetByKey(null, _catalogKey, onlineCatalogVersion.ToString());
        return true;
    }

    /// <summary>
    /// Deletes each install-file package that no configuration's FlexAppDias reference by Id, and
    /// logs and keeps those still referenced.
    /// </summary>
    private void ClearCatalogEntries() {
        var installFileFilter = Builders<FlexAppPackage>.Filter.Eq(p => p.PackageType, PackageType.INSTALLFILE);
        long totalCount = default;
        foreach (var package in _flexAppPackageManager.GetAll(null, installFileFilter)) {
            Expression<Func<Configuration, bool>> configFilter = c =>
                c.FlexAppDias.Any(d => d.FlexAppPackages.Any(p => p.FlexAppPackageId == package.Id));
            var configurations = _configurationManager.GetAllIgnoreHidden(null, null, configFilter, null, out totalCount);
            if (configurations.Count > 0) {
                var configNames = string.Join(", ", configurations);
                _logManager.Info($"Skipping removal of {package.Name}, it is being used by configuration(s): {configNames}.");
                continue;
            }

            _flexAppPackageManager.Delete(null, package.Id);
        }
    }

    private Version GetCatalogVersion() {
        var result = _cloudFileSystem.File.ReadAllText(_catalogUrl + _catalogVersion);
        // On a parse failure the out value is null, which UpdateCatalogEntries treats as an
        // unknown online version.
        if (!Version.TryParse(result, out var catalogVersion)) _logManager.Warn("Could not parse App Catalog version: " + result);

        return catalogVersion;
    }
}
