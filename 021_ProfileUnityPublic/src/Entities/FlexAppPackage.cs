using System;
using System.Collections.Generic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

/// <summary>
/// Packaged application image and the virtual disk that holds it, with version, caching and
/// shortcut data.
/// </summary>
public class FlexAppPackage : ProuEntity, ISameAs<FlexAppPackage>
{
    /// <summary>
    /// Size of the application as it is currently installed in bytes
    /// </summary>
    public Int64 ActualSizeInBytes { get; set; }

    /// <summary>
    /// Advanced mode installation directory
    /// </summary>
    /// <value>The advanced mode installation path.</value>
    public string AdvancedModeInstallationPath { get; set; }

    public string AdvancedModeInstallationSubFolder { get; set; }
    /// <summary>
    /// ID for this item in the CAP
    /// </summary>
    public string CapMetadataId { get; set; }

    /// <summary>
    /// May be null; the compare passes this straight to the SameAs extension.
    /// </summary>
    public IDictionary<string, string> Dependencies { get; set; }
    public string FlexDiskId { get; set; }
    /// <summary>
    /// This is the history (audit trail) of the item
    /// </summary>
    [Searchable] public string History { get; set; }

    public string Image { get; set; }

    /// <summary>
    /// The defined installers and their respective file paths (Key = String.Empty if they are unnamed)
    /// </summary>
    [Searchable] public string InstallerNamesAndPaths { get; set; }

    public IList<Link> Links { get; set; }
    /// <summary>
    /// Full name of the package (combination of title and version)
    /// </summary>
    [Searchable] public string Name { get; set; }

    [Searchable] public PackageType PackageType { get; set; }

    /// <summary>
    /// UUID of the VHD associated with this package
    /// </summary>
    [Searchable] public Guid Uuid { get; set; }

    /// <summary>
    /// Storage mode of the VHD associated with this package
    /// True = compressed, False = uncompressed
    /// </summary>
    public bool VhdCompression { get; set; }

    /// <summary>
    /// Filename of the VHD associated with this package
    /// </summary>
    [Searchable] public string VhdName { get; set; }

    /// <summary>
    /// Path to the VHD associated with this package
    /// </summary>
    [Searchable] public string VhdPath { get; set; }

    /// <summary>
    /// The size of the VHD in gigabytes
    /// </summary>
    public int VhdSizeInGb { get; set; }

    /// <summary>
    /// Storage mode of the VHD associated with this package
    /// </summary>
    public FlexAppDiaVirtualDiskType VhdType { get; set; }
    public FlexAppPackageWorkingState WorkingState { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public int VersionBuild { get; set; }
    public int VersionRevision { get; set; }
    public string Description { get; set; }
    public string PreCacheBlocks { get; set; }
    public bool PredictiveBlockCaching { get; set; }
    public string PrePlayBlocks { get; set; }
    /// <summary>
    /// Cache size in mebibytes: a value of 512 means 512 × 1,048,576 bytes.
    /// </summary>
    public int MemoryCacheSizeMiB { get; set; }
    public string AltDataFileName { get; set; }
    public IList<LinkFileAssociation> FileAssociations { get; set; }

    /// <summary>
    /// Compares every stored field except those inherited from the base entity, so copies with
    /// different ids still match. Links, Dependencies and FileAssociations go through the
    /// collection SameAs extension, which sets their order and null handling.
    /// </summary>
    public bool SameAs(FlexAppPackage o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;

        return ActualSizeInBytes == o.ActualSizeInBytes
               && AdvancedModeInstallationPath == o.AdvancedModeInstallationPath
               && AdvancedModeInstallationSubFolder == o.AdvancedModeInstallationSubFolder
               && CapMetadataId == o.CapMetadataId
               && Dependencies.SameAs(o.Dependencies)
               && FlexDiskId == o.FlexDiskId
               && History == o.History
               && Image == o.Image
               && InstallerNamesAndPaths == o.InstallerNamesAndPaths
               && Links.SameAs(o.Links)
               && Name == o.Name
               && PackageType == o.PackageType
               && Uuid == o.Uuid
               && VhdCompression == o.VhdCompression
               && VhdName == o.VhdName
               && VhdPath == o.VhdPath
               && VhdSizeInGb == o.VhdSizeInGb
               && VhdType == o.VhdType
               && WorkingState == o.WorkingState
               && Description == o.Description
               && VersionMajor == o.VersionMajor
               && VersionMinor == o.VersionMinor
               && VersionBuild == o.VersionBuild
               && VersionRevision == o.VersionRevision
               && PreCacheBlocks == o.PreCacheBlocks
               && PredictiveBlockCaching == o.PredictiveBlockCaching
               && PrePlayBlocks == o.PrePlayBlocks
               && MemoryCacheSizeMiB == o.MemoryCacheSizeMiB
               && AltDataFileName == o.AltDataFileName
               && FileAssociations.SameAs(o.FileAssociations);
    }

    public override string ToString() => base.ToString() + GetType().Name + ":" + Name;
}
