/*
 * Contract for a FlexApp package file's metadata, covering its virtual disk file, sizes, dates,
 * package type, icon, mount details and history.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.FileSystem.Prou
{
    public interface IFlexAppPackageFile
    {
        /// <summary>
        /// SizeInGb is a whole-gigabyte int, kept apart from this exact byte count.
        /// </summary>
        long ActualSizeInBytes { get; set; }
        string CapMetadataId { get; set; }
        bool Compression { get; set; }
        DateTime DateCreated { get; set; }
        DateTime DateModified { get; set; }
        /// <summary>
        /// Dependency ids and names are parallel lists matched by index, as ToFlexAppPackage pairs
        /// them.
        /// </summary>
        List<string> DependencyIdList { get; set; }
        List<string> DependencyNameList { get; set; }
        string DisplayName { get; set; }
        string FileName { get; set; }
        string FilePath { get; set; }
        string FlexDiskId { get; set; }
        List<string> History { get; set; }
        string Icon { get; set; }
        string Id { get; set; }
        List<string> Installers { get; set; }
        bool IsChildMount { get; set; }
        string MountPath { get; set; }
        PackageType PackageType { get; set; }
        int SizeInGb { get; set; }
        string Uuid { get; set; }
        FlexAppDiaVirtualDiskType VirtualDiskType { get; set; }
    }
}
