/*
 * Presents a FlexAppPackage as read-only properties that read the entity on each access, plus a
 * few derived values: a dotted Version string, a PredictiveBlockCache flag and a joined dependency
 * string. UsedIn is the only value not taken from the entity; the caller sets it. The entity goes
 * to EntityProxy's constructor and is also kept in a protected field so FlexAppPackageProxy can
 * expose more of it.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class FlexAppPackageLiteProxy : EntityProxy
    {
        /// <summary>
        /// Protected so the derived full proxy can read it. Getters use it without a null check, so
        /// the constructor argument must be non-null.
        /// </summary>
        protected readonly FlexAppPackage FlexAppPackage;

        public string CreatedBy { get { return FlexAppPackage.CreatedBy; } }

        public string LastModifiedBy { get { return FlexAppPackage.LastModifiedBy; } }

        /// <summary>
        /// Not backed by the entity; it stays 0 until a caller assigns it.
        /// </summary>
        public long UsedIn { get; set; }

        public long ActualSizeInBytes { get { return FlexAppPackage.ActualSizeInBytes; } }

        public string AdvancedModeInstallationPath { get { return FlexAppPackage.AdvancedModeInstallationPath; } }
        
        public string AdvancedModeInstallationSubFolder { get { return FlexAppPackage.AdvancedModeInstallationSubFolder; } }
        
        public string CapMetadataId { get { return FlexAppPackage.CapMetadataId; } }
        
        public IDictionary<string, string> Dependencies { get { return FlexAppPackage.Dependencies; } }

        public string FlexDiskId { get { return FlexAppPackage.FlexDiskId; } }

        public string History { get { return FlexAppPackage.History; } }

        public string InstallerNamesAndPaths { get { return FlexAppPackage.InstallerNamesAndPaths; } }
        
        public IList<Link> Links { get { return FlexAppPackage.Links; } }
        
        public string Name { get { return FlexAppPackage.Name; } }
        
        /// <summary>
        /// PackageType gives the enum member's name via ToString, while PackageTypeName below comes
        /// from the GetName extension method instead.
        /// </summary>
        public string PackageType { get { return FlexAppPackage.PackageType.ToString(); } }

        public string PackageTypeName { get { return FlexAppPackage.PackageType.GetName(); } }
        
        public Guid Uuid { get { return FlexAppPackage.Uuid; } }
        
        public bool VhdCompression { get { return FlexAppPackage.VhdCompression; } }

        public string VhdName { get { return FlexAppPackage.VhdName; } }
        
        public string VhdPath { get { return FlexAppPackage.VhdPath; } }

        public int VhdSizeInGb { get { return FlexAppPackage.VhdSizeInGb; } }

        public FlexAppDiaVirtualDiskType VhdType { get { return FlexAppPackage.VhdType; } }

        public FlexAppPackageWorkingState WorkingState { get { return FlexAppPackage.WorkingState; } }

        public int VersionMajor { get { return FlexAppPackage.VersionMajor; } }

        public int VersionMinor { get { return FlexAppPackage.VersionMinor; } }

        public int VersionBuild { get { return FlexAppPackage.VersionBuild; } }

        public int VersionRevision { get { return FlexAppPackage.VersionRevision; } }

        public string Version { get { return $"{FlexAppPackage.VersionMajor}.{FlexAppPackage.VersionMinor}.{FlexAppPackage.VersionBuild}.{FlexAppPackage.VersionRevision}"; } }

        public string Description { get { return FlexAppPackage.Description; } }

        public string PreCacheBlocks { get { return FlexAppPackage.PreCacheBlocks;} }

        /// <summary>
        /// True only when PreCacheBlocks is neither null nor empty, e.g. null or "" gives false,
        /// while " " gives true because whitespace is not trimmed.
        /// </summary>
        public bool PredictiveBlockCache { get { return !string.IsNullOrEmpty(PreCacheBlocks); } }

        public string PrePlayBlocks { get { return FlexAppPackage.PrePlayBlocks; } }

        public int MemoryCacheSizeMiB { get { return FlexAppPackage.MemoryCacheSizeMiB; } }

        public string AltDataFileName { get { return FlexAppPackage.AltDataFileName; } }

        public IList<LinkFileAssociation> FileAssociations  { get { return FlexAppPackage.FileAssociations; } }

        /// <summary>
        /// Only each entry's Value is selected for JoinToString with "; " as the separator, so keys
        /// never appear; a null dictionary yields the empty string instead of calling it.
        /// </summary>
        public string DependenciesAsString { get { return Dependencies != null ? Dependencies.JoinToString("; ", kv => kv.Value) : ""; } }

        public FlexAppPackageLiteProxy(FlexAppPackage flexAppPackage) : base(flexAppPackage)
        {
            FlexAppPackage = flexAppPackage;
        }
    }
}
