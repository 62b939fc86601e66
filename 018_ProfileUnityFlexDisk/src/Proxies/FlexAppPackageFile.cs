/*
 * Holds one package's metadata as a plain settable data object, which XmlSerializer reads and
 * writes through the implicit parameterless constructor and public properties, each mapped to an
 * element of the same name.
 */
using ProfileUnity.Public.Interfaces.FileSystem.Prou;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.FlexDisk.Proxies
{
    /// <summary>
    /// The serialized root element must be named "Package", not the class name.
    /// </summary>
    [XmlRoot(ElementName = "Package")]
    public class FlexAppPackageFile : IFlexAppPackageFile
    {
        public long ActualSizeInBytes { get; set; }
        public string CapMetadataId { get; set; }
        public Boolean Compression { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateModified { get; set; }
        /// <summary>
        /// Lists stay null until they are assigned or deserialized.
        /// </summary>
        public List<string> DependencyIdList { get; set; }
        public List<string> DependencyNameList { get; set; }
        public string DisplayName { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string FlexDiskId { get; set; }
        public List<string> History { get; set; }
        public string Icon { get; set; }
        public string Id { get; set; }
        public List<string> Installers { get; set; }
        public bool IsChildMount { get; set; }
        public string MountPath { get; set; }
        public PackageType PackageType { get; set; }
        /// <summary>
        /// Nothing here derives this value from ActualSizeInBytes or checks that the two agree.
        /// </summary>
        public int SizeInGb { get; set; }
        public string Uuid { get; set; }
        public FlexAppDiaVirtualDiskType VirtualDiskType { get; set; }
    }
}
