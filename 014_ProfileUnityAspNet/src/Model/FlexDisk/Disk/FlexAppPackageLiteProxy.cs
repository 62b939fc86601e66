/*
 * Wraps a FlexAppPackage entity as read-only properties for display and also passes it to
 * EntityProxy. Nearly every member reads the entity on each access without null checks, so the
 * proxy needs a non-null package. A few members are derived: a dotted version string, a flag for
 * whether pre-cache block data exists, the package type as text in two forms, and a joined
 * dependency string. UsedIn is the only writable value and is not copied from the entity.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using System.Collections.Generic;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Model.FlexDisk.Disk
{
    /// <summary>
    /// Proxy class for FlexApp Package Entity
    /// </summary>
    public class FlexAppPackageLiteProxy : EntityProxy
    {
        protected readonly Public.Entities.FlexAppPackage FlexAppPackage;

        public FlexAppPackageLiteProxy(Public.Entities.FlexAppPackage flexAppPackage) : base(flexAppPackage)
        {
            FlexAppPackage = flexAppPackage;
        }

        /// <summary>
        /// Declared with new to hide the EntityProxy members of the same names, so reads through
        /// this type return the package's own values.
        /// </summary>
        public new string CreatedBy => FlexAppPackage.CreatedBy;
        public new string LastModifiedBy => FlexAppPackage.LastModifiedBy;

        public long UsedIn { get; set; }
        public long ActualSizeInBytes => FlexAppPackage.ActualSizeInBytes;
        public string AdvancedModeInstallationPath => FlexAppPackage.AdvancedModeInstallationPath;
        public string AdvancedModeInstallationSubFolder => FlexAppPackage.AdvancedModeInstallationSubFolder;
        public string CapMetadataId => FlexAppPackage.CapMetadataId;
        public IDictionary<string, string> Dependencies => FlexAppPackage.Dependencies;
        public string FlexDiskId => FlexAppPackage.FlexDiskId;
        public string History => FlexAppPackage.History;
        public string InstallerNamesAndPaths => FlexAppPackage.InstallerNamesAndPaths;
        public IList<Public.Entities.Link> Links => FlexAppPackage.Links;
        public string Name => FlexAppPackage.Name;
        /// <summary>
        /// PackageType gives the raw ToString text, while PackageTypeName goes through the GetName
        /// extension instead.
        /// </summary>
        public string PackageType => FlexAppPackage.PackageType.ToString();
        public string PackageTypeName => FlexAppPackage.PackageType.GetName();
        public System.Guid Uuid => FlexAppPackage.Uuid;
        public bool VhdCompression => FlexAppPackage.VhdCompression;
        public string VhdName => FlexAppPackage.VhdName;
        public string VhdPath => FlexAppPackage.VhdPath;
        public int VhdSizeInGb => FlexAppPackage.VhdSizeInGb;
        public FlexAppDiaVirtualDiskType VhdType => FlexAppPackage.VhdType;
        public FlexAppPackageWorkingState WorkingState => FlexAppPackage.WorkingState;
        public int VersionMajor => FlexAppPackage.VersionMajor;
        public int VersionMinor => FlexAppPackage.VersionMinor;
        public int VersionBuild => FlexAppPackage.VersionBuild;
        public int VersionRevision => FlexAppPackage.VersionRevision;
        public string Version => $"{FlexAppPackage.VersionMajor}.{FlexAppPackage.VersionMinor}.{FlexAppPackage.VersionBuild}.{FlexAppPackage.VersionRevision}";
        public string Description => FlexAppPackage.Description;

        public string PreCacheBlocks => FlexAppPackage.PreCacheBlocks;
        /// <summary>
        /// True only when PreCacheBlocks is neither null nor empty.
        /// </summary>
        public bool PredictiveBlockCache => !string.IsNullOrEmpty(PreCacheBlocks);
        public string PrePlayBlocks => FlexAppPackage.PrePlayBlocks;
        public int MemoryCacheSizeMiB => FlexAppPackage.MemoryCacheSizeMiB;
        public string AltDataFileName => FlexAppPackage.AltDataFileName;
        public IList<LinkFileAssociation> FileAssociations => FlexAppPackage.FileAssociations;

        /// <summary>
        /// Returns an empty string when Dependencies is null; otherwise passes JoinToString the
        /// separator "; " and a selector that takes each value, so the keys are left out.
        /// </summary>
        public string DependenciesAsString
        {
            get
            {
                if (Dependencies != null)
                {
                    return Dependencies.JoinToString("; ", kv => kv.Value);
                }

                return "";
            }
        }
    }
}
