/*
 * Plain data shapes for an Azure App Attach package. The package carries its location, a
 * Properties block and SystemData, and Properties nests ImageProperties, which holds lists of
 * PackageDependency and PackageApplication. None of these types has logic or initializers, so
 * lists and nested objects stay null unless they are set or filled from input.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ProfileUnity.Public.Entities;

public class AzureAppAttachPackage
{
    public string Location { get; set; }
    public AppAttachPackageProperties Properties { get; set; }
    public SystemData SystemData { get; set; }
}

public class AppAttachPackageProperties
{
    public ImageProperties Image { get; set; }
    public List<string> HostPoolReferences { get; set; }
    /// <summary>
    /// This flag is held as a string rather than a bool, so whatever text the source supplies is
    /// kept unchanged.
    /// </summary>
    public string FailHealthCheckOnStagingFailure { get; set; }
    public string KeyVaultURL { get; set; }
    public string CustomData { get; set; }
    public string PackageOwnerName { get; set; }
    public string PackageLookbackUrl { get; set; }
}

public class ImageProperties
{
    public string PackageAlias { get; set; }
    public string ImagePath { get; set; }
    public string PackageName { get; set; }
    public string PackageFamilyName { get; set; }
    public string PackageFullName { get; set; }
    public string DisplayName { get; set; }
    public string PackageRelativePath { get; set; }
    public bool IsRegularRegistration { get; set; }
    public bool IsActive { get; set; }
    public List<PackageDependency> PackageDependencies { get; set; }
    public string Version { get; set; }
    /// <summary>
    /// DateTime fields that are never set keep default(DateTime), which is DateTime.MinValue.
    /// </summary>
    public DateTime LastUpdated { get; set; }
    public List<PackageApplication> PackageApplications { get; set; }
    public string CertificateName { get; set; }
    public DateTime CertificateExpiry { get; set; }
}

public class PackageDependency
{
    public string DependencyName { get; set; }
    public string Publisher { get; set; }
    public string MinVersion { get; set; }
}

public class PackageApplication
{
    public string AppId { get; set; }
    public string Description { get; set; }
    public string AppUserModelID { get; set; }
    public string FriendlyName { get; set; }
    public string IconImageName { get; set; }
    public string RawIcon { get; set; }
    public string RawPng { get; set; }
}

/// <summary>
/// Creation and last-modification fields, where each actor comes with its own ...Type string; both
/// timestamps are DateTime.MinValue when absent.
/// </summary>
public class SystemData
{
    public string CreatedBy { get; set; }
    public string CreatedByType { get; set; }
    public DateTime CreatedAt { get; set; }
    public string LastModifiedBy { get; set; }
    public string LastModifiedByType { get; set; }
    public DateTime LastModifiedAt { get; set; }
}
